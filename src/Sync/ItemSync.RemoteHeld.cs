namespace SailwindCoop.Sync
{
    internal sealed partial class ItemSync
    {
        /// <summary>Another player holds the item, as the host's states say.</summary>
        internal bool IsRemoteHeld(ShipItem item) => HeldByRemotePlayer(item);
    }
}
