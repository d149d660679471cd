/*
 * Bridges a separately loaded grappling-rope plugin into co-op by reflecting on its plugin type,
 * patching three of its methods and relaying rope state between peers. A client whose rope is
 * latched onto a synced item broadcasts the item id, its hand point in real coordinates and the
 * rope length at most every 0.1 seconds. The host keeps each peer's latest message as a lease
 * lasting 1.5 seconds, applies the rope pull to the item in its physics step, and tells the peer
 * to let go when the lease lapses, the target stops qualifying or someone else holds it. On
 * clients the plugin's own forces are dropped, so the item moves only under host physics.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SailwindCoop.Sync {
    /// <summary>
    /// Compatibility with Throwing Hooks. Its reusable grappling rope exposes enough
    /// framework state for co-op to keep its authored visual/local-force model, while
    /// claim and catch authority remains with ItemSync and the native harpoon path.
    /// </summary>
    internal static class ThrowingHooksCompat {
        internal const string Guid = "examplemaker.grapplinghook";
        /// <summary>
        /// Minimum unscaled seconds between Committed broadcasts in Tick.
        /// </summary>
        private const float SendInterval = 0.1f;
        /// <summary>
        /// Host lease length after each accepted Committed message; at one send per 0.1 s this
        /// spans about fifteen send intervals.
        /// </summary>
        private const float LeaseSeconds = 1.5f;

        /// <summary>
        /// Host-side record of one peer's rope: its latest accepted message and the unscaled time
        /// after which it lapses.
        /// </summary>
        private sealed class Tether {
            public ThrowingHookPullMsg State;
            public float ExpiresAt;
        }

        /// <summary>
        /// Keyed by peer, so each client holds at most one rope at a time; Expired collects peers
        /// to drop so Tethers is not modified while being enumerated.
        /// </summary>
        private static readonly Dictionary<NetPeer, Tether> Tethers = new Dictionary<NetPeer, Tether>();
        private static readonly List<NetPeer> Expired = new List<NetPeer>();
        private static System.Reflection.FieldInfo _instance, _phase, _target, _ropeLength;
        private static System.Reflection.MethodInfo _release, _handPoint;
        private static float _stiffness, _maxPull, _damping;
        private static object _latchedPhase;
        internal static bool Ready { get; private set; }
        /// <summary>
        /// Set once Tick sees connected play, so Reset only invokes the plugin's release after a
        /// session actually ran.
        /// </summary>
        private static bool _observedSession;
        /// <summary>
        /// Client-side record of what was last broadcast as Committed; an id of zero means nothing
        /// is outstanding.
        /// </summary>
        private static int _sentTarget, _sentPrefab;
        private static float _nextSend;
        private static CoopLog.Repeat _faults;

        /// <summary>
        /// Leaves Ready false unless the plugin is loaded and every member resolves with the
        /// expected shape; any failure goes to PatchGuard.Fail, and with Ready false every other
        /// entry point returns early.
        /// </summary>
        internal static void Init(Harmony harmony) {
            Ready = false;
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null) return;
            try {
                var type = info.Instance.GetType().Assembly.GetType("GarfioMod.Plugin", true);
                _instance = AccessTools.DeclaredField(type, "Instancia");
                _phase = AccessTools.DeclaredField(type, "fase");
                _target = AccessTools.DeclaredField(type, "objetivo");
                _ropeLength = AccessTools.DeclaredField(type, "largo");
                _stiffness = ReadForceConstant(type, "Rigidez");
                _maxPull = ReadForceConstant(type, "TiroMax");
                _damping = ReadForceConstant(type, "Freno");
                _release = AccessTools.DeclaredMethod(type, "Soltar", new[] { typeof(string) });
                _handPoint = AccessTools.DeclaredMethod(type, "Mano", new[] { typeof(Transform) });
                var targetMethod = AccessTools.DeclaredMethod(type, "Valido", new[] { typeof(ShipItem) });
                var update = AccessTools.DeclaredMethod(type, "FixedUpdate", Type.EmptyTypes);
                var harpoon = AccessTools.DeclaredMethod(type, "EngancharPez",
                                                         new[] { typeof(ShipItem) });
                // All shape checks run before the first patch, so a mismatched plugin build throws
                // here without leaving some methods patched and others not.
                if (_instance?.IsStatic != true || _phase?.FieldType.IsEnum != true
                    || _target?.FieldType != typeof(ShipItem)
                    || _ropeLength?.FieldType != typeof(float) || _release == null
                    || _handPoint?.ReturnType != typeof(Vector3)
                    || targetMethod?.ReturnType != typeof(string) || update == null
                    || harpoon == null) {
                    throw new MissingMemberException("Throwing Hooks tether or harpoon");
                }
                // Boxed enum value marking a latched rope; ReadLatchedTarget compares the live
                // phase against it with Equals.
                _latchedPhase = Enum.Parse(_phase.FieldType, "Clavada");
                harmony.Patch(targetMethod, postfix: Callback(nameof(PostValidateTarget)));
                harmony.Patch(update,
                              transpiler: Callback(nameof(GuardLocalForces)));
                harmony.Patch(harpoon,
                              prefix: Callback(nameof(PreHarpoonFish)));
                Ready = true;
                Plugin.Logger.LogInfo("[ThrowingHooksCompat] Ready for Throwing Hooks " + info.Metadata.Version);
            } catch (Exception failure) { PatchGuard.Fail(Report, failure); }
        }

        private static HarmonyMethod Callback(string name) {
            return new HarmonyMethod(typeof(ThrowingHooksCompat), name);
        }

        /// <summary>
        /// Const fields have no runtime storage, so the value is read from metadata with
        /// GetRawConstantValue; a missing or non-float constant throws and aborts Init. ApplyRope
        /// reuses these values to reproduce the plugin's force model on the host.
        /// </summary>
        private static float ReadForceConstant(Type type, string name) {
            var field = AccessTools.DeclaredField(type, name);
            if (field?.IsLiteral != true || field.FieldType != typeof(float))
                throw new MissingFieldException(type.FullName, name);
            return (float)field.GetRawConstantValue();
        }

        /// <summary>
        /// Postfix on the plugin's target check, whose string result is null for an acceptable
        /// target and otherwise a reason. Only items ItemSync recognises as hook targets are
        /// adjusted.
        /// </summary>
        private static void PostValidateTarget(ShipItem __0, ref string __result) {
            var items = ItemSync.Instance;
            if (!Ready || items?.IsSessionActive != true || __0 == null) return;
            try {
                if (!items.TryFindThrowingHookTarget(__0, out int id, out _, false))
                    return;
                // Client-side NotFixed already restored mobility; its grapple cannot see that.
                if (items.IsClientSession && __result == "esta fijo")
                    __result = null;
                // Passing null as the excluded peer means any connected peer with a live lease on
                // this id blocks the host's own grapple.
                if (items.IsHostSession && __result == null && HasForeignTether(id, null))
                    __result = "ya tiene una cuerda";
            } catch (Exception failure) { PatchGuard.Fail(Report, failure); }
        }

        /// <summary>
        /// Rewrites every Rigidbody.AddForce(Vector3, ForceMode) call in the plugin's FixedUpdate
        /// into a static call to ApplyLocalForce. The instance call already has body, force and
        /// mode on the stack, and the static method takes them in that order, so the stack is
        /// consumed unchanged. Throwing when no call matched makes Init fail instead of leaving
        /// forces unguarded.
        /// </summary>
        private static IEnumerable<CodeInstruction> GuardLocalForces(
            IEnumerable<CodeInstruction> instructions) {
            var addForce = AccessTools.Method(
                typeof(Rigidbody), nameof(Rigidbody.AddForce), new[] { typeof(Vector3), typeof(ForceMode) });
            var local = AccessTools.DeclaredMethod(typeof(ThrowingHooksCompat), nameof(ApplyLocalForce));
            var output = new List<CodeInstruction>(instructions);
            bool replaced = false;
            foreach (var instruction in output) {
                if (instruction.Calls(addForce)) {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = local;
                    replaced = true;
                }
            }
            if (!replaced)
                throw new MissingMethodException("Throwing Hooks did not call Rigidbody.AddForce");
            return output;
        }

        /// <summary>
        /// Passes the force through unless this is a ready client session; there it is dropped
        /// because the host applies the rope in ApplyRope.
        /// </summary>
        private static void ApplyLocalForce(Rigidbody body, Vector3 force, ForceMode mode) {
            if (!Ready || ItemSync.Instance?.IsClientSession != true) body.AddForce(force, mode);
        }

        /// <summary>
        /// Runs before the plugin's harpoon path on clients so ItemSync treats the item as
        /// client-authored; errors are reported and the original still runs.
        /// </summary>
        private static void PreHarpoonFish(ShipItem __0) {
            if (!Ready || ItemSync.Instance?.IsClientSession != true) return;
            PatchGuard.Run(() => ItemSync.Instance?.NotifyClientAuthored(__0), Report);
        }

        internal static void Tick() {
            var net = CoopBehaviour.Instance?.Net;
            if (!Ready || net?.State != LinkState.Connected || !GameState.playing || GameState.currentlyLoading)
                return;
            // Set before the role check, so host sessions also count as observed for Reset.
            _observedSession = true;
            if (net.Role != Role.Client
                || (net.HostModFeatures & ModFeatures.ThrowingHooks) == 0)
                return;
            float now = Time.unscaledTime;
            if (now < _nextSend) return;
            _nextSend = now + SendInterval;
            try {
                var instance = ReadInstance();
                var target = ReadLatchedTarget(instance);
                var camera = Camera.main;
                // Nothing latched, no camera or an item ItemSync will not sync: withdraw any
                // earlier Committed so the host drops the lease.
                if (target == null || camera == null
                    || !CoordSpace.Ready || !ItemSync.Instance.TryFindThrowingHookTarget(
                        target, out int id, out int prefab, true)) {
                    ReleaseSent(net);
                    return;
                }
                // Switching targets releases the old id first so the host's record for this peer
                // is cleared before the new one arrives.
                if (_sentTarget != id) ReleaseSent(net);
                Vector3 hand = (Vector3)_handPoint.Invoke(null, new object[] { camera.transform });
                float ropeLength = Mathf.Max(0f, (float)_ropeLength.GetValue(instance));
                // Re-sending Committed every interval, even when unchanged, is what renews the
                // host lease; the hand point goes out in real coordinates so the host can map it
                // back with RealToLocal.
                net.Broadcast(new ThrowingHookPullMsg { Kind = ThrowingHookPullKind.Committed,
                    InstanceId = id, PrefabIndex = prefab, HandReal = CoordSpace.LocalToReal(hand),
                    RopeLength = ropeLength }, DeliveryMethod.ReliableOrdered);
                _sentTarget = id;
                _sentPrefab = prefab;
            } catch (Exception failure) { Warn("tick tether", failure); }
        }

        /// <summary>
        /// No-op when nothing is outstanding; otherwise broadcasts a Release for the remembered id
        /// and prefab and clears them.
        /// </summary>
        private static void ReleaseSent(CoopNet net) {
            if (_sentTarget == 0) return;
            net.Broadcast(ReleaseMessage(_sentTarget, _sentPrefab), DeliveryMethod.ReliableOrdered);
            _sentTarget = 0;
            _sentPrefab = 0;
        }

        /// <summary>
        /// Clients obey only a Release matching both their sent id and prefab, so a stale release
        /// for an earlier target does not drop the current rope. The host accepts messages only
        /// from peers with a player id that advertise the feature.
        /// </summary>
        internal static void OnPull(ThrowingHookPullMsg message, NetPeer peer) {
            var items = ItemSync.Instance;
            var net = CoopBehaviour.Instance?.Net;
            if (!Ready || net?.State != LinkState.Connected || peer == null
                || items == null || message == null) return;
            try {
                if (net.Role == Role.Client) {
                    if (message.Kind == ThrowingHookPullKind.Release
                        && message.InstanceId == _sentTarget && message.PrefabIndex == _sentPrefab) {
                        var localInstance = ReadInstance();
                        if (ReadLatchedTarget(localInstance) != null) {
                            _release.Invoke(localInstance,
                                            new object[] { "another crew member has the rope" });
                        }
                        _sentTarget = 0;
                        _sentPrefab = 0;
                    }
                    return;
                }
                if (net.Role != Role.Host || net.PlayerNetIdForPeer(peer) == 0
                    || (net.FeaturesOf(peer) & ModFeatures.ThrowingHooks) == 0) return;
                Tethers.TryGetValue(peer, out var current);
                // True when the message continues this peer's existing tether on the same id and
                // prefab; only then does a Release remove it.
                bool wasActive = current?.State.InstanceId == message.InstanceId
                    && current.State.PrefabIndex == message.PrefabIndex;
                if (message.Kind == ThrowingHookPullKind.Release) {
                    if (wasActive) Tethers.Remove(peer);
                    return;
                }
                var target = items.FindByInstanceId(message.InstanceId);
                if (target == null) return;
                // A target that no longer qualifies, or whose prefab changed, ends the tether and
                // tells the sender to let go.
                if (!items.TryFindThrowingHookTarget(target, out int id, out int prefab, wasActive)
                    || prefab != message.PrefabIndex) {
                    if (wasActive) Tethers.Remove(peer);
                    peer.Send(ReleaseMessage(message.InstanceId, message.PrefabIndex),
                              DeliveryMethod.ReliableOrdered);
                    return;
                }
                // The host's own latched rope and another peer's live lease both take precedence;
                // the sender is told to release.
                if (ReadLatchedTarget(ReadInstance()) == target
                    || HasForeignTether(message.InstanceId, peer)) {
                    peer.Send(ReleaseMessage(message.InstanceId, message.PrefabIndex),
                              DeliveryMethod.ReliableOrdered);
                    return;
                }
                // The Tether object is reused per peer; replacing State and pushing ExpiresAt 1.5
                // s ahead renews the lease.
                if (current == null) Tethers.Add(peer, current = new Tether());
                current.State = message;
                current.ExpiresAt = Time.unscaledTime + LeaseSeconds;
            } catch (Exception failure) { Warn("handle pull", failure); }
        }

        internal static void HostFixedUpdate() {
            if (!Ready || Tethers.Count == 0 || !CoordSpace.Ready
                || ItemSync.Instance?.IsHostSession != true) return;
            try {
                Expired.Clear();
                float now = Time.unscaledTime;
                foreach (var entry in Tethers) {
                    var tether = entry.Value;
                    var state = tether.State;
                    var target = ItemSync.Instance.FindByInstanceId(state.InstanceId);
                    // A tether ends when its lease lapsed, its peer disconnected, or its target no
                    // longer qualifies with the same prefab.
                    if (now > tether.ExpiresAt
                        || entry.Key.ConnectionState != LiteNetLib.ConnectionState.Connected
                        || !ItemSync.Instance.TryFindThrowingHookTarget(target, out int _, out int prefab, true)
                        || prefab != state.PrefabIndex) {
                        Expired.Add(entry.Key);
                        // Release is only sent to peers still connected; a disconnected peer is
                        // just dropped.
                        if (entry.Key.ConnectionState == LiteNetLib.ConnectionState.Connected)
                            entry.Key.Send(ReleaseMessage(state.InstanceId, state.PrefabIndex),
                                           DeliveryMethod.ReliableOrdered);
                        continue;
                    }
                    // Converts the client's real-space hand point into host local space before
                    // applying force.
                    Vector3 anchor = CoordSpace.RealToLocal(state.HandReal);
                    ApplyRope(target, anchor, state.RopeLength);
                }
                foreach (var peer in Expired) Tethers.Remove(peer);
            } catch (Exception failure) { Warn("apply host tether", failure);
            } finally { Expired.Clear(); }
        }

        /// <summary>
        /// Applies a one-sided spring toward the hand: no force while the rope is slack, and
        /// Acceleration mode makes the pull independent of item mass.
        /// </summary>
        private static void ApplyRope(ShipItem target, Vector3 hand, float ropeLength) {
            var item = target.GetItemRigidbody();
            var body = item?.GetBody();
            if (body == null) return;
            // Re-expresses the hand point relative to the item's transform and places it at the
            // same relative spot from the rigidbody's transform, so the pull still lines up when
            // the two transforms differ.
            var worldFromAuthored = body.transform.localToWorldMatrix
                                    * target.transform.worldToLocalMatrix;
            Vector3 pull = worldFromAuthored.MultiplyPoint3x4(hand) - body.position;
            float distance = pull.magnitude;
            float slack = distance - ropeLength;
            if (slack <= 0f || distance <= 0f) return;
            Vector3 direction = pull / distance;
            // Stretch times stiffness, capped at the maximum pull, minus damping on velocity along
            // the rope; a negative result means the item is already moving toward the hand fast
            // enough, so nothing is applied.
            float force = Mathf.Min(slack * _stiffness, _maxPull)
                          - Vector3.Dot(body.velocity, direction) * _damping;
            if (force > 0f) body.AddForce(direction * force, ForceMode.Acceleration);
            // Beyond 0.8 m of stretch an extra lift along the item's up axis is added: stretch 1.5
            // gives (1.5 - 0.8) × 12 = 8.4, while stretch 2 gives 14.4, capped at 14.
            if (slack > 0.8f) {
                Vector3 up = worldFromAuthored.MultiplyVector(Vector3.up).normalized;
                body.AddForce(up * Mathf.Min((slack - 0.8f) * 12f, 14f),
                              ForceMode.Acceleration);
            }
            // Waking the body and marking it moving keep the host simulating and syncing an item
            // that may have been asleep.
            body.WakeUp();
            ItemSync.Instance?.MarkHostMoving(target);
        }

        /// <summary>
        /// Clears host leases and client send state; the plugin's rope is released only once per
        /// observed session.
        /// </summary>
        internal static void Reset() {
            Tethers.Clear();
            Expired.Clear();
            _sentTarget = 0;
            _sentPrefab = 0;
            _nextSend = 0;
            if (Ready && _observedSession) {
                _observedSession = false;
                PatchGuard.Run(() => {
                    var instance = ReadInstance();
                    if (instance != null) _release.Invoke(instance, new object[] { "co-op session ended" });
                }, Report);
            }
        }

        /// <summary>
        /// The != test uses Unity's overloaded equality, so a destroyed component comes back as a
        /// real null.
        /// </summary>
        private static object ReadInstance() {
            var instance = _instance.GetValue(null) as Component;
            return instance != null ? instance : null;
        }

        /// <summary>
        /// Returns the target only while the phase equals the latched value; null for any other
        /// phase or a null instance.
        /// </summary>
        private static ShipItem ReadLatchedTarget(object instance) {
            return instance != null && _latchedPhase.Equals(_phase.GetValue(instance))
                ? _target.GetValue(instance) as ShipItem : null;
        }

        /// <summary>
        /// Counts only connected peers other than except whose lease has not lapsed; a null except
        /// checks every peer.
        /// </summary>
        private static bool HasForeignTether(int id, NetPeer except) {
            foreach (var entry in Tethers) {
                if (entry.Key != except
                    && entry.Key.ConnectionState == LiteNetLib.ConnectionState.Connected
                    && entry.Value.ExpiresAt >= Time.unscaledTime
                    && entry.Value.State.InstanceId == id) return true;
            }
            return false;
        }

        private static ThrowingHookPullMsg ReleaseMessage(int id, int prefab) {
            return new ThrowingHookPullMsg { Kind = ThrowingHookPullKind.Release,
                InstanceId = id, PrefabIndex = prefab };
        }

        private static void Report(Exception error) {
            Plugin.Logger.LogWarning("[ThrowingHooksCompat] " + error);
        }

        /// <summary>
        /// Reflection Invoke wraps plugin exceptions, so the inner exception is logged when
        /// present; _faults is passed by ref so repeated failures share one repeat tracker.
        /// </summary>
        private static void Warn(string step, Exception error) {
            Plugin.Logger.ReportError("[ThrowingHooksCompat] Could not " + step,
                                       error.InnerException ?? error, ref _faults);
        }
    }
}
