/*
 * Asks for a stove's oven door to be opened or closed. It carries the stove id and the desired
 * state in 5 bytes.
 */
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    internal sealed class OvenDoorRequestMsg : INetMessage
    {
        internal int Stove;
        internal bool Open;

        public MsgType Type { get { return MsgType.OvenDoorRequest; } }
        public void Serialize(NetDataWriter writer)
        {
            writer.Put(Stove); writer.Put(Open);
        }
        public void Deserialize(NetDataReader reader)
        {
            Stove = reader.GetInt(); Open = reader.GetBool();
        }
    }
}
