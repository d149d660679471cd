/*
 * Reports a throwing-hook pull, where the payload depends on Kind. Committed adds the hand
 * position vector and the rope length. Release sends only the kind and the two ids. Deserialize
 * rejects non-finite vectors, negative lengths and any other kind.
 */
using System.IO;
using LiteNetLib.Utils;
using UnityEngine;

namespace SailwindCoop.Net
{
    public sealed class ThrowingHookPullMsg : INetMessage
    {
        public ThrowingHookPullKind Kind;
        public int InstanceId, PrefabIndex;
        public Vector3 HandReal;
        public float RopeLength;

        public MsgType Type { get { return MsgType.ThrowingHookPull; } }
        public void Serialize(NetDataWriter w)
        {
            w.Put((byte)Kind); w.Put(InstanceId); w.Put(PrefabIndex);
            // HandReal and RopeLength are only written for Committed. For Release they keep
            // whatever values the receiving instance already held.
            if (Kind == ThrowingHookPullKind.Committed) { WireExt.PutVector3(w, HandReal); w.Put(RopeLength); }
        }
        public void Deserialize(NetDataReader r)
        {
            Kind = (ThrowingHookPullKind)r.GetByte(); InstanceId = r.GetInt(); PrefabIndex = r.GetInt();
            if (Kind == ThrowingHookPullKind.Committed) {
                HandReal = WireExt.GetVector3(r); RopeLength = r.GetFloat();
                // A rope length of 0 is accepted, but any negative value or NaN is rejected.
                if (!IsFinite(HandReal) || !IsFinite(RopeLength) || RopeLength < 0f)
                    throw new InvalidDataException("Invalid throwing hook pull vector or length");
            } else if (Kind != ThrowingHookPullKind.Release)
                throw new InvalidDataException("Unknown throwing hook pull kind");
        }
        static bool IsFinite(Vector3 v) { return IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z); }
        static bool IsFinite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }
}
