/*
 * Keeps trade-sale bookkeeping as strings in a profile dictionary, under one shared key prefix.
 * Pending sales live in memory in Pending, and LoadProfile and SaveProfile move them to and from
 * the profile as one comma-separated entry per sale id. The static helpers read and write author
 * ids, completion receipts and cargo commits straight into a given dictionary, keyed by world,
 * kind and id. Authors and receipts take stamps from one per-world counter that NextSeq advances.
 * PruneKind then trims each kind to its cap by removing the lowest stamps first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SailwindCoop.Sync {
    /// <summary>
    /// Durable client and host proof records. The save profile keys contain opaque
    /// random GUIDs, never player names or SteamIDs. Legacy keys remain opaque; modern
    /// records carry monotonic proof order so caps evict replayable old stamps first.
    /// </summary>
    internal sealed class TradeSaleJournal {
        private const string Prefix = "SailwindCoop.TradeSale.";
        internal const int MaxAuthorsPerWorld = 512;
        internal const int MaxReceiptsPerWorld = 512;

        internal sealed class Sale {
            internal Guid World, Author;
            internal int Instance, Prefab;
        }

        internal readonly Dictionary<Guid, Sale> Pending = new Dictionary<Guid, Sale>();

        internal void LoadProfile(Dictionary<string, string> data) {
            // Pending is cleared first, so a null profile leaves nothing pending.
            Pending.Clear();
            if (data == null) return;
            foreach (var entry in data) {
                Guid id;
                // Only keys made of the prefix plus exactly one N-form guid are pending sales. The
                // longer world-scoped author, receipt, cargo-commit and seq keys fail this exact
                // parse and are skipped.
                if (!entry.Key.StartsWith(Prefix, StringComparison.Ordinal)
                    || !Guid.TryParseExact(entry.Key.Substring(Prefix.Length), "N",
                                          out id)) continue;
                // A value must be world,author,instance,prefab. Any other field count throws, and
                // so do ParseExact or int.Parse on a bad field, which stops the load with Pending
                // only partly filled.
                var parts = entry.Value.Split(',');
                if (parts.Length != 4) throw new FormatException("Invalid pending trade sale");
                Pending.Add(id, new Sale { World = Guid.ParseExact(parts[0], "N"),
                    Author = Guid.ParseExact(parts[1], "N"),
                    Instance = int.Parse(parts[2], CultureInfo.InvariantCulture),
                    Prefab = int.Parse(parts[3], CultureInfo.InvariantCulture) });
            }
        }

        internal void SaveProfile(Dictionary<string, string> data) {
            // Writes or overwrites one key per pending sale, in the form LoadProfile reads back,
            // and leaves the other keys in data alone.
            foreach (var entry in Pending) {
                var s = entry.Value;
                data[Prefix + entry.Key.ToString("N")] = s.World.ToString("N") + "," +
                    s.Author.ToString("N") + "," + s.Instance.ToString(CultureInfo.InvariantCulture) +
                    "," + s.Prefab.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static string WorldPrefix(Guid world, string kind) {
            return Prefix + world.ToString("N") + "." + kind + ".";
        }

        private static string Key(Guid world, Guid id, string kind) {
            return WorldPrefix(world, kind) + id.ToString("N");
        }

        private static string SeqKey(Guid world) {
            return Prefix + world.ToString("N") + ".seq";
        }

        /// <summary>
        /// Advances the world's stamp counter, which authors and receipts share, and stores it
        /// back. A stored 7 gives 8, while a missing, unreadable, zero or negative value starts
        /// again at 1.
        /// </summary>
        private static long NextSeq(Dictionary<string, string> data, Guid world) {
            string key = SeqKey(world);
            long next = data.TryGetValue(key, out var raw) && long.TryParse(raw,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out long last)
                && last > 0 ? last + 1 : 1;
            data[key] = next.ToString(CultureInfo.InvariantCulture);
            return next;
        }

        /// <summary>
        /// Reads the stamp after the first comma, so "42,9" gives 9. A value with no comma, nothing
        /// after the comma or an unreadable tail gives 0, so such records sort first and are pruned
        /// first.
        /// </summary>
        private static long ParseSeq(string value) {
            if (string.IsNullOrEmpty(value)) return 0;
            int comma = value.IndexOf(',');
            return comma >= 0 && comma + 1 < value.Length && long.TryParse(
                value.Substring(comma + 1), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out long seq) ? seq : 0;
        }

        private static void PruneKind(Dictionary<string, string> data, Guid world,
                                      string kind, int limit) {
            // A dictionary with no more entries than the limit cannot hold more than that of one
            // kind, so the scan is skipped.
            if (data == null || data.Count <= limit) return;
            string prefix = WorldPrefix(world, kind);
            List<KeyValuePair<string, long>> keys = null;
            foreach (var entry in data) {
                if (entry.Key.StartsWith(prefix, StringComparison.Ordinal)) {
                    (keys ?? (keys = new List<KeyValuePair<string, long>>()))
                        .Add(new KeyValuePair<string, long>(entry.Key, ParseSeq(entry.Value)));
                }
            }
            if (keys == null || keys.Count <= limit) return;
            // Sorts ascending by stamp. With 514 receipts and a limit of 512, the two lowest
            // stamps are removed, after the scan so the dictionary is not changed while it is
            // enumerated.
            keys.Sort((a, b) => a.Value.CompareTo(b.Value));
            int removed = keys.Count - limit;
            for (int i = 0; i < removed; ++i) data.Remove(keys[i].Key);
        }

        internal static int FindAuthor(Dictionary<string, string> data, Guid world, Guid author) {
            // The value is "id,stamp", or a bare id with no comma, so "42,9" gives 42. A missing,
            // empty or unreadable record gives 0, which callers get as not found.
            if (data == null || !data.TryGetValue(Key(world, author, "author"), out var raw)
                || string.IsNullOrEmpty(raw)) return 0;
            int comma = raw.IndexOf(',');
            return int.TryParse(comma >= 0 ? raw.Substring(0, comma) : raw, NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out int id) ? id : 0;
        }

        internal static void RecordAuthor(Dictionary<string, string> data, Guid world,
                                          Guid author, int id) {
            if (data == null) return;
            // Each write takes a fresh stamp, so recording an author again makes it the newest and
            // the last to be pruned.
            long seq = NextSeq(data, world);
            data[Key(world, author, "author")] = id.ToString(
                CultureInfo.InvariantCulture) + "," + seq.ToString(CultureInfo.InvariantCulture);
            PruneKind(data, world, "author", MaxAuthorsPerWorld);
        }

        internal static bool IsComplete(Dictionary<string, string> data, Guid world, Guid sale) {
            return data != null && data.ContainsKey(Key(world, sale, "receipt"));
        }

        internal static void Complete(Dictionary<string, string> data, Guid world, Guid sale) {
            if (data == null) return;
            long seq = NextSeq(data, world);
            // The leading 1 is not read back. IsComplete checks only that the key exists, and
            // ParseSeq reads the stamp after the comma.
            data[Key(world, sale, "receipt")] = "1," +
                seq.ToString(CultureInfo.InvariantCulture);
            PruneKind(data, world, "receipt", MaxReceiptsPerWorld);
        }

        /* `cargo-commit` means the sale definitely committed cargo (receipt implies
           cargo, so callers may OR both). */
        internal static bool IsCargoCommitted(Dictionary<string, string> data, Guid world,
                                              Guid trade) {
            return data != null && (data.ContainsKey(Key(world, trade, "cargo-commit"))
                                    || IsComplete(data, world, trade));
        }

        internal static void CommitCargo(Dictionary<string, string> data, Guid world, Guid trade) {
            // Unlike the other writers, this one needs a non-null data. Its value has no stamp,
            // and no prune here touches cargo-commit keys.
            data[Key(world, trade, "cargo-commit")] = "1";
        }
    }
}
