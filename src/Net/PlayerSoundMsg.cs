/*
 * Carries one player sound cue as a seven-byte body, a four-byte actor id followed by kind, flags
 * and param bytes, which Deserialize reads back in the same order.
 */
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    public sealed class PlayerSoundMsg : INetMessage
    {
        public uint ActorNetId;
        public PlayerSoundKind Kind;
        public byte Flags;
        public byte Param;

        public MsgType Type { get { return MsgType.PlayerSound; } }

        public void Serialize(NetDataWriter w)
        {
            w.Put(ActorNetId);
            w.Put((byte)Kind);
            w.Put(Flags);
            w.Put(Param);
        }

        public void Deserialize(NetDataReader r)
        {
            ActorNetId = r.GetUInt();
            Kind       = (PlayerSoundKind)r.GetByte();
            Flags      = r.GetByte();
            Param      = r.GetByte();
        }
    }
}
