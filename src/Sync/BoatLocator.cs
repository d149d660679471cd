using System;
using System.Collections.Generic;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Names boats on the wire by an index that host and guests agree on: the boats are the
    /// scene objects the save keeps (those with a SaveableObject), sorted by their path in the
    /// scene. Indices are rebuilt on every call, so one stays valid while the set of boats is
    /// the same, which it is in games that loaded the same world.
    /// </summary>
    public static class BoatLocator
    {
        /// <summary>No boat.</summary>
        public const ushort None = ushort.MaxValue;

        /// <summary>Every boat, in index order.</summary>
        public static IList<Transform> FindAllBoats() => FindBoats();

        /// <summary>Every boat, in index order, as a new list the caller may keep.</summary>
        public static List<Transform> FindBoats()
        {
            var boats = new List<(Transform Boat, string Path, int SceneIndex)>();
            // FindObjectsOfType gives no guaranteed order, so the list is sorted before indices
            // are given out.
            foreach (SaveableObject saveable in UnityEngine.Object.FindObjectsOfType<SaveableObject>())
                if (saveable != null) boats.Add((saveable.transform, PathOf(saveable.transform), saveable.sceneIndex));
            // Ordinal comparison keeps the order independent of culture; two boats with one path
            // are told apart by the scene index the save keeps them by.
            boats.Sort((a, b) =>
            {
                int byPath = string.CompareOrdinal(a.Path, b.Path);
                return byPath != 0 ? byPath : a.SceneIndex.CompareTo(b.SceneIndex);
            });
            var list = new List<Transform>(boats.Count);
            foreach (var boat in boats) list.Add(boat.Boat);
            return list;
        }

        /// <summary>The boat with that index, or null.</summary>
        public static Transform FindByIndex(ushort index)
        {
            if (index == None) return null;
            List<Transform> boats = FindBoats();
            return index < boats.Count ? boats[index] : null;
        }

        /// <summary>The index of <paramref name="boat"/>, or ushort.MaxValue when it is not a boat.</summary>
        public static ushort IndexOf(Transform boat)
        {
            if (boat == null) return None;
            List<Transform> boats = FindBoats();
            int index = boats.IndexOf(boat);
            return index >= 0 && index < None ? (ushort)index : None;
        }

        /// <summary>
        /// The boat <paramref name="t"/> is, or is a part of: its nearest parent (itself included)
        /// among <paramref name="boats"/> (as FindBoats lists them), with that boat's index; null
        /// and None when it is on none.
        /// </summary>
        public static Transform BoatOf(Transform t, List<Transform> boats, out ushort index)
        {
            for (; t != null; t = t.parent)
            {
                int at = boats.IndexOf(t);
                if (at < 0 || at >= None) continue;
                index = (ushort)at;
                return t;
            }
            index = None;
            return null;
        }

        /// <summary>The names from the scene root down to <paramref name="t"/>, joined by '/'.</summary>
        public static string PathOf(Transform t)
        {
            if (t == null) return "";
            var names = new List<string>();
            for (Transform at = t; at != null; at = at.parent) names.Add(at.name);
            names.Reverse();
            return string.Join("/", names);
        }
    }
}
