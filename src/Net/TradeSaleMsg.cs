/*
 * Links a cargo sale and its receipt by world and sale GUIDs. Each GUID goes on the wire as its
 * raw 16 bytes with no length prefix, and ReadId reads them back the same way. A sale then adds
 * the author GUID and the item's instance and prefab ids. A receipt adds a status byte and a
 * ushort-counted list of restored cargo ints.
 */
using System;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    public sealed class TradeSaleMsg : INetMessage
    {
        public Guid World, Sale, Author;
        public int Instance, Prefab;
        public MsgType Type { get { return MsgType.TradeSale; } }

        public void Serialize(NetDataWriter w)
        {
            // The three ids take 48 bytes, and with the two ints the sale message is 56 bytes.
            w.Put(World.ToByteArray()); w.Put(Sale.ToByteArray()); w.Put(Author.ToByteArray());
            w.Put(Instance); w.Put(Prefab);
        }
        public void Deserialize(NetDataReader r)
        {
            World = ReadId(r); Sale = ReadId(r); Author = ReadId(r); Instance = r.GetInt(); Prefab = r.GetInt();
        }
        internal static Guid ReadId(NetDataReader r)
        {
            // Reads exactly 16 bytes, matching Guid.ToByteArray on the sending side.
            byte[] b = new byte[16]; r.GetBytes(b, 16); return new Guid(b);
        }
    }

    // Restored cargo items are only carried with a rejected receipt.
    public sealed class TradeSaleReceiptMsg : INetMessage
    {
        public Guid World, Sale;
        public int[] RestoredCargo = Array.Empty<int>();
        public CargoTradeReceipt CargoStatus;
        public MsgType Type { get { return MsgType.TradeSaleReceipt; } }

        public void Serialize(NetDataWriter w)
        {
            w.Put(World.ToByteArray()); w.Put(Sale.ToByteArray());
            w.Put((byte)CargoStatus);
            // Keep RestoredCargo empty unless CargoStatus is Rejected, because Deserialize refuses
            // any other combination. The 512-item cap is checked here before anything about the
            // list is written.
            if (RestoredCargo.Length > 512) throw new System.IO.InvalidDataException("too many restored cargo items");
            w.Put((ushort)RestoredCargo.Length);
            for (int i = 0; i < RestoredCargo.Length; i++) w.Put(RestoredCargo[i]);
        }
        public void Deserialize(NetDataReader r)
        {
            World = TradeSaleMsg.ReadId(r); Sale = TradeSaleMsg.ReadId(r);
            CargoStatus = (CargoTradeReceipt)r.GetByte();
            // Only status values up to Rejected are accepted. This assumes Rejected is the highest
            // defined receipt value.
            if ((byte)CargoStatus > (byte)CargoTradeReceipt.Rejected)
                throw new System.IO.InvalidDataException("unknown cargo receipt");
            int count = r.GetUShort();
            // Each item is a 4-byte int, so 5 items need at least 20 bytes remaining.
            if (count > 512 || count > r.AvailableBytes / 4 ||
                count != 0 && CargoStatus != CargoTradeReceipt.Rejected)
                throw new System.IO.InvalidDataException("invalid restored cargo");
            RestoredCargo = new int[count];
            for (int i = 0; i < count; i++) RestoredCargo[i] = r.GetInt();
        }
    }
}
