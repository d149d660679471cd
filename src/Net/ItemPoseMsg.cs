using System.IO;
using LiteNetLib.Utils;
using UnityEngine;

namespace SailwindCoop.Net
{
    /// <summary>
    /// Where a shared item is, and who holds it. The host sends the poses of its items as they
    /// move (about 20 a second while they do, and one more, reliably, where they come to rest);
    /// a guest sends the host its own pick up (with the member as holder) and its drop (holder 0,
    /// with the velocity the item left the hand with). On a boat the pose is in that boat's frame;
    /// elsewhere in real (floating-origin free) coordinates, as for players.
    /// </summary>
    public sealed class ItemPoseMsg : INetMessage
    {
        /// <summary>Payload bytes: 4 + 4 + 8 + 1 + 2 + 12 + 16 + 12.</summary>
        public const int Size = 59;

        /// <summary>The item's SaveablePrefab.instanceId.</summary>
        public int InstanceId;
        /// <summary>The member holding the item; 0 when nobody does. The host takes a guest's from its connection.</summary>
        public uint HolderNetId;
        /// <summary>The host clock (CoopNet.Clock.ServerTick) when the pose was taken, in ms.</summary>
        public long Tick;
        public CoordFrame Frame;
        /// <summary>The boat (BoatLocator index) in the boat frame; ushort.MaxValue otherwise.</summary>
        public ushort BoatIndex = ushort.MaxValue;
        public Vector3 Pos;
        public Quaternion Rot = Quaternion.identity;
        /// <summary>Per second, in the same frame as Pos.</summary>
        public Vector3 Vel;

        public MsgType Type => MsgType.ItemPose;

        /// <summary>Wire order: InstanceId, HolderNetId, Tick, Frame, BoatIndex, Pos, Rot, Vel.</summary>
        public void Serialize(NetDataWriter w)
        {
            w.Put(InstanceId); w.Put(HolderNetId); w.Put(Tick); w.Put((byte)Frame); w.Put(BoatIndex);
            w.PutVector3(Pos); w.PutQuaternion(Rot); w.PutVector3(Vel);
        }

        public void Deserialize(NetDataReader r)
        {
            if (r.AvailableBytes < Size) throw new InvalidDataException("Truncated item pose");
            InstanceId = r.GetInt(); HolderNetId = r.GetUInt(); Tick = r.GetLong();
            Frame = (CoordFrame)r.GetByte(); BoatIndex = r.GetUShort();
            Pos = r.GetVector3(); Rot = r.GetQuaternion(); Vel = r.GetVector3();
            if (Frame != CoordFrame.World && Frame != CoordFrame.Boat) throw new InvalidDataException("Unknown item pose frame");
            if (Frame == CoordFrame.Boat && BoatIndex == ushort.MaxValue) throw new InvalidDataException("Item pose on no boat");
            // The item is placed at this pose, so a broken value is refused rather than shown.
            if (!IsFinite(Pos.x) || !IsFinite(Pos.y) || !IsFinite(Pos.z)
                || !IsFinite(Vel.x) || !IsFinite(Vel.y) || !IsFinite(Vel.z)
                || !IsFinite(Rot.x) || !IsFinite(Rot.y) || !IsFinite(Rot.z) || !IsFinite(Rot.w))
                throw new InvalidDataException("Invalid item pose value");
            float norm = Rot.x * Rot.x + Rot.y * Rot.y + Rot.z * Rot.z + Rot.w * Rot.w;
            if (norm < 0.8f || norm > 1.2f) throw new InvalidDataException("Item pose rotation is not a rotation");
        }

        static bool IsFinite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }
}
