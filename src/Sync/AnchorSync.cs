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
    /// The boats' anchors. The host's anchors are everyone's: a guest's pick-up, drop, charged
    /// throw (AnchorThrow) and raise go to the host as AnchorRequestMsg, and the host's anchor
    /// state comes back to every guest as AnchorStateMsg. A guest's game simulates only the anchor
    /// in its own hand; every other anchor there follows the host's.
    /// </summary>
    internal sealed class AnchorSync
    {
        internal static AnchorSync Instance { get; private set; }

        /// <summary>How often a carried anchor's pose, and a moving anchor's state, go out, in seconds.</summary>
        private const float SendInterval = 0.1f;
        /// <summary>An anchor's state goes out this often even unchanged, so a guest that just joined has it.</summary>
        private const float KeepAliveSeconds = 1f;
        /// <summary>How long a guest waits for the host's answer to its request before it follows the host again.</summary>
        private const float AnswerSeconds = 2f;
        /// <summary>A guest's anchor closes 1 - e^(-15 dt) of the gap to the host's pose each frame.</summary>
        private const float FollowPerSecond = 15f;
        /// <summary>How often the anchors in the world are looked for again.</summary>
        private const float RescanSeconds = 1f;

        private static CoopLog.Repeat _faults;

        /// <summary>One boat's anchor, as this game keeps it in step.</summary>
        private sealed class Entry
        {
            internal Anchor Anchor;
            internal Rigidbody Body;
            internal Transform Hull;
            internal ushort Boat;
            internal uint Layout;

            /// <summary>Host: the guest carrying the anchor, or 0.</summary>
            internal uint Holder;
            internal uint Revision;
            /// <summary>Host: the request answered last, echoed in the state.</summary>
            internal uint Requester, RequestId;
            internal AnchorStateMsg Sent;
            internal float SentAt = float.NegativeInfinity;
            internal bool Dirty;

            /// <summary>Guest: the host's revision applied last.</summary>
            internal uint Seen;
            /// <summary>Guest: this game's request the host has not answered yet, or 0.</summary>
            internal uint Pending;
            internal float PendingSince;
            internal float HeldSentAt;
            internal bool HostCanPull;
            internal uint HostHolder;
            /// <summary>Guest: the host's pose of the anchor, in the frame it came in.</summary>
            internal bool HasTarget;
            internal CoordFrame Frame;
            internal Vector3 Pos;
            internal Quaternion Rot;
        }

        private readonly CoopNet _net;
        private readonly Dictionary<Anchor, Entry> _entries = new Dictionary<Anchor, Entry>();
        private float _scanAt = float.NegativeInfinity;
        private uint _lastRequest;

        internal AnchorSync(CoopNet net)
        {
            _net = net;
            Instance = this;
        }

        private bool Active => _net.WorldConnected;

        /// <summary>This game hosts the shared world: its anchors are everyone's.</summary>
        private bool HostSession => _net.HostingWorld;

        /// <summary>This game plays a ready copy of the host's world, whose anchors the host has.</summary>
        private bool GuestSession => _net.GuestInWorld;

        /// <summary>Installs the hooks on the pointer's pick-up and drop and on the anchor's raise.</summary>
        internal static void Apply(Harmony harmony)
        {
            var hooks = new PatchHookCatalog();
            hooks.Install(typeof(GoPointer), nameof(GoPointer.PickUpItem), new[] { typeof(PickupableItem) }, target => harmony.Patch(target,
                new HarmonyMethod(typeof(AnchorSync), nameof(BeforePickUp)), new HarmonyMethod(typeof(AnchorSync), nameof(AfterPickUp))));
            hooks.Install(typeof(GoPointer), nameof(GoPointer.DropItem), Type.EmptyTypes, target => harmony.Patch(target,
                new HarmonyMethod(typeof(AnchorSync), nameof(BeforeDrop))));
            hooks.Install(typeof(Anchor), nameof(Anchor.Raise), Type.EmptyTypes, target => harmony.Patch(target,
                new HarmonyMethod(typeof(AnchorSync), nameof(BeforeRaise)), new HarmonyMethod(typeof(AnchorSync), nameof(AfterRaise))));
            PatchHealth.Report("Anchor", hooks);
        }

        /// <summary>Nobody takes an anchor that another player carries.</summary>
        private static bool BeforePickUp(PickupableItem item) =>
            PatchGuard.Prefix(() => !(item is Anchor anchor) || Instance == null || !Instance.CarriedElsewhere(anchor), Report);

        private static void AfterPickUp(GoPointer __instance, PickupableItem item) =>
            PatchGuard.Run(() =>
            {
                if (item is Anchor anchor && anchor.held == __instance) Instance?.TookInHand(anchor);
            }, Report);

        /// <summary>Before the drop, while the throw's charge is still there to read.</summary>
        private static void BeforeDrop(GoPointer __instance) =>
            PatchGuard.Run(() =>
            {
                if (__instance.GetHeldItem() is Anchor anchor) Instance?.LettingGo(anchor, __instance);
            }, Report);

        private static bool BeforeRaise(Anchor __instance) =>
            PatchGuard.Prefix(() => Instance == null || Instance.MayRaise(__instance), Report);

        private static void AfterRaise(Anchor __instance) => PatchGuard.Run(() => Instance?.Raised(__instance), Report);

        private static void Report(Exception error) =>
            Plugin.Logger.ReportError("[AnchorSync] An anchor action was not carried", error, ref _faults);

        /// <summary>The anchor is in a hand, this player's or another's.</summary>
        internal bool IsCarried(Anchor anchor) => anchor != null && (anchor.held != null || CarriedElsewhere(anchor));

        /// <summary>The index of the boat whose anchor it is; false when it is on no boat.</summary>
        internal bool TryGetAttachmentBoat(Anchor anchor, out ushort boat)
        {
            boat = BoatLocator.IndexOf(HullOf(anchor));
            return boat != BoatLocator.None;
        }

        /// <summary>The anchor of the boat with that index, or null.</summary>
        internal Anchor GetAttachmentAnchor(ushort boat)
        {
            Transform hull = BoatLocator.FindByIndex(boat);
            return hull != null ? hull.GetComponentInChildren<Anchor>(true) : null;
        }

        /// <summary>Another player carries it: on the host a guest, on a guest whoever the host says.</summary>
        private bool CarriedElsewhere(Anchor anchor)
        {
            if (!Active || !_entries.TryGetValue(anchor, out Entry entry)) return false;
            return _net.Role == Role.Host ? entry.Holder != 0 : entry.HostHolder != 0 && entry.HostHolder != _net.MyNetId;
        }

        /// <summary>Guest: the anchor in this player's hand is simulated here, and the host hears of it at once.</summary>
        private void TookInHand(Anchor anchor)
        {
            if (!GuestSession || InteractionContext.Suppressed) return;
            Entry entry = Find(anchor);
            if (entry == null) return;
            anchor.enabled = true;
            SendRequest(entry, true, Vector3.zero);
        }

        /// <summary>Guest: the anchor leaves the hand, with the throw Anchor Improvements charged; the host sinks it from here.</summary>
        private void LettingGo(Anchor anchor, GoPointer pointer)
        {
            if (!GuestSession || InteractionContext.Suppressed) return;
            Entry entry = Find(anchor);
            if (entry == null) return;
            SendRequest(entry, false, AnchorThrow.Velocity(pointer));
            anchor.enabled = false;
        }

        /// <summary>Guest: an anchor the host says cannot be pulled (another player has it) is not hauled in.</summary>
        private bool MayRaise(Anchor anchor)
        {
            if (!GuestSession || InteractionContext.Suppressed || !_entries.TryGetValue(anchor, out Entry entry)) return true;
            return entry.HostCanPull;
        }

        /// <summary>Guest: the rope hauled in goes to the host as the rope's new length.</summary>
        private void Raised(Anchor anchor)
        {
            if (!GuestSession || InteractionContext.Suppressed) return;
            Entry entry = Find(anchor);
            if (entry != null) SendRequest(entry, false, Vector3.zero);
        }

        private void SendRequest(Entry entry, bool held, Vector3 velocity)
        {
            Transform anchor = entry.Anchor.transform;
            if (++_lastRequest == 0) _lastRequest = 1;
            var msg = new AnchorRequestMsg
            {
                BoatIndex = entry.Boat,
                LayoutHash = entry.Layout,
                RequestId = _lastRequest,
                Tick = _net.Clock.ServerTick,
                Held = held,
                Frame = CoordFrame.Boat,
                Pos = entry.Hull.InverseTransformPoint(anchor.position),
                Rot = Quaternion.Inverse(entry.Hull.rotation) * anchor.rotation,
                Vel = entry.Hull.InverseTransformDirection(velocity),
                RopeLength = entry.Anchor.ropeLength,
            };
            entry.Pending = msg.RequestId;
            entry.PendingSince = entry.HeldSentAt = Time.unscaledTime;
            _net.Broadcast(msg, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Host: a guest takes the anchor, carries it, lets go of it or hauls it in.</summary>
        internal void Receive(AnchorRequestMsg msg, NetPeer peer)
        {
            if (!HostSession) return;
            uint actor = _net.PlayerNetIdForPeer(peer);
            if (actor == 0 || !_net.IsMemberReady(actor)) return;
            Entry entry = Locate(msg.BoatIndex, msg.LayoutHash, msg.Generation);
            if (entry == null) return;
            // Answered whether or not it is granted, so the guest goes back to the host's anchor.
            entry.Requester = actor;
            entry.RequestId = msg.RequestId;
            entry.Dirty = true;
            Anchor anchor = entry.Anchor;
            if (msg.Held)
            {
                // Only a free anchor, or the one this guest carries already.
                if (anchor.held != null || (entry.Holder != 0 && entry.Holder != actor)) return;
                entry.Holder = actor;
                anchor.enabled = false;
                entry.Body.isKinematic = true;
                anchor.set = false;
                anchor.ropeLength = Mathf.Min(msg.RopeLength, anchor.maxRopeLength);
                anchor.transform.position = ScenePosition(entry, msg.Frame, msg.Pos);
                anchor.transform.rotation = SceneRotation(entry, msg.Frame, msg.Rot);
            }
            else if (entry.Holder == actor)
            {
                // Dropped or thrown: it sinks from where the guest's hand left it, at the throw's speed.
                entry.Holder = 0;
                anchor.transform.position = ScenePosition(entry, msg.Frame, msg.Pos);
                anchor.transform.rotation = SceneRotation(entry, msg.Frame, msg.Rot);
                anchor.ropeLength = Mathf.Min(msg.RopeLength, anchor.maxRopeLength);
                anchor.set = false;
                anchor.enabled = true;
                entry.Body.isKinematic = false;
                Rigidbody boat = entry.Hull.GetComponent<Rigidbody>();
                entry.Body.velocity = (msg.Frame == CoordFrame.Boat ? entry.Hull.TransformDirection(msg.Vel) : msg.Vel)
                    + (boat != null ? boat.velocity : Vector3.zero);
            }
            else if (entry.Holder == 0 && msg.RopeLength < anchor.ropeLength)
            {
                // The guest hauled the rope in.
                using (InteractionContext.Begin(InteractionSource.RemoteApply)) anchor.Raise();
            }
        }

        /// <summary>Guest: the host's anchor, which this game's follows.</summary>
        internal void Receive(AnchorStateMsg msg, NetPeer peer)
        {
            if (!GuestSession || !_net.IsHostPeer(peer)) return;
            Entry entry = Locate(msg.BoatIndex, msg.LayoutHash, msg.Generation);
            if (entry == null || msg.Revision <= entry.Seen) return;
            entry.Seen = msg.Revision;
            entry.HostCanPull = msg.CanPull;
            entry.HostHolder = msg.HolderNetId;
            // A state from before the host had this game's request would undo what the player just did.
            bool answered = entry.Pending == 0 || (msg.RequesterNetId == _net.MyNetId && msg.RequestId >= entry.Pending)
                || Time.unscaledTime - entry.PendingSince > AnswerSeconds;
            if (!answered) return;
            entry.Pending = 0;
            Anchor anchor = entry.Anchor;
            if (anchor.held != null)
            {
                if (msg.HolderNetId == _net.MyNetId) return;
                // The host gave it to another player first: this hand lets go of it.
                using (InteractionContext.Begin(InteractionSource.RemoteApply)) anchor.held.DropItem();
            }
            anchor.enabled = false;
            anchor.set = msg.Set;
            anchor.ropeLength = msg.RopeLength;
            entry.HasTarget = true;
            entry.Frame = msg.Frame;
            entry.Pos = msg.Pos;
            entry.Rot = msg.Rot;
        }

        /// <summary>Host: sends each anchor's state as it changes. Guest: sends the carried anchor's pose, and follows the host's anchors.</summary>
        internal void Tick()
        {
            if (!HostSession && !GuestSession)
            {
                Clear();
                return;
            }
            float now = Time.unscaledTime;
            if (now >= _scanAt) Scan();
            foreach (Entry entry in _entries.Values)
            {
                if (entry.Anchor == null) continue;
                if (_net.Role == Role.Host) HostTick(entry, now);
                else GuestTick(entry, now);
            }
        }

        private void HostTick(Entry entry, float now)
        {
            Anchor anchor = entry.Anchor;
            if (entry.Holder != 0 && !_net.IsMemberReady(entry.Holder))
            {
                // The guest carrying it left: it falls from where they had it.
                entry.Holder = 0;
                anchor.enabled = true;
                entry.Body.isKinematic = false;
            }
            uint holder = entry.Holder != 0 ? entry.Holder : anchor.held != null ? _net.MyNetId : 0u;
            Rigidbody boat = entry.Hull.GetComponent<Rigidbody>();
            Vector3 velocity = entry.Body.isKinematic ? Vector3.zero : entry.Body.velocity - (boat != null ? boat.velocity : Vector3.zero);
            var msg = new AnchorStateMsg
            {
                BoatIndex = entry.Boat,
                LayoutHash = entry.Layout,
                Tick = _net.Clock.ServerTick,
                Frame = CoordFrame.Boat,
                Pos = entry.Hull.InverseTransformPoint(anchor.transform.position),
                Rot = Quaternion.Inverse(entry.Hull.rotation) * anchor.transform.rotation,
                Vel = entry.Hull.InverseTransformDirection(velocity),
                Set = anchor.set,
                CanPull = holder == 0 && anchor.ropeLength > 0f,
                HolderNetId = holder,
                RopeLength = anchor.ropeLength,
                RequesterNetId = entry.Requester,
                RequestId = entry.RequestId,
            };
            AnchorStateMsg sent = entry.Sent;
            bool turned = sent == null || msg.Set != sent.Set || msg.HolderNetId != sent.HolderNetId || msg.CanPull != sent.CanPull;
            bool moved = sent != null && ((msg.Pos - sent.Pos).sqrMagnitude > 1e-4f || Quaternion.Angle(msg.Rot, sent.Rot) > 0.5f
                || Mathf.Abs(msg.RopeLength - sent.RopeLength) > 0.01f);
            float since = now - entry.SentAt;
            if (!turned && !entry.Dirty && !(moved && since >= SendInterval) && since < KeepAliveSeconds) return;
            msg.Revision = ++entry.Revision;
            entry.Sent = msg;
            entry.SentAt = now;
            entry.Dirty = false;
            _net.Broadcast(msg, DeliveryMethod.ReliableOrdered);
        }

        private void GuestTick(Entry entry, float now)
        {
            Anchor anchor = entry.Anchor;
            if (anchor.held != null)
            {
                if (now - entry.HeldSentAt >= SendInterval) SendRequest(entry, true, Vector3.zero);
                return;
            }
            anchor.enabled = false;
            // Its own drop or throw flies on here until the host answers it.
            if (entry.Pending != 0 || !entry.HasTarget) return;
            entry.Body.isKinematic = true;
            float share = 1f - Mathf.Exp(-FollowPerSecond * Time.deltaTime);
            anchor.transform.position = Vector3.Lerp(anchor.transform.position, ScenePosition(entry, entry.Frame, entry.Pos), share);
            anchor.transform.rotation = Quaternion.Slerp(anchor.transform.rotation, SceneRotation(entry, entry.Frame, entry.Rot), share);
        }

        /// <summary>Finds the anchors of the boats, which keep their index while the world's boats stay the same.</summary>
        private void Scan()
        {
            _scanAt = Time.unscaledTime + RescanSeconds;
            var gone = new List<Anchor>();
            foreach (Anchor anchor in _entries.Keys)
                if (anchor == null) gone.Add(anchor);
            foreach (Anchor anchor in gone) _entries.Remove(anchor);
            foreach (Anchor anchor in UnityEngine.Object.FindObjectsOfType<Anchor>())
            {
                Transform hull = HullOf(anchor);
                ushort boat = BoatLocator.IndexOf(hull);
                if (boat == BoatLocator.None) continue;
                if (!_entries.TryGetValue(anchor, out Entry entry))
                {
                    _entries[anchor] = entry = new Entry { Anchor = anchor, Body = anchor.GetComponent<Rigidbody>() };
                    // A guest's game leaves the anchors to the host, but for the one in its hand.
                    if (_net.Role == Role.Client) anchor.enabled = anchor.held != null;
                }
                entry.Hull = hull;
                entry.Boat = boat;
                entry.Layout = BoatControlSync.LayoutHash(hull, new Component[] { anchor });
            }
        }

        private Entry Find(Anchor anchor)
        {
            if (!_entries.ContainsKey(anchor)) Scan();
            return _entries.TryGetValue(anchor, out Entry entry) ? entry : null;
        }

        /// <summary>The anchor a message names, or null when this world's boat is not the sender's.</summary>
        private Entry Locate(ushort boat, uint layout, uint generation)
        {
            if (generation != BoatGenerationBook.Session.Get(boat)) return null;
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (Entry entry in _entries.Values)
                    if (entry.Boat == boat && entry.Anchor != null)
                        return entry.Layout == layout ? entry : null;
                if (pass == 0) Scan();
            }
            return null;
        }

        private static Transform HullOf(Anchor anchor)
        {
            SaveableObject boat = anchor != null ? anchor.GetComponentInParent<SaveableObject>() : null;
            return boat != null ? boat.transform : null;
        }

        private static Vector3 ScenePosition(Entry entry, CoordFrame frame, Vector3 pos) =>
            frame == CoordFrame.Boat ? entry.Hull.TransformPoint(pos) : CoordSpace.RealToLocal(pos);

        private static Quaternion SceneRotation(Entry entry, CoordFrame frame, Quaternion rot) =>
            frame == CoordFrame.Boat ? entry.Hull.rotation * rot : rot;

        /// <summary>The session is over: the anchors are the game's own again.</summary>
        internal void Clear()
        {
            if (_entries.Count == 0) return;
            foreach (Entry entry in _entries.Values)
                if (entry.Anchor != null) entry.Anchor.enabled = true;
            _entries.Clear();
            _scanAt = float.NegativeInfinity;
        }
    }
}
