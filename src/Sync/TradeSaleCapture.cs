namespace SailwindCoop.Sync
{
    /// <summary>
    /// An item a trade destroyed (sold), as CargoTradeCapture saw it just before: the item, and its
    /// instance id and prefab, read while the item was still whole.
    /// </summary>
    internal struct TradeSaleCapture
    {
        internal ShipItem Item;
        internal int Instance;
        internal int Prefab;
    }
}
