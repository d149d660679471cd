/*
 * Sends an instrument note event as a fixed 18-byte record. The fields are the kind byte, three
 * ints, a playing flag and the actor id. Nothing is range-checked on read.
 */
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    public sealed class CrewNoteMsg : INetMessage
    {
        public CrewNoteKind Kind;
        public int ItemInstanceId, PrefabIndex, Note;
        public bool Playing;
        public uint Actor;
        public MsgType Type { get { return MsgType.CrewNote; } }
        public void Serialize(NetDataWriter w)
        {
            w.Put((byte)Kind); w.Put(ItemInstanceId); w.Put(PrefabIndex); w.Put(Note); w.Put(Playing); w.Put(Actor);
        }
        public void Deserialize(NetDataReader r)
        {
            Kind = (CrewNoteKind)r.GetByte(); ItemInstanceId = r.GetInt(); PrefabIndex = r.GetInt();
            Note = r.GetInt(); Playing = r.GetBool(); Actor = r.GetUInt();
        }
    }
}
