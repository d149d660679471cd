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
    /// The boats' controls: the steering wheels (their turn and their lock), the ropes their
    /// winches crank, and the trapdoors. The host's controls are everyone's: a guest's steering
    /// goes to the host as SteerRequestMsg, its wheel lock as WheelLockRequestMsg, its cranking as
    /// ControlRequestMsg and a hatch it opens or shuts as ControlEventMsg; the host's wheels and
    /// ropes come back to every guest as ControlStateMsg, and its hatches as ControlEventMsg. A
    /// guest's own input shows at once (a hatch through HatchPreview) while the host decides; a
    /// crank that a rope moves without a hand of this game on it turns with the rope (WinchCrank).
    /// </summary>
    internal sealed class BoatControlSync
    {
        internal static BoatControlSync Instance { get; private set; }

        /// <summary>How often a held control's input, and the host's state while it changes, go out, in seconds.</summary>
        private const float SendInterval = 0.05f;
        /// <summary>The host's state goes out this often even unchanged.</summary>
        private const float KeepAliveSeconds = 1f;
        /// <summary>How long a guest waits for the host's answer to its input before it follows the host again.</summary>
        private const float AnswerSeconds = 1f;
        /// <summary>Host: a guest's hand is on a crank this long after its last turn.</summary>
        private const float HandSeconds = 0.3f;
        /// <summary>How often the boats' controls are looked for again.</summary>
        private const float RescanSeconds = 1f;

        private static CoopLog.Repeat _faults;

        private sealed class Wheel
        {
            internal GPButtonSteeringWheel Control;
            internal ControlEpoch Epoch;
            internal uint Pending;
            internal float PendingAt;
            internal bool Out;
        }

        private sealed class Rope
        {
            internal RopeController Control;
            /// <summary>The winch that cranks the rope, or null.</summary>
            internal GPButtonRopeWinch Winch;
            internal CrankState Crank;
            /// <summary>The crank's rotation when it was bound; the crank's angle turns from it.</summary>
            internal Quaternion Base;
            /// <summary>Host: a guest's hand on the crank, its angle, and until when it counts as held.</summary>
            internal float Hand;
            internal float HeldUntil = float.NegativeInfinity;
            internal bool WasHeld;
            internal ControlEpoch Epoch;
            internal uint Pending;
            internal float PendingAt;
            internal bool Out;
        }

        private sealed class Hatch
        {
            internal GPButtonTrapdoor Control;
            /// <summary>Guest: the host's word on the hatch, applied once the hatch can move.</summary>
            internal bool HasTarget;
            internal bool Target;
        }

        private sealed class Hull
        {
            internal Transform Boat;
            internal ushort Index;
            internal uint Layout;
            internal Wheel[] Wheels;
            internal Rope[] Ropes;
            internal Hatch[] Hatches;
            internal ControlStateMsg Sent;
            internal float SentAt = float.NegativeInfinity;
        }

        private readonly CoopNet _net;
        private readonly Dictionary<ushort, Hull> _hulls = new Dictionary<ushort, Hull>();
        private float _scanAt = float.NegativeInfinity;
        private float _outAt;
        private uint _lastRequest;
        /// <summary>Host: someone joined or left, so the next states are whole (the cranks' poses too).</summary>
        private bool _reconcile;

        /// <summary>The hatches a guest opened or shut, shown moving while the host decides.</summary>
        internal HatchPreview Hatches { get; } = new HatchPreview();

        internal BoatControlSync(CoopNet net)
        {
            _net = net;
            _net.OnRosterChanged += () => _reconcile = true;
            Instance = this;
        }

        private bool Active => _net.WorldConnected;

        /// <summary>This game hosts the shared world: its boats' controls are everyone's.</summary>
        private bool HostSession => _net.HostingWorld;

        /// <summary>This game plays a ready copy of the host's world.</summary>
        private bool GuestSession => _net.GuestInWorld;

        /// <summary>Installs the hooks on the wheel's input and lock, the winch's crank and the trapdoor's click.</summary>
        internal static void Apply(Harmony harmony)
        {
            var hooks = new PatchHookCatalog();
            hooks.Install(typeof(GPButtonSteeringWheel), nameof(GPButtonSteeringWheel.ApplyInput), new[] { typeof(float) }, target =>
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(BoatControlSync), nameof(AfterSteer))));
            hooks.Install(typeof(GPButtonSteeringWheel), nameof(GPButtonSteeringWheel.ToggleLock), Type.EmptyTypes, target =>
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(BoatControlSync), nameof(AfterLock))));
            hooks.Install(typeof(GPButtonRopeWinch), nameof(GPButtonRopeWinch.Crank), new[] { typeof(float) }, target =>
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(BoatControlSync), nameof(AfterCrank))));
            hooks.Install(typeof(GPButtonTrapdoor), nameof(GPButtonTrapdoor.OnActivate), Type.EmptyTypes, target =>
                harmony.Patch(target, new HarmonyMethod(typeof(BoatControlSync), nameof(BeforeHatch)),
                    new HarmonyMethod(typeof(BoatControlSync), nameof(AfterHatch))));
            PatchHealth.Report("Boat controls", hooks);
        }

        private static void AfterSteer(GPButtonSteeringWheel __instance) =>
            PatchGuard.Run(() => Instance?.Steered(__instance), Report);

        private static void AfterLock(GPButtonSteeringWheel __instance) =>
            PatchGuard.Run(() => Instance?.Locked(__instance), Report);

        private static void AfterCrank(GPButtonRopeWinch __instance) =>
            PatchGuard.Run(() => Instance?.Cranked(__instance), Report);

        /// <summary>A guest's click on a hatch goes to the host; the hatch only shows it moving meanwhile.</summary>
        private static bool BeforeHatch(GPButtonTrapdoor __instance) =>
            PatchGuard.Prefix(() => Instance == null || !Instance.AskHatch(__instance), Report);

        private static void AfterHatch(GPButtonTrapdoor __instance) =>
            PatchGuard.Run(() => Instance?.HostHatch(__instance), Report);

        private static void Report(Exception error) =>
            Plugin.Logger.ReportError("[BoatControls] A control was not carried", error, ref _faults);

        /// <summary>Guest: the wheel's new turn goes to the host with the next send.</summary>
        private void Steered(GPButtonSteeringWheel control)
        {
            if (!GuestSession || InteractionContext.Suppressed) return;
            if (FindWheel(control, out Hull _, out int index, out Wheel wheel)) wheel.Out = true;
        }

        /// <summary>Guest: the wheel's lock goes to the host at once, with where the wheel stands.</summary>
        private void Locked(GPButtonSteeringWheel control)
        {
            if (!GuestSession || InteractionContext.Suppressed || !FindWheel(control, out Hull hull, out int index, out Wheel wheel)) return;
            var msg = new WheelLockRequestMsg
            {
                BoatIndex = hull.Index, LayoutHash = hull.Layout, Index = (ushort)index, RequestId = NextRequest(),
                Locked = control.locked, Input = control.currentInput,
            };
            wheel.Out = false;
            wheel.Pending = msg.RequestId;
            wheel.PendingAt = Time.unscaledTime;
            _net.Broadcast(msg, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// The game turned the crank with this game's hand on it: the crank's angle starts over from
        /// there. A guest's rope length goes to the host with the next send.
        /// </summary>
        private void Cranked(GPButtonRopeWinch winch)
        {
            if (!(HostSession || GuestSession) || InteractionContext.Suppressed) return;
            if (!FindRope(winch.rope, out Hull _, out int index, out Rope rope)) return;
            Bind(rope);
            if (GuestSession) rope.Out = true;
        }

        /// <summary>Guest: asks the host to open or shut the hatch, and shows it moving; true when the click is the host's to make.</summary>
        private bool AskHatch(GPButtonTrapdoor control)
        {
            if (!GuestSession || InteractionContext.Suppressed || !FindHatch(control, out Hull hull, out int index, out Hatch _)) return false;
            if (Hatches.Begin(control))
                _net.Broadcast(new ControlEventMsg
                {
                    BoatIndex = hull.Index, LayoutHash = hull.Layout, Index = (ushort)index, Kind = InteractKind.Hatch,
                    HatchOpen = !control.IsOpen(),
                }, DeliveryMethod.ReliableOrdered);
            return true;
        }

        /// <summary>Host: the host's own player opened or shut a hatch; the guests' hatches do the same.</summary>
        private void HostHatch(GPButtonTrapdoor control)
        {
            if (!HostSession || InteractionContext.Suppressed || !FindHatch(control, out Hull hull, out int index, out Hatch _)) return;
            Announce(hull, index);
        }

        private void Announce(Hull hull, int index)
        {
            _net.Broadcast(new ControlEventMsg
            {
                BoatIndex = hull.Index, LayoutHash = hull.Layout, Index = (ushort)index, Kind = InteractKind.Hatch,
                HatchOpen = hull.Hatches[index].Control.IsOpen(),
            }, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Host: a guest turns a wheel.</summary>
        internal void Receive(SteerRequestMsg msg, NetPeer peer)
        {
            uint actor = Requester(peer);
            Hull hull = actor != 0 ? Locate(msg.BoatIndex, msg.LayoutHash, msg.Generation) : null;
            if (hull == null || msg.Index >= hull.Wheels.Length) return;
            Wheel wheel = hull.Wheels[msg.Index];
            Stamp(ref wheel.Epoch, actor, msg.RequestId);
            // A locked wheel stays where it is, as the game's own input leaves it.
            if (!wheel.Control.locked) wheel.Control.currentInput = Mathf.Clamp(msg.Input, -1f, 1f);
        }

        /// <summary>Host: a guest locks or frees a wheel where it stands.</summary>
        internal void Receive(WheelLockRequestMsg msg, NetPeer peer)
        {
            uint actor = Requester(peer);
            Hull hull = actor != 0 ? Locate(msg.BoatIndex, msg.LayoutHash, msg.Generation) : null;
            if (hull == null || msg.Index >= hull.Wheels.Length) return;
            Wheel wheel = hull.Wheels[msg.Index];
            Stamp(ref wheel.Epoch, actor, msg.RequestId);
            wheel.Control.locked = msg.Locked;
            wheel.Control.currentInput = Mathf.Clamp(msg.Input, -1f, 1f);
        }

        /// <summary>Host: a guest cranks a rope; its hand turns the crank here too.</summary>
        internal void Receive(ControlRequestMsg msg, NetPeer peer)
        {
            uint actor = Requester(peer);
            Hull hull = actor != 0 ? Locate(msg.BoatIndex, msg.LayoutHash, msg.Generation) : null;
            if (hull == null || msg.Index >= hull.Ropes.Length) return;
            Rope rope = hull.Ropes[msg.Index];
            Stamp(ref rope.Epoch, actor, msg.RequestId);
            rope.Control.currentLength = Mathf.Clamp(msg.Length, rope.Control.minLength, rope.Control.maxLength);
            if (!msg.HasWinchRotation) return;
            rope.Hand = AngleOf(msg.WinchRotation);
            rope.HeldUntil = Time.unscaledTime + HandSeconds;
        }

        /// <summary>Host: a guest opens or shuts a hatch. Guest: the host's hatch.</summary>
        internal void Receive(ControlEventMsg msg, NetPeer peer)
        {
            if (msg.Kind != InteractKind.Hatch) return;
            bool host = _net.Role == Role.Host;
            if (host ? Requester(peer) == 0 : !GuestSession || !_net.IsHostPeer(peer)) return;
            Hull hull = Locate(msg.BoatIndex, msg.LayoutHash, msg.Generation);
            if (hull == null || msg.Index >= hull.Hatches.Length) return;
            Hatch hatch = hull.Hatches[msg.Index];
            if (host)
            {
                // A hatch still moving takes no click; the answer is where it goes.
                if (hatch.Control.IsOpen() != msg.HatchOpen)
                    using (InteractionContext.Begin(InteractionSource.RemoteApply)) hatch.Control.OnActivate();
                Announce(hull, msg.Index);
                return;
            }
            hatch.HasTarget = true;
            hatch.Target = msg.HatchOpen;
            MoveHatch(hatch);
            Hatches.Receive(hatch.Control, msg.HatchOpen);
        }

        /// <summary>Guest: the host's wheels and ropes, but for the ones whose input the host has not answered yet.</summary>
        internal void Receive(ControlStateMsg msg, NetPeer peer)
        {
            if (!GuestSession || !_net.IsHostPeer(peer)) return;
            Hull hull = Locate(msg.BoatIndex, msg.LayoutHash, msg.Generation);
            if (hull == null || msg.WheelInputs.Length != hull.Wheels.Length || msg.WheelLocks.Length != hull.Wheels.Length
                || msg.WheelEpochs.Length != hull.Wheels.Length || msg.Lengths.Length != hull.Ropes.Length
                || msg.Rotations.Length != hull.Ropes.Length || msg.RopeEpochs.Length != hull.Ropes.Length)
                return;
            for (int i = 0; i < hull.Wheels.Length; i++)
            {
                Wheel wheel = hull.Wheels[i];
                if (wheel.Out || !Answered(ref wheel.Pending, wheel.PendingAt, msg.WheelEpochs[i])) continue;
                wheel.Control.currentInput = msg.WheelInputs[i];
                wheel.Control.locked = msg.WheelLocks[i];
            }
            for (int i = 0; i < hull.Ropes.Length; i++)
            {
                Rope rope = hull.Ropes[i];
                if (rope.Out || !Answered(ref rope.Pending, rope.PendingAt, msg.RopeEpochs[i])) continue;
                rope.Control.currentLength = msg.Lengths[i];
                // A whole state sets the crank where the host's is; otherwise it turns with the length.
                if (msg.Reconcile && rope.Winch != null && rope.Winch.crank != null && rope.Winch.cranking == null)
                {
                    rope.Winch.crank.localRotation = msg.Rotations[i];
                    Bind(rope);
                }
            }
        }

        /// <summary>Guest: sends the held controls' input and follows the hatches. Both: turns the cranks. Host: sends the state.</summary>
        internal void Tick()
        {
            if (!HostSession && !GuestSession)
            {
                Clear();
                return;
            }
            float now = Time.unscaledTime;
            if (now >= _scanAt) Scan();
            bool flush = GuestSession && now - _outAt >= SendInterval;
            if (flush) _outAt = now;
            foreach (Hull hull in _hulls.Values)
            {
                if (hull.Boat == null) continue;
                foreach (Rope rope in hull.Ropes) TurnCrank(rope, now);
                if (HostSession) SendState(hull, now);
                else
                {
                    foreach (Hatch hatch in hull.Hatches) MoveHatch(hatch);
                    if (flush) SendInput(hull, now);
                }
            }
            _reconcile = false;
            Hatches.Tick();
        }

        /// <summary>Guest: each wheel and rope this player moved since the last send.</summary>
        private void SendInput(Hull hull, float now)
        {
            for (int i = 0; i < hull.Wheels.Length; i++)
            {
                Wheel wheel = hull.Wheels[i];
                if (!wheel.Out) continue;
                var msg = new SteerRequestMsg
                {
                    BoatIndex = hull.Index, LayoutHash = hull.Layout, Index = (ushort)i, RequestId = NextRequest(),
                    Input = wheel.Control.currentInput,
                };
                wheel.Out = false;
                wheel.Pending = msg.RequestId;
                wheel.PendingAt = now;
                _net.Broadcast(msg, DeliveryMethod.ReliableOrdered);
            }
            for (int i = 0; i < hull.Ropes.Length; i++)
            {
                Rope rope = hull.Ropes[i];
                if (!rope.Out) continue;
                Transform crank = rope.Winch != null ? rope.Winch.crank : null;
                var msg = new ControlRequestMsg
                {
                    BoatIndex = hull.Index, LayoutHash = hull.Layout, Index = (ushort)i, RequestId = NextRequest(),
                    Length = rope.Control.currentLength,
                    HasWinchRotation = crank != null,
                    WinchRotation = crank != null ? crank.localRotation : Quaternion.identity,
                };
                rope.Out = false;
                rope.Pending = msg.RequestId;
                rope.PendingAt = now;
                _net.Broadcast(msg, DeliveryMethod.ReliableOrdered);
            }
        }

        /// <summary>Host: the boat's wheels and ropes, when they changed, when someone joined, and now and then.</summary>
        private void SendState(Hull hull, float now)
        {
            var msg = new ControlStateMsg
            {
                BoatIndex = hull.Index,
                LayoutHash = hull.Layout,
                Tick = _net.Clock.ServerTick,
                Reconcile = _reconcile,
                WheelInputs = new float[hull.Wheels.Length],
                WheelLocks = new bool[hull.Wheels.Length],
                WheelEpochs = new ControlEpoch[hull.Wheels.Length],
                Lengths = new float[hull.Ropes.Length],
                Rotations = new Quaternion[hull.Ropes.Length],
                RopeEpochs = new ControlEpoch[hull.Ropes.Length],
            };
            for (int i = 0; i < hull.Wheels.Length; i++)
            {
                msg.WheelInputs[i] = hull.Wheels[i].Control.currentInput;
                msg.WheelLocks[i] = hull.Wheels[i].Control.locked;
                msg.WheelEpochs[i] = hull.Wheels[i].Epoch;
            }
            for (int i = 0; i < hull.Ropes.Length; i++)
            {
                Transform crank = hull.Ropes[i].Winch != null ? hull.Ropes[i].Winch.crank : null;
                msg.Lengths[i] = hull.Ropes[i].Control.currentLength;
                msg.Rotations[i] = crank != null ? crank.localRotation : Quaternion.identity;
                msg.RopeEpochs[i] = hull.Ropes[i].Epoch;
            }
            float since = now - hull.SentAt;
            if (!_reconcile && since < KeepAliveSeconds && (since < SendInterval || !Changed(hull.Sent, msg))) return;
            hull.Sent = msg;
            hull.SentAt = now;
            _net.Broadcast(msg, DeliveryMethod.ReliableOrdered);
        }

        private static bool Changed(ControlStateMsg sent, ControlStateMsg now)
        {
            if (sent == null) return true;
            for (int i = 0; i < now.WheelInputs.Length; i++)
                if (Mathf.Abs(now.WheelInputs[i] - sent.WheelInputs[i]) > 1e-4f || now.WheelLocks[i] != sent.WheelLocks[i]
                    || now.WheelEpochs[i].Revision != sent.WheelEpochs[i].Revision)
                    return true;
            for (int i = 0; i < now.Lengths.Length; i++)
                if (Mathf.Abs(now.Lengths[i] - sent.Lengths[i]) > 1e-4f || Quaternion.Angle(now.Rotations[i], sent.Rotations[i]) > 0.1f
                    || now.RopeEpochs[i].Revision != sent.RopeEpochs[i].Revision)
                    return true;
            return false;
        }

        /// <summary>
        /// The crank of a rope that no hand of this game cranks: on the host a guest's hand turns it
        /// while that guest cranks; otherwise it turns with the rope's length.
        /// </summary>
        private static void TurnCrank(Rope rope, float now)
        {
            GPButtonRopeWinch winch = rope.Winch;
            if (winch == null || winch.crank == null || winch.cranking != null) return;
            bool held = now < rope.HeldUntil;
            // A hold starts from where this crank stands, which the hand's crank stood at too: the
            // hand's first turn shows, and not the turns since the last hold.
            if (held && !rope.WasHeld) rope.Crank.Seen = AngleOf(winch.crank.localRotation);
            rope.WasHeld = held;
            CrankStep step = rope.Crank.Advance(rope.Control.currentLength, held, rope.Hand, Time.deltaTime, winch.gearRatio, out float angle);
            if (step != CrankStep.Idle) winch.crank.localRotation = rope.Base * Quaternion.AngleAxis(angle, Vector3.forward);
        }

        private static void Bind(Rope rope)
        {
            rope.Base = rope.Winch != null && rope.Winch.crank != null ? rope.Winch.crank.localRotation : Quaternion.identity;
            rope.Crank.Bind(rope.Control.currentLength, rope.Hand);
        }

        /// <summary>Guest: the hatch goes where the host's did, once it has stopped moving.</summary>
        private static void MoveHatch(Hatch hatch)
        {
            if (!hatch.HasTarget || hatch.Control == null) return;
            if (hatch.Control.IsOpen() == hatch.Target)
            {
                hatch.HasTarget = false;
                return;
            }
            using (InteractionContext.Begin(InteractionSource.RemoteApply)) hatch.Control.OnActivate();
        }

        /// <summary>The crank's angle about its forward axis, in [-180, 180).</summary>
        private static float AngleOf(Quaternion rotation) => WinchCrank.Fold(rotation.eulerAngles.z);

        /// <summary>
        /// Whether the host's state has this game's last input for the control in it, or the wait
        /// for it is over; then nothing is pending any more.
        /// </summary>
        private bool Answered(ref uint pending, float since, ControlEpoch epoch)
        {
            if (pending != 0 && !(epoch.Requester == _net.MyNetId && epoch.RequestId >= pending)
                && Time.unscaledTime - since <= AnswerSeconds)
                return false;
            pending = 0;
            return true;
        }

        private static void Stamp(ref ControlEpoch epoch, uint actor, uint request)
        {
            epoch.Revision++;
            epoch.Requester = actor;
            epoch.RequestId = request;
        }

        /// <summary>Host: the ready guest behind the connection, or 0.</summary>
        private uint Requester(NetPeer peer)
        {
            if (!HostSession) return 0;
            uint actor = _net.PlayerNetIdForPeer(peer);
            return actor != 0 && _net.IsMemberReady(actor) ? actor : 0u;
        }

        private uint NextRequest()
        {
            if (++_lastRequest == 0) _lastRequest = 1;
            return _lastRequest;
        }

        /// <summary>Finds each boat's controls; indices follow the boat's hierarchy, inactive ones too, the same in every game of the world.</summary>
        private void Scan()
        {
            _scanAt = Time.unscaledTime + RescanSeconds;
            List<Transform> boats = BoatLocator.FindBoats();
            var stale = new List<ushort>();
            foreach (KeyValuePair<ushort, Hull> pair in _hulls)
                if (pair.Key >= boats.Count || boats[pair.Key] != pair.Value.Boat) stale.Add(pair.Key);
            foreach (ushort index in stale) Forget(index);
            for (int i = 0; i < boats.Count && i < BoatLocator.None; i++)
                if (!_hulls.ContainsKey((ushort)i)) _hulls[(ushort)i] = Build(boats[i], (ushort)i);
        }

        private static Hull Build(Transform boat, ushort index)
        {
            GPButtonSteeringWheel[] wheels = boat.GetComponentsInChildren<GPButtonSteeringWheel>(true);
            RopeController[] ropes = boat.GetComponentsInChildren<RopeController>(true);
            GPButtonRopeWinch[] winches = boat.GetComponentsInChildren<GPButtonRopeWinch>(true);
            GPButtonTrapdoor[] hatches = boat.GetComponentsInChildren<GPButtonTrapdoor>(true);
            var hull = new Hull
            {
                Boat = boat,
                Index = index,
                Wheels = new Wheel[wheels.Length],
                Ropes = new Rope[ropes.Length],
                Hatches = new Hatch[hatches.Length],
            };
            var parts = new List<Component>();
            for (int i = 0; i < wheels.Length; i++) hull.Wheels[i] = new Wheel { Control = wheels[i] };
            for (int i = 0; i < ropes.Length; i++)
            {
                var rope = new Rope { Control = ropes[i], Winch = Array.Find(winches, w => w.rope == ropes[i]) };
                Bind(rope);
                hull.Ropes[i] = rope;
            }
            for (int i = 0; i < hatches.Length; i++) hull.Hatches[i] = new Hatch { Control = hatches[i] };
            parts.AddRange(wheels);
            parts.AddRange(ropes);
            parts.AddRange(hatches);
            hull.Layout = LayoutHash(boat, parts);
            return hull;
        }

        private void Forget(ushort index)
        {
            foreach (Hatch hatch in _hulls[index].Hatches)
                if (hatch.Control != null) Hatches.Remove(hatch.Control);
            _hulls.Remove(index);
        }

        /// <summary>The controls a message names, or null when this world's boat is not laid out as the sender's.</summary>
        private Hull Locate(ushort boat, uint layout, uint generation)
        {
            if (generation != BoatGenerationBook.Session.Get(boat)) return null;
            if (!_hulls.TryGetValue(boat, out Hull hull) || hull.Boat == null)
            {
                Scan();
                if (!_hulls.TryGetValue(boat, out hull)) return null;
            }
            return hull.Boat != null && hull.Layout == layout ? hull : null;
        }

        private bool FindWheel(GPButtonSteeringWheel control, out Hull hull, out int index, out Wheel wheel)
        {
            wheel = null;
            index = FindIndex(control, h => Array.FindIndex(h.Wheels, w => w.Control == control), out hull);
            if (index >= 0) wheel = hull.Wheels[index];
            return wheel != null;
        }

        private bool FindRope(RopeController control, out Hull hull, out int index, out Rope rope)
        {
            rope = null;
            hull = null;
            index = control == null ? -1 : FindIndex(control, h => Array.FindIndex(h.Ropes, r => r.Control == control), out hull);
            if (index >= 0) rope = hull.Ropes[index];
            return rope != null;
        }

        private bool FindHatch(GPButtonTrapdoor control, out Hull hull, out int index, out Hatch hatch)
        {
            hatch = null;
            index = FindIndex(control, h => Array.FindIndex(h.Hatches, c => c.Control == control), out hull);
            if (index >= 0) hatch = hull.Hatches[index];
            return hatch != null;
        }

        /// <summary>The control's index on its boat, looked for again once if it is not known yet; -1 when it is on no boat.</summary>
        private int FindIndex(Component control, Func<Hull, int> indexIn, out Hull hull)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (Hull candidate in _hulls.Values)
                {
                    if (candidate.Boat == null || !control.transform.IsChildOf(candidate.Boat)) continue;
                    hull = candidate;
                    return indexIn(candidate);
                }
                if (pass == 0) Scan();
            }
            hull = null;
            return -1;
        }

        /// <summary>
        /// A hash of the parts' kinds and paths under the boat, in order: two games whose boats
        /// have the same parts in the same order agree on it.
        /// </summary>
        internal static uint LayoutHash(Transform boat, IEnumerable<Component> parts)
        {
            uint hash = 2166136261;
            foreach (Component part in parts)
            {
                var names = new List<string>();
                for (Transform at = part.transform; at != null && at != boat; at = at.parent) names.Add(at.name);
                names.Reverse();
                foreach (char c in part.GetType().Name + ":" + string.Join("/", names) + ";")
                {
                    hash ^= c;
                    hash *= 16777619;
                }
            }
            return hash;
        }

        /// <summary>The session is over: the previews end and the controls are the game's own again.</summary>
        internal void Clear()
        {
            if (_hulls.Count == 0) return;
            Hatches.Clear();
            _hulls.Clear();
            _scanAt = float.NegativeInfinity;
            _reconcile = false;
        }
    }
}
