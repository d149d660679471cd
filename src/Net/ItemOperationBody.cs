using System;
using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>
    /// Which values an ItemOperationChange carries. The bit numbers are the wire format: the
    /// change writes one payload per set bit in this order, and the reader refuses any bit above
    /// 29 because it could not skip that payload.
    /// </summary>
    [Flags]
    public enum ItemOperationFields : uint
    {
        Amount = 1u << 0,
        Health = 1u << 1,
        Sold = 1u << 2,
        Nailed = 1u << 3,
        LightOn = 1u << 4,
        Crate = 1u << 5,
        Cargo = 1u << 6,
        Smoked = 1u << 7,
        Salted = 1u << 8,
        InWater = 1u << 9,
        CookBinding = 1u << 10,
        Water = 1u << 11,
        Energy = 1u << 12,
        UncookedEnergy = 1u << 13,
        Vitamins = 1u << 14,
        Protein = 1u << 15,
        SoupSalted = 1u << 16,
        TeaAmount = 1u << 17,
        CookedTeaAmount = 1u << 18,
        TeaType = 1u << 19,
        FuelLit = 1u << 20,
        FuelInserted = 1u << 21,
        FuelStove = 1u << 22,
        TotemSpent = 1u << 23,
        SoupDrink = 1u << 24,
        LampFuel = 1u << 25,
        SoupIngredient = 1u << 26,
        AmountSpent = 1u << 27,
        MugHeat = 1u << 28,
        ReplaceCandle = 1u << 29,
    }

    /// <summary>
    /// What an item operation did besides changing items: the header, the items it created, the
    /// local ids it consumed and the damage it asks for. The request adds its changes and the
    /// seal-nails trailer; the result is this body as is.
    /// </summary>
    public abstract class ItemOperationBody : INetMessage
    {
        /// <summary>
        /// Per list, on write and read alike, so anything one side writes the other accepts. An
        /// operation touches a handful of items; the cap only bounds a forged count.
        /// </summary>
        const int MaxEntries = 512;

        public uint OperationId;
        /// <summary>Bit flags for effects outside the items; bit 4 gates the request's seal-nails trailer.</summary>
        public byte WorldEffects;
        public float TotemAttraction;
        // Empty rather than null, so Serialize can take each Length without a check.
        public CreatedItemState[] Created = Array.Empty<CreatedItemState>();
        public int[] Consumed = Array.Empty<int>();
        public DamageRequestMsg[] Damage = Array.Empty<DamageRequestMsg>();

        public abstract MsgType Type { get; }

        /// <summary>
        /// Header, created items, consumed ids, then damage: the request's order without its
        /// changes and trailer.
        /// </summary>
        public virtual void Serialize(NetDataWriter w)
        {
            w.Put(OperationId);
            w.Put(WorldEffects);
            w.Put(TotemAttraction);
            PutCount(w, Created.Length);
            foreach (CreatedItemState created in Created)
            {
                w.Put(created.LocalId);
                created.State.Serialize(w);
            }
            PutCount(w, Consumed.Length);
            foreach (int localId in Consumed) w.Put(localId);
            PutCount(w, Damage.Length);
            foreach (DamageRequestMsg request in Damage) request.Serialize(w);
        }

        public virtual void Deserialize(NetDataReader r)
        {
            OperationId = r.GetUInt();
            WorldEffects = r.GetByte();
            TotemAttraction = r.GetFloat();
            // A created item is its 4-byte local id plus an item state of at least 100 bytes.
            Created = new CreatedItemState[Count(r, 104)];
            for (int i = 0; i < Created.Length; i++)
            {
                Created[i] = new CreatedItemState { LocalId = r.GetInt() };
                Created[i].State.Deserialize(r);
            }
            Consumed = new int[Count(r, 4)];
            for (int i = 0; i < Consumed.Length; i++) Consumed[i] = r.GetInt();
            Damage = new DamageRequestMsg[Count(r, 11)];
            for (int i = 0; i < Damage.Length; i++)
            {
                Damage[i] = new DamageRequestMsg();
                Damage[i].Deserialize(r);
            }
        }

        /// <summary>Writes a list count as a ushort; throws past the cap instead of truncating.</summary>
        protected static void PutCount(NetDataWriter writer, int count)
        {
            if (count > MaxEntries) throw new InvalidDataException("too many item operation entries");
            writer.Put((ushort)count);
        }

        /// <summary>
        /// Reads a list count and refuses one over the cap or one the remaining bytes cannot hold
        /// at minBytesPerItem each, before the caller allocates.
        /// </summary>
        protected static int Count(NetDataReader reader, int minBytesPerItem)
        {
            int count = reader.GetUShort();
            if (count > MaxEntries || count > reader.AvailableBytes / minBytesPerItem)
                throw new InvalidDataException("invalid item operation entry count");
            return count;
        }
    }
}
