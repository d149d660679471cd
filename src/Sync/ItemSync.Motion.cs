using System.Collections.Generic;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Where the shared items are and who carries them. The host sends the pose of each item that
    /// moves (carried, thrown, falling) and guests play it. A guest's own pick up and drop go to the
    /// host: it shows the item in that member's avatar's hand, and on the drop puts it where the
    /// guest let it go, as fast as it left the hand, and simulates the rest of its way for everyone.
    /// </summary>
    internal sealed partial class ItemSync
    {
        /// <summary>The host sends moving items 20 times a second, as players send their poses.</summary>
        private const float PoseInterval = 0.05f;
        /// <summary>How far behind the host clock guests play item motion, in ms.</summary>
        private const float PosePlaybackDelayMs = 100f;
        /// <summary>Less motion than this since the last sent pose, in metres and degrees, is rest.</summary>
        private const float PoseMoveEpsilon = 0.001f;
        private const float PoseTurnEpsilon = 0.5f;
        /// <summary>Faster than this between two poses is a jump (a teleport, a load), not motion.</summary>
        private const float MaxPoseSpeed = 40f;
        /// <summary>
        /// How long a guest waits at most for the physics to take an item it let go of, in seconds:
        /// the drop goes to the host with the velocity of the item's first step, so a throw's speed
        /// goes with it.
        /// </summary>
        private const float ReleaseStepWait = 0.25f;
        /// <summary>
        /// How long a guest's own throw flies by its own physics before the host's flight is shown,
        /// in seconds: the host's poses play a little behind, and would pull the item back.
        /// </summary>
        private const float OwnFlightSeconds = 1f;

        /// <summary>Host: the last pose sent for an item, and whether it was still moving then.</summary>
        private sealed class SentPose
        {
            internal ItemPoseMsg Msg;
            internal float Time;
            internal bool Moving;
        }

        /// <summary>Guest: the host's poses of one item, played in their boat's frame or in real coordinates.</summary>
        private sealed class Playback
        {
            internal readonly NetTransform Motion = new NetTransform { InterpDelayMs = PosePlaybackDelayMs };
            internal CoordFrame Frame;
            internal ushort Boat = BoatLocator.None;
            internal long Newest = long.MinValue;
            /// <summary>Until then this player's own throw flies here by this world's physics.</summary>
            internal float OwnUntil;
        }

        /// <summary>Host: the pose each item was last sent at, by instance id.</summary>
        private readonly Dictionary<int, SentPose> _posesSent = new Dictionary<int, SentPose>();
        /// <summary>Host: the items guests hold, and who holds each, by instance id.</summary>
        private readonly Dictionary<int, uint> _remoteHolders = new Dictionary<int, uint>();
        /// <summary>Guest: the host's poses being played, by instance id.</summary>
        private readonly Dictionary<int, Playback> _playback = new Dictionary<int, Playback>();
        private readonly List<int> _motionDone = new List<int>();
        private ItemPoseMsg _poseScratch = new ItemPoseMsg();
        private List<Transform> _boats = new List<Transform>();
        private float _nextPoseSend;
        /// <summary>The item in this player's hand last frame.</summary>
        private ShipItem _localHeld;
        /// <summary>Guest: the item just let go of, whose drop goes out once the physics took it.</summary>
        private ShipItem _releasing;
        private Vector3 _releasedAt;
        private float _releaseDeadline;

        /// <summary>Host: the guest holding the item, or 0.</summary>
        private uint RemoteHolderOf(int instanceId) => _remoteHolders.TryGetValue(instanceId, out uint holder) ? holder : 0u;

        /// <summary>Each frame of a session: this player's hand, then the host's poses out or the guest's in.</summary>
        private void TickMotion()
        {
            WatchLocalHold();
            if (IsHostSession)
            {
                FollowRemoteHolders();
                SendPoses();
            }
            else
            {
                PlayPoses();
            }
        }

        /// <summary>
        /// A pick up or a drop in this player's hand. The host sends the item's new state at once,
        /// so the others see who holds it before its next scan; a guest sends its pick up to the
        /// host, and its drop once the physics took the item.
        /// </summary>
        private void WatchLocalHold()
        {
            ShipItem held = LocalHeldItem;
            if (_releasing != null && (_releasing.held != null || _releasing.transform.position != _releasedAt
                || Time.unscaledTime >= _releaseDeadline)) FinishRelease();
            if (held == _localHeld) return;
            ShipItem previous = _localHeld;
            _localHeld = held;
            if (IsHostSession)
            {
                NotifyItemStateChanged(previous, "dropped");
                NotifyItemStateChanged(held, "picked up");
                return;
            }
            if (previous != null)
            {
                if (_releasing != null) FinishRelease();
                _releasing = previous;
                _releasedAt = previous.transform.position;
                _releaseDeadline = Time.unscaledTime + ReleaseStepWait;
            }
            if (held != null) SendOwnPose(held, _net.MyNetId);
        }

        /// <summary>Guest: the drop goes to the host with where the item is and how fast it goes.</summary>
        private void FinishRelease()
        {
            ShipItem item = _releasing;
            _releasing = null;
            // Taken again before the drop went out, the item stays in this member's hand at the host.
            if (item == null || item.held != null) return;
            int id = IdOf(item);
            if (id == 0) return;
            SendOwnPose(item, 0u);
            if (!_playback.TryGetValue(id, out Playback play)) _playback[id] = play = new Playback();
            play.OwnUntil = Time.unscaledTime + OwnFlightSeconds;
        }

        /// <summary>Guest: its hold (holder = this member) or drop (holder 0) of the item, to the host.</summary>
        private void SendOwnPose(ShipItem item, uint holder)
        {
            int id = IdOf(item);
            if (id == 0) return;
            _boats = BoatLocator.FindBoats();
            var msg = new ItemPoseMsg();
            CapturePose(item, id, msg);
            msg.HolderNetId = holder;
            Rigidbody body = BodyOf(item);
            if (holder == 0 && body != null && !body.isKinematic)
            {
                Transform boat = BoatOf(item, out _);
                msg.Vel = boat != null ? boat.InverseTransformDirection(body.velocity) : body.velocity;
            }
            _net.Broadcast(msg, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Host: a guest picked an item up or let it go. A pick up makes the guest its holder,
        /// unless someone else holds it; a drop from the holder puts the item where the guest let
        /// it go, moving as it left the hand. Guest: a pose of the host's, to be played.
        /// </summary>
        internal void ReceivePose(ItemPoseMsg msg, NetPeer peer)
        {
            if (_net.Role == Role.Host)
            {
                uint from = _net.PlayerNetIdForPeer(peer);
                if (!IsHostSession || from == 0 || !_net.IsMemberReady(from)) return;
                ShipItem item = FindByInstanceId(msg.InstanceId);
                if (item == null) return;
                bool held = _remoteHolders.TryGetValue(msg.InstanceId, out uint holder);
                Rigidbody body = BodyOf(item);
                if (msg.HolderNetId != 0)
                {
                    if (item.held != null || (held && holder != from)) return;
                    _remoteHolders[msg.InstanceId] = from;
                    if (body != null) body.isKinematic = true;
                    PlaceAt(item, msg);
                }
                else
                {
                    if (!held || holder != from) return;
                    _remoteHolders.Remove(msg.InstanceId);
                    Transform boat = PlaceAt(item, msg);
                    if (body != null)
                    {
                        body.isKinematic = false;
                        body.velocity = boat != null ? boat.TransformDirection(msg.Vel) : msg.Vel;
                        body.angularVelocity = Vector3.zero;
                    }
                }
                NotifyItemStateChanged(item, msg.HolderNetId != 0 ? "picked up by a guest" : "dropped by a guest");
                return;
            }
            // A pose with this member as holder is the host's echo of its own hand, already gone by.
            if (!IsClientSession || !_net.IsHostPeer(peer) || msg.HolderNetId == _net.MyNetId) return;
            if (!_playback.TryGetValue(msg.InstanceId, out Playback play)) _playback[msg.InstanceId] = play = new Playback();
            // Someone has the item in hand: its flight is over, and the host's poses show where it is.
            if (msg.HolderNetId != 0) play.OwnUntil = 0f;
            if (!play.Motion.HasData || play.Frame != msg.Frame || play.Boat != msg.BoatIndex)
            {
                // A late pose from the support the item has left is dropped.
                if (play.Motion.HasData && msg.Tick < play.Newest) return;
                if (!Bind(play, msg.Frame, msg.BoatIndex)) return;
            }
            play.Motion.Push(msg.Tick, msg.Pos, msg.Rot, msg.Vel);
            if (msg.Tick > play.Newest) play.Newest = msg.Tick;
        }

        /// <summary>Guest: the playback starts afresh on the item's new support; false while that boat is not in this world.</summary>
        private static bool Bind(Playback play, CoordFrame frame, ushort boatIndex)
        {
            play.Motion.Clear();
            play.Newest = long.MinValue;
            play.Frame = frame;
            play.Boat = boatIndex;
            if (frame == CoordFrame.World)
            {
                play.Motion.ToWorldPos = CoordSpace.RealToLocal;
                play.Motion.ToWorldRot = null;
                play.Motion.ToWorldOffset = null;
                return true;
            }
            Transform boat = BoatLocator.FindByIndex(boatIndex);
            if (boat == null) return false;
            play.Motion.ToWorldPos = p => boat.TransformPoint(p);
            play.Motion.ToWorldRot = r => boat.rotation * r;
            play.Motion.ToWorldOffset = v => boat.TransformVector(v);
            return true;
        }

        /// <summary>
        /// Guest: each item with host poses is placed where the host had it a moment ago, lying still
        /// for this world's physics, until the poses run out; an item in this player's hand is left
        /// to the hand.
        /// </summary>
        private void PlayPoses()
        {
            if (_playback.Count == 0) return;
            double tick = _net.Clock.ServerTick - (double)PosePlaybackDelayMs;
            float now = Time.unscaledTime;
            _motionDone.Clear();
            foreach (KeyValuePair<int, Playback> pair in _playback)
            {
                Playback play = pair.Value;
                ShipItem item = FindByInstanceId(pair.Key);
                if (item == null || item.held != null)
                {
                    _motionDone.Add(pair.Key);
                    continue;
                }
                if (now < play.OwnUntil) continue;
                if (!play.Motion.HasData)
                {
                    _motionDone.Add(pair.Key);
                    continue;
                }
                Rigidbody body = BodyOf(item);
                if (body != null && !body.isKinematic) body.isKinematic = true;
                play.Motion.ApplyAt(item.transform, tick);
                // Past the newest pose the item rests where the host's last pose put it.
                if (tick > play.Newest + NetTransform.MaxExtrapolationMs) _motionDone.Add(pair.Key);
            }
            foreach (int id in _motionDone) _playback.Remove(id);
        }

        /// <summary>
        /// Host: an item a guest holds is in that member's avatar's hand. A guest that left lets go
        /// of it, and so does a guest whose item the host's own hand took.
        /// </summary>
        private void FollowRemoteHolders()
        {
            if (_remoteHolders.Count == 0) return;
            PlayerSync players = CoopBehaviour.Instance != null ? CoopBehaviour.Instance.Players : null;
            _motionDone.Clear();
            foreach (KeyValuePair<int, uint> pair in _remoteHolders)
            {
                ShipItem item = FindByInstanceId(pair.Key);
                if (item == null || item.held != null || !_net.IsMemberReady(pair.Value))
                {
                    _motionDone.Add(pair.Key);
                    continue;
                }
                Transform hand = players != null ? players.RightHandOf(pair.Value) : null;
                if (hand == null) continue;
                item.transform.position = hand.position;
                item.transform.rotation = hand.rotation;
            }
            foreach (int id in _motionDone)
            {
                _remoteHolders.Remove(id);
                ShipItem item = FindByInstanceId(id);
                if (item == null) continue;
                Rigidbody body = BodyOf(item);
                if (item.held == null && body != null) body.isKinematic = false;
                NotifyItemStateChanged(item, "let go by a guest that left");
            }
        }

        /// <summary>
        /// Host: sends the pose of every item that moved since its last sent pose, and once more,
        /// reliably and at rest, the pose of an item that stopped. An item is first sent when it
        /// moves: the guests loaded it where it was.
        /// </summary>
        private void SendPoses()
        {
            float now = Time.unscaledTime;
            if (now < _nextPoseSend) return;
            _nextPoseSend = now + PoseInterval;
            _boats = BoatLocator.FindBoats();
            foreach (KeyValuePair<int, ShipItem> pair in _byId)
            {
                ShipItem item = pair.Value;
                if (item == null || !item.gameObject.activeInHierarchy) continue;
                CapturePose(item, pair.Key, _poseScratch);
                if (!_posesSent.TryGetValue(pair.Key, out SentPose sent))
                {
                    _posesSent[pair.Key] = new SentPose { Msg = _poseScratch, Time = now };
                    _poseScratch = new ItemPoseMsg();
                    continue;
                }
                ItemPoseMsg last = sent.Msg;
                bool sameSupport = last.Frame == _poseScratch.Frame && last.BoatIndex == _poseScratch.BoatIndex;
                bool moved = !sameSupport || (_poseScratch.Pos - last.Pos).sqrMagnitude > PoseMoveEpsilon * PoseMoveEpsilon
                    || Quaternion.Angle(last.Rot, _poseScratch.Rot) > PoseTurnEpsilon;
                if (!moved && !sent.Moving) continue;
                if (moved && sameSupport && now > sent.Time)
                {
                    Vector3 vel = (_poseScratch.Pos - last.Pos) / (now - sent.Time);
                    if (vel.magnitude <= MaxPoseSpeed) _poseScratch.Vel = vel;
                }
                // Moving poses may be lost, as the next one follows; the one at rest must arrive.
                _net.Broadcast(_poseScratch, moved ? DeliveryMethod.Sequenced : DeliveryMethod.ReliableOrdered);
                sent.Msg = _poseScratch;
                sent.Time = now;
                sent.Moving = moved;
                _poseScratch = last;
            }
            if (_posesSent.Count <= _byId.Count) return;
            // Items gone from the world are forgotten.
            _motionDone.Clear();
            foreach (int id in _posesSent.Keys)
                if (!_byId.ContainsKey(id)) _motionDone.Add(id);
            foreach (int id in _motionDone) _posesSent.Remove(id);
        }

        /// <summary>
        /// The item's pose now: in its boat's frame when it is on one of <see cref="_boats"/>, else
        /// in real coordinates; its holder as this side knows it, and no velocity yet.
        /// </summary>
        private void CapturePose(ShipItem item, int instanceId, ItemPoseMsg pose)
        {
            pose.InstanceId = instanceId;
            pose.HolderNetId = item == LocalHeldItem ? _net.MyNetId : RemoteHolderOf(instanceId);
            pose.Tick = _net.Clock.ServerTick;
            pose.Vel = Vector3.zero;
            Transform t = item.transform;
            Transform boat = BoatOf(item, out ushort index);
            if (boat != null)
            {
                pose.Frame = CoordFrame.Boat;
                pose.BoatIndex = index;
                pose.Pos = boat.InverseTransformPoint(t.position);
                pose.Rot = Quaternion.Inverse(boat.rotation) * t.rotation;
            }
            else
            {
                pose.Frame = CoordFrame.World;
                pose.BoatIndex = BoatLocator.None;
                pose.Pos = CoordSpace.LocalToReal(t.position);
                pose.Rot = t.rotation;
            }
        }

        /// <summary>Host: puts the item at a guest's pose; returns the pose's boat, or null in real coordinates.</summary>
        private static Transform PlaceAt(ShipItem item, ItemPoseMsg msg)
        {
            if (msg.Frame == CoordFrame.Boat)
            {
                Transform boat = BoatLocator.FindByIndex(msg.BoatIndex);
                if (boat == null) return null;
                item.transform.position = boat.TransformPoint(msg.Pos);
                item.transform.rotation = boat.rotation * msg.Rot;
                return boat;
            }
            item.transform.position = CoordSpace.RealToLocal(msg.Pos);
            item.transform.rotation = msg.Rot;
            return null;
        }

        /// <summary>The boat of <see cref="_boats"/> the item lies on (one of its parents), and its index; else null.</summary>
        private Transform BoatOf(ShipItem item, out ushort index) =>
            BoatLocator.BoatOf(item.transform.parent, _boats, out index);

        private static Rigidbody BodyOf(ShipItem item)
        {
            ItemRigidbody rigid = item.GetItemRigidbody();
            return rigid != null ? rigid.GetBody() : null;
        }

        /// <summary>Forgets the poses and hands, as a session or a world ends.</summary>
        private void ClearMotion()
        {
            _posesSent.Clear();
            _remoteHolders.Clear();
            _playback.Clear();
            _localHeld = null;
            _releasing = null;
            _nextPoseSend = 0f;
        }
    }
}
