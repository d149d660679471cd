/*
 * Records which prefab each item id was stored with, so an item can later be matched against it.
 */
using System.Collections.Generic;

namespace SailwindCoop.Sync
{
    // guarda o prefab de cada item
    internal sealed class ItemSaveIdentity
    {
        private readonly Dictionary<int, int> prefabs = new Dictionary<int, int>();

        /// <summary>
        /// A repeat id overwrites the earlier prefab.
        /// </summary>
        internal void Add(int id, int prefab)
        {
            prefabs[id] = prefab;
        }

        /// <summary>
        /// Returns false both for unknown ids and for ids recorded under a different prefab.
        /// </summary>
        internal bool Contains(int id, int prefab)
        {
            int known;
            return prefabs.TryGetValue(id, out known) && known == prefab;
        }

        internal void Remove(int id)
        {
            prefabs.Remove(id);
        }

        internal void Clear()
        {
            prefabs.Clear();
        }

        internal int Count { get { return prefabs.Count; } }
    }
}
