using System;
using System.Collections.Generic;
using HarmonyLib;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The cargo trades: a guest's buys and sales at an island market are the host's to confirm. A
    /// guest trades at once in its own world, and CargoTradeCapture records what the trade did (the
    /// goods bought, the items sold, the market's stock and the purse); the record goes to the host
    /// as a TradePurchaseMsg and waits in the player's profile (CargoTradeJournal) for the host's
    /// receipt. The host applies the trade to the shared world and confirms it, or rejects it, and
    /// the guest then puts back what the trade did: the goods bought go, the items sold that are
    /// still in the shared world come back, and the stock and the purse are as they were.
    /// </summary>
    internal sealed partial class ItemSync
    {
        /// <summary>The world's save entry that names it for the cargo trades made in it.</summary>
        private const string TradeWorldKey = "SailwindCoop.World";

        /// <summary>Host: how many receipts it keeps to answer a trade sent again.</summary>
        private const int KeptReceipts = 512;

        /// <summary>Guest: the pending trades sent to the host in this session.</summary>
        private readonly HashSet<Guid> _tradesSent = new HashSet<Guid>();
        /// <summary>Guest: where the items each pending trade sold lay, to put them back there.</summary>
        private readonly Dictionary<Guid, List<SoldItem>> _soldItems = new Dictionary<Guid, List<SoldItem>>();
        /// <summary>Host: the receipts given, by trade, oldest first in <see cref="_receiptOrder"/>.</summary>
        private readonly Dictionary<Guid, TradeSaleReceiptMsg> _receipts = new Dictionary<Guid, TradeSaleReceiptMsg>();
        private readonly Queue<Guid> _receiptOrder = new Queue<Guid>();

        /// <summary>An item a pending trade sold, as it lay on its parent just before.</summary>
        private struct SoldItem
        {
            internal ShipItem Item;
            internal int Instance;
            internal Transform Parent;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal float Amount, Health;
        }

        /// <summary>
        /// The world the cargo trades are made in: the id the host's world keeps in its save, which a
        /// guest's copy of it has too. Empty when the world has none (yet).
        /// </summary>
        internal Guid CargoTradeWorld =>
            GameState.modData != null && GameState.modData.TryGetValue(TradeWorldKey, out string id)
            && Guid.TryParseExact(id, "N", out Guid world) ? world : Guid.Empty;

        /// <summary>A guest can trade now: it plays the host's world, which it knows by its id.</summary>
        internal bool CanQueueCargoTrade => IsClientSession && CargoTradeWorld != Guid.Empty;

        /// <summary>
        /// The pending trade's market effects are still to be painted over the host's stock: the
        /// trade was made in the world played here and waits for the host's receipt.
        /// </summary>
        internal bool OverlayCargoTrade(TradePurchaseMsg trade) =>
            IsClientSession && trade.World == CargoTradeWorld;

        /// <summary>
        /// Hooks the market's buy and sell so a guest's own trades are captured; the trade books'
        /// bulk trades capture theirs themselves (BetterTradeBookCompat).
        /// </summary>
        internal static void ApplyTrades(Harmony harmony)
        {
            CargoTradeCapture.Install(harmony);
            var hooks = new PatchHookCatalog();
            // First, so the capture is open before its own hook records the market's stock.
            var after = new HarmonyMethod(typeof(ItemSync), nameof(AfterMarketTrade));
            hooks.Install(typeof(IslandMarket), nameof(IslandMarket.SellGood), new[] { typeof(int) }, target => harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(ItemSync), nameof(BeforeMarketSale)) { priority = Priority.First }, finalizer: after));
            hooks.Install(typeof(IslandMarket), nameof(IslandMarket.PurchaseGood), new[] { typeof(int) }, target => harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(ItemSync), nameof(BeforeMarketPurchase)) { priority = Priority.First }, finalizer: after));
            PatchHealth.Report("Cargo trades", hooks);
        }

        private static bool BeforeMarketSale(out CargoTradeCapture __state) => BeginMarketTrade(false, out __state);

        private static bool BeforeMarketPurchase(out CargoTradeCapture __state) => BeginMarketTrade(true, out __state);

        /// <summary>
        /// A guest's trade at a market is captured; until the guest knows the host's world it
        /// waits, with a notice. A trade inside another capture or market trade, or one a remote
        /// change makes, runs as it is.
        /// </summary>
        private static bool BeginMarketTrade(bool buy, out CargoTradeCapture state)
        {
            state = null;
            try
            {
                ItemSync items = Instance;
                if (items == null || !items.IsClientSession || InteractionContext.Suppressed || CargoTradeCapture.Active
                    || MarketSync.Instance?.TradeInProgress == true) return true;
                if (!items.CanQueueCargoTrade)
                {
                    NotificationUi.instance?.ShowNotification("Waiting for the trading session to sync.");
                    return false;
                }
                state = CargoTradeCapture.Begin(buy, betterTradeBook: false,
                    economyOverhaul: EconomyOverhaulCompat.MarketsOn && MarketSync.Instance?.Mirrors == true);
            }
            catch (Exception error) { PatchGuard.Fail(CargoTradeCapture.Report, error); }
            return true;
        }

        /// <summary>A finalizer, so the capture ends even when the trade throws; a trade that threw is reverted.</summary>
        private static void AfterMarketTrade(CargoTradeCapture __state, Exception __exception)
        {
            if (__state != null) PatchGuard.Run(() => __state.Finish(__exception != null), CargoTradeCapture.Report);
        }

        /// <summary>
        /// Guest: a captured trade goes to the host and waits in the profile for its receipt. The
        /// purse's change is the shared purse's while the guest shows the host's, else its own.
        /// </summary>
        internal void QueueCargoTrade(bool betterTradeBook, ShipItem[] added, TradeSaleCapture[] destroyed,
            TradeMarketEffect[] market, int[] walletBefore, EconomyDeltaMsg overhaul)
        {
            var trade = new TradePurchaseMsg
            {
                World = CargoTradeWorld,
                Trade = Guid.NewGuid(),
                BetterTradeBook = betterTradeBook,
                Purchases = new TradePurchaseLine[added.Length],
                Sales = new TradeSaleLine[destroyed.Length],
                Market = market,
                Overhaul = overhaul,
            };
            // A bought good's cargo port is the port it was bought at.
            int cargoPort = market.Length > 0 ? market[0].Port : -1;
            for (int i = 0; i < added.Length; i++)
            {
                // Each good bought has its own author id, under which the host keeps the id it gives it.
                Guid author = Guid.NewGuid();
                trade.Purchases[i] = new TradePurchaseLine { Author = author, Item = Made(added[i], AwaitHostId(added[i], author)), CargoPort = cargoPort };
            }
            var sold = new List<SoldItem>();
            for (int i = 0; i < destroyed.Length; i++)
            {
                TradeSaleCapture sale = destroyed[i];
                trade.Sales[i] = new TradeSaleLine { Author = CoopProfile.Author, Instance = sale.Instance, Prefab = sale.Prefab };
                // Destroyed only at the end of the frame, the item still tells where it lay.
                if (sale.Item == null) continue;
                Transform t = sale.Item.transform;
                sold.Add(new SoldItem
                {
                    Item = sale.Item, Instance = sale.Instance, Parent = t.parent, Position = t.localPosition, Rotation = t.localRotation,
                    Amount = sale.Item.amount, Health = sale.Item.health,
                });
            }
            int[] change = WalletChange(walletBefore, PlayerGold.currency);
            if (WalletSync.WalletForProfile != null) trade.SharedWallet = change;
            else trade.PersonalWallet = change;
            WalletSync.Carried(trade.SharedWallet, 1);

            CoopProfile.CargoTrades.Pending.Add(trade);
            if (sold.Count > 0) _soldItems[trade.Trade] = sold;
            _tradesSent.Add(trade.Trade);
            _net.Broadcast(trade, DeliveryMethod.ReliableOrdered);
            Plugin.Logger.LogInfo("[Trade] sent a trade to the host: " + Describe(trade));
            SaveTrades();
        }

        /// <summary>
        /// Host: a guest's trade. The same trade sent again gets the same receipt; a new one is
        /// applied to this world when it can be, and confirmed, or else rejected.
        /// </summary>
        internal void ReceiveTrade(TradePurchaseMsg msg, NetPeer peer)
        {
            if (!IsHostSession) return;
            uint seller = _net.PlayerNetIdForPeer(peer);
            // A trade made in another world than this one has nothing to do here.
            if (seller == 0 || msg.World != CargoTradeWorld) return;
            if (!_receipts.TryGetValue(msg.Trade, out TradeSaleReceiptMsg receipt))
            {
                receipt = Settle(msg, seller);
                _receipts[msg.Trade] = receipt;
                _receiptOrder.Enqueue(msg.Trade);
                if (_receiptOrder.Count > KeptReceipts) _receipts.Remove(_receiptOrder.Dequeue());
            }
            peer.Send(receipt, DeliveryMethod.ReliableOrdered);
            if (receipt.CargoStatus != CargoTradeReceipt.Rejected && msg.Purchases.Length > 0) peer.Send(BoughtIds(msg), DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Host: the goods the trade bought, each under the id this world gave it, for the guest's goods to go by.</summary>
        private ItemOperationResultMsg BoughtIds(TradePurchaseMsg trade)
        {
            var created = new List<CreatedItemState>();
            foreach (TradePurchaseLine line in trade.Purchases)
            {
                var good = new CreatedItemState { LocalId = line.Item.State.InstanceId };
                if (TryCaptureShared(FindByInstanceId(TradeSaleJournal.FindAuthor(GameState.modData, trade.World, line.Author)), good.State)) created.Add(good);
            }
            return new ItemOperationResultMsg { Created = created.ToArray() };
        }

        /// <summary>
        /// Guest: the host's receipt settles the pending trade. A rejected trade is put back; one
        /// whose purse change is not known is also left for the player to look over.
        /// </summary>
        internal void ReceiveTradeReceipt(TradeSaleReceiptMsg msg, NetPeer peer)
        {
            if (_net.Role != Role.Client || !_net.IsHostPeer(peer)) return;
            List<TradePurchaseMsg> pending = CoopProfile.CargoTrades.Pending;
            int index = pending.FindIndex(trade => trade.Trade == msg.Sale && trade.World == msg.World);
            if (index < 0) return;
            TradePurchaseMsg settled = pending[index];
            pending.RemoveAt(index);
            _tradesSent.Remove(settled.Trade);
            _soldItems.TryGetValue(settled.Trade, out List<SoldItem> sold);
            _soldItems.Remove(settled.Trade);
            if (msg.CargoStatus == CargoTradeReceipt.Rejected)
            {
                PutBack(settled, msg.RestoredCargo, sold);
                if (settled.PersonalWalletUnknown) CoopProfile.CargoTrades.NeedsReconciliation.Add(settled);
                Plugin.Logger.LogInfo("[Trade] the host rejected the trade, which is put back: " + Describe(settled));
            }
            else Plugin.Logger.LogInfo("[Trade] the host confirmed the trade: " + Describe(settled));
            SaveTrades();
        }

        /// <summary>
        /// Each frame: the host gives its world the id its trades are made in; a guest sends the
        /// trades still pending in the host's world, once a session.
        /// </summary>
        private void TickTrades()
        {
            if (IsHostSession)
            {
                if (CargoTradeWorld == Guid.Empty)
                    (GameState.modData ?? (GameState.modData = new Dictionary<string, string>()))[TradeWorldKey] = Guid.NewGuid().ToString("N");
                return;
            }
            if (!IsClientSession)
            {
                _tradesSent.Clear();
                return;
            }
            if (!CanQueueCargoTrade) return;
            Guid world = CargoTradeWorld;
            foreach (TradePurchaseMsg trade in CoopProfile.CargoTrades.Pending)
                if (trade.World == world && _tradesSent.Add(trade.Trade))
                    _net.Broadcast(trade, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Host: applies the trade and confirms it, or rejects it and names the items sold that are still here.</summary>
        private TradeSaleReceiptMsg Settle(TradePurchaseMsg trade, uint seller)
        {
            var receipt = new TradeSaleReceiptMsg { World = trade.World, Sale = trade.Trade };
            // A trade this world applied before it was saved, sent again after a restart, is confirmed again, not applied twice.
            bool applied = TradeSaleJournal.IsComplete(GameState.modData, trade.World, trade.Trade);
            string problem = applied ? null : TradeProblem(trade);
            if (problem == null)
            {
                if (!applied) ApplyTrade(trade);
                receipt.CargoStatus = trade.Sales.Length > 0 ? CargoTradeReceipt.Accepted : CargoTradeReceipt.None;
                Plugin.Logger.LogInfo("[Trade] confirmed #" + seller + "'s trade: " + Describe(trade));
                return receipt;
            }
            receipt.CargoStatus = CargoTradeReceipt.Rejected;
            var restored = new List<int>();
            foreach (TradeSaleLine sale in trade.Sales)
                if (IsItem(FindByInstanceId(sale.Instance), sale.Prefab)) restored.Add(sale.Instance);
            receipt.RestoredCargo = restored.ToArray();
            Plugin.Logger.LogInfo("[Trade] rejected #" + seller + "'s trade (" + problem + "): " + Describe(trade));
            return receipt;
        }

        /// <summary>
        /// Why the trade cannot be applied to this world, or null: an item sold must be here and in
        /// nobody's hand, a good bought must be an item this game has, and each market must be here.
        /// </summary>
        private string TradeProblem(TradePurchaseMsg trade)
        {
            foreach (TradeSaleLine sale in trade.Sales)
            {
                ShipItem item = FindByInstanceId(sale.Instance);
                if (!IsItem(item, sale.Prefab)) return "item " + sale.Instance + " is no longer in the world";
                if (item.held != null || HeldByRemotePlayer(item)) return "item " + sale.Instance + " is in a player's hand";
            }
            foreach (TradePurchaseLine line in trade.Purchases)
                if (Prefab(line.Item.State.PrefabIndex) == null) return "no item " + line.Item.State.PrefabIndex + " to buy";
            if (trade.Market.Length > 0 && MarketSync.Instance?.TradeMarketsReady(trade.Market) != true)
                return "a market of the trade is not in this world";
            return null;
        }

        /// <summary>
        /// Host: the items sold go, the goods bought come under this world's ids, which their
        /// authors keep in the world's data, the markets and the shared purse change, and the
        /// world keeps the trade's receipt.
        /// </summary>
        private void ApplyTrade(TradePurchaseMsg trade)
        {
            using (InteractionContext.Begin(InteractionSource.RemoteApply))
            {
                foreach (TradeSaleLine sale in trade.Sales) FindByInstanceId(sale.Instance).DestroyItem();
                foreach (TradePurchaseLine line in trade.Purchases)
                {
                    int id = NewHostId();
                    Make(line.Item, id);
                    TradeSaleJournal.RecordAuthor(GameState.modData, trade.World, line.Author, id);
                }
                if (trade.Market.Length > 0) MarketSync.Instance.ApplyCargoTrade(trade.Market, trade.Overhaul);
                AddTo(PlayerGold.currency, trade.SharedWallet, 1);
            }
            TradeSaleJournal.Complete(GameState.modData, trade.World, trade.Trade);
        }

        /// <summary>
        /// Guest: undoes a rejected trade here. The goods bought go; the items sold that the host
        /// still has come back where they lay (or at the player, after a restart); the markets take
        /// back their change unless they mirror the host's; the purses lose what the trade put in.
        /// </summary>
        private void PutBack(TradePurchaseMsg trade, int[] restored, List<SoldItem> sold)
        {
            using (InteractionContext.Begin(InteractionSource.RemoteApply))
            {
                foreach (TradePurchaseLine line in trade.Purchases)
                {
                    ShipItem bought = FindByInstanceId(line.Item.State.InstanceId);
                    if (bought != null) bought.DestroyItem();
                }
                foreach (TradeSaleLine sale in trade.Sales)
                {
                    if (Array.IndexOf(restored, sale.Instance) < 0) continue;
                    int at = sold?.FindIndex(entry => entry.Instance == sale.Instance) ?? -1;
                    // An item here already (the world was loaded again since) is not made twice; the
                    // sold item itself, there until the end of the frame of its sale, does not count.
                    ShipItem present = FindByInstanceId(sale.Instance);
                    if (present != null && (at < 0 || !ReferenceEquals(present, sold[at].Item))) continue;
                    // Where it lay, unless what it lay on is gone (a destroyed parent equals null).
                    bool laid = at >= 0 && (ReferenceEquals(sold[at].Parent, null) || sold[at].Parent != null);
                    ShipItem item;
                    if (laid)
                    {
                        item = Spawn(sale.Prefab, sale.Instance, sold[at].Parent, sold[at].Position, sold[at].Rotation);
                        if (item == null) continue;
                        item.amount = sold[at].Amount;
                        item.health = sold[at].Health;
                    }
                    else
                    {
                        Transform player = Refs.charController != null ? Refs.charController.transform : null;
                        item = Spawn(sale.Prefab, sale.Instance, null, player != null ? player.position : Vector3.zero, Quaternion.identity);
                        if (item == null) continue;
                    }
                    item.sold = true;
                }
                var undo = new TradeMarketEffect[trade.Market.Length];
                for (int i = 0; i < undo.Length; i++)
                    undo[i] = new TradeMarketEffect { Port = trade.Market[i].Port, Good = trade.Market[i].Good,
                        Supply = -trade.Market[i].Supply, Traded = -trade.Market[i].Traded };
                MarketSync markets = MarketSync.Instance;
                if (markets != null && !markets.Mirrors && markets.TradeMarketsReady(undo)) markets.ApplyCargoTrade(undo, null);
                // The shared purse shows here only while the guest shows the host's.
                int[] own = WalletSync.WalletForProfile;
                if (own != null) AddTo(PlayerGold.currency, trade.SharedWallet, -1);
                WalletSync.Carried(trade.SharedWallet, -1);
                if (!trade.PersonalWalletUnknown) AddTo(own ?? PlayerGold.currency, trade.PersonalWallet, -1);
            }
        }

        /// <summary>
        /// Makes the item of that prefab and id, as a load does: at the pose on the parent (in the
        /// world without one). Null when this game has no such prefab.
        /// </summary>
        private ShipItem Spawn(int prefabIndex, int instanceId, Transform parent, Vector3 position, Quaternion rotation)
        {
            GameObject prefab = Prefab(prefabIndex);
            if (prefab == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(prefab);
            go.name = prefab.name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
            SaveablePrefab saveable = go.GetComponent<SaveablePrefab>();
            saveable.prefabIndex = prefabIndex;
            saveable.instanceId = instanceId;
            go.SetActive(true);
            ShipItem item = go.GetComponent<ShipItem>();
            _byId[instanceId] = item;
            return item;
        }

        private static GameObject Prefab(int prefabIndex)
        {
            GameObject[] directory = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            return directory != null && prefabIndex >= 0 && prefabIndex < directory.Length ? directory[prefabIndex] : null;
        }

        private static bool IsItem(ShipItem item, int prefabIndex) => item != null && PrefabOf(item) == prefabIndex;

        /// <summary>What the trade changed in the purse, currency by currency.</summary>
        private static int[] WalletChange(int[] before, int[] after)
        {
            if (before == null || after == null) return Array.Empty<int>();
            var change = new int[Math.Min(before.Length, after.Length)];
            for (int i = 0; i < change.Length; i++) change[i] = after[i] - before[i];
            return change;
        }

        /// <summary>Adds <paramref name="sign"/> times the change to the purse, currency by currency.</summary>
        private static void AddTo(int[] purse, int[] change, int sign)
        {
            if (purse == null) return;
            for (int i = 0; i < change.Length && i < purse.Length; i++) purse[i] += sign * change[i];
        }

        private static string Describe(TradePurchaseMsg trade) =>
            trade.Sales.Length + " sold, " + trade.Purchases.Length + " bought, purse "
            + string.Join(" ", trade.SharedWallet.Length > 0 ? trade.SharedWallet : trade.PersonalWallet)
            + (trade.SharedWallet.Length > 0 ? " (shared)" : " (own)");

        private static void SaveTrades() => PatchGuard.Run(CoopProfile.SaveFromGame, CargoTradeCapture.Report);
    }
}
