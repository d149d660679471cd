/*
 * Market and cargo state messages, written with explicit counts and presence flags.
 * EconomyStateMsg carries optional FX arrays and demand events, each gated by a bool, followed by
 * per-port supply lists. EconomyDeltaMsg carries per-good changes plus flattened double arrays,
 * tagged with Seq. FinancedCargoMsg and OfficeStateMsg carry an int count or length followed by
 * raw values. Readers check counts against the bytes left, and most of them against a fixed cap
 * too, before allocating.
 */
using System;
using System.IO;
using System.Linq;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    public sealed class EconomyStateMsg : INetMessage
    {
        public uint AckSeq;
        public bool VanillaStock;
        /// <summary>
        /// These are only sent when HasFx is set; otherwise a received message keeps them as the
        /// empty defaults.
        /// </summary>
        public double[] Rates = new double[0], Basis = new double[0], Smooth = new double[0], Closes = new double[0];
        public bool HasFx;
        public int FxDay;
        public bool HasDemand;
        public MarketEvent[] Events = new MarketEvent[0];
        public MarketPort[] Ports = new MarketPort[0];
        public const int MaxPorts = 512;
        public const int MaxGoods = 1024;
        public const int MaxEvents = 64;
        public const int MaxDoubles = 64;
        public MsgType Type => MsgType.EconomyState;
        public void Serialize(NetDataWriter w)
        {
            w.Put(AckSeq);
            w.Put(VanillaStock);
            // HasFx gates FxDay and all four double arrays, and Deserialize branches on the same
            // flag to stay aligned.
            w.Put(HasFx);
            if (HasFx)
            {
                w.Put(FxDay);
                EconomyWire.PutDoubles(w, Rates);
                EconomyWire.PutDoubles(w, Basis);
                EconomyWire.PutDoubles(w, Smooth);
                EconomyWire.PutDoubles(w, Closes);
            }
            w.Put(HasDemand);
            if (HasDemand)
            {
                // Events past 64 are dropped, so the count never exceeds what the reader accepts.
                int n = Events != null ? Math.Min(Events.Length, MaxEvents) : 0;
                w.Put((byte)n);
                for (int i = 0; i < n; i++)
                {
                    var e = Events[i];
                    w.Put(e.Id); w.Put(e.Demand); w.Put(e.Producer); w.Put(e.Good);
                    w.Put(e.StartDay); w.Put(e.Amount); w.Put(e.Added);
                }
            }
            // Ports and each port's Supply are clamped to MaxPorts and MaxGoods, which keeps the
            // ushort prefixes within the reader's limits.
            int ports = Ports != null ? Math.Min(Ports.Length, MaxPorts) : 0;
            w.Put((ushort)ports);
            for (int i = 0; i < ports; i++)
            {
                var p = Ports[i];
                w.Put(p.Port); w.Put(p.Bonus);
                int goods = p.Supply != null ? Math.Min(p.Supply.Length, MaxGoods) : 0;
                w.Put((ushort)goods);
                for (int j = 0; j < goods; j++) w.Put(p.Supply[j]);
            }
        }
        public void Deserialize(NetDataReader r)
        {
            AckSeq = r.GetUInt(); // first so a corrupt tail still registers the ack
            VanillaStock = r.GetBool();
            HasFx = r.GetBool();
            if (HasFx)
            {
                FxDay = r.GetInt();
                Rates = EconomyWire.GetDoubles(r);
                Basis = EconomyWire.GetDoubles(r);
                Smooth = EconomyWire.GetDoubles(r);
                Closes = EconomyWire.GetDoubles(r);
            }
            HasDemand = r.GetBool();
            if (HasDemand)
            {
                int n = r.GetByte();
                // 22 is an event's fixed wire size: an int Id, three shorts, an int StartDay and
                // two floats (4+2+2+2+4+4+4). For example, 3 events need at least 66 bytes left.
                if (n > MaxEvents || n * 22 > r.AvailableBytes)
                    throw new InvalidDataException($"demand event count {n}");
                Events = new MarketEvent[n];
                for (int i = 0; i < n; i++)
                    Events[i] = new MarketEvent
                    {
                        Id = r.GetInt(), Demand = r.GetShort(), Producer = r.GetShort(), Good = r.GetShort(),
                        StartDay = r.GetInt(), Amount = r.GetFloat(), Added = r.GetFloat(),
                    };
            }
            int ports = r.GetUShort();
            // 8 bytes is the smallest a port can take (a short Port, a float Bonus, and a ushort
            // good count with no goods), so this is only a lower bound. The per-port goods check
            // below covers the rest.
            if (ports > MaxPorts || ports * 8 > r.AvailableBytes)
                throw new InvalidDataException($"market port count {ports}");
            Ports = new MarketPort[ports];
            for (int i = 0; i < ports; i++)
            {
                var p = new MarketPort { Port = r.GetShort(), Bonus = r.GetFloat() };
                int goods = r.GetUShort();
                // Each supply value is a 4-byte float, so 100 goods need 400 bytes left.
                if (goods > MaxGoods || goods * 4 > r.AvailableBytes)
                    throw new InvalidDataException($"market good count {goods}");
                p.Supply = new float[goods];
                for (int j = 0; j < goods; j++) p.Supply[j] = r.GetFloat();
                Ports[i] = p;
            }
        }
    }

    public sealed class EconomyDeltaMsg : INetMessage
    {
        /// <summary>
        /// The ushort prefix could carry up to 65535 changes, but the reader rejects anything past
        /// this cap.
        /// </summary>
        public const int MaxChanges = 4096;
        public uint Seq;
        public MarketChange[] Changes = new MarketChange[0];
        public double[] Cargo = new double[0], Shops = new double[0]; // ports x goods, flattened
        public double[] Rates = new double[0];                        // economy.wealthRates, quantized by host
        public MsgType Type => MsgType.EconomyDelta;
        public void Serialize(NetDataWriter w)
        {
            w.Put(Seq);
            int n = Changes != null ? Math.Min(Changes.Length, MaxChanges) : 0;
            w.Put((ushort)n);
            for (int i = 0; i < n; i++)
            {
                w.Put(Changes[i].Port); w.Put(Changes[i].Good); w.Put(Changes[i].Delta);
            }
            EconomyWire.PutDoubles(w, Cargo);
            EconomyWire.PutDoubles(w, Shops);
            EconomyWire.PutDoubles(w, Rates);
        }
        public void Deserialize(NetDataReader r)
        {
            Seq = r.GetUInt();
            int n = r.GetUShort();
            // Each change is two shorts and a float (8 bytes), so this bound is exact for the
            // change block.
            if (n > MaxChanges || n * 8 > r.AvailableBytes)
                throw new InvalidDataException($"market change count {n}");
            Changes = new MarketChange[n];
            for (int i = 0; i < n; i++)
                Changes[i] = new MarketChange { Port = r.GetShort(), Good = r.GetShort(), Delta = r.GetFloat() };
            Cargo = EconomyWire.GetDoubles(r);
            Shops = EconomyWire.GetDoubles(r);
            Rates = EconomyWire.GetDoubles(r);
        }
    }

    public sealed class FinancedCargoMsg : INetMessage
    {
        public bool Enabled;
        public int[] InstanceIds = new int[0];
        public MsgType Type => MsgType.FinancedCargo;
        public void Serialize(NetDataWriter w)
        {
            w.Put(Enabled);
            // The count is a full int, so Deserialize has to reject negative counts as well as
            // counts the remaining bytes cannot hold.
            w.Put(InstanceIds.Length);
            foreach (int id in InstanceIds) w.Put(id);
        }
        public void Deserialize(NetDataReader r)
        {
            Enabled = r.GetBool();
            int count = r.GetInt();
            // Dividing AvailableBytes by 4 avoids computing count * 4 for huge declared counts.
            // For example, 12 bytes left allows at most 3 ids.
            if (count < 0 || count > r.AvailableBytes / 4)
                throw new FormatException($"financed cargo count {count}");
            InstanceIds = new int[count];
            for (int i = 0; i < count; i++) InstanceIds[i] = r.GetInt();
        }
    }

    public sealed class OfficeStateMsg : INetMessage
    {
        public const int MaxBytes = 64 * 1024;
        public byte[] Data = new byte[0];
        public MsgType Type => MsgType.OfficeState;
        public void Serialize(NetDataWriter w)
        {
            // NetDataWriter.Put(byte[]) writes no length of its own, so this explicit int length
            // is what tells Deserialize how many bytes to take.
            w.Put(Data.Length);
            w.Put(Data);
        }
        public void Deserialize(NetDataReader r)
        {
            int len = r.GetInt();
            // A negative length, one over 64 KiB, or one past the remaining data throws before the
            // buffer is allocated.
            if (len < 0 || len > MaxBytes || len > r.AvailableBytes)
                throw new FormatException($"office state {len} bytes");
            Data = new byte[len];
            r.GetBytes(Data, len);
        }
    }
}
