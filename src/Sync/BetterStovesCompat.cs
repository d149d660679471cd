/*
 * Makes a soup-pouring mod work in co-op. On a client, patched Fill and Ladle calls are blocked
 * and sent to the host as pour requests. The host resolves both vessels, runs the mod's own
 * method, and broadcasts the filled mug's numbers from the Fill postfix. Clients queue incoming
 * mug states and retry them from Tick until the mug resolves. The host keeps unresolved pours in a
 * table keyed by actor and request id, and a ledger records every settled request so that repeats
 * are dropped. Init must run before ApplyPatches. A second class syncs the oven door: clients send
 * toggle requests, the host swings the door, and door state travels as a byte from Capture to
 * Apply.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using LiteNetLib;
using UnityEngine;
using SailwindCoop.Net;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync
{
    /// <summary>Better Stoves integration: host-run soup pours and SoupMug state sync.</summary>
    public static class BetterStovesCompat
    {
        /// <summary>
        /// Plugin id looked up in Chainloader.PluginInfos, both here and by the door class below.
        /// </summary>
        public const string Guid = "com.alsatra.sailwind.betterstoves";
        /// <summary>
        /// When this plugin is present and its instance is enabled, its SoupMug type is used and
        /// the feature flag becomes VittlesSoup.
        /// </summary>
        internal const string VittlesGuid = "com.alsatra.sailwind.vittles";
        const string AssemblyName = "BetterStoves";
        /// <summary>
        /// Capacity and timeout handed to the client's pending mug-state queue, which is fed
        /// Time.unscaledTime stamps.
        /// </summary>
        const int MaxPending = 64;
        const float PendingTimeout = 15f;
        /// <summary>
        /// Cap on the host's waiting pours; a new request beyond it is refused with a notice
        /// instead of queued.
        /// </summary>
        const int MaxWaitingPours = 64;

        // --- reflection ---
        static Type _soupMugType;
        static MethodInfo _fillMethod;   // static void Fill(ShipItemSoup, ShipItemBottle)
        static MethodInfo _ladle;        // static void Ladle(ShipItemSoup, ShipItemSoup)
        /// <summary>
        /// The five float members of SoupMug, read by Capture and written by TryApply; Init only
        /// enables sync if every one resolves as a float.
        /// </summary>
        static FieldInfo _fFood, _fVit, _fProt, _fHeat, _fSpoil;

        /// <summary>
        /// True once the plugin is found, even if its members later fail to resolve.
        /// </summary>
        public static bool IsInstalled { get; private set; }
        /// <summary>
        /// True only when Fill is a static void method and all five fields resolve as floats; a
        /// patching failure sets it back to false.
        /// </summary>
        public static bool SyncEnabled { get; private set; }

        static bool _applying; // our own writes must not come back around as local edits
        /// <summary>
        /// Per-actor ledger of pour request ids already settled, whether run or refused; TryBegin
        /// succeeds once per id, and TryGet lets OnVittlesPour drop repeats.
        /// </summary>
        static readonly OperationLedger<object> AppliedPours = new OperationLedger<object>();
        /// <summary>
        /// Set by Init when the Vittles plugin is enabled; it switches the feature flag and makes
        /// it wait on VittlesCompat.Ready.
        /// </summary>
        static bool _usesVittles;
        /// <summary>
        /// Drops any queued mug state for that instance id.
        /// </summary>
        internal static void ClearPending(int instanceId) => _pending.Remove(instanceId);
        /// <summary>
        /// Removes every waiting pour of that actor; actor 0 is never stored, because OnVittlesPour
        /// rejects it.
        /// </summary>
        internal static void ForgetActor(uint actor) { if (actor != 0 && _waitingPours.Count > 0) ItemOperationWaiting.RemoveActor(_waitingPours, actor); }

        static CoopNet Net => CoopBehaviour.Instance?.Net;
        static bool Host => Net?.Role == Role.Host;
        /// <summary>
        /// Needs a non-None feature and a running coop session; a client also needs the host to
        /// advertise the same feature bit.
        /// </summary>
        static bool Active => (Feature & (ModFeatures.BetterStoves | ModFeatures.VittlesSoup)) != 0
            && (CoopBehaviour.Instance?.PlayingCoop ?? false) && (Host || (Net.HostModFeatures & Feature) != 0);
        /// <summary>
        /// Example: sync is enabled and Vittles is in use, but VittlesCompat is not Ready, so this
        /// yields None, Active is false and the door class stands down too.
        /// </summary>
        internal static ModFeatures Feature => SyncEnabled && (!_usesVittles || VittlesCompat.Ready)
            ? (_usesVittles ? ModFeatures.VittlesSoup : ModFeatures.BetterStoves)
            : ModFeatures.None;

        /// <summary>
        /// Clears all reflection results and queues first, so a repeat call starts from nothing.
        /// </summary>
        public static void Init()
        {
            IsInstalled = false; SyncEnabled = false; _usesVittles = false;
            _soupMugType = null;
            _ladle = null; _fillMethod = null; _fSpoil = _fHeat = _fProt = _fVit = _fFood = null;
            _pending.Clear(); _waitingPours.Clear(); _waitingPourScratch.Clear();
            try
            {
                // Without the plugin, IsInstalled stays false and every feature stays off.
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info == null) return;
                IsInstalled = true;

                // Takes the assembly from the plugin instance, falling back to a search of loaded
                // assemblies by name.
                var asm = info.Instance != null ? info.Instance.GetType().Assembly : null;
                if (asm == null)
                    asm = System.Linq.Enumerable.FirstOrDefault(AppDomain.CurrentDomain.GetAssemblies(),
                        a => a.GetName().Name == AssemblyName);

                // Ladle is optional; without it, ladle requests are refused on the host as
                // unavailable and no ladle prefix is installed.
                var plugin = asm != null ? asm.GetType("BetterStoves.GalleyRangePlugin") : null;
                if (plugin != null)
                    _ladle = AccessTools.Method(plugin, "Ladle",
                        new Type[] { typeof(ShipItemSoup), typeof(ShipItemSoup) });

                // With Vittles enabled, SoupMug comes from the Vittles assembly, while Ladle still
                // comes from BetterStoves.
                if (Chainloader.PluginInfos.TryGetValue(VittlesGuid, out var vittles)
                    && vittles?.Instance != null && vittles.Instance.enabled)
                {
                    _usesVittles = true;
                    _soupMugType = vittles.Instance.GetType().Assembly.GetType("Vittles.SoupMug");
                }
                else
                {
                    _soupMugType = asm != null ? asm.GetType("BetterStoves.SoupMug") : null;
                }
                if (_soupMugType != null)
                {
                    _fillMethod = AccessTools.Method(_soupMugType, "Fill",
                        new Type[] { typeof(ShipItemSoup), typeof(ShipItemBottle) });
                    _fFood = AccessTools.Field(_soupMugType, "foodPerUnit");
                    _fVit = AccessTools.Field(_soupMugType, "vitPerUnit");
                    _fProt = AccessTools.Field(_soupMugType, "protPerUnit");
                    _fHeat = AccessTools.Field(_soupMugType, "heat");
                    _fSpoil = AccessTools.Field(_soupMugType, "spoil");
                }

                // A field of another type would make the float casts in Capture throw, so every
                // member is checked here.
                SyncEnabled = _fillMethod != null && _fillMethod.IsStatic
                    && _fillMethod.ReturnType == typeof(void)
                    && _fFood != null && _fFood.FieldType == typeof(float)
                    && _fVit != null && _fVit.FieldType == typeof(float)
                    && _fProt != null && _fProt.FieldType == typeof(float)
                    && _fHeat != null && _fHeat.FieldType == typeof(float)
                    && _fSpoil != null && _fSpoil.FieldType == typeof(float);

                if (SyncEnabled)
                    Plugin.Logger.LogInfo("[BetterStovesCompat] BetterStoves detected; SoupMug sync enabled.");
                else
                    Plugin.Logger.LogWarning(
                        "[BetterStovesCompat] BetterStoves detected, but SoupMug members did not resolve.");
            }
            catch (Exception ex)
            {
                // A throw during detection leaves IsInstalled as already set but turns sync off.
                SyncEnabled = false;
                Plugin.Logger.LogWarning("[BetterStovesCompat] Detection threw: " + ex.Message);
            }
        }

        /// <summary>
        /// Patches nothing unless Init enabled sync.
        /// </summary>
        public static void ApplyPatches(Harmony harmony)
        {
            if (!SyncEnabled || _fillMethod == null) return;
            try
            {
                // The prefix forwards a client's pour to the host; the postfix ships the
                // finished mug from the host once the fill has run.
                harmony.Patch(_fillMethod,
                    prefix: new HarmonyMethod(typeof(BetterStovesCompat), nameof(BeforeMugFill)),
                    postfix: new HarmonyMethod(typeof(BetterStovesCompat), nameof(PostFill)));
                // Ladle gets only the prefix: PostFill expects a bottle as the second argument,
                // and a ladle's target is a soup item, so its result relies on the operation
                // capture in TryExecutePour.
                if (_ladle != null)
                    harmony.Patch(_ladle,
                        prefix: new HarmonyMethod(typeof(BetterStovesCompat), nameof(BeforeLadle)));
            }
            catch (Exception ex)
            {
                // With sync off, Active is false, so any patch already applied lets pours run
                // locally, because ForwardPour returns true.
                SyncEnabled = false;
                Plugin.Logger.LogWarning("[BetterStovesCompat] Patching threw: " + ex.Message);
            }
        }

        /// <summary>
        /// Client-side mug states keyed by instance id, held until TryApply succeeds or the queue
        /// drops them.
        /// </summary>
        static readonly PendingItemStateQueue<SoupMugStateMsg> _pending =
            new PendingItemStateQueue<SoupMugStateMsg>(MaxPending, PendingTimeout);
        /// <summary>
        /// A host-side pour whose vessels are not yet resolvable; Waited counts only time while
        /// gameplay runs.
        /// </summary>
        sealed class WaitingPour
        {
            public uint Actor;
            public VittlesPourRequestMsg Msg;
            public float Waited;
        }
        /// <summary>
        /// The key holds the actor in the high 32 bits and the request id in the low 32; actor 3
        /// with request 7 gives 0x0000000300000007.
        /// </summary>
        static readonly Dictionary<ulong, WaitingPour> _waitingPours =
            new Dictionary<ulong, WaitingPour>();
        /// <summary>
        /// Snapshot of the waiting pours, so TickWaitingPours can iterate while executing or
        /// refusing a pour removes entries from the dictionary.
        /// </summary>
        static readonly List<WaitingPour> _waitingPourScratch = new List<WaitingPour>();

        /// <summary>
        /// Clears session state but keeps reflection results and SyncEnabled; the request counter
        /// restarts, so the next request id is 1.
        /// </summary>
        public static void Reset()
        {
            _applying = false;
            _pending.Clear();
            _waitingPours.Clear();
            _waitingPourScratch.Clear();
            _nextPendingPoll = 0f;
            _nextPourRetry = 0f;
            _nextPour = 0;
            AppliedPours.Clear();
        }

        static float _nextPendingPoll;
        /// <summary>
        /// Client retry interval for pending mug states, in unscaled seconds.
        /// </summary>
        const float PendingPollInterval = 0.25f;
        /// <summary>
        /// Host retry interval for waiting pours, in unscaled seconds.
        /// </summary>
        const float PourRetryInterval = 0.1f;
        /// <summary>
        /// Running-gameplay seconds a waiting pour may sit before it is refused.
        /// </summary>
        const float WaitingPourTimeoutSeconds = 5f;
        static float _nextPourRetry;
        /// <summary>
        /// Pre-incremented on each send, so request ids start at 1.
        /// </summary>
        static uint _nextPour;
        static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>Retries waiting pours on the host and pending mug states on clients.</summary>
        public static void Tick()
        {
            Tick(Time.deltaTime);
        }
        /// <summary>
        /// The host only works through waiting pours; a client drains its pending queue at most
        /// once every 0.25 s of unscaled time.
        /// </summary>
        public static void Tick(float dt)
        {
            if (!Active) return;
            if (Host)
            {
                TickWaitingPours(dt);
                return;
            }
            if (_pending.Count == 0) return;
            float now = Time.unscaledTime;
            if (now < _nextPendingPoll) return;
            _nextPendingPoll = now + PendingPollInterval;
            // Drain hands each queued message to TryApply.
            _pending.Drain(now, TryApply);
        }

        // -----------------------------------------------------------------------------------------
        // Capture + apply
        // -----------------------------------------------------------------------------------------

        // ---------------------------------------------------- client forwards the gesture ---

        static bool BeforeMugFill(ShipItemSoup __0, ShipItemBottle __1)
            => ForwardPour(__0, __1, false);
        /// <summary>
        /// As Harmony prefixes, these return false to skip the mod's own method; __0 and __1 bind
        /// its first and second arguments by position.
        /// </summary>
        static bool BeforeLadle(ShipItemSoup __0, ShipItemSoup __1)
            => ForwardPour(__0, __1, true);

        /// <summary>
        /// Returns true to let the original pour run, and false to suppress it on a client.
        /// </summary>
        static bool ForwardPour(ShipItemSoup source, ShipItem vessel, bool ladle)
        {
            // Only a client forwards; the host, or a session without the feature, pours locally.
            if (!Active || Host) return true;
            try
            {
                var sync = ItemSync.Instance;
                // Both vessels must be shared items; otherwise the player gets a notice and
                // nothing pours.
                if (sync == null || !sync.IsRemoteSimulationItem(source) || !sync.IsRemoteSimulationItem(vessel))
                {
                    CoopBehaviour.Notice("Both vessels must be shared before pouring.");
                    return false;
                }
                var src = source.GetComponent<SaveablePrefab>();
                var dst = vessel.GetComponent<SaveablePrefab>();
                // A vessel without a SaveablePrefab blocks the pour silently.
                if (src == null || dst == null) return false;

                // The request carries no amounts; the host checks and runs the pour.
                sync.PrepareHostItemAction(source, vessel);
                // Only ids and the ladle flag travel; the host reads the contents from its own
                // items.
                Net.SendMod(new VittlesPourRequestMsg
                {
                    RequestId = ++_nextPour,
                    PotId = src.instanceId, MugId = dst.instanceId,
                    Ladle = ladle
                }, Feature, DeliveryMethod.ReliableOrdered);
            }
            catch (Exception ex) { Plugin.Logger.LogWarning("[BetterStovesCompat] Vittles pour: " + ex.Message); }
            // The client never pours locally, even after an exception; its mug changes only
            // through the host's broadcast state.
            return false;
        }

        // -------------------------------------------------------------- host runs it -------

        internal static void OnVittlesPour(VittlesPourRequestMsg msg, NetPeer peer)
        {
            // Only the host handles requests, and only from a peer that has the same feature.
            if (!Host || !Active || (Net.FeaturesOf(peer) & Feature) == 0) return;
            uint actor = Net.PlayerNetIdForPeer(peer);
            // Actor 0 is an unknown peer; a request already settled is ignored, so a resent
            // duplicate does nothing.
            if (actor == 0 || AppliedPours.TryGet(actor, msg.RequestId, out _)) return;
            ulong key = (ulong)actor << 32 | msg.RequestId;
            // A repeat of a request still waiting reuses the stored message.
            if (_waitingPours.TryGetValue(key, out var waiting)) msg = waiting.Msg;
            // Three outcomes: run now, refuse now with a reason, or wait for the vessels to
            // resolve.
            if (TryExecutePour(actor, key, msg, out string unavailable))
            {
                _waitingPours.Remove(key);
                return;
            }
            if (unavailable != null) { FinishUnavailablePour(actor, key, msg, unavailable); return; }
            // Only a new key is subject to the cap; a request already waiting stays in the table.
            if (!_waitingPours.ContainsKey(key) && _waitingPours.Count >= MaxWaitingPours)
            {
                FinishUnavailablePour(actor, key, msg, "Too many pour requests are waiting on the host.");
                return;
            }
            if (!_waitingPours.ContainsKey(key)) _waitingPours[key] = new WaitingPour { Actor = actor, Msg = msg };
        }

        /// <summary>
        /// Waited grows only while timeScale is above zero and the game is not loading, so a pause
        /// cannot time out a pour. Example: at steady play, once 5 s have passed, the next retry
        /// refuses the pour with a notice.
        /// </summary>
        static void TickWaitingPours(float dt)
        {
            if (_waitingPours.Count == 0) return;
            bool gameplayRunning = Time.timeScale > 0f && !GameState.currentlyLoading;
            if (gameplayRunning && dt > 0f)
                foreach (var pending in _waitingPours.Values)
                    if (pending != null) pending.Waited += dt;
            float now = Time.unscaledTime;
            if (now < _nextPourRetry) return;
            _nextPourRetry = now + PourRetryInterval;
            _waitingPourScratch.Clear();
            _waitingPourScratch.AddRange(_waitingPours.Values);
            try
            {
                for (int i = 0; i < _waitingPourScratch.Count; i++)
                {
                    var waiting = _waitingPourScratch[i];
                    // Null entries are skipped.
                    if (waiting?.Msg == null) continue;
                    ulong key = (ulong)waiting.Actor << 32 | waiting.Msg.RequestId;
                    // Skips entries that an earlier step of this pass already removed.
                    if (!_waitingPours.ContainsKey(key)) continue;
                    if (TryExecutePour(waiting.Actor, key, waiting.Msg, out string unavailable))
                        _waitingPours.Remove(key);
                    else if (unavailable != null)
                        FinishUnavailablePour(waiting.Actor, key, waiting.Msg, unavailable);
                    else if (gameplayRunning && waiting.Waited >= WaitingPourTimeoutSeconds)
                        FinishUnavailablePour(waiting.Actor, key, waiting.Msg,
                            "Both vessels must be loaded on the host before pouring.");
                }
            }
            finally { _waitingPourScratch.Clear(); }
        }

        /// <summary>
        /// Settles a pour the host cannot run: records it as handled, re-broadcasts both
        /// vessels and tells the actor why.
        /// </summary>
        static void FinishUnavailablePour(uint actor, ulong key, VittlesPourRequestMsg msg, string reason)
        {
            // TryBegin fails when the request is already settled, so only the first settlement
            // broadcasts and notifies.
            _waitingPours.Remove(key);
            if (!AppliedPours.TryBegin(actor, msg.RequestId, null, out _)) return;
            // Both vessels, so any optimistic change on the actor's side is put back.
            ItemSync.Instance?.BroadcastCurrentState(msg.PotId);
            ItemSync.Instance?.BroadcastCurrentState(msg.MugId);
            // An empty reason settles the request without a notice.
            if (!string.IsNullOrEmpty(reason))
                Net?.SendToPlayer(actor, new GameplayNoticeMsg
                {
                    Kind = GameplayNoticeKind.ActionUnavailable,
                    ActorNetId = actor, Detail = reason
                }, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Runs the pour on the host through the mod's own fill or ladle method, inside an
        /// operation capture so the result is published.
        /// </summary>
        static bool TryExecutePour(uint actor, ulong key, VittlesPourRequestMsg msg, out string unavailable)
        {
            // A false result with unavailable still null means try again later (ItemSync missing,
            // vessel unresolved, or mug not captured); a non-null reason means refuse now; true
            // means run now or already run.
            unavailable = null;
            try
            {
                var sync = ItemSync.Instance;
                if (sync == null) return false;
                // A removed vessel is refused at once instead of waiting.
                if (sync.IsTombstoned(msg.PotId) || sync.IsTombstoned(msg.MugId))
                { unavailable = "That vessel was already removed."; return false; }
                ShipItem potItem = sync.ResolveHostItem(msg.PotId);
                ShipItem mug = sync.ResolveHostItem(msg.MugId);
                // Unresolved vessels keep the request waiting.
                if (potItem == null || mug == null) return false;
                var method = msg.Ladle ? _ladle : _fillMethod;
                // The pot must be soup, and the target must be soup for a ladle or a bottle for a
                // fill; otherwise the pour is refused.
                if (method == null || !(potItem is ShipItemSoup pot)
                    || !(msg.Ladle ? mug is ShipItemSoup : mug is ShipItemBottle))
                { unavailable = "That pour is unavailable on the host."; return false; }
                // The using declaration disposes the capture when the method returns, after the
                // invocation.
                using var capture = ItemOperationCapture.Begin("Soup pour", false, true, pot, mug, true);
                // If the capture holds no entry for the mug, the pour is retried later.
                if (capture == null || !capture.Before.ContainsKey(mug)) return false;
                // A failed TryBegin means the request already ran; returning true lets the caller
                // drop its waiting entry.
                if (!AppliedPours.TryBegin(actor, msg.RequestId, null, out _)) return true;
                _waitingPours.Remove(key);
                // The mod method runs under a RemoteApply interaction context.
                using (InteractionContext.Begin(InteractionSource.RemoteApply))
                    method.Invoke(null, new object[] { pot, mug });
                return true;
            }
            catch (Exception ex) { Plugin.Logger.LogWarning("[BetterStovesCompat] Apply Vittles pour: " + ex.Message); unavailable = "Soup pour failed on the host."; return false; }
        }

        // ---------------------------------------------------- capture / apply the mug ---

        static void PostFill(ShipItemBottle __1)
        {
            // Only the host ships mug state; _applying skips fills that TryApply itself causes.
            try
            {
                if (_applying || !Active || __1 == null || !Host) return;
                var msg = Capture(__1);
                if (msg != null) Net.SendMod(msg, Feature, DeliveryMethod.ReliableOrdered);
            }
            catch (Exception ex) { Plugin.Logger.LogWarning("[BetterStovesCompat] PostFill: " + ex.Message); }
        }

        /// <summary>
        /// Returns null when the mug has no instance id or no SoupMug component; the float casts
        /// rely on the type checks in Init.
        /// </summary>
        static SoupMugStateMsg Capture(ShipItemBottle mug)
        {
            var sp = mug.GetComponent<SaveablePrefab>();
            if (sp == null || sp.instanceId == 0) return null;
            var comp = mug.GetComponent(_soupMugType);
            if (comp == null) return null;
            return new SoupMugStateMsg
            {
                InstanceId = sp.instanceId,
                FoodPerUnit = (float)_fFood.GetValue(comp),
                VitPerUnit = (float)_fVit.GetValue(comp),
                ProtPerUnit = (float)_fProt.GetValue(comp),
                Heat = (float)_fHeat.GetValue(comp),
                Spoil = (float)_fSpoil.GetValue(comp)
            };
        }

        /// <summary>
        /// Applies a mug state. Idempotent: a repeat of the numbers already held changes nothing.
        /// </summary>
        static bool TryApply(SoupMugStateMsg msg)
        {
            // Returns false to keep the message queued for a later retry.
            var obj = ItemSync.Instance?.FindByInstanceId(msg.InstanceId);
            // The mug must be a living bottle whose amount rounds to 16. For example, 15.6 rounds
            // to 16 and is applied, while 15.4 rounds to 15 and waits.
            if (!(obj is ShipItemBottle mug) || mug == null || mug.health <= 0f || Mathf.RoundToInt(mug.amount) != 16) return false;   // not resolvable yet; the pending queue retries it
            // The flag covers only the writes, and finally clears it even if a SetValue throws.
            _applying = true;
            try
            {
                // A mug without SoupMug gets the component added, so the values have somewhere to
                // go.
                var comp = mug.GetComponent(_soupMugType) ?? mug.gameObject.AddComponent(_soupMugType);
                _fFood.SetValue(comp, msg.FoodPerUnit);
                _fVit.SetValue(comp, msg.VitPerUnit);
                _fProt.SetValue(comp, msg.ProtPerUnit);
                _fHeat.SetValue(comp, msg.Heat);
                _fSpoil.SetValue(comp, msg.Spoil);
                // The look text may have been built before SoupMug was added here,
                // so refresh it now.
                try { mug.UpdateLookText(); } catch { }
            }
            finally { _applying = false; }
            return true;
        }

        /// <summary>
        /// Clients only; a message with a zero id or any non-finite value is dropped whole.
        /// </summary>
        public static void OnRemote(SoupMugStateMsg msg, NetPeer fromPeer)
        {
            if (!Active || msg == null || msg.InstanceId == 0 || Host) return;
            if (!IsFinite(msg.FoodPerUnit) || !IsFinite(msg.VitPerUnit) || !IsFinite(msg.ProtPerUnit)
                || !IsFinite(msg.Heat) || !IsFinite(msg.Spoil)) return;
            try
            {
                int before = _pending.Count;
                // Receive is given TryApply along with the message and its arrival time.
                _pending.Receive(msg.InstanceId, msg, Time.unscaledTime, TryApply);
                // When the queue goes from empty to non-empty, the poll timer is reset so the next
                // Tick drains at once instead of up to 0.25 s later.
                if (before == 0 && _pending.Count > 0)
                    _nextPendingPoll = 0f;
            }
            catch (Exception ex) { Plugin.Logger.LogWarning("[BetterStovesCompat] OnRemote: " + ex.Message); }
        }

        /// <summary>Host only, when a peer joins: sends the state of every soup mug.</summary>
        public static void ResyncTo(NetPeer peer)
        {
            // Checks SyncEnabled rather than Active, and skips peers without the feature.
            if (!Host || !SyncEnabled || peer == null) return;
            if ((Net.FeaturesOf(peer) & Feature) == 0) return;   // would apply to nothing
            try
            {
                // Walks every loaded SoupMug and sends the state of each one attached to a bottle
                // straight to this peer.
                foreach (UnityEngine.Object obj in UnityEngine.Object.FindObjectsOfType(_soupMugType))
                {
                    var mb = obj as MonoBehaviour;
                    var item = mb != null ? mb.GetComponent<ShipItemBottle>() : null;
                    if (item == null) continue;
                    var msg = Capture(item);
                    if (msg != null) peer.Send(msg, DeliveryMethod.ReliableOrdered);
                }
            }
            catch (Exception ex) { Plugin.Logger.LogWarning("[BetterStovesCompat] ResyncTo: " + ex.Message); }
        }
    }

    /// <summary>Better Stoves only: syncs the oven door.</summary>
    internal static class BetterStovesDoorCompat
    {
        /// <summary>
        /// Set only after the patch succeeds; while it is null, every door entry point passes
        /// straight through or returns early.
        /// </summary>
        static Type _type;
        static FieldInfo _stove, _open, _leaf, _openRot, _shutRot, _moving;
        static MethodInfo _swing;
        /// <summary>
        /// Repeat state passed to ReportError for door-sync failures.
        /// </summary>
        static CoopLog.Repeat _faults;

        /// <summary>
        /// A missing member throws out of Install, and since _type is cleared first, door sync
        /// stays off.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            _type = null;
            if (!Chainloader.PluginInfos.TryGetValue(BetterStovesCompat.Guid, out var info) || info?.Instance == null) return;
            var type = info.Instance.GetType().Assembly.GetType("BetterStoves.HearthDoorLeaf");
            if (type == null) return;
            _stove = Resolve(type, "stove"); _open = Resolve(type, "open"); _leaf = Resolve(type, "leaf");
            _openRot = Resolve(type, "openRot"); _shutRot = Resolve(type, "shutRot"); _moving = Resolve(type, "_moving");
            _swing = AccessTools.Method(type, "Swing", new[] { typeof(bool) }) ?? throw new MissingMethodException(type.FullName, "Swing");
            var activate = AccessTools.Method(type, "OnActivate", new[] { typeof(GoPointer) })
                ?? throw new MissingMethodException(type.FullName, "OnActivate");
            harmony.Patch(activate, prefix: new HarmonyMethod(typeof(BetterStovesDoorCompat), nameof(BeforeActivate)));
            _type = type;
        }
        static FieldInfo Resolve(Type type, string name) => AccessTools.Field(type, name) ?? throw new MissingFieldException(type.FullName, name);
        /// <summary>
        /// Lets the original run for anyone but a connected client, inside a suppressed interaction
        /// context, for a stove that is not shared, or when the feature is missing on either side.
        /// </summary>
        static bool BeforeActivate(Component __instance)
        {
            var net = CoopBehaviour.Instance?.Net;
            if (_type == null || net?.Role != Role.Client || net.State != LinkState.Connected || InteractionContext.Suppressed) return true;
            try
            {
                var stove = _stove.GetValue(__instance) as ShipItemStove;
                if (stove == null || ItemSync.Instance?.IsRemoteSimulationItem(stove) != true)
                    return true;
                var feature = BetterStovesCompat.Feature;
                if (feature == ModFeatures.None || (net.HostModFeatures & feature) == 0)
                    return true;
                var sp = stove.GetComponent<SaveablePrefab>();
                // A stove without an instance id blocks the click but sends nothing.
                if (sp == null || sp.instanceId == 0) return false;
                // Asks for the opposite of the door's current open state.
                net.SendMod(new OvenDoorRequestMsg { Stove = sp.instanceId, Open = !(bool)_open.GetValue(__instance) }, feature, DeliveryMethod.ReliableOrdered);
            }
            catch (Exception error) { Warn(error); }
            return false;   // the request is its only toggle; an optimistic local swing would just snap back
        }
        /// <summary>
        /// Acts only on the host during coop, for a peer that has the feature.
        /// </summary>
        internal static void OnRequest(OvenDoorRequestMsg msg, NetPeer peer)
        {
            var coop = CoopBehaviour.Instance; var net = coop?.Net;
            ModFeatures feature = BetterStovesCompat.Feature;
            if (_type == null || coop?.PlayingCoop != true || net.Role != Role.Host
                || feature == ModFeatures.None || (net.FeaturesOf(peer) & feature) == 0) return;
            try
            {
                var component = Door(ItemSync.Instance?.ResolveHostItem(msg.Stove));
                // Ignores requests while the door is swinging, which also drops rapid repeat
                // clicks.
                if (!(component is MonoBehaviour behaviour) || behaviour == null || (bool)_moving.GetValue(component)) return;
                // A door already in the requested state is left alone, so duplicated requests are
                // harmless.
                if ((bool)_open.GetValue(component) == msg.Open) return;
                var transform = _leaf.GetValue(component) as Transform;
                if (transform == null) return;
                // Swing returns an enumerator, which is started as a coroutine on the door's own
                // behaviour.
                var routine = (System.Collections.IEnumerator)_swing.Invoke(component, new object[] { msg.Open });
                behaviour.StartCoroutine(routine);
            }
            catch (Exception error) { Warn(error); }
        }
        /// <summary>
        /// Encodes the door as 0 for no door, 1 for shut and 2 for open.
        /// </summary>
        internal static byte Capture(ShipItem item)
        {
            var component = Door(item);
            return component == null ? (byte)0 : (byte)((bool)_open.GetValue(component) ? 2 : 1);
        }
        /// <summary>
        /// Clients only; sets the flag and snaps the leaf straight to the open or shut rotation,
        /// with no animation.
        /// </summary>
        internal static void Apply(ShipItem item, byte state)
        {
            if (state == 0 || CoopBehaviour.Instance?.Net?.Role != Role.Client) return;
            var component = Door(item);
            if (component == null) return;
            bool open = state == 2;
            _open.SetValue(component, open);
            if (_leaf.GetValue(component) is Transform leaf && leaf != null)
                leaf.localRotation = (Quaternion)(open ? _openRot : _shutRot).GetValue(component);
        }
        /// <summary>
        /// Searches the stove's children, inactive ones included.
        /// </summary>
        static Component Door(ShipItem item)
            => _type != null && item is ShipItemStove stove ? stove.GetComponentInChildren(_type, true) : null;
        /// <summary>
        /// Reports the inner exception when one exists, since reflection Invoke wraps the mod's own
        /// errors.
        /// </summary>
        static void Warn(Exception error)
            => Plugin.Logger.ReportError("[Better Stoves] oven door sync failed", error.InnerException ?? error, ref _faults);
    }
}
