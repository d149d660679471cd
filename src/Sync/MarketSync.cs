/*
 * Keeps island market stock, exchange rates and demand events the same on host and clients. The
 * host runs TickHost at most once per ScanSecs, or sooner when a client is owed an
 * acknowledgement. It compares each ready client's PeerView against live market data and sends
 * only what changed, plus a full resend every FullSecs. A client brackets each local trade with
 * BeginTrade and EndTrade, diffs supply and rate queues against the snapshot, and broadcasts the
 * result as a numbered EconomyDeltaMsg kept in _pending until a host state's AckSeq covers it.
 * OnEconomyState paints host supply plus that unacknowledged overlay onto local markets, and Clear
 * resets all of this when a session ends.
 */
using System;
using System.Linq;
using HarmonyLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The constructor stores itself in Instance, so other code reaches the most recently
    /// constructed object through that static property.
    /// </summary>
    public sealed class MarketSync
    {
        public static MarketSync Instance { get; private set; }

        public MarketSync(CoopNet net)
        {
            _net = net;
            Instance = this;
        }

        /// <summary>
        /// True only after a host state message has switched _mirrors on, and only while this
        /// machine is a connected client; it turns false as soon as the link or role changes, even
        /// before Clear resets _mirrors.
        /// </summary>
        public bool Mirrors => _mirrors && _net.Role == Role.Client && _net.State == LinkState.Connected;

        /// <summary>
        /// The mirror mode for vanilla stock also needs BetterTradeBookCompat.Ready.
        /// </summary>
        internal bool MirrorsVanilla => Mirrors && BetterTradeBookCompat.Ready;
        /// <summary>
        /// Nonzero from the outermost BeginTrade that took a snapshot until the matching
        /// FinishTrade brings the depth back to zero.
        /// </summary>
        internal bool TradeInProgress => _tradeDepth != 0;

        private const float ScanSecs = 1f;                // host: take-up cadence for economy changes
        private const float FullSecs = 20f;               // host: periodic full state, reconnect safety

        // The port list is static after boot. Index-owned caches avoid per-peer GetComponent work.
        private readonly CoopNet _net;
        /// <summary>
        /// Parallel to Port.ports by index: _marketOwners[i] records which Port object _markets[i]
        /// was read from, so a different Port at the same index forces a fresh GetComponent.
        /// </summary>
        private Port[] _marketOwners = Array.Empty<Port>();
        private IslandMarket[] _markets = Array.Empty<IslandMarket>();
        private Port[] _portsSeen;                              // identity witness for Port.ports
        /// <summary>
        /// Null cache entries are looked up again only once this time has passed, so a port with no
        /// market costs at most one GetComponent per ScanSecs.
        /// </summary>
        private float _retryMissingAt;                          // unity time
        /// <summary>
        /// Host: per client, the supply, bonus, fx and demand last sent, used to send only
        /// differences.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<uint, PeerView> _peers = new System.Collections.Generic.Dictionary<uint, PeerView>();
        /// <summary>
        /// Host: the last delta Seq received from each client, echoed back as AckSeq.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<uint, uint> _ackByClient = new System.Collections.Generic.Dictionary<uint, uint>();
        /// <summary>
        /// Host: clients that sent a delta since the last state pass; each gets a reply even if
        /// nothing changed, so its pending list can clear, and their presence skips the scan
        /// throttle.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<uint> _owesAck = new System.Collections.Generic.HashSet<uint>();
        /// <summary>
        /// Scratch lists reused on every tick, cleared before each use.
        /// </summary>
        private readonly System.Collections.Generic.List<MarketPort> _portBuffer = new System.Collections.Generic.List<MarketPort>();
        private readonly System.Collections.Generic.List<MarketPort> _livePorts = new System.Collections.Generic.List<MarketPort>();
        private readonly System.Collections.Generic.List<uint> _gonePeers = new System.Collections.Generic.List<uint>();
        private float _scanAt;
        private CoopLog.Repeat _failures;
        // ----- client side -----
        private bool _mirrors;
        private uint _seq;                        // client: last delta sequence sent
        /// <summary>
        /// Client: deltas sent but not yet acknowledged, in send order, each paired with its Seq.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<uint, EconomyDeltaMsg>> _pending
            = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<uint, EconomyDeltaMsg>>();
        /// <summary>
        /// Sum of pending supply deltas per port and good; the key holds the port above bit 16 and
        /// the good in the low 16 bits, e.g. port 3, good 5 gives (3 &lt;&lt; 16) | 5 = 196613.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, float> _pendingStock = new System.Collections.Generic.Dictionary<long, float>();
        /// <summary>
        /// Client: the latest MarketPort the host sent for each port index; a message overwrites
        /// only the ports it carries.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, MarketPort> _hostPorts = new System.Collections.Generic.Dictionary<int, MarketPort>();
        /// <summary>
        /// The last host message that carried fx, kept so rates can be rebuilt when only the
        /// pending overlay changes.
        /// </summary>
        private EconomyStateMsg _hostFx;
        /// <summary>
        /// Ports to paint in the current pass; cleared at the start of each pass.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _repaint = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Ports with host data whose local market could not be resolved yet; Tick and later states
        /// retry them.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _unappliedPorts = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Prices as last painted per port, so a port whose inputs are unchanged skips
        /// RefreshMarket.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, MarketPrices> _prices = new System.Collections.Generic.Dictionary<int, MarketPrices>();
        /// <summary>
        /// Summed rate deltas of pending trades; any entries past the fourth are ignored.
        /// </summary>
        private readonly double[] _pendingRates = new double[4];
        /// <summary>
        /// Client: supply per port index copied at BeginTrade, compared in FinishTrade; buffers are
        /// reused while lengths match.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, float[]> _before =
            new System.Collections.Generic.Dictionary<int, float[]>();
        private int _tradeDepth;
        /// <summary>
        /// Economy Overhaul's cargo, shop and rate queues as read at BeginTrade.
        /// </summary>
        private double[] _cargoBefore, _shopsBefore, _ratesBefore;

        /// <summary>
        /// Returns the cached market per Port.ports index. Resolved entries are reused; null
        /// entries are looked up again only when the throttle has run out or the caller asks for a
        /// retry.
        /// </summary>
        private IslandMarket[] Markets(bool retryUnresolved = false)
        {
            float now = UnityEngine.Time.unscaledTime;
            // Reaching the retry time also pushes the next one ScanSecs ahead, so callers in the
            // same window do not retry again.
            bool retry = now >= _retryMissingAt;
            if (retry)
                _retryMissingAt = now + ScanSecs;
            retry |= retryUnresolved;
            Port[] ports = Port.ports;
            if (ports == null)
                return Array.Empty<IslandMarket>();
            // A new Port.ports array, compared by reference, resets both caches to its length.
            if (ports != _portsSeen)
            {
                _portsSeen = ports;
                _marketOwners = new Port[ports.Length];
                _markets = new IslandMarket[ports.Length];
            }
            for (int i = 0; i < ports.Length; ++i)
            {
                Port port = ports[i]; IslandMarket cached = _markets[i];
                // Unity's overloaded != treats a destroyed component as null, while
                // ReferenceEquals checks only for a truly unassigned slot. A destroyed component
                // therefore fails both tests and is always fetched again, and a never-found one is
                // fetched again only on retry.
                if (ReferenceEquals(port, _marketOwners[i]) && port != null
                    && (cached != null || (!retry && ReferenceEquals(cached, null))))
                    continue;
                _marketOwners[i] = port;
                _markets[i] = port != null ? port.GetComponent<IslandMarket>() : null;
            }
            return _markets;
        }

        /// <summary>
        /// Null for an index out of range, a missing market, or a market whose currentSupply is not
        /// set yet; every caller treats null as "this port cannot be addressed here".
        /// </summary>
        private static IslandMarket Market(IslandMarket[] markets, int port)
        {
            return port >= 0 && port < markets.Length && markets[port] != null
                && markets[port].currentSupply != null ? markets[port] : null;
        }

        // ----- host side: include economy changes in outgoing state messages -----

        public void Tick()
        {
            try
            {
                // Tick runs every frame, so nothing happens unless connected and either a markets
                // mode is active or ports still await a retry.
                if (_net.State != LinkState.Connected
                    || (!EconomyOverhaulCompat.MarketsOn && !BetterTradeBookCompat.Ready
                        && _unappliedPorts.Count == 0))
                    return; // Sync pumps every frame: nothing to do, and the port scan has a cost
                // A client retries unapplied ports at most once per ScanSecs: the Markets call
                // inside PaintMarkets moves _retryMissingAt forward when it fires.
                if (_net.Role == Role.Host)
                    TickHost();
                else if (_unappliedPorts.Count > 0
                    && UnityEngine.Time.unscaledTime >= _retryMissingAt
                    && GameState.playing && !GameState.currentlyLoading)
                {
                    // Retry ports the host snapshot could not yet address, without the full paint.
                    _repaint.Clear();
                    // CollectPendingTrades must run before PaintMarkets so the painted targets
                    // include this machine's unacknowledged trades.
                    _repaint.UnionWith(_unappliedPorts);
                    CollectPendingTrades();
                    if (PaintMarkets())
                        EconomyOverhaulCompat.RefreshTradeBook();
                }
            }
            catch (Exception ex) { Plugin.Logger.ReportError("[Markets] Tick failed", ex, ref _failures); }
        }

        /// <summary>
        /// Host side: once per ScanSecs, or right away when an acknowledgement is owed, drops
        /// departed clients and sends each ready client an EconomyStateMsg holding only what
        /// changed since its PeerView.
        /// </summary>
        private void TickHost()
        {
            if (!GameState.playing || GameState.currentlyLoading) return;
            float now = UnityEngine.Time.unscaledTime;
            if (now < _scanAt && _owesAck.Count == 0) return;
            _scanAt = now + ScanSecs;

            bool overhaul = BetterTradeBookCompat.Ready;
            // With the trade-book mode active, receivers must support virtual crew trade;
            // otherwise shared markets.
            uint[] receivers = _net.ReadyClientIds(overhaul
                ? ModFeatures.VirtualCrewTrade
                : ModFeatures.SharedMarkets);
            // Departed ids are collected first because removing keys while enumerating a
            // Dictionary throws; ack entries of clients without a view are cleaned as well.
            _gonePeers.Clear();
            foreach (uint id in _peers.Keys)
                if (Array.IndexOf(receivers, id) < 0) _gonePeers.Add(id);
            foreach (uint id in _ackByClient.Keys)
                if (Array.IndexOf(receivers, id) < 0 && !_peers.ContainsKey(id)) _gonePeers.Add(id);
            foreach (uint id in _gonePeers)
            {
                _peers.Remove(id);
                _ackByClient.Remove(id);
            }

            // With no receivers, owed acknowledgements are dropped.
            if (receivers.Length == 0)
            {
                _owesAck.Clear();
                return;
            }

            // A null fx or scores array never causes a send; the checks below require non-null.
            double[] fx = EconomyOverhaulCompat.ReadFx(out int day, out double[] rates,
                out double[] basis, out double[] smooth, out double[] closes);
            MarketEvent[] events = EconomyOverhaulCompat.ReadDemand(out double[] scores);
            IslandMarket[] markets = Markets();

            // Live ports are gathered once and shared by all receivers; each MarketPort holds a
            // reference to the market's supply array, not a copy.
            _livePorts.Clear();
            for (int p = 0; p < markets.Length; ++p)
            {
                IslandMarket market = Market(markets, p);
                if (market != null)
                    _livePorts.Add(new MarketPort
                    {
                        Port = (short)p,
                        Bonus = EconomyOverhaulCompat.MarketBonus(p),
                        Supply = market.currentSupply
                    });
            }

            foreach (uint id in receivers)
            {
                if (!_peers.TryGetValue(id, out PeerView view))
                {
                    view = new PeerView();
                    _peers[id] = view;
                }
                // FullAt starts at 0, so a new client gets a full state on its first pass and then
                // every FullSecs.
                bool resync = now >= view.FullAt;
                if (resync) view.FullAt = now + FullSecs;

                _portBuffer.Clear();
                // Changed must be called before resync is tested: it also refreshes the client's
                // snapshot, which a short-circuit on resync would leave stale.
                foreach (MarketPort live in _livePorts)
                    if (Changed(view, live.Port, live.Supply, live.Bonus) || resync)
                        _portBuffer.Add(live);

                bool sendFx = fx != null && (resync || !Same(view.Fx, fx));
                bool sendDemand = scores != null && (resync || !Same(view.Demand, scores));
                // Remove both reports and consumes the owed acknowledgement, which alone can force
                // a message with no data.
                bool owesAck = _owesAck.Remove(id);
                if (_portBuffer.Count == 0 && !sendFx && !sendDemand && !owesAck)
                    continue;

                // A client that never sent a delta gets AckSeq 0, which matches no pending Seq
                // because client Seqs start at 1.
                _ackByClient.TryGetValue(id, out uint ackSeq);
                EconomyStateMsg msg = new EconomyStateMsg
                {
                    AckSeq = ackSeq,
                    Ports = _portBuffer.ToArray(),
                    VanillaStock = overhaul
                };

                if (sendFx)
                {
                    msg.HasFx = true;
                    msg.FxDay = day;
                    msg.Rates = rates;
                    msg.Basis = basis;
                    msg.Smooth = smooth;
                    msg.Closes = closes;
                    view.Fx = fx;
                }
                if (sendDemand)
                {
                    msg.HasDemand = true;
                    msg.Events = events;
                    view.Demand = scores;
                }

                // Per-client snapshots count data as sent once queued, so reliable ordered
                // delivery is what keeps them accurate.
                _net.SendToPlayer(id, msg, LiteNetLib.DeliveryMethod.ReliableOrdered);
            }
            // Owed acknowledgements for ids not among the receivers are dropped here.
            _owesAck.Clear();
        }

        /// <summary>
        /// Keeps per port a snapshot of supply followed by the bonus in one extra slot (supply of 3
        /// goods gives a 4-slot array, bonus at [3]). A missing or wrongly sized snapshot is
        /// replaced and counts as changed, and any change overwrites it.
        /// </summary>
        private static bool Changed(PeerView view, int port, float[] supply, float bonus)
        {
            float[] snapshot;
            if (view.Ports.TryGetValue(port, out snapshot) && snapshot.Length == supply.Length + 1)
            {
                bool same = SameBits(snapshot[supply.Length], bonus);
                for (int i = 0; same && i < supply.Length; ++i)
                    same = SameBits(snapshot[i], supply[i]);
                if (same)
                    return false;
            }
            else
            {
                snapshot = new float[supply.Length + 1];
                view.Ports[port] = snapshot;
            }
            Array.Copy(supply, snapshot, supply.Length);
            snapshot[supply.Length] = bonus;
            return true;
        }

        // Messages forward floats bit-for-bit, so NaN compares equal to itself: a float != float
        // element test would call a NaN price "changed" on every message, every second.
        private static bool SameBits(float a, float b) => a == b || (float.IsNaN(a) && float.IsNaN(b));

        /// <summary>
        /// Null arrays or different lengths count as different, so the first comparison against an
        /// unset view always sends.
        /// </summary>
        private static bool Same(double[] a, double[] b)
        {
            if (a == null || b == null || a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; ++i)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        // A client's own purchases and sales arrive here; they reach every other player through
        // the next periodic economy state rather than being relayed on purchase.
        public void OnEconomyDelta(EconomyDeltaMsg msg, LiteNetLib.NetPeer fromPeer)
        {
            try
            {
                // Only a host with markets on accepts deltas, and only from peers advertising
                // shared markets; an unknown peer id of 0 is ignored.
                if (_net.Role != Role.Host || !EconomyOverhaulCompat.MarketsOn
                    || (_net.FeaturesOf(fromPeer) & ModFeatures.SharedMarkets) == 0) return;
                uint peerId = _net.PlayerNetIdForPeer(fromPeer);
                if (peerId == 0) return;
                // The Seq is recorded before the changes are applied, so a delta is acknowledged
                // even if some of its entries are skipped as out of range.
                _ackByClient[peerId] = msg.Seq;
                _owesAck.Add(peerId);
                System.Collections.Generic.HashSet<int> touched = new System.Collections.Generic.HashSet<int>();
                // A delta with no stock changes skips the port lookup.
                IslandMarket[] markets = msg.Changes.Length != 0 ? Markets(retryUnresolved: true)
                    : Array.Empty<IslandMarket>();
                foreach (MarketChange c in msg.Changes)
                {
                    IslandMarket m = Market(markets, c.Port);
                    if (m != null && c.Good >= 0 && c.Good < m.currentSupply.Length)
                    {
                        m.currentSupply[c.Good] += c.Delta;
                        touched.Add(c.Port);
                        EconomyOverhaulCompat.CheckDemand(c.Port, c.Good);
                    }
                }
                // Each touched port is refreshed once, however many of its goods changed.
                foreach (int p in touched)
                    EconomyOverhaulCompat.RefreshMarket(Market(markets, p));
                EconomyOverhaulCompat.AddFx(msg.Cargo, msg.Shops, msg.Rates);
                EconomyOverhaulCompat.RefreshTradeBook();
            }
            catch (Exception ex) { Plugin.Logger.LogWarning("[Markets] OnEconomyDelta: " + ex.Message); }
        }

        // ----- client side: apply host state -----

        public void OnEconomyState(EconomyStateMsg msg)
        {
            try
            {
                // A vanilla-stock message needs the host's virtual crew trade feature; any other
                // needs markets on here and the host's shared markets feature.
                if (_net.Role != Role.Client || (msg.VanillaStock
                        ? (_net.HostModFeatures & ModFeatures.VirtualCrewTrade) == 0
                        : !EconomyOverhaulCompat.MarketsOn
                          || (_net.HostModFeatures & ModFeatures.SharedMarkets) == 0))
                    return;
                // Mirroring turns on with the first accepted message, but a vanilla-stock message
                // turns it on only when the trade book compat is ready.
                if (!_mirrors && (!msg.VanillaStock || BetterTradeBookCompat.Ready))
                {
                    _mirrors = true;
                    Plugin.Logger.LogInfo("[Markets] the host shares Economy Overhaul's markets; this machine's market simulation is off");
                }

                _repaint.Clear();
                bool ratesTouched = false;
                // Acknowledged deltas leave the overlay, so their ports are repainted; e.g.
                // pending Seqs 1, 2, 3 with AckSeq 2 drop 1 and 2 and keep 3 painted on top.
                foreach (System.Collections.Generic.KeyValuePair<uint, EconomyDeltaMsg> pending in _pending)
                    if (pending.Key <= msg.AckSeq)
                    {
                        foreach (MarketChange change in pending.Value.Changes)
                            _repaint.Add(change.Port);
                        ratesTouched |= pending.Value.Rates.Length != 0;
                    }
                _pending.RemoveAll(p => p.Key <= msg.AckSeq);
                foreach (MarketPort port in msg.Ports)
                {
                    _hostPorts[port.Port] = port;
                    _repaint.Add(port.Port);
                }
                if (msg.HasFx) _hostFx = msg;
                // Ports that failed before get another try in this pass.
                _repaint.UnionWith(_unappliedPorts);
                CollectPendingTrades();
                bool applied = PaintMarkets();

                // Our own unacknowledged trades stay in the overlay on top of the host's rates.
                if (_hostFx != null && (msg.HasFx || ratesTouched))
                {
                    // The host arrays are cloned so that adding the pending rates, and anything
                    // WriteFx does with its arrays, leave _hostFx untouched for the next rebuild.
                    double[] rates = (double[])_hostFx.Rates.Clone();
                    for (int i = 0; i < rates.Length && i < _pendingRates.Length; ++i)
                        rates[i] += _pendingRates[i];
                    EconomyOverhaulCompat.WriteFx(_hostFx.FxDay, rates, (double[])_hostFx.Basis.Clone(),
                        (double[])_hostFx.Smooth.Clone(), (double[])_hostFx.Closes.Clone());
                }

                if (msg.HasDemand)
                    EconomyOverhaulCompat.WriteDemand(msg.Events);
                // The trade book is refreshed only when something it shows may have changed.
                if ((applied || msg.HasFx || msg.HasDemand) || ratesTouched)
                    EconomyOverhaulCompat.RefreshTradeBook();
            }
            catch (Exception ex) { Plugin.Logger.LogWarning("[Markets] OnEconomyState: " + ex.Message); }
        }

        // Our own guaranteed, unacknowledged purchases stay painted over the host's snapshot.
        private void CollectPendingTrades()
        {
            // Rebuilt from scratch on each call, so acknowledged trades drop out as soon as
            // _pending loses them.
            _pendingStock.Clear();
            Array.Clear(_pendingRates, 0, _pendingRates.Length);
            foreach (System.Collections.Generic.KeyValuePair<uint, EconomyDeltaMsg> pending in _pending)
            {
                foreach (MarketChange change in pending.Value.Changes)
                {
                    // The ushort cast keeps the good within the low 16 bits, so a negative good
                    // cannot spill into the port bits.
                    long key = ((long)change.Port << 16) | (ushort)change.Good;
                    float sum;
                    _pendingStock.TryGetValue(key, out sum);
                    _pendingStock[key] = sum + change.Delta;
                }
                for (int i = 0; i < _pendingRates.Length && i < pending.Value.Rates.Length; ++i)
                    _pendingRates[i] += pending.Value.Rates[i];
            }
            // A guaranteed crew trade still in flight is painted the same way while the overlay holds it.
            foreach (TradePurchaseMsg t in CoopProfile.CargoTrades.Pending)
            {
                // Only crew trades the overlay currently holds are counted; a null
                // ItemSync.Instance yields null, which is not true, so the trade is skipped.
                if (ItemSync.Instance?.OverlayCargoTrade(t) != true)
                    continue;
                foreach (TradeMarketEffect m in t.Market)
                {
                    long key = ((long)m.Port << 16) | (ushort)m.Good;
                    float sum;
                    _pendingStock.TryGetValue(key, out sum);
                    _pendingStock[key] = sum + m.Supply;
                }
                if (t.Overhaul != null)
                    for (int i = 0; i < _pendingRates.Length && i < t.Overhaul.Rates.Length; ++i)
                        _pendingRates[i] += t.Overhaul.Rates[i];
            }
        }

        /// <summary>
        /// Writes host supply plus pending deltas into each port in _repaint and refreshes prices
        /// only where something changed; returns whether any port was repainted.
        /// </summary>
        private bool PaintMarkets()
        {
            if (_repaint.Count == 0)
                return false;
            IslandMarket[] markets = Markets();
            bool applied = false;
            foreach (int p in _repaint)
            {
                MarketPort port;
                // A port the host has never described is left alone.
                if (!_hostPorts.TryGetValue(p, out port) || port.Supply == null)
                    continue;
                IslandMarket market = Market(markets, p);
                if (market == null)
                {
                    // An unresolved port is remembered for the retry paths instead of being
                    // dropped.
                    _unappliedPorts.Add(p);
                    continue;
                }
                _unappliedPorts.Remove(p);
                bool supplyChanged = false;
                // Only goods present on both sides are written.
                int goods = Math.Min(market.currentSupply.Length, port.Supply.Length);
                for (int i = 0; i < goods; ++i)
                {
                    float target = port.Supply[i];
                    float pending;
                    // E.g. host supply 10 with a pending purchase of -2 paints 8.
                    if (_pendingStock.Count != 0 && _pendingStock.TryGetValue(((long)port.Port << 16) | (ushort)i, out pending))
                        target += pending;
                    // Writing only on a bit difference keeps supplyChanged false when the host
                    // merely resent the same numbers.
                    if (!SameBits(market.currentSupply[i], target))
                    {
                        market.currentSupply[i] = target;
                        supplyChanged = true;
                    }
                }
                // A NaN bonus means the host sent none for this port.
                bool bonusChanged = !float.IsNaN(port.Bonus)
                    && EconomyOverhaulCompat.SetMarketBonus(p, port.Bonus);
                MarketPrices current = MarketPrices.Capture(market, p);
                MarketPrices displayed;
                // A missing entry gives a default struct whose null Market fails Matches, so the
                // port is repainted.
                _prices.TryGetValue(p, out displayed);
                if (supplyChanged || bonusChanged || !displayed.Matches(current))
                {
                    if (!EconomyOverhaulCompat.MarketsOn)
                    {
                        // Without the overhaul the game's own price report repaints the port.
                        market.UpdateSelfPriceReportForPlayer();
                        EconomyUI.instance?.RefreshPage();
                    }
                    else if (EconomyOverhaulCompat.RefreshMarket(market))
                    {
                        MarketPrices painted = MarketPrices.Capture(market, p);
                        // The previously saved stock array is passed in for reuse when its length
                        // still fits.
                        painted.SaveStock(displayed.Stock);
                        _prices[p] = painted;
                    }
                    else
                        _prices.Remove(p);
                    applied = true;
                }
            }
            return applied;
        }

        // A crew trade holds its host snapshot only while every effect resolves here: a port that
        // cannot address its good stays an overlay until the next resync paints it (ADR-0076).
        internal bool TradeMarketsReady(TradeMarketEffect[] effects)
        {
            // A trade with no market effects is always ready.
            if (effects.Length == 0)
                return true;
            // Lookups are retried now, so a market that appeared since the last throttled scan
            // counts.
            IslandMarket[] markets = Markets(retryUnresolved: true);
            foreach (TradeMarketEffect effect in effects)
            {
                IslandMarket market = Market(markets, effect.Port);
                if (market == null || effect.Good < 0 || effect.Good >= market.currentSupply.Length)
                    return false;
            }
            return true;
        }

        // The overlay's twin of OnEconomyDelta: applies a crew trade's market effects without a
        // sequence number or relay.
        internal void ApplyCargoTrade(TradeMarketEffect[] effects, EconomyDeltaMsg overhaul)
        {
            IslandMarket[] markets = Markets();
            foreach (TradeMarketEffect effect in effects)
            {
                IslandMarket market = Market(markets, effect.Port);
                market.currentSupply[effect.Good] += effect.Supply;
                market.debugTotalGoodsTraded += effect.Traded;
            }
            if (overhaul == null)
                return;
            foreach (TradeMarketEffect effect in effects)
                EconomyOverhaulCompat.CheckDemand(effect.Port, effect.Good);
            EconomyOverhaulCompat.AddFx(overhaul.Cargo, overhaul.Shops, overhaul.Rates);
            _scanAt = 0f; // scan again on the next tick
        }

        /// <summary>
        /// Sends each touched port's whole current supply once, with a NaN bonus that PaintMarkets
        /// reads as no bonus, to peers with virtual crew trade.
        /// </summary>
        internal void SendCargoTradeMarkets(TradeMarketEffect[] effects)
        {
            if (effects.Length == 0)
                return;
            IslandMarket[] markets = Markets();
            System.Collections.Generic.List<MarketPort> ports = new System.Collections.Generic.List<MarketPort>();
            System.Collections.Generic.HashSet<int> done = new System.Collections.Generic.HashSet<int>();
            foreach (TradeMarketEffect effect in effects)
            {
                // HashSet.Add returns false for a port already sent, so repeated effects on one
                // port send it once.
                if (!done.Add(effect.Port))
                    continue;
                IslandMarket market = Market(markets, effect.Port);
                if (market == null)
                    continue;
                ports.Add(new MarketPort { Port = effect.Port, Supply = market.currentSupply, Bonus = float.NaN });
                try { market.UpdateSelfPriceReportForPlayer(); }
                catch (Exception ex) { Plugin.Logger.LogWarning("[Markets] trade prices: " + ex.Message); }
            }
            // No pending entry: the host echo carries no new delta id, and the trade's own
            // acknowledgement is what clears the overlay entry.
            _net.SendMod(new EconomyStateMsg { VanillaStock = true, Ports = ports.ToArray() },
                ModFeatures.VirtualCrewTrade, LiteNetLib.DeliveryMethod.ReliableOrdered, null);
        }

        // ----- client side: be the host's market simulation -----

        internal void BeginTrade()
        {
            if (_tradeDepth > 0)
            {
                ++_tradeDepth;
                return;
            }
            if (!Mirrors)
                return;
            IslandMarket[] markets = Markets(retryUnresolved: true);
            for (int p = 0; p < markets.Length; ++p)
            {
                IslandMarket m = markets[p];
                if (m == null || m.currentSupply == null)
                    continue;
                float[] snapshot;
                if (!_before.TryGetValue(p, out snapshot) || snapshot.Length != m.currentSupply.Length)
                    _before[p] = snapshot = new float[m.currentSupply.Length];
                Array.Copy(m.currentSupply, snapshot, snapshot.Length);
            }
            EconomyOverhaulCompat.ReadFxQueues(out _cargoBefore, out _shopsBefore, out _ratesBefore);
            _tradeDepth = 1;
        }

        internal void EndTrade()
        {
            // Only the outermost finish produces a delta; it is added to _pending before it is
            // broadcast, so a host reply can never outrun it.
            EconomyDeltaMsg msg = FinishTrade();
            if (msg == null) return;
            // Pre-increment makes the first Seq 1, so a default AckSeq of 0 acknowledges nothing.
            msg.Seq = ++_seq;
            _pending.Add(new System.Collections.Generic.KeyValuePair<uint, EconomyDeltaMsg>(msg.Seq, msg));
            _net.Broadcast(msg, LiteNetLib.DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Decrements the depth and, at the outermost level, returns per-good supply differences
        /// and fx queue differences, or null when nothing changed or mirroring ended mid-trade.
        /// </summary>
        internal EconomyDeltaMsg FinishTrade()
        {
            if (_tradeDepth == 0 || --_tradeDepth > 0)
                return null;
            if (!Mirrors)
                return null;

            System.Collections.Generic.List<MarketChange> changes = new System.Collections.Generic.List<MarketChange>();
            IslandMarket[] markets = Markets(retryUnresolved: true);
            for (int p = 0; p < markets.Length; ++p)
            {
                IslandMarket m = markets[p];
                float[] snapshot;
                // Ports without a snapshot from BeginTrade are skipped.
                if (m == null || m.currentSupply == null || !_before.TryGetValue(p, out snapshot))
                    continue;

                int goods = Math.Min(snapshot.Length, m.currentSupply.Length);
                for (int g = 0; g < goods; ++g)
                {
                    // E.g. 12 before and 9 after gives a delta of -3; exact zero deltas are
                    // omitted.
                    float delta = m.currentSupply[g] - snapshot[g];
                    if (delta != 0f)
                        changes.Add(new MarketChange { Port = (short)p, Good = (short)g, Delta = delta });
                }
            }

            EconomyOverhaulCompat.ReadFxQueues(out double[] cargoAfter, out double[] shopsAfter, out double[] ratesAfter);
            EconomyDeltaMsg msg = new EconomyDeltaMsg
            {
                Changes = changes.ToArray(),
                Cargo = Difference(cargoAfter, _cargoBefore),
                Shops = Difference(shopsAfter, _shopsBefore),
                Rates = Difference(ratesAfter, _ratesBefore)
            };
            return msg.Changes.Length != 0 || msg.Cargo.Length != 0 || msg.Shops.Length != 0 || msg.Rates.Length != 0 ? msg : null;
        }

        /// <summary>
        /// Element-wise after minus before, e.g. {5, 2} and {5, 1} give {0, 1}; missing inputs,
        /// different lengths or no change give an empty array, which callers test by Length.
        /// </summary>
        private static double[] Difference(double[] after, double[] before)
        {
            if (after == null || before == null || after.Length != before.Length) return new double[0];
            double[] delta = new double[after.Length];
            bool changed = false;
            for (int i = 0; i < after.Length; ++i)
            {
                delta[i] = after[i] - before[i];
                changed |= delta[i] != 0;
            }
            return changed ? delta : new double[0];
        }

        /// <summary>
        /// Resets host and client state alike; zero timers make the next tick scan and retry at
        /// once, and a zero depth abandons any open trade.
        /// </summary>
        public void Clear()
        {
            _peers.Clear();
            _ackByClient.Clear();
            _owesAck.Clear();
            _scanAt = 0f;
            _livePorts.Clear();
            _portBuffer.Clear();
            _gonePeers.Clear();
            if (_mirrors) Plugin.Logger.LogInfo("[Markets] session over; this machine's market simulation is back on");
            _mirrors = false;
            _seq = 0;
            _pending.Clear();
            _pendingStock.Clear();
            _hostPorts.Clear();
            _hostFx = null;
            _repaint.Clear();
            _unappliedPorts.Clear();
            _prices.Clear();
            _tradeDepth = 0;
            _before.Clear();
            _portsSeen = null;
            _marketOwners = Array.Empty<Port>();
            _markets = Array.Empty<IslandMarket>();
            _retryMissingAt = 0f;
        }

        /// <summary>
        /// One client's last-sent data: supply snapshots with bonus per port, fx and demand arrays,
        /// and the time of its next full resend.
        /// </summary>
        private sealed class PeerView
        {
            public readonly System.Collections.Generic.Dictionary<int, float[]> Ports
                = new System.Collections.Generic.Dictionary<int, float[]>();
            public double[] Fx, Demand;
            public float FullAt;
        }

        /// <summary>
        /// Everything the displayed prices of one port depend on, captured to tell whether a
        /// repaint would change what the player sees.
        /// </summary>
        private struct MarketPrices
        {
            public static MarketPrices Capture(IslandMarket market, int port)
            {
                // The report for this port is read from the market's knownPrices at the same
                // index; an index past the end gives null.
                PriceReport[] reports = market.knownPrices;
                DebugMarketTracker debug = DebugMarketTracker.instance;
                return new MarketPrices
                {
                    Market = market,
                    Report = reports != null && port < reports.Length ? reports[port] : null,
                    Cap = market.goodsSoftCapOverride,
                    Limit = market.supplyPurchaseLimit,
                    DefaultCap = DebugMarketTracker.goodsAmountSoftCap,
                    Positive = debug != null ? debug.positivePriceMult : float.NaN,
                    Negative = debug != null ? debug.negativePriceMult : float.NaN
                };
            }

            public bool Matches(MarketPrices current)
            {
                // A missing, unapproved or other-day report fails the match, so such a port is
                // repainted; so does any change in caps, multipliers or stock.
                if (Market != current.Market || Report != current.Report || Report == null || !Report.approved || Report.day != GameState.day
                    || Cap != current.Cap || Limit != current.Limit
                    || DefaultCap != current.DefaultCap || Positive != current.Positive
                    || Negative != current.Negative || Stock.Length != current.Market.currentSupply.Length)
                    return false;
                for (int i = 0; i < Stock.Length; ++i)
                    if (!SameBits(Stock[i], current.Market.currentSupply[i]))
                        return false;
                return true;
            }

            public void SaveStock(float[] buffer)
            {
                float[] supply = Market.currentSupply;
                // Reuses the given buffer when its length matches the supply, otherwise allocates,
                // then copies the current supply into it.
                Stock = buffer != null && buffer.Length == supply.Length ? buffer : new float[supply.Length];
                Array.Copy(supply, Stock, Stock.Length);
            }

            public IslandMarket Market;
            public PriceReport Report;
            public float Cap, Limit, DefaultCap, Positive, Negative;
            public float[] Stock;
        }
    }
}
