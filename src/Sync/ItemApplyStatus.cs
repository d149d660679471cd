namespace SailwindCoop.Sync
{
    /// <summary>What became of an attempt to put a received state on an item.</summary>
    internal enum ItemApplyStatus
    {
        /// <summary>The item has the state.</summary>
        Applied,
        /// <summary>The item is not ready for it yet; the same item is tried again later.</summary>
        Pending,
        /// <summary>Putting it on threw; the item stays unfinished.</summary>
        Fault,
    }
}
