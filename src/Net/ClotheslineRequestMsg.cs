using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>
    /// A clothesline operation. Cast from the clothesline mod's own message kind byte, so the
    /// numbers follow that mod's order.
    /// </summary>
    public enum ClotheslineAction : byte
    {
        Tie = 0,
        Untie = 1,
        Spread = 2,
        Hang = 3,
        Unhang = 4,
    }

    /// <summary>A guest's clothesline operation, for the host to carry out on its own lines.</summary>
    public sealed class ClotheslineRequestMsg : INetMessage
    {
        public ClotheslineAction Action;
        public int HookA, HookB, Item;
        public float Along;
        public int Side;
        public MsgType Type { get { return MsgType.ClotheslineRequest; } }

        /// <summary>Fixed 21-byte layout: action, the two hooks, the item, where along and which side.</summary>
        public void Serialize(NetDataWriter w)
        {
            w.Put((byte)Action); w.Put(HookA); w.Put(HookB); w.Put(Item); w.Put(Along); w.Put(Side);
        }
        public void Deserialize(NetDataReader r)
        {
            Action = (ClotheslineAction)r.GetByte(); HookA = r.GetInt(); HookB = r.GetInt(); Item = r.GetInt();
            Along = r.GetFloat(); Side = r.GetInt();
        }
    }
}
