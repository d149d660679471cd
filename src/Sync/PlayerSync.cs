using System.Collections.Generic;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The players in each other's worlds: sends this player's pose a steady 20 times a second
    /// and keeps one avatar per other ready member, placed every frame from that member's poses.
    /// Poses are only sent and shown while this game plays a world in a connected session.
    /// </summary>
    internal sealed class PlayerSync
    {
        /// <summary>20 poses a second: smooth at the playback delay, small next to voice.</summary>
        private const float SendInterval = 0.05f;
        /// <summary>Faster than this between two poses is a jump (a teleport, a load), not motion.</summary>
        private const float MaxSentSpeed = 40f;
        /// <summary>The least delay remote motion plays behind the host clock, in ms.</summary>
        private const float MinPlaybackDelayMs = 100f;
        private const string AvatarPrefix = "avatar ";
        internal const string BodyName = "body";
        private const string RightHandName = "right hand";
        private const string LeftHandName = "left hand";
        /// <summary>A hand at rest hangs this far out from the body's middle, and this far below it.</summary>
        private const float HandSide = 0.25f;
        private const float HandHeight = -0.1f;
        /// <summary>
        /// The mouth and the ears above a player's transform (the middle of the body, where the
        /// avatar root is placed too), along its up axis; the mouth a little in front of the face.
        /// </summary>
        private const float MouthHeight = 0.88f;
        private const float MouthForward = 0.15f;
        private const float EarHeight = 0.95f;
        /// <summary>Metres walked per footstep, and the fastest walk a step counts.</summary>
        private const float StepLength = 0.75f;
        private const float MaxStepSpeed = 8f;

        /// <summary>Another member as this game shows it.</summary>
        private sealed class Remote
        {
            internal uint NetId;
            internal string Name;
            internal GameObject Avatar;
            /// <summary>The poses, in a segment per support, so a step between boat and shore blends.</summary>
            internal readonly SupportPoseBuffer Pose = new SupportPoseBuffer { InterpDelayMs = MinPlaybackDelayMs };
            internal readonly PlayerPlaybackClock Clock = new PlayerPlaybackClock();
            /// <summary>The support of the newest pose: the avatar waits while that boat is not in this world.</summary>
            internal CoordFrame Frame;
            internal ushort Boat = BoatLocator.None;
            internal long NewestTick = long.MinValue;
            /// <summary>The newest pose's hands byte and its walking speed across its support.</summary>
            internal byte Hands;
            internal PlayerPosture Posture;
            internal Vector3 Reach;
            internal float Speed;
            internal readonly StepCadence Steps = new StepCadence();
            internal readonly WetExitTracker Wet = new WetExitTracker();
            internal AudioSource StepSource;
            /// <summary>Breath, pipe smoke, drips and voice rings on the avatar, and where its hands reach.</summary>
            internal readonly AvatarBodyEffects Effects = new AvatarBodyEffects();
            internal readonly AvatarArmIk Ik = new AvatarArmIk();
            /// <summary>The newest pose's vertical speed, for how hard the member hits the water.</summary>
            internal float VelY;
            internal readonly SplashDetector Splash = new SplashDetector();
            /// <summary>The member's action sounds (eating, the pipe, tools ...), played at the avatar.</summary>
            internal readonly AvatarActionAudio Audio = new AvatarActionAudio();
        }

        private readonly CoopNet _net;
        private readonly Dictionary<uint, Remote> _remotes = new Dictionary<uint, Remote>();
        private readonly List<uint> _gone = new List<uint>();
        private bool _rosterChanged = true;
        private bool _wasActive;
        private Transform _localPlayer;

        // The last pose sent, for its velocity.
        private float _sinceSent;
        private bool _hasSent;
        private CoordFrame _sentFrame;
        private ushort _sentBoat;
        private Vector3 _sentPos;

        // Where the local player's hand reaches (a point on the target, in its space) and until when.
        private Transform _reachTarget;
        private Vector3 _reachOffset;
        private float _reachUntil;

        internal PlayerSync(CoopNet net)
        {
            _net = net;
            // Members come and go, and become ready, with the roster.
            _net.OnRosterChanged += () => _rosterChanged = true;
        }

        /// <summary>This game's player body: the object tagged "Player", or null outside a world.</summary>
        internal Transform LocalPlayer
        {
            get
            {
                if (_localPlayer == null)
                {
                    GameObject player = GameObject.FindWithTag("Player");
                    _localPlayer = player != null ? player.transform : null;
                }
                return _localPlayer;
            }
        }

        /// <summary>This player's mouth in scene coordinates, where voice leaves; false outside a world.</summary>
        internal bool TryGetLocalSpeakerOrigin(out Vector3 origin)
        {
            Transform player = CoordSpace.Ready ? LocalPlayer : null;
            origin = player != null ? MouthOf(player) : Vector3.zero;
            return player != null;
        }

        /// <summary>This player's ears in scene coordinates, where voice is heard; false outside a world.</summary>
        internal bool TryGetLocalListenerOrigin(out Vector3 origin)
        {
            Transform player = CoordSpace.Ready ? LocalPlayer : null;
            origin = player != null ? player.position + player.up * EarHeight : Vector3.zero;
            return player != null;
        }

        /// <summary>This player's mouth in real coordinates, for distances to other members.</summary>
        internal bool TryGetLocalSpeakerRealPos(out Vector3 realPos)
        {
            bool found = TryGetLocalSpeakerOrigin(out Vector3 origin);
            realPos = found ? CoordSpace.LocalToReal(origin) : Vector3.zero;
            return found;
        }

        /// <summary>This player's ears in real coordinates, for distances to other members.</summary>
        internal bool TryGetLocalListenerRealPos(out Vector3 realPos)
        {
            bool found = TryGetLocalListenerOrigin(out Vector3 origin);
            realPos = found ? CoordSpace.LocalToReal(origin) : Vector3.zero;
            return found;
        }

        /// <summary>
        /// A member's mouth in scene coordinates, where their voice plays: on their avatar, once it
        /// shows a pose. False for a member without a shown avatar, whose place is not known.
        /// </summary>
        internal bool TryGetRemoteVoiceOrigin(uint netId, out Vector3 origin)
        {
            origin = Vector3.zero;
            if (!_remotes.TryGetValue(netId, out Remote remote) || remote.Avatar == null
                || !remote.Avatar.activeSelf) return false;
            origin = MouthOf(remote.Avatar.transform);
            return true;
        }

        /// <summary>A member's mouth in real coordinates, for distances; false as for the scene position.</summary>
        internal bool TryGetRemoteVoiceRealPos(uint netId, out Vector3 realPos)
        {
            bool found = TryGetRemoteVoiceOrigin(netId, out Vector3 origin);
            realPos = found ? CoordSpace.LocalToReal(origin) : Vector3.zero;
            return found;
        }

        /// <summary>The member whose shown avatar is nearest this player, within <paramref name="reach"/> metres; 0 for none.</summary>
        internal uint NearestMember(float reach)
        {
            Transform player = LocalPlayer;
            uint nearest = 0;
            float best = reach;
            if (player == null) return 0;
            foreach (Remote remote in _remotes.Values)
            {
                if (remote.Avatar == null || !remote.Avatar.activeSelf) continue;
                float distance = Vector3.Distance(player.position, remote.Avatar.transform.position);
                if (distance > best) continue;
                best = distance;
                nearest = remote.NetId;
            }
            return nearest;
        }

        /// <summary>A member's name as the roster gives it.</summary>
        internal string NameOf(uint netId)
        {
            foreach (SessionMemberInfo member in _net.RosterSnapshot)
                if (member.NetId == netId && !string.IsNullOrEmpty(member.Name)) return member.Name;
            return "#" + netId;
        }

        /// <summary>A member's avatar while it is in this world, else null.</summary>
        internal Transform AvatarOf(uint netId) =>
            _remotes.TryGetValue(netId, out Remote remote) && remote.Avatar != null ? remote.Avatar.transform : null;

        /// <summary>A member's avatar's right hand, where what they hold is, while the avatar is shown; else null.</summary>
        internal Transform RightHandOf(uint netId)
        {
            Transform avatar = AvatarOf(netId);
            return avatar != null && avatar.gameObject.activeSelf ? avatar.Find(BodyName + "/" + RightHandName) : null;
        }

        private static Vector3 MouthOf(Transform body) =>
            body.position + body.up * MouthHeight + body.forward * MouthForward;

        /// <summary>The camera the player sees through: the main camera, else one on the player.</summary>
        internal Camera PickRenderCamera()
        {
            Camera main = Camera.main;
            if (main != null) return main;
            Transform player = LocalPlayer;
            return player != null ? player.GetComponentInChildren<Camera>() : null;
        }

        /// <summary>
        /// The local player's hand reaches toward <paramref name="target"/> (the point
        /// <paramref name="offset"/> in its space) for <paramref name="seconds"/> of real time,
        /// following it as it moves; a later reach takes the place of one still going. The pose
        /// carries the reach, so the others see the avatar's hand go there.
        /// </summary>
        internal void ReachFor(Transform target, Vector3 offset, float seconds)
        {
            _reachTarget = target;
            _reachOffset = offset;
            _reachUntil = Time.unscaledTime + Mathf.Max(0f, seconds);
        }

        /// <summary>A world is played in a connected session with a member id.</summary>
        private bool Active => GameState.playing && !GameState.currentlyLoading
            && _net.State == LinkState.Connected && _net.MyNetId != 0;

        /// <summary>
        /// Sends this player's pose once <see cref="SendInterval"/> has passed. A guest sends it to
        /// the host, the host to every ready guest. Unreliable and sequenced: a lost pose is
        /// replaced by the next, and a late one is dropped on the way.
        /// </summary>
        internal void SendLocalPose(float dt)
        {
            if (!Active)
            {
                _sinceSent = 0f;
                _hasSent = false;
                return;
            }
            _sinceSent += dt;
            if (_sinceSent < SendInterval) return;
            Transform player = LocalPlayer;
            if (player == null) return;
            PlayerPoseMsg msg = Capture(player, _sinceSent);
            _sinceSent = 0f;
            _net.Broadcast(msg, DeliveryMethod.Sequenced);
        }

        private PlayerPoseMsg Capture(Transform player, float elapsed)
        {
            var msg = new PlayerPoseMsg { NetId = _net.MyNetId, Tick = _net.Clock.ServerTick };
            Transform boat = CurrentBoat(out ushort index);
            if (boat != null)
            {
                msg.Frame = CoordFrame.Boat;
                msg.BoatIndex = index;
                msg.Pos = boat.InverseTransformPoint(player.position);
                msg.Rot = Quaternion.Inverse(boat.rotation) * BodyRotation(player, boat);
            }
            else
            {
                msg.Frame = CoordFrame.World;
                msg.Pos = CoordSpace.LocalToReal(player.position);
                msg.Rot = BodyRotation(player, null);
            }
            // The velocity is measured in the pose's own frame, so on deck it is the walk across
            // the deck and the boat's motion is left to the boat.
            if (_hasSent && _sentFrame == msg.Frame && _sentBoat == msg.BoatIndex && elapsed > 0f)
            {
                Vector3 vel = (msg.Pos - _sentPos) / elapsed;
                if (vel.magnitude <= MaxSentSpeed) msg.Vel = vel;
            }
            msg.Hands = StepSignal.Pack(LocalGround(), PlayerSwimming.swimming);
            if (_reachTarget != null && Time.unscaledTime < _reachUntil)
            {
                msg.Hands |= PlayerPoseMsg.Reaching;
                msg.Reach = player.InverseTransformPoint(_reachTarget.TransformPoint(_reachOffset));
            }
            msg.Posture = LocalPosture();
            _hasSent = true;
            _sentFrame = msg.Frame;
            _sentBoat = msg.BoatIndex;
            _sentPos = msg.Pos;
            return msg;
        }

        /// <summary>
        /// The body's facing: a seated player faces the seat, wherever the head turns; a knocked
        /// down one lies with its head where its eyes are.
        /// </summary>
        private static Quaternion BodyRotation(Transform player, Transform boat)
        {
            if (LocalLying(player, out Quaternion lying)) return lying;
            return PlayerSit.Instance != null && PlayerSit.Instance.TryGetBodyWorldRotation(boat, out Quaternion seated) ? seated : player.rotation;
        }

        /// <summary>The upright body turned so its up runs from the feet to the head, while knocked down.</summary>
        private static bool LocalLying(Transform player, out Quaternion rotation)
        {
            rotation = player.rotation;
            PlayerKnockdown knockdown = CoopBehaviour.Instance?.Knockdown;
            if (knockdown == null || !knockdown.TryLying(out _, out Vector3 feetDir)) return false;
            rotation = Quaternion.FromToRotation(player.up, -feetDir) * player.rotation;
            return true;
        }

        private PlayerPosture LocalPosture()
        {
            if (LocalLying(LocalPlayer, out _)) return PlayerPosture.Lying;
            PlayerSit sit = PlayerSit.Instance;
            if (sit == null || !sit.Sitting) return PlayerPosture.Standing;
            switch (sit.Lean)
            {
                case SitGeometry.LeanMode.Back: return PlayerPosture.LeaningBack;
                case SitGeometry.LeanMode.Rail: return PlayerPosture.LeaningOnRail;
                default: return PlayerPosture.Seated;
            }
        }

        /// <summary>What the local player's feet are on: nothing while the body is off the ground.</summary>
        private static StepGround LocalGround()
        {
            if (PlayerSwimming.swimming || (Refs.charController != null && !Refs.charController.isGrounded)) return StepGround.None;
            return GameState.currentBoat != null ? StepGround.Deck : StepGround.Land;
        }

        /// <summary>The boat the player is aboard (GameState.currentBoat or the boat above it) and its index.</summary>
        private static Transform CurrentBoat(out ushort index)
        {
            index = BoatLocator.None;
            Transform aboard = GameState.currentBoat;
            return aboard != null ? BoatLocator.BoatOf(aboard, BoatLocator.FindBoats(), out index) : null;
        }

        /// <summary>
        /// A member's pose. The host takes the sender's id from the connection, relays the pose to
        /// the other ready guests, and shows it like a guest does.
        /// </summary>
        internal void Receive(PlayerPoseMsg msg, NetPeer peer)
        {
            if (_net.Role == Role.Host)
            {
                uint from = _net.PlayerNetIdForPeer(peer);
                if (from == 0 || !_net.IsMemberReady(from)) return;
                msg.NetId = from;
                _net.RelayExcept(msg, peer, DeliveryMethod.Sequenced);
            }
            if (msg.NetId == _net.MyNetId || !Active) return;
            SyncRoster();
            if (!_remotes.TryGetValue(msg.NetId, out Remote remote)) return;
            if (!remote.Pose.Push(msg.Tick, msg.Frame, msg.BoatIndex, msg.Pos, msg.Rot, msg.Vel)) return;
            remote.Clock.Observe(msg.Tick, (double)_net.Clock.ServerTick, LocalNowMs());
            if (msg.Tick < remote.NewestTick) return;
            remote.NewestTick = msg.Tick;
            remote.Frame = msg.Frame;
            remote.Boat = msg.BoatIndex;
            remote.Hands = msg.Hands;
            remote.Posture = msg.Posture;
            remote.Reach = msg.Reach;
            remote.Speed = new Vector3(msg.Vel.x, 0f, msg.Vel.z).magnitude;
            remote.VelY = msg.Vel.y;
        }

        /// <summary>A member's action sound, played at their avatar while it is shown, with a pipe's ember and smoke.</summary>
        internal void PlayRemoteActionSound(PlayerSoundMsg msg)
        {
            if (!_remotes.TryGetValue(msg.ActorNetId, out Remote remote) || remote.Avatar == null
                || !remote.Avatar.activeSelf) return;
            remote.Audio.Play(remote.Avatar.transform, msg.Kind, msg.Flags, msg.Param, msg.ActorNetId);
            // A draw on a pipe lights its ember at the avatar, and the breath out puffs the smoke
            // for as long as the draw was (the exhale's strength is sent 25 to the second).
            if (msg.Kind == PlayerSoundKind.PipeInhale) remote.Effects.SetPipeInhale((msg.Flags & 1) != 0);
            else if (msg.Kind == PlayerSoundKind.PipeExhale) remote.Effects.TriggerPipeExhale(remote.Avatar.transform, msg.Param / 25f);
        }

        /// <summary>
        /// Places every avatar for this frame and runs its body effects, with each member's voice
        /// from <paramref name="voice"/>; clears them once play or the session ends.
        /// </summary>
        internal void Tick(VoiceSync voice)
        {
            if (!Active)
            {
                if (_wasActive) Clear();
                return;
            }
            if (!_wasActive) _rosterChanged = true;
            _wasActive = true;
            SyncRoster();
            double serverNow = _net.Clock.ServerTick;
            double localNow = LocalNowMs();
            float dt = Time.deltaTime;
            foreach (Remote remote in _remotes.Values)
            {
                if (!remote.Pose.HasData) continue;
                // The boat is not in this world (yet): the avatar waits where it is.
                if (remote.Frame == CoordFrame.Boat && BoatLocator.FindByIndex(remote.Boat) == null) continue;
                if (remote.Avatar == null) remote.Avatar = NewAvatar(remote.Name);
                double tick = remote.Clock.AdvanceExact(serverNow, localNow, MinPlaybackDelayMs);
                remote.Pose.ApplyAt(remote.Avatar.transform, tick);
                // Shown from its first pose on, not at the origin before.
                if (!remote.Avatar.activeSelf) remote.Avatar.SetActive(true);
                PlaySteps(remote, dt);
                Transform root = remote.Avatar.transform;
                Transform body = root.Find(BodyName);
                // Seated, the body sinks to the seat. The avatar has no hips to measure until it
                // wears a model, so the drop is the standard one.
                body.localPosition = remote.Posture == PlayerPosture.Seated ? Vector3.down * SitGeometry.ComputeSitDrop(0f) : Vector3.zero;
                body.localRotation = LeanTilt(remote.Posture);
                Transform boat = remote.Frame == CoordFrame.Boat ? BoatLocator.FindByIndex(remote.Boat) : null;
                float level = 0f;
                bool shout = false, underwater = false;
                voice?.TryGetPeerVoiceVisual(remote.NetId, out level, out shout, out underwater);
                remote.Effects.SetWetFactor(remote.Wet.WetFactor);
                remote.Effects.Tick(remote.NetId, root, body, null, default, body.Find(RightHandName), boat, remote.Speed, remote.Posture == PlayerPosture.Lying,
                    level, shout, underwater, Plugin.Cfg.VoiceVisualMode.Value);
                remote.Audio.Tick(root);
            }
        }

        /// <summary>
        /// Leaning, the body bends from the hips (its middle) until the head is as much lower as
        /// PlayerSit lowers a leaning player's (SitGeometry.ComputeLeanHeadHeight): forward over a
        /// rail, back against a wall. Upright in any other posture.
        /// </summary>
        private static Quaternion LeanTilt(PlayerPosture posture)
        {
            if (posture != PlayerPosture.LeaningOnRail && posture != PlayerPosture.LeaningBack) return Quaternion.identity;
            bool rail = posture == PlayerPosture.LeaningOnRail;
            float dip = EarHeight - SitGeometry.ComputeLeanHeadHeight(EarHeight, rail ? SitGeometry.LeanMode.Rail : SitGeometry.LeanMode.Back);
            float angle = Mathf.Acos(1f - dip / EarHeight) * Mathf.Rad2Deg;
            return Quaternion.Euler(rail ? angle : -angle, 0f, 0f);
        }

        /// <summary>
        /// After the avatars' pose: a member's reaching hand goes to its target, a spyglass or
        /// quadrant held up goes to the eye with both hands, and the hands are placed.
        /// </summary>
        internal void LateTick()
        {
            foreach (Remote remote in _remotes.Values)
            {
                if (remote.Avatar == null || !remote.Avatar.activeSelf) continue;
                Transform root = remote.Avatar.transform;
                if ((remote.Hands & PlayerPoseMsg.Reaching) != 0) remote.Ik.SetTarget(true, true, remote.Reach, false);
                remote.Effects.LateTickHeldItems(remote.NetId, root, null, default, remote.Ik,
                    remote.Posture == PlayerPosture.Lying, false);
                PlaceHand(remote, root.Find(BodyName + "/" + RightHandName), true);
                PlaceHand(remote, root.Find(BodyName + "/" + LeftHandName), false);
            }
        }

        /// <summary>A hand at its target, else hanging at its side.</summary>
        private static void PlaceHand(Remote remote, Transform hand, bool right)
        {
            hand.position = remote.Ik.TryGetTarget(right, out Vector3 target)
                ? remote.Avatar.transform.TransformPoint(target)
                : hand.parent.TransformPoint(new Vector3(right ? HandSide : -HandSide, HandHeight, 0f));
        }

        /// <summary>A member's oar stroke: the wake at its oar.</summary>
        internal void NotifyOarStroke(uint netId)
        {
            if (_remotes.TryGetValue(netId, out Remote remote)) remote.Effects.TriggerOarStroke();
        }

        /// <summary>A footstep each stride the member walks, and one on landing; wet for a while after a swim.</summary>
        private static void PlaySteps(Remote remote, float dt)
        {
            StepGround ground = StepSignal.Ground(remote.Hands);
            remote.Wet.Advance(StepSignal.Swims(remote.Hands), dt);
            // A splash as the member enters the water, the harder the faster they fall in.
            if (remote.Splash.Advance(StepSignal.Swims(remote.Hands), ground, remote.VelY, dt, out float splash))
                remote.Audio.PlaySplash(remote.Avatar.transform, splash);
            if (!remote.Steps.Advance(ground, remote.Speed, dt, StepLength, MaxStepSpeed)) return;
            if (remote.StepSource == null)
            {
                remote.StepSource = remote.Avatar.AddComponent<AudioSource>();
                remote.StepSource.spatialBlend = 1f;
                if (StepSounds.StepTemplate != null) remote.StepSource.outputAudioMixerGroup = StepSounds.StepTemplate.outputAudioMixerGroup;
            }
            remote.StepSource.PlayOneShot(StepSounds.PickClipForAction(ground == StepGround.Deck), 1f);
        }

        /// <summary>Destroys every avatar and forgets the remote poses.</summary>
        internal void Clear()
        {
            foreach (Remote remote in _remotes.Values) Drop(remote);
            _remotes.Clear();
            AvatarBodyEffects.RestoreAllEyePoses();
            _rosterChanged = true;
            _wasActive = false;
            _hasSent = false;
            _sinceSent = 0f;
            _localPlayer = null;
        }

        /// <summary>One remote per other ready member: new members get an avatar, gone ones lose theirs.</summary>
        private void SyncRoster()
        {
            if (!_rosterChanged) return;
            _rosterChanged = false;
            var ready = new HashSet<uint>();
            foreach (SessionMemberInfo member in _net.RosterSnapshot)
            {
                if (member.State != MemberJoinState.Ready || member.NetId == 0 || member.NetId == _net.MyNetId) continue;
                ready.Add(member.NetId);
                string name = string.IsNullOrEmpty(member.Name) ? "#" + member.NetId : member.Name;
                if (_remotes.TryGetValue(member.NetId, out Remote known))
                {
                    if (known.Name != name && known.Avatar != null) known.Avatar.name = AvatarPrefix + name;
                    known.Name = name;
                    continue;
                }
                _remotes[member.NetId] = new Remote { NetId = member.NetId, Name = name, Avatar = NewAvatar(name) };
            }
            _gone.Clear();
            foreach (uint id in _remotes.Keys)
                if (!ready.Contains(id)) _gone.Add(id);
            foreach (uint id in _gone)
            {
                Drop(_remotes[id]);
                _remotes.Remove(id);
            }
        }

        /// <summary>Stops the avatar's sounds, puts back what its effects hold and destroys it.</summary>
        private static void Drop(Remote remote)
        {
            remote.Audio.StopAll();
            remote.Effects.Clear();
            if (remote.Avatar != null) Object.Destroy(remote.Avatar);
        }

        /// <summary>
        /// A plain, unparented object named "avatar NAME", hidden until its first pose, with its
        /// body: the part that sits and leans, with its hands.
        /// </summary>
        private static GameObject NewAvatar(string name)
        {
            var avatar = new GameObject(AvatarPrefix + name);
            Transform body = new GameObject(BodyName).transform;
            body.SetParent(avatar.transform, false);
            new GameObject(RightHandName).transform.SetParent(body, false);
            new GameObject(LeftHandName).transform.SetParent(body, false);
            avatar.SetActive(false);
            return avatar;
        }

        private static double LocalNowMs() => Time.unscaledTime * 1000.0;
    }
}
