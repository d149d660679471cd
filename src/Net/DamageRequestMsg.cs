using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>
    /// Asks the host to do to a boat's hull what a guest's action did in its own world (Action,
    /// by Amount). Sent on its own or inside an item operation, whose reader counts on the fixed
    /// 11 bytes: boat, generation, amount, action.
    /// </summary>
    public sealed class DamageRequestMsg : INetMessage, IBoatLayoutMessage
    {
        public ushort BoatIndex = ushort.MaxValue;
        public uint Generation;
        public float Amount;
        public DamageAction Action;

        ushort IBoatLayoutMessage.LayoutBoat => BoatIndex;
        uint IBoatLayoutMessage.LayoutGeneration { get => Generation; set => Generation = value; }
        public MsgType Type { get { return MsgType.DamageRequest; } }

        public void Serialize(NetDataWriter w)
        {
            // As in the other boat-bound messages, 0 means "not set" and is filled from the book
            // once, so a second Serialize of the same instance sends the same generation.
            if (Generation == 0) Generation = BoatGenerationBook.Session.Get(BoatIndex);
            w.Put(BoatIndex); w.Put(Generation); w.Put(Amount); w.Put((byte)Action);
        }

        public void Deserialize(NetDataReader r)
        {
            BoatIndex = r.GetUShort(); Generation = r.GetUInt(); Amount = r.GetFloat(); Action = (DamageAction)r.GetByte();
            // A NaN or infinite amount would poison the hull value for good.
            if (float.IsNaN(Amount) || float.IsInfinity(Amount))
                throw new InvalidDataException("Invalid damage amount");
        }
    }
}
