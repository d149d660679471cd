using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>What a Sailor's Keepsakes message reports.</summary>
    public enum KeepsakeKind : byte
    {
        /// <summary>An item was put on a rack, stand or lamp post (Slot is the rack's slot).</summary>
        RackAttach = 0,
        /// <summary>An item left its rack, stand or lamp post; ItemInstanceId 0 means whatever is in the slot.</summary>
        RackDetach = 1,
        /// <summary>A treasure was taken; ItemInstanceId carries its prefabIndex and X/Y/Z its real position.</summary>
        TreasureTaken = 2,
        /// <summary>An incense burner is lit (Flag) or out.</summary>
        IncenseToggle = 3,
        /// <summary>Mjolnir's storm: a guest's summon at X/Y/Z, or the host's result (Flag) and effect.</summary>
        MjolnirStorm = 4,
    }

    /// <summary>
    /// One change to Sailor's Keepsakes' items. Holder and item are addressed by their save
    /// instance ids; a HolderInstanceId of 1 on a Mjolnir reply marks the answer to the receiver's
    /// own request.
    /// </summary>
    public sealed class KeepsakeStateMsg : INetMessage
    {
        public KeepsakeKind Kind;
        public int HolderInstanceId;
        public int ItemInstanceId;
        public sbyte Slot;
        public bool Flag;
        public float X, Y, Z;

        public MsgType Type { get { return MsgType.KeepsakeState; } }

        public void Serialize(NetDataWriter writer)
        {
            writer.Put((byte)Kind);
            writer.Put(HolderInstanceId);
            writer.Put(ItemInstanceId);
            writer.Put(Slot);
            writer.Put(Flag);
            writer.Put(X);
            writer.Put(Y);
            writer.Put(Z);
        }

        public void Deserialize(NetDataReader reader)
        {
            byte kind = reader.GetByte();
            if (kind > (byte)KeepsakeKind.MjolnirStorm) throw new InvalidDataException("Unknown keepsake kind " + kind);
            Kind = (KeepsakeKind)kind;
            HolderInstanceId = reader.GetInt();
            ItemInstanceId = reader.GetInt();
            Slot = reader.GetSByte();
            Flag = reader.GetBool();
            X = reader.GetFloat();
            Y = reader.GetFloat();
            Z = reader.GetFloat();
        }
    }
}
