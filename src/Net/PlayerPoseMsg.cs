using System.IO;
using LiteNetLib.Utils;
using UnityEngine;

namespace SailwindCoop.Net
{
    /// <summary>
    /// A member's body pose at one moment, sent about 20 times a second: a guest sends its own to
    /// the host, the host relays each guest's to the other ready guests and sends its own.
    /// On a boat the pose is in that boat's frame, so the avatar rides the boat as this game
    /// places it; ashore it is in real (floating-origin free) coordinates.
    /// </summary>
    public sealed class PlayerPoseMsg : INetMessage
    {
        /// <summary>Payload bytes: 4 + 8 + 1 + 2 + 12 + 16 + 12 + 1 + 1 + 12.</summary>
        public const int Size = 69;
        /// <summary>The hands byte's bit for a right hand reaching to <see cref="Reach"/>.</summary>
        public const byte Reaching = 0x01;

        /// <summary>Whose pose; the host overwrites it with the sender's id before relaying.</summary>
        public uint NetId;
        /// <summary>The host clock (CoopNet.Clock.ServerTick) when the pose was taken, in ms.</summary>
        public long Tick;
        public CoordFrame Frame;
        /// <summary>The boat (BoatLocator index) in the boat frame; ushort.MaxValue otherwise.</summary>
        public ushort BoatIndex = ushort.MaxValue;
        public Vector3 Pos;
        public Quaternion Rot = Quaternion.identity;
        /// <summary>Per second, in the same frame as Pos.</summary>
        public Vector3 Vel;
        /// <summary>
        /// The hands byte: StepSignal packs the ground under the feet (bits 3-5) and treading water
        /// (bit 6) into it; the other bits are left for the hands (<see cref="Reaching"/>).
        /// </summary>
        public byte Hands;
        /// <summary>Standing, how the member sits or leans (PlayerSit), or lying knocked down.</summary>
        public PlayerPosture Posture;
        /// <summary>Where the reaching hand goes, in the body's own space (its middle at the origin).</summary>
        public Vector3 Reach;

        public MsgType Type => MsgType.PlayerPose;

        /// <summary>Wire order: NetId, Tick, Frame, BoatIndex, Pos, Rot, Vel, Hands, Posture, Reach.</summary>
        public void Serialize(NetDataWriter w)
        {
            w.Put(NetId); w.Put(Tick); w.Put((byte)Frame); w.Put(BoatIndex);
            w.PutVector3(Pos); w.PutQuaternion(Rot); w.PutVector3(Vel);
            w.Put(Hands); w.Put((byte)Posture); w.PutVector3(Reach);
        }

        public void Deserialize(NetDataReader r)
        {
            if (r.AvailableBytes < Size) throw new InvalidDataException("Truncated player pose");
            NetId = r.GetUInt(); Tick = r.GetLong(); Frame = (CoordFrame)r.GetByte(); BoatIndex = r.GetUShort();
            Pos = r.GetVector3(); Rot = r.GetQuaternion(); Vel = r.GetVector3();
            Hands = r.GetByte(); Posture = (PlayerPosture)r.GetByte(); Reach = r.GetVector3();
            if (Frame != CoordFrame.World && Frame != CoordFrame.Boat) throw new InvalidDataException("Unknown player pose frame");
            if (Posture > PlayerPosture.Lying) throw new InvalidDataException("Unknown player posture");
            if (Frame == CoordFrame.Boat && BoatIndex == ushort.MaxValue) throw new InvalidDataException("Player pose on no boat");
            // The avatar is placed at this pose every frame, so a broken value is refused rather
            // than shown.
            if (!IsFinite(Pos.x) || !IsFinite(Pos.y) || !IsFinite(Pos.z)
                || !IsFinite(Vel.x) || !IsFinite(Vel.y) || !IsFinite(Vel.z)
                || !IsFinite(Reach.x) || !IsFinite(Reach.y) || !IsFinite(Reach.z)
                || !IsFinite(Rot.x) || !IsFinite(Rot.y) || !IsFinite(Rot.z) || !IsFinite(Rot.w))
                throw new InvalidDataException("Invalid player pose value");
            float norm = Rot.x * Rot.x + Rot.y * Rot.y + Rot.z * Rot.z + Rot.w * Rot.w;
            if (norm < 0.8f || norm > 1.2f) throw new InvalidDataException("Player pose rotation is not a rotation");
        }

        static bool IsFinite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }

    /// <summary>How a member holds its body, as its pose carries it.</summary>
    public enum PlayerPosture : byte
    {
        Standing = 0,
        Seated = 1,
        LeaningBack = 2,
        LeaningOnRail = 3,
        /// <summary>Knocked down; the pose's rotation lies with the body.</summary>
        Lying = 4,
    }
}
