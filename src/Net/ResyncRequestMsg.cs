using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>A guest lost track of the host's state in a domain and asks for it again.</summary>
    public sealed class ResyncRequestMsg : INetMessage
    {
        public ResyncDomain Domain;
        public MsgType Type { get { return MsgType.ResyncRequest; } }

        public void Serialize(NetDataWriter w) => w.Put((byte)Domain);
        public void Deserialize(NetDataReader r)
        {
            Domain = (ResyncDomain)r.GetByte();
            if (Domain != ResyncDomain.World) throw new InvalidDataException("Unknown resync domain");
        }
    }
}
