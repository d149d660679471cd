namespace SailwindCoop.Sync
{
    internal sealed partial class ItemSync
    {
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
    }
}
