using SailwindCoop.Net;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The bridge to Economy Overhaul, whose markets, exchange rates, demand events and port bonuses
    /// MarketSync shares. Only what the cargo trades need is here: whether the mod runs the markets.
    /// None of the mod's members is bound yet (binding them is the shared markets' own work), so the
    /// mod's markets count as off whether or not it is installed. MarketSync and the cargo trades
    /// then keep to the game's own markets, and the members below, which MarketSync reaches only
    /// with the mod's markets on or to fill the parts of its messages they own, find no mod state to
    /// read (null, none, NaN) and none to write to.
    /// </summary>
    internal static class EconomyOverhaulCompat
    {
        /// <summary>Economy Overhaul runs the markets here: not until its bridge binds them.</summary>
        internal static bool MarketsOn => false;

        /// <summary>
        /// The mod's exchange rates and their history, and a fingerprint of them to compare with the
        /// last one sent; null, nothing to send, without the mod's state.
        /// </summary>
        internal static double[] ReadFx(out int day, out double[] rates, out double[] basis,
            out double[] smooth, out double[] closes)
        {
            day = 0;
            rates = basis = smooth = closes = null;
            return null;
        }

        /// <summary>Puts the host's exchange rates in place of the mod's here; there are none bound.</summary>
        internal static void WriteFx(int day, double[] rates, double[] basis, double[] smooth, double[] closes)
        {
        }

        /// <summary>The mod's queued cargo, shop and rate changes; null without the mod's state.</summary>
        internal static void ReadFxQueues(out double[] cargo, out double[] shops, out double[] rates)
        {
            cargo = shops = rates = null;
        }

        /// <summary>Adds a trade's cargo, shop and rate changes to the mod's queues; there are none bound.</summary>
        internal static void AddFx(double[] cargo, double[] shops, double[] rates)
        {
        }

        /// <summary>The mod's demand events and their scores: none without the mod's state.</summary>
        internal static MarketEvent[] ReadDemand(out double[] scores)
        {
            scores = null;
            return System.Array.Empty<MarketEvent>();
        }

        /// <summary>Puts the host's demand events in place of the mod's here; there are none bound.</summary>
        internal static void WriteDemand(MarketEvent[] events)
        {
        }

        /// <summary>Has the mod check a stock change at a port against its demand events; none are bound.</summary>
        internal static void CheckDemand(int port, int good)
        {
        }

        /// <summary>The port's price bonus: NaN, none, without the mod's state.</summary>
        internal static float MarketBonus(int port) => float.NaN;

        /// <summary>Sets the port's price bonus; whether it changed (it cannot without the mod's state).</summary>
        internal static bool SetMarketBonus(int port, float bonus) => false;

        /// <summary>Has the mod price the market again from its stock; whether it did (not without the mod's state).</summary>
        internal static bool RefreshMarket(IslandMarket market) => false;

        /// <summary>Has the mod's trade book show the markets as they are now; there is none bound.</summary>
        internal static void RefreshTradeBook()
        {
        }
    }
}
