/*
 * Keeps the live ShipItem instances in a set fed by a postfix on ShipItem.Awake and hands out the
 * active ones. Until that patch is installed, Snapshot searches the whole scene on every call. On
 * the first Snapshot after installation it adds the items that already existed once. Each later
 * call drops destroyed items and returns only those active in the hierarchy.
 */
using System.Collections.Generic;

namespace SailwindCoop.Sync
{
    internal static class ShipItemRegistry
    {
        internal static bool Ready { get; private set; }

        /// <summary>
        /// The one-time seeding picks up items whose Awake ran before the postfix existed.
        /// </summary>
        private static bool _seeded;
        private static readonly HashSet<ShipItem> _items = new HashSet<ShipItem>();
        // Hoisted once (delegate caching) rather than allocating the predicate on every snapshot.
        private static readonly System.Predicate<ShipItem> IsGone = item => item == null;

        internal static void Add(ShipItem item) { if (item != null) _items.Add(item); }

        /// <summary>Snapshot into a caller-owned, reused buffer (cleared here) so a hot network path can keep
        /// one list rather than allocating a fresh one every call.</summary>
        internal static void Snapshot(List<ShipItem> into)
        {
            into.Clear();
            if (!Ready) { into.AddRange(UnityEngine.Object.FindObjectsOfType<ShipItem>()); return; }
            if (!_seeded)
            {
                _seeded = true;
                ShipItem[] existing = UnityEngine.Object.FindObjectsOfType<ShipItem>();
                for (int i = 0; i < existing.Length; i++) Add(existing[i]);
            }
            // Unity's overloaded equality makes destroyed objects equal null, so this drops them.
            _items.RemoveWhere(IsGone);
            foreach (ShipItem item in _items) if (item.gameObject.activeInHierarchy) into.Add(item);
        }

        internal static List<ShipItem> Active()
        {
            var snapshot = new List<ShipItem>();
            Snapshot(snapshot);
            return snapshot;
        }

        internal static void Apply(HarmonyLib.Harmony harmony)
        {
            var hooks = new Runtime.PatchHookCatalog();
            hooks.Install(typeof(ShipItem), "Awake", System.Type.EmptyTypes,
                m => { harmony.Patch(m, postfix: new HarmonyLib.HarmonyMethod(typeof(ShipItemRegistry), "PostAwake")); Ready = true; });
            Runtime.PatchHealth.Report("Item registry", hooks);
        }
        private static void PostAwake(ShipItem __instance)
            => Runtime.PatchGuard.Run(() => Add(__instance), Report);
        private static void Report(System.Exception error)
        { try { Plugin.Logger?.LogWarning("[ShipItemRegistry] " + error); } catch { } }
    }
}
