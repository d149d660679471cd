/*
 * Holds two cooking messages. One requests pouring from a pot into a mug, by ladle or not, with a
 * request id. The other carries a soup mug's per-unit nutrition, heat and spoil values. Both are
 * fixed layouts read back in the same order without validation.
 */
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    public sealed class VittlesPourRequestMsg : INetMessage
    {
        public uint RequestId;
        public int PotId, MugId;
        public bool Ladle;
        public MsgType Type { get { return MsgType.VittlesPourRequest; } }
        public void Serialize(NetDataWriter writer)
        {
            // The pour request takes 13 bytes: three 4-byte values and a 1-byte flag.
            writer.Put(RequestId); writer.Put(PotId); writer.Put(MugId); writer.Put(Ladle);
        }
        public void Deserialize(NetDataReader reader)
        {
            RequestId = reader.GetUInt(); PotId = reader.GetInt(); MugId = reader.GetInt(); Ladle = reader.GetBool();
        }
    }

    public sealed class SoupMugStateMsg : INetMessage
    {
        public int InstanceId;
        public float FoodPerUnit, VitPerUnit, ProtPerUnit, Heat, Spoil;
        public MsgType Type { get { return MsgType.SoupMugState; } }
        public void Serialize(NetDataWriter w)
        {
            // The mug state takes 24 bytes: the instance id and five floats.
            w.Put(InstanceId); w.Put(FoodPerUnit); w.Put(VitPerUnit); w.Put(ProtPerUnit); w.Put(Heat); w.Put(Spoil);
        }
        public void Deserialize(NetDataReader r)
        {
            InstanceId = r.GetInt(); FoodPerUnit = r.GetFloat(); VitPerUnit = r.GetFloat(); ProtPerUnit = r.GetFloat(); Heat = r.GetFloat(); Spoil = r.GetFloat();
        }
    }
}
