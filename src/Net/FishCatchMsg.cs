using System.IO;
using LiteNetLib.Utils;
using UnityEngine;

namespace SailwindCoop.Net
{
    /// <summary>
    /// A new item coming into the world, a caught fish or a bought good: its full state and where
    /// it appears. Positions are real (floating-origin free) coordinates, as in the other
    /// messages. TradePurchaseMsg carries one per purchase line.
    /// </summary>
    public sealed class FishCatchMsg : INetMessage
    {
        public ItemStateMsg State = new ItemStateMsg();
        public Vector3 RealPos;
        public Quaternion Rot = Quaternion.identity;

        public MsgType Type { get { return MsgType.FishCatch; } }

        public void Serialize(NetDataWriter w)
        {
            State.Serialize(w);
            w.PutVector3(RealPos); w.PutQuaternion(Rot);
        }

        public void Deserialize(NetDataReader r)
        {
            State = new ItemStateMsg();
            State.Deserialize(r);
            RealPos = r.GetVector3(); Rot = r.GetQuaternion();
            // The item is placed at this pose, so a non-finite value is refused rather than spawned.
            if (!IsFinite(RealPos.x) || !IsFinite(RealPos.y) || !IsFinite(RealPos.z)
                || !IsFinite(Rot.x) || !IsFinite(Rot.y) || !IsFinite(Rot.z) || !IsFinite(Rot.w))
                throw new InvalidDataException("Invalid caught item pose");
        }

        static bool IsFinite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }
}
