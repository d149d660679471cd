using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>
    /// A message on the wire: Protocol writes Type as one byte, then Serialize writes the payload.
    /// Deserialize reads the payload only; the type byte is already consumed by then.
    /// </summary>
    public interface INetMessage
    {
        MsgType Type { get; }
        void Serialize(NetDataWriter w);
        void Deserialize(NetDataReader r);
    }
}
