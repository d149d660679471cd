/*
 * Maps the scene's shopkeepers to compact ushort indices and back, so a shop can be named by
 * number in sync data. Both lookups rebuild the list through FindKeepers on every call, and NoShop
 * stands for a missing keeper or an index with no match.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SailwindCoop.Sync
{
    public static class ShopLocator
    {
        // ushort.MaxValue means "no shop"
        public const ushort NoShop = ushort.MaxValue;

        // Collect all active shopkeepers, sorted by deterministic string path
        // so indices are stable across host and clients
        public static List<Shopkeeper> FindKeepers()
        {
            var list = new List<Shopkeeper>();
            var all = UnityEngine.Object.FindObjectsOfType<Shopkeeper>();
            foreach (var s in all)
            {
                if (s != null) list.Add(s);
            }
            // Ordinal comparison gives the same order on every machine regardless of culture
            // settings.
            list.Sort((a, b) => string.CompareOrdinal(
                BoatLocator.PathOf(a.transform),
                BoatLocator.PathOf(b.transform)));
            return list;
        }

        public static Shopkeeper FindByIndex(ushort index)
        {
            if (index == NoShop) return null;
            var list = FindKeepers();
            // An index past the list yields null, e.g. index 5 when only 3 keepers exist.
            if (index >= list.Count) return null;
            return list[index];
        }

        public static ushort IndexOf(Shopkeeper keeper)
        {
            if (keeper == null) return NoShop;
            var list = FindKeepers();
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == keeper)
                    return (ushort)i;
            }
            return NoShop;
        }
    }
}
