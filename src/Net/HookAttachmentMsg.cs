/*
 * Sends a hook attach or detach event as a fixed 20-byte record. The layout is kind byte, attached
 * flag, a 2-byte boat index, then four ints for the hook and item ids and prefabs. Deserialize
 * mirrors the order and does no validation.
 */
using System;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    public sealed class HookAttachmentMsg : INetMessage
    {
        public HookAttachmentKind Kind;
        public bool Attached;
        public ushort BoatIndex;
        public int HookId;
        public int HookPrefab;
        public int ItemId;
        public int ItemPrefab;
        public MsgType Type { get { return MsgType.HookAttachment; } }

        public void Serialize(NetDataWriter w)
        {
            w.Put((byte)Kind); w.Put(Attached); w.Put(BoatIndex);
            w.Put(HookId); w.Put(HookPrefab); w.Put(ItemId); w.Put(ItemPrefab);
        }
        public void Deserialize(NetDataReader r)
        {
            Kind = (HookAttachmentKind)r.GetByte(); Attached = r.GetBool(); BoatIndex = r.GetUShort();
            HookId = r.GetInt(); HookPrefab = r.GetInt(); ItemId = r.GetInt(); ItemPrefab = r.GetInt();
        }
    }
}
