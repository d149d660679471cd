// Stand-in for the Economy Overhaul mod's markets: the exchange rates of the game's currencies and the
// flows of coins that move them at each day's close, the demand events (a port short of a good, which
// pays a price bonus until players bring in the amount wanted), the ports' bonuses, the market prices
// with their bonus, and the trade book that lists them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>The exchange: a rate per currency, with the flows of the day that move it at the close.</summary>
    public static class Exchange
    {
        /// <summary>Days of closing rates kept in <see cref="closes"/>.</summary>
        private const int History = 7;
        /// <summary>How far a coin of the day's flows moves its currency's rate.</summary>
        private const double FlowWeight = 0.0001;
        /// <summary>The share of the way back to its basis a rate goes each close.</summary>
        private const double Pull = 0.05;
        private const double Smoothing = 0.2;
        private const double MinRate = 0.1;

        /// <summary>The day last closed (0 before the first day is seen).</summary>
        public static int day;
        public static double[] rates = Filled(1.0);
        /// <summary>The rates each drifts back to.</summary>
        public static double[] basis = Filled(1.0);
        public static double[] smooth = Filled(1.0);
        /// <summary>The closing rates of the last days, oldest first, a currency after another.</summary>
        public static double[] closes = new double[0];
        /// <summary>The day's coins spent on cargo (less those earned), by currency.</summary>
        public static double[] cargoFlow = Filled(0.0);
        /// <summary>The day's coins spent at shops, by currency.</summary>
        public static double[] shopFlow = Filled(0.0);
        /// <summary>Changes to the rates themselves, taken at the close.</summary>
        public static double[] rateFlow = Filled(0.0);

        private static double[] Filled(double value) => Enumerable.Repeat(value, PlayerGold.currency.Length).ToArray();

        /// <summary>The day closes: each rate moves with its flows and towards its basis, and the flows start over.</summary>
        internal static void Close()
        {
            for (int c = 0; c < rates.Length; c++)
            {
                double traded = cargoFlow[c] + shopFlow[c];
                rates[c] = Math.Max(MinRate, rates[c] * (1.0 + traded * FlowWeight) + rateFlow[c] + (basis[c] - rates[c]) * Pull);
                smooth[c] += (rates[c] - smooth[c]) * Smoothing;
            }
            int kept = Math.Min(closes.Length, (History - 1) * rates.Length);
            closes = closes.Skip(closes.Length - kept).Concat(rates).ToArray();
            Array.Clear(cargoFlow, 0, cargoFlow.Length);
            Array.Clear(shopFlow, 0, shopFlow.Length);
            Array.Clear(rateFlow, 0, rateFlow.Length);
        }
    }

    /// <summary>A port short of a good: it wants the amount brought in, which the producer port has.</summary>
    public class DemandEvent
    {
        public int id;
        public int demandPort, producerPort, good;
        public int startDay;
        /// <summary>How much of the good the port wants brought in.</summary>
        public float amount;
        /// <summary>How much has been brought in so far.</summary>
        public float added;
        /// <summary>The port's stock of the good when it was last checked; NaN until then.</summary>
        public float seen = float.NaN;
    }

    public static class Demand
    {
        private const float Wanted = 5f;
        /// <summary>The price bonus a port pays while it is short of a good.</summary>
        private const float Bonus = 0.25f;

        public static List<DemandEvent> events = new List<DemandEvent>();
        private static int _lastId;

        /// <summary>A new day: with no demand open, a port (by the day) becomes short of a good (by the day).</summary>
        internal static void NewDay(int day)
        {
            if (events.Count > 0 || Port.ports == null || Port.ports.Length == 0) return;
            int port = day % Port.ports.Length;
            IslandMarket market = Markets.At(port);
            if (market == null || market.currentSupply.Length == 0) return;
            int good = day % market.currentSupply.Length;
            events.Add(new DemandEvent
            {
                id = ++_lastId, demandPort = port, producerPort = (port + 1) % Port.ports.Length, good = good,
                startDay = day, amount = Wanted, seen = market.currentSupply[good],
            });
            Markets.AddBonus(port, Bonus);
        }

        /// <summary>
        /// The port's stock of the good changed: what came in since the last check counts towards its
        /// demand events, and those that have what they wanted close, with their bonus.
        /// </summary>
        public static void Check(int port, int good)
        {
            IslandMarket market = Markets.At(port);
            if (market == null || good < 0 || good >= market.currentSupply.Length) return;
            float stock = market.currentSupply[good];
            for (int i = events.Count - 1; i >= 0; i--)
            {
                DemandEvent e = events[i];
                if (e.demandPort != port || e.good != good) continue;
                if (!float.IsNaN(e.seen) && stock > e.seen) e.added += stock - e.seen;
                e.seen = stock;
                if (e.added < e.amount) continue;
                events.RemoveAt(i);
                Markets.AddBonus(port, -Bonus);
            }
        }

        /// <summary>Each open event's score: what it still wants.</summary>
        public static double[] Scores() => events.Select(e => (double)(e.amount - e.added)).ToArray();
    }

    public static class Markets
    {
        /// <summary>Each port's price bonus, by port index (0 past the end).</summary>
        public static float[] bonus = new float[0];

        internal static IslandMarket At(int port) =>
            Port.ports != null && port >= 0 && port < Port.ports.Length && Port.ports[port] != null
                ? Port.ports[port].GetComponent<IslandMarket>() : null;

        internal static void AddBonus(int port, float add)
        {
            if (port >= bonus.Length) Array.Resize(ref bonus, port + 1);
            bonus[port] += add;
        }

        /// <summary>The player's report of the market's prices, today's, with the port's bonus.</summary>
        public static void Reprice(IslandMarket market)
        {
            int port = market.GetPortIndex();
            float raise = 1f + (port < bonus.Length ? bonus[port] : 0f);
            int[] prices = new int[market.currentSupply.Length];
            for (int i = 0; i < prices.Length; i++) prices[i] = Mathf.RoundToInt(market.GetPrice(i) * raise);
            market.knownPrices[port] = new PriceReport { day = GameState.day, approved = true, prices = prices };
        }
    }

    /// <summary>The trade book: a line for each port whose prices the player knows.</summary>
    public static class TradeBook
    {
        public static List<string> lines = new List<string>();

        public static void Refresh()
        {
            lines.Clear();
            for (int port = 0; Port.ports != null && port < Port.ports.Length; port++)
            {
                IslandMarket market = Markets.At(port);
                PriceReport report = market != null && market.knownPrices != null && port < market.knownPrices.Length ? market.knownPrices[port] : null;
                if (report == null) continue;
                double rate = market.currency < Exchange.rates.Length ? Exchange.rates[market.currency] : 1.0;
                lines.Add(FormattableString.Invariant($"port {port}, day {report.day}: prices {string.Join(", ", report.prices)}, rate {rate:F3}"));
            }
        }
    }
}
