using System.IO;
using LiteNetLib.Utils;
using UnityEngine;

namespace SailwindCoop.Net
{
    /// <summary>
    /// A guest's push on a hull (crew pushing it), sent to the host, which owns the hull's physics
    /// and plays the push back over the same time (DeckForcePlayback). The impulses are in the
    /// hull's local space, so the host applies them against its own hull's orientation.
    /// </summary>
    public class DeckForceRequest : INetMessage
    {
        public ushort BoatIndex = ushort.MaxValue;
        /// <summary>The linear impulse over the whole span, hull-local.</summary>
        public Vector3 LinearImpulse;
        /// <summary>The angular impulse about the centre of mass over the whole span, hull-local.</summary>
        public Vector3 AngularImpulse;
        /// <summary>How long the push lasted at the pusher; the host spends it over as long.</summary>
        public float Seconds;

        public virtual MsgType Type => MsgType.DeckForce;

        public virtual void Serialize(NetDataWriter w)
        {
            w.Put(BoatIndex); w.PutVector3(LinearImpulse); w.PutVector3(AngularImpulse); w.Put(Seconds);
        }

        public virtual void Deserialize(NetDataReader r)
        {
            BoatIndex = r.GetUShort(); LinearImpulse = r.GetVector3(); AngularImpulse = r.GetVector3(); Seconds = r.GetFloat();
            // Remote bytes may be hostile: a NaN or infinite impulse would wreck the host's hull
            // for good. Seconds need no check here, as the playback drops any that are not positive.
            if (!Finite(LinearImpulse) || !Finite(AngularImpulse))
                throw new InvalidDataException("Invalid deck force impulse");
        }

        static bool Finite(Vector3 v) => Finite(v.x) && Finite(v.y) && Finite(v.z);

        static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    }

    /// <summary>
    /// An oar stroke: a deck force that fades with the hull's speed on the host, as the game's own
    /// rowing does. Each oar is its own stream on the host.
    /// </summary>
    public sealed class OarStrokeMsg : DeckForceRequest
    {
        /// <summary>The oar's item instance id; 0 is kept for pushes that are not an oar's.</summary>
        public int InstanceId;

        public override MsgType Type => MsgType.OarStroke;

        public override void Serialize(NetDataWriter w)
        {
            base.Serialize(w);
            w.Put(InstanceId);
        }

        public override void Deserialize(NetDataReader r)
        {
            base.Deserialize(r);
            InstanceId = r.GetInt();
        }
    }
}
