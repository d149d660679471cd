using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>
    /// Shared body of the refit request and state. No code reads or writes a refit field yet, so
    /// the body carries none: the type byte alone is the whole message, and the shipyard sync adds
    /// its fields here, in the same order on both sides.
    /// </summary>
    public abstract class RefitBody : INetMessage
    {
        public abstract MsgType Type { get; }

        // Nothing follows the type byte, so there is nothing to write or read.
        public void Serialize(NetDataWriter w) { }
        public void Deserialize(NetDataReader r) { }
    }
}
