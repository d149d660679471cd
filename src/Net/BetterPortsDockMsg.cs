/*
 * Sends a single closed flag, one byte on the wire.
 */
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    public sealed class BetterPortsDockMsg : INetMessage
    {
        public bool Closed;
        public MsgType Type { get { return MsgType.BetterPortsDock; } }

        public void Serialize(NetDataWriter writer) { writer.Put(Closed); }
        public void Deserialize(NetDataReader reader) { Closed = reader.GetBool(); }
    }
}
