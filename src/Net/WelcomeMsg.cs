/*
 * Carries the welcome a host sends a new guest: its member id, the host's feature flags and clock,
 * written and read in one fixed order.
 */
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>Host→new guest: the guest's member id, the host's features and the host's clock.</summary>
    public sealed class WelcomeMsg : INetMessage
    {
        public uint NetId;
        public ModFeatures HostFeatures;
        public long HostTimeMs;
        public MsgType Type => MsgType.Welcome;

        public void Serialize(NetDataWriter w)
        {
            w.Put(NetId);
            w.Put((uint)HostFeatures);
            w.Put(HostTimeMs);
        }

        public void Deserialize(NetDataReader r)
        {
            // Reads in Serialize's order; reordering either side misreads every field.
            NetId = r.GetUInt();
            HostFeatures = (ModFeatures)r.GetUInt();
            HostTimeMs = r.GetLong();
        }
    }
}
