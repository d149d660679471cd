using System.Globalization;
using System.Linq;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Holds purchases awaiting settlement, keyed by a Guid, and stores them in a flat string
    /// dictionary under one shared prefix.
    /// </summary>
    internal sealed class DogPurchaseJournal
    {
        internal sealed class Charge
        {
            internal System.Guid Purchase;
            internal int[] Currency;
        }

        internal readonly System.Collections.Generic.Dictionary<System.Guid, Charge> Pending =
            new System.Collections.Generic.Dictionary<System.Guid, Charge>();
        private const string Prefix = "SailwindCoop.DogPurchase.";

        internal void LoadProfile(System.Collections.Generic.Dictionary<string, string> data)
        {
            // Clearing first makes a reload replace the previous contents instead of merging with
            // them.
            Pending.Clear();
            if (data == null) return;
            foreach (System.Collections.Generic.KeyValuePair<string, string> pair in data)
            {
                System.Guid id;
                if (!pair.Key.StartsWith(Prefix, System.StringComparison.Ordinal)) continue;
                // Result keys from ResultKey put two Guids and a dot after the prefix, so they
                // fail this parse and are skipped.
                if (!System.Guid.TryParseExact(pair.Key.Substring(Prefix.Length), "N", out id)) continue;
                // The value is the purchase Guid in "N" form followed by integers, e.g.
                // "<guid>,5,0,12" yields Currency {5,0,12}.
                string[] fields = pair.Value.Split(',');
                int[] currency = new int[fields.Length - 1];
                for (int i = 0; i < currency.Length; i++)
                    currency[i] = int.Parse(fields[i + 1], CultureInfo.InvariantCulture);
                Pending.Add(id, new Charge { Purchase = System.Guid.ParseExact(fields[0], "N"), Currency = currency });
            }
        }

        internal void SaveProfile(System.Collections.Generic.Dictionary<string, string> data)
        {
            // This only adds or overwrites keys, so keys already in data are left as they are.
            foreach (System.Collections.Generic.KeyValuePair<System.Guid, Charge> pair in Pending)
                data[Prefix + pair.Key.ToString("N")] = string.Join(",", new[] { pair.Value.Purchase.ToString("N") }
                    .Concat(pair.Value.Currency.Select(value => value.ToString(CultureInfo.InvariantCulture)))
                    .ToArray());
        }

        internal static string GetResult(System.Collections.Generic.Dictionary<string, string> worldData,
            System.Guid world, System.Guid purchase)
        {
            string value;
            // Returns null when no result has been recorded for this world and purchase.
            return worldData.TryGetValue(ResultKey(world, purchase), out value) ? value : null;
        }

        internal static string RecordResult(System.Collections.Generic.Dictionary<string, string> worldData,
            System.Guid world, System.Guid purchase, bool success, string message)
        {
            // The stored text is a status digit followed by the message, e.g. success with "ok"
            // stores "1ok", and that same string is returned.
            return worldData[ResultKey(world, purchase)] = (success ? "1" : "0") + message;
        }

        private static string ResultKey(System.Guid world, System.Guid purchase)
        {
            return Prefix + world.ToString("N") + "." + purchase.ToString("N");
        }
    }
}
