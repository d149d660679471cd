using System.Collections.Generic;

namespace SailwindCoop.Sync
{
    internal sealed partial class ItemSync
    {
        /// <summary>Host: the ids of items this session's world had and lost (used up, sold, destroyed).</summary>
        private readonly HashSet<int> _tombstones = new HashSet<int>();

        /// <summary>
        /// The item's name on every side: its instance id and prefab index. False, with id 0,
        /// for an item without a saved identity, which no other game can find.
        /// </summary>
        internal bool TrySharedIdentity(ShipItem item, out int id, out int prefab)
        {
            id = item != null ? IdOf(item) : 0;
            prefab = item != null ? PrefabOf(item) : -1;
            return id != 0;
        }

        /// <summary>The item of this world with that shared identity, or null when the id is another kind here.</summary>
        internal ShipItem FindSharedItem(int id, int prefab)
        {
            ShipItem item = FindByInstanceId(id);
            return item != null && PrefabOf(item) == prefab ? item : null;
        }

        /// <summary>
        /// The item is the host's too: it has a shared identity and is not one this guest made
        /// that waits for the host to take it in, so the host simulates it and can act on it.
        /// </summary>
        internal bool IsRemoteSimulationItem(ShipItem item) =>
            item != null && IdOf(item) != 0 && !IsClientAuthored(item)
            && !IsPendingChopOutput(item) && !IsPendingConversionTarget(item);

        /// <summary>Host: the item with that id was in the world and is gone, so a request for it is final.</summary>
        internal bool IsTombstoned(int instanceId) => instanceId != 0 && _tombstones.Contains(instanceId);

        /// <summary>Host: the items a scan found gone are remembered as gone.</summary>
        private void Tombstone(List<int> gone) => _tombstones.UnionWith(gone);
    }
}
