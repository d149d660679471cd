/*
 * Records the market, wallet and item changes caused by cargo purchases and sales while a capture
 * is open, and stores queued trade messages in a profile dictionary. CargoTradeCapture.Begin opens
 * one static capture. Harmony prefixes on market purchase and sale record each market's baseline,
 * and the destroy hooks record removed items. Finish closes the capture, compares current market
 * state with those baselines, and either sends the market effects when hosting or queues a full
 * trade with ItemSync. CargoTradeJournal round-trips those trade messages, and ChangeStream picks
 * a send mode for a changing value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using LiteNetLib.Utils;
using SailwindCoop.Net;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync
{
    internal sealed class CargoTradeJournal
    {
        private const string Prefix = "SailwindCoop.CargoTrade.";
        private const string ReviewPrefix = "SailwindCoop.CargoTradeReview.";
        internal readonly List<TradePurchaseMsg> Pending = new List<TradePurchaseMsg>();
        internal readonly List<TradePurchaseMsg> NeedsReconciliation = new List<TradePurchaseMsg>();

        /// <summary>
        /// Both lists are cleared first, so a null dictionary leaves them empty. Keys are sorted
        /// ordinally, so the zero-padded indices written by SaveBatches come back in saved order;
        /// for example "…00000002" sorts before "…00000010". A bad Base64 value, a wrong first byte
        /// or leftover bytes throws FormatException.
        /// </summary>
        internal void LoadProfile(Dictionary<string, string> data)
        {
            Pending.Clear(); NeedsReconciliation.Clear();
            if (data == null) return;
            foreach (KeyValuePair<string, string> entry in data.Where(delegate(KeyValuePair<string, string> candidate)
            {
                return candidate.Key.StartsWith(Prefix, StringComparison.Ordinal)
                    || candidate.Key.StartsWith(ReviewPrefix, StringComparison.Ordinal);
            }).OrderBy(delegate(KeyValuePair<string, string> candidate) { return candidate.Key; }, StringComparer.Ordinal))
            {
                NetDataReader reader = new NetDataReader(Convert.FromBase64String(entry.Value));
                if (reader.GetByte() != 156)
                    throw new FormatException("Invalid pending cargo trade");
                TradePurchaseMsg trade = new TradePurchaseMsg();
                // AvailableBytes must then be zero, so this read has to consume everything
                // SaveBatches wrote, including the appended PersonalWalletUnknown flag.
                trade.Read(reader, true);
                if (reader.AvailableBytes != 0)
                    throw new FormatException("Invalid pending cargo trade length");
                (entry.Key.StartsWith(ReviewPrefix, StringComparison.Ordinal)
                    ? NeedsReconciliation : Pending).Add(trade);
            }
        }

        internal void SaveProfile(Dictionary<string, string> data)
        {
            SaveBatches(data, Prefix, Pending);
            SaveBatches(data, ReviewPrefix, NeedsReconciliation);
        }

        /// <summary>
        /// Existing keys with the same prefix and index are overwritten; the list position becomes
        /// the key suffix.
        /// </summary>
        private static void SaveBatches(Dictionary<string, string> data, string prefix,
            List<TradePurchaseMsg> batches)
        {
            for (int i = 0; i < batches.Count; i++)
            {
                // LoadProfile requires the buffer produced here to start with byte 156.
                NetDataWriter w = Protocol.Write(batches[i]);
                w.Put(batches[i].PersonalWalletUnknown);
                // D8 pads the index, for example 7 becomes "00000007", so ordinal key order
                // matches numeric order.
                data[prefix + i.ToString("D8", CultureInfo.InvariantCulture)]
                    = Convert.ToBase64String(w.CopyData());
            }
        }
    }

    internal sealed class CargoTradeCapture
    {
        internal static bool Active { get { return _active != null; } }
        /// <summary>
        /// Only one capture exists at a time; the static hooks write into it and do nothing while
        /// it is null.
        /// </summary>
        private static CargoTradeCapture _active;

        /// <summary>
        /// For each market and good index, this holds the supply before the first trade hook
        /// touched it during the capture.
        /// </summary>
        private readonly Dictionary<IslandMarket, Dictionary<int, float>> _supply = new Dictionary<IslandMarket, Dictionary<int, float>>();
        private readonly Dictionary<IslandMarket, float> _traded = new Dictionary<IslandMarket, float>();
        /// <summary>
        /// This is the registry snapshot for buy captures. It stays null for sales, and Finish uses
        /// that to choose between reporting added goods and reporting destroyed ones.
        /// </summary>
        private readonly HashSet<ShipItem> _knownGoods;
        private readonly List<TradeSaleCapture> _destroyed = new List<TradeSaleCapture>();
        /// <summary>
        /// The wallet is copied at Begin, so later currency changes leave the snapshot intact; it
        /// is used for the revert and sent with the queued trade.
        /// </summary>
        private readonly int[] _wallet;
        private readonly bool _betterTradeBook, _economyOverhaul, _hosting;

        private CargoTradeCapture(bool buy, bool betterTradeBook, bool economyOverhaul, bool hosting)
        {
            _betterTradeBook = betterTradeBook;
            _economyOverhaul = economyOverhaul;
            _hosting = hosting;
            _wallet = PlayerGold.currency == null ? null : (int[])PlayerGold.currency.Clone();
            if (buy) _knownGoods = new HashSet<ShipItem>(ShipItemRegistry.Active());
        }

        /// <summary>
        /// Returns null when a capture is already open, when interaction is suppressed, or when not
        /// hosting without a client session, so callers must handle null. BeginTrade here is
        /// matched by FinishTrade in Finish.
        /// </summary>
        internal static CargoTradeCapture Begin(bool buy, bool betterTradeBook,
            bool economyOverhaul = false, bool hosting = false)
        {
            if (Active || InteractionContext.Suppressed
                || (!hosting && (ItemSync.Instance == null || !ItemSync.Instance.IsClientSession))) return null;
            CargoTradeCapture result = new CargoTradeCapture(
                buy, betterTradeBook, economyOverhaul, hosting);
            if (economyOverhaul) MarketSync.Instance?.BeginTrade();
            _active = result;
            return result;
        }

        private static bool _installed;
        /// <summary>
        /// All three target methods are looked up before anything is patched, so a missing one
        /// throws without installing any hooks.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            if (_installed) return;
            var purchase = AccessTools.DeclaredMethod(typeof(IslandMarket),
                "PurchaseGood", new[] { typeof(int) });
            var sale = AccessTools.DeclaredMethod(typeof(IslandMarket), "SellGood", new[] { typeof(int) });
            var destroy = AccessTools.DeclaredMethod(typeof(ShipItem), "DestroyItem", Type.EmptyTypes);
            if (purchase == null || sale == null || destroy == null) throw new MissingMethodException("Cargo trade hooks");
            harmony.Patch(purchase, prefix: Hook("BeforeMarket"));
            harmony.Patch(sale, prefix: Hook("BeforeMarket"));
            harmony.Patch(destroy, prefix: Hook("BeforeDestroy"), postfix: Hook("AfterDestroy"));
            _installed = true;
        }
        private static HarmonyMethod Hook(string name)
        { return new HarmonyMethod(typeof(CargoTradeCapture), name); }
        internal static void Report(Exception error)
        { Plugin.Logger.LogWarning("[Cargo trade] " + error.Message); }

        /// <summary>
        /// __0 is the good index. Only the first value per market and good is kept, so repeated
        /// trades are measured against the state before the capture began.
        /// </summary>
        private static void BeforeMarket(IslandMarket __instance, int __0)
        {
            if (_active == null) return;
            PatchGuard.Run(delegate
            {
                Dictionary<int, float> baseline;
                if (!_active._supply.TryGetValue(__instance, out baseline))
                    _active._supply.Add(__instance, baseline = new Dictionary<int, float>());
                if (!baseline.ContainsKey(__0)) baseline.Add(__0, __instance.currentSupply[__0]);
                if (!_active._traded.ContainsKey(__instance))
                    _active._traded.Add(__instance, __instance.debugTotalGoodsTraded);
            }, Report);
        }

        /// <summary>
        /// The SaveablePrefab ids are read before DestroyItem runs. Items without that component
        /// leave a default state, which AfterDestroy ignores because its Item is null.
        /// </summary>
        private static void BeforeDestroy(ShipItem __instance, out TradeSaleCapture __state)
        {
            __state = default(TradeSaleCapture);
            if (_active == null || __instance == null) return;
            try
            {
                SaveablePrefab saveable = __instance.GetComponent<SaveablePrefab>();
                if (saveable != null) __state = new TradeSaleCapture {
                    Item = __instance, Instance = saveable.instanceId, Prefab = saveable.prefabIndex
                };
            } catch (Exception error) { PatchGuard.Fail(Report, error); }
        }

        private static void AfterDestroy(bool __runOriginal, TradeSaleCapture __state)
        {
            // __runOriginal is false when another prefix skipped DestroyItem. ReferenceEquals is
            // used because a Unity object that was just destroyed compares equal to null with ==.
            if (!__runOriginal || _active == null || ReferenceEquals(__state.Item, null)) return;
            PatchGuard.Run(delegate { _active._destroyed.Add(__state); }, Report);
        }
        internal static void Reset() { _active = null; }

        internal void Finish(bool revertedSale = false)
        {
            // Clearing _active first stops the hooks from recording anything done during Finish
            // itself.
            if (!ReferenceEquals(_active, this)) return;
            _active = null;
            bool ledgerOpen = false;
            try
            {
                // A reverted sale that destroyed nothing restores every recorded supply, the
                // traded totals and the wallet.
                if (revertedSale && _destroyed.Count == 0)
                {
                    foreach (KeyValuePair<IslandMarket, Dictionary<int, float>> stock in _supply)
                        foreach (KeyValuePair<int, float> wares in stock.Value)
                            stock.Key.currentSupply[wares.Key] = wares.Value;
                    foreach (KeyValuePair<IslandMarket, float> total in _traded)
                        total.Key.debugTotalGoodsTraded = total.Value;
                    if (_wallet != null && PlayerGold.currency != null)
                        Array.Copy(_wallet, PlayerGold.currency, Math.Min(_wallet.Length, PlayerGold.currency.Length));
                }
                EconomyDeltaMsg ledger = _economyOverhaul ? MarketSync.Instance?.FinishTrade() : null;
                // If anything before this line throws, the finally block still closes the economy
                // ledger.
                ledgerOpen = true;
                ShipItem[] added = _knownGoods == null ? Array.Empty<ShipItem>() : ShipItemRegistry.Active()
                    .Where(delegate(ShipItem item)
                    {
                        // Added goods are items that are new since Begin, marked sold and carrying
                        // a Good, and that were not destroyed during the capture.
                        return item != null && !_knownGoods.Contains(item) && item.sold
                            && item.GetComponent<Good>() != null
                            && !_destroyed.Any(delegate(TradeSaleCapture sale) { return ReferenceEquals(sale.Item, item); });
                    }).ToArray();
                TradeSaleCapture[] destroyed = _knownGoods == null ? _destroyed.ToArray()
                    : Array.Empty<TradeSaleCapture>();
                // When nothing changed, no message is sent; the finally block still runs.
                if (added.Length == 0 && destroyed.Length == 0) return;
                List<TradeMarketEffect> markets = new List<TradeMarketEffect>();
                foreach (KeyValuePair<IslandMarket, Dictionary<int, float>> entries in _supply)
                {
                    IslandMarket market = entries.Key;
                    // The market's traded total goes on the first good's effect only, then resets
                    // to zero. For example, a change of 5 across goods 2 and 4 gives Traded 5 and
                    // then Traded 0.
                    float traded = market.debugTotalGoodsTraded - _traded[market];
                    foreach (KeyValuePair<int, float> supply in entries.Value)
                    {
                        float delta = market.currentSupply[supply.Key] - supply.Value;
                        if (delta != 0f || traded != 0f) markets.Add(new TradeMarketEffect {
                            Port = (short)market.GetPortIndex(), Good = (short)supply.Key,
                            Supply = delta, Traded = traded });
                        traded = 0f;
                    }
                }
                // A host sends only the market effects. A client queues the items, the wallet
                // snapshot and the ledger as well.
                if (_hosting) MarketSync.Instance?.SendCargoTradeMarkets(markets.ToArray());
                else ItemSync.Instance?.QueueCargoTrade(
                    _betterTradeBook, added, destroyed, markets.ToArray(), _wallet, ledger);
            } catch (Exception error)
            {
                Report(error);
            } finally
            {
                if (_economyOverhaul && !ledgerOpen)
                {
                    // The official trade has already finished; a ledger bookkeeping
                    // fault must not interrupt it or prevent the next mixed trade.
                    try { MarketSync.Instance?.FinishTrade(); }
                    catch (Exception error) { Report(error); }
                }
            }
        }
    }

    internal sealed class ChangeStream
    {
        private bool _sent, _active;
        /// <summary>
        /// The first call is reliable, changes go out unreliably, and the first unchanged call
        /// after a burst sends one reliable update. For example, false, true, true, false, false
        /// gives Reliable, Unreliable, Unreliable, Reliable, None.
        /// </summary>
        internal StreamSend Next(bool changed)
        {
            if (!_sent) { _sent = true; _active = false; return StreamSend.Reliable; }
            if (changed) { _active = true; return StreamSend.Unreliable; }
            if (_active) { _active = false; return StreamSend.Reliable; }
            return StreamSend.None;
        }
        /// <summary>
        /// This records a send made outside Next; an unreliable send leaves a reliable follow-up
        /// due.
        /// </summary>
        internal void Sent(bool reliable) { _sent = true; _active = !reliable; }
        /// <summary>
        /// After Reset, the next call to Next returns Reliable.
        /// </summary>
        internal void Reset() { _sent = false; _active = false; }
    }
}
