// Stand-in for the Clothesline mod (a BepInEx plug-in): lines tied between two pegs, with items hung
// on them. A peg is the item named "peg" (a content mod's item, installed in a slot by the game
// folder's items.txt). The right mouse button with a peg in hand ties a line from it to the nearest
// other peg within 3 m (FinishLine); with another item in hand it hangs the item on the nearest line
// within 3 m, where along the line it is nearest (HangByPlayer), and the hand lets go. A line is an
// object named "clothesline" between its pegs, and a hung item is its child, lying along it. The
// table (LineStore.All) names pegs and items by their instance ids. Each player change goes out
// through CoopLink.Send, the mod's seam for co-op plug-ins (it does nothing itself); the Remote*
// methods and ReplaceAll change the table as another game asks, under CoopLink.Applying. The table
// is kept in GameState.modData unless it was applied from elsewhere.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace Dizzy.Clothesline
{
    [BepInPlugin("com.dizzy.sailwind.clothesline", "Clothesline", "1.0.0")]
    public class ClotheslinePlugin : BaseUnityPlugin
    {
        private const float Reach = 3f;

        private void Update()
        {
            GoPointer pointer = FindObjectOfType<GoPointer>();
            ShipItem held = pointer != null ? pointer.GetHeldItem() as ShipItem : null;
            if (held == null || !Input.GetKeyDown(KeyCode.Mouse1)) return;
            if (held.name == "peg")
            {
                ShipItem other = FindObjectsOfType<ShipItem>()
                    .Where(p => p.name == "peg" && p != held && Vector3.Distance(p.transform.position, held.transform.position) <= Reach)
                    .OrderBy(p => Vector3.Distance(p.transform.position, held.transform.position)).FirstOrDefault();
                if (other != null) Lines.FinishLine(held, other);
                return;
            }
            ClotheslineLine line = FindObjectsOfType<ClotheslineLine>()
                .Where(l => l.Distance(held.transform.position) <= Reach)
                .OrderBy(l => l.Distance(held.transform.position)).FirstOrDefault();
            if (line == null) return;
            pointer.DropItem();
            Lines.HangByPlayer(line, held, held.transform.position);
        }
    }

    /// <summary>A line of the table: its two pegs and what hangs on it.</summary>
    public class LineRecord
    {
        public int HookA, HookB;
        public List<HungRecord> Items = new List<HungRecord>();
    }

    /// <summary>An item on a line: S is how far along it (0 at peg A, 1 at peg B), Side which side it hangs.</summary>
    public class HungRecord
    {
        public int ItemId;
        public float S;
        public int Side;
    }

    public static class LineStore
    {
        /// <summary>Every line.</summary>
        public static List<LineRecord> All = new List<LineRecord>();

        /// <summary>The line between the two pegs (either way round), or null.</summary>
        public static LineRecord Find(int hookA, int hookB) =>
            All.FirstOrDefault(l => (l.HookA == hookA && l.HookB == hookB) || (l.HookA == hookB && l.HookB == hookA));
    }

    /// <summary>The mod's seam for co-op plug-ins.</summary>
    public static class CoopLink
    {
        public enum Kind : byte { Tie, Untie, Spread, Hang, Unhang }

        public class Message
        {
            public byte Kind;
            public int HookA, HookB, Item;
            public float S;
            public int Side;
        }

        /// <summary>A change to the table applied from elsewhere is under way.</summary>
        public static bool Applying { get; internal set; }

        /// <summary>A player changed the table here; a co-op plug-in carries it to the others.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Send(Message message)
        {
        }
    }

    /// <summary>A line's object between its pegs.</summary>
    public class ClotheslineLine : MonoBehaviour
    {
        public LineRecord Record;
        internal ShipItem A, B;

        /// <summary>How far the point is from the line.</summary>
        public float Distance(Vector3 point) => Vector3.Distance(point, At(Along(point)));

        internal float Along(Vector3 point)
        {
            Vector3 span = B.transform.position - A.transform.position;
            float length = span.sqrMagnitude;
            return length > 0f ? Mathf.Clamp01(Vector3.Dot(point - A.transform.position, span) / length) : 0f;
        }

        internal Vector3 At(float s) => Vector3.Lerp(A.transform.position, B.transform.position, s);
    }

    public static class Lines
    {
        private const string SaveKey = "clothesline";

        /// <summary>A player tied a line between the two pegs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void FinishLine(ShipItem a, ShipItem b)
        {
            int hookA = Id(a), hookB = Id(b);
            if (hookA == 0 || hookB == 0 || LineStore.Find(hookA, hookB) != null) return;
            LineStore.All.Add(new LineRecord { HookA = hookA, HookB = hookB });
            Changed();
            CoopLink.Send(new CoopLink.Message { Kind = (byte)CoopLink.Kind.Tie, HookA = hookA, HookB = hookB });
        }

        /// <summary>A player hung the item on the line, nearest the point.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HangByPlayer(ClotheslineLine line, PickupableItem item, Vector3 point)
        {
            int id = Id(item as ShipItem);
            if (line == null || id == 0) return;
            float s = line.Along(point);
            Hang(line.Record, id, s, 0);
            Changed();
            CoopLink.Send(new CoopLink.Message { Kind = (byte)CoopLink.Kind.Hang, HookA = line.Record.HookA, HookB = line.Record.HookB, Item = id, S = s });
        }

        public static void RemoteTie(int hookA, int hookB)
        {
            if (LineStore.Find(hookA, hookB) != null) return;
            Remote(() => LineStore.All.Add(new LineRecord { HookA = hookA, HookB = hookB }));
        }

        public static void RemoteUntie(int hookA, int hookB)
        {
            LineRecord line = LineStore.Find(hookA, hookB);
            if (line != null) Remote(() => LineStore.All.Remove(line));
        }

        /// <summary>Spreads the line's items evenly along it.</summary>
        public static void RemoteSpread(int hookA, int hookB)
        {
            LineRecord line = LineStore.Find(hookA, hookB);
            if (line == null) return;
            Remote(() =>
            {
                for (int i = 0; i < line.Items.Count; i++) line.Items[i].S = (i + 1f) / (line.Items.Count + 1f);
            });
        }

        public static void RemoteHang(int hookA, int hookB, int item, float s, int side)
        {
            LineRecord line = LineStore.Find(hookA, hookB);
            if (line != null) Remote(() => Hang(line, item, s, side));
        }

        public static void RemoteUnhang(int item) => Remote(() => { foreach (LineRecord line in LineStore.All) line.Items.RemoveAll(h => h.ItemId == item); });

        /// <summary>The whole table, as another game has it.</summary>
        public static void ReplaceAll(List<LineRecord> lines)
        {
            Remote(() =>
            {
                LineStore.All.Clear();
                LineStore.All.AddRange(lines);
            });
        }

        private static void Hang(LineRecord line, int item, float s, int side)
        {
            foreach (LineRecord other in LineStore.All) other.Items.RemoveAll(h => h.ItemId == item);
            line.Items.Add(new HungRecord { ItemId = item, S = s, Side = side });
        }

        private static void Remote(System.Action change)
        {
            bool prior = CoopLink.Applying;
            CoopLink.Applying = true;
            try
            {
                change();
                Changed();
            }
            finally
            {
                CoopLink.Applying = prior;
            }
        }

        /// <summary>Shows the table: a line object between each line's pegs, and each hung item on its line.</summary>
        private static void Changed()
        {
            Dictionary<int, ShipItem> items = Object.FindObjectsOfType<ShipItem>()
                .Select(i => new { Item = i, Id = Id(i) }).Where(e => e.Id != 0)
                .GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.First().Item);
            foreach (ClotheslineLine shown in Object.FindObjectsOfType<ClotheslineLine>())
            {
                foreach (ShipItem child in shown.GetComponentsInChildren<ShipItem>()) child.transform.SetParent(shown.transform.parent, true);
                Object.Destroy(shown.gameObject);
            }
            foreach (LineRecord record in LineStore.All)
            {
                if (!items.TryGetValue(record.HookA, out ShipItem a) || !items.TryGetValue(record.HookB, out ShipItem b)) continue;
                var line = new GameObject("clothesline").AddComponent<ClotheslineLine>();
                line.Record = record;
                line.A = a;
                line.B = b;
                line.transform.SetParent(a.transform.parent, false);
                line.transform.position = line.At(0.5f);
                foreach (HungRecord hung in record.Items)
                {
                    if (!items.TryGetValue(hung.ItemId, out ShipItem item)) continue;
                    item.transform.SetParent(line.transform, true);
                    item.transform.position = line.At(hung.S) + Vector3.down * 0.1f;
                    Rigidbody body = item.GetComponent<Rigidbody>();
                    if (body != null) body.isKinematic = true;
                }
            }
            if (!CoopLink.Applying)
                GameState.modData[SaveKey] = string.Join(";", LineStore.All.Select(l => l.HookA + "," + l.HookB + ":" +
                    string.Join(" ", l.Items.Select(h => h.ItemId + "@" + h.S.ToString(CultureInfo.InvariantCulture) + "/" + h.Side))));
        }

        private static int Id(ShipItem item)
        {
            SaveablePrefab saveable = item != null ? item.GetComponent<SaveablePrefab>() : null;
            return saveable != null ? saveable.instanceId : 0;
        }
    }
}
