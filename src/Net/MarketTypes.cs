using System;

namespace SailwindCoop.Net
{
    // The field types below are part of the wire format: the economy and trade messages write
    // each field with the NetDataWriter.Put overload its type picks, and read it back with the
    // matching Get. A short changed to an int would shift every later field.

    /// <summary>An EconomyOverhaul demand event, 22 bytes on the wire.</summary>
    public struct MarketEvent
    {
        public int Id;
        public short Demand, Producer, Good;
        public int StartDay;
        public float Amount, Added;
    }

    /// <summary>One port's market: its bonus (NaN = leave as is) and the supply of each good.</summary>
    public struct MarketPort
    {
        public short Port;
        public float Bonus;
        public float[] Supply;
    }

    /// <summary>A supply change of one good at one port, added to the receiver's supply.</summary>
    public struct MarketChange
    {
        public short Port, Good;
        public float Delta;
    }

    /// <summary>
    /// What a trade did to one port's market: the supply change of one good and the traded total
    /// added (counted on one good per market only).
    /// </summary>
    public struct TradeMarketEffect
    {
        public short Port, Good;
        public float Supply, Traded;
    }

    /// <summary>A bought good: the buyer, the item as it appeared, and its cargo port.</summary>
    public struct TradePurchaseLine
    {
        public Guid Author;
        public FishCatchMsg Item;
        public int CargoPort;
    }

    /// <summary>A sold item, by instance and prefab, and the seller.</summary>
    public struct TradeSaleLine
    {
        public Guid Author;
        public int Instance, Prefab;
    }

    /// <summary>
    /// The host's verdict on the cargo of a sale. One byte on the wire; the reader refuses any
    /// value above Rejected, so Rejected stays the highest.
    /// </summary>
    public enum CargoTradeReceipt : byte
    {
        /// <summary>The sale touched no cargo.</summary>
        None = 0,
        Accepted = 1,
        /// <summary>The cargo goes back to the seller; only this status carries restored items.</summary>
        Rejected = 2,
    }

    /// <summary>The kind of a money offer; one byte on the wire.</summary>
    public enum MoneyOfferKind : byte
    {
        /// <summary>Applied to the addressee at once.</summary>
        Gift = 0,
        /// <summary>An instant trade the addressee is asked to accept.</summary>
        Trade = 1,
    }
}
