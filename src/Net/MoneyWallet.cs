using LiteNetLib.Utils;
using UnityEngine;

namespace SailwindCoop.Net
{
    /// <summary>Client→host: moved Amount of Currency to/from the shared wallet (Returned=true on refund).</summary>
    public sealed class MoneyTransferMsg : INetMessage
    {
        public uint FromNetId, ToNetId;
        public byte Currency;
        public int Amount;
        public bool Returned;
        public MsgType Type => MsgType.MoneyTransfer;
        public void Serialize(NetDataWriter w) { w.Put(FromNetId); w.Put(ToNetId); w.Put(Currency); w.Put(Amount); w.Put(Returned); }
        public void Deserialize(NetDataReader r) { FromNetId = r.GetUInt(); ToNetId = r.GetUInt(); Currency = r.GetByte(); Amount = r.GetInt(); Returned = r.GetBool(); }
    }

    /// <summary>Host→clients: the authoritative wallet snapshot.</summary>
    public sealed class WalletStateMsg : INetMessage
    {
        /// <summary>
        /// Bound shared by both sides of WalletWire. The writer truncates past it and the reader
        /// throws, so changing it needs both ends updated together.
        /// </summary>
        public const int MaxCurrencies = 16;

        public bool Shared;
        public int[] Currency = new int[0];
        public uint AckSeq; // the requester's own txn seq acked by this snapshot; 0 = unsolicited
        public MsgType Type => MsgType.WalletState;
        public void Serialize(NetDataWriter w) { w.Put(Shared); w.Put(AckSeq); WalletWire.Put(w, Currency); }
        public void Deserialize(NetDataReader r) { Shared = r.GetBool(); AckSeq = r.GetUInt(); Currency = WalletWire.Get(r); }
    }

    /// <summary>Host→clients: a wallet delta for the receiving player.</summary>
    public sealed class WalletDeltaMsg : INetMessage
    {
        public uint Seq;
        public int[] Delta = new int[0];
        public MsgType Type => MsgType.WalletDelta;
        public void Serialize(NetDataWriter w) { w.Put(Seq); WalletWire.Put(w, Delta); }
        public void Deserialize(NetDataReader r) { Seq = r.GetUInt(); Delta = WalletWire.Get(r); }
    }

    /// <summary>Positional int array capped at 16 currency types. The reader rejects counts past the
    /// cap rather than silently truncating.</summary>
    internal static class WalletWire
    {
        public static void Put(NetDataWriter w, int[] values)
        {
            // A null array sends count 0 and reads back as an empty array. For example, 20 values
            // send only the first 16.
            int n = values != null ? System.Math.Min(values.Length, WalletStateMsg.MaxCurrencies) : 0;
            w.Put((byte)n);
            for (int i = 0; i < n; i++) w.Put(values[i]);
        }

        public static int[] Get(NetDataReader r)
        {
            int n = r.GetByte();
            // Put never writes more than the cap, so a larger count means a damaged or foreign
            // frame.
            if (n > WalletStateMsg.MaxCurrencies)
                throw new System.FormatException($"wallet currency count {n}");
            var arr = new int[n];
            for (int i = 0; i < n; i++) arr[i] = r.GetInt();
            return arr;
        }
    }
}
