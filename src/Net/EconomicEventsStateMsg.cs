using System;
using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>
    /// The host's Economic Events schedule at a revision: every port's event when Full, else the
    /// ports that changed since BaseRevision (an Event below 0 clears the port).
    /// </summary>
    public sealed class EconomicEventsStateMsg : INetMessage
    {
        public uint Revision, BaseRevision;
        public bool Full;
        public EconomicEventEntry[] Entries = Array.Empty<EconomicEventEntry>();
        public MsgType Type { get { return MsgType.EconomicEventsState; } }

        public void Serialize(NetDataWriter w)
        {
            w.Put(Revision); w.Put(BaseRevision); w.Put(Full);
            w.Put(checked((ushort)Entries.Length));
            foreach (EconomicEventEntry entry in Entries)
            {
                w.Put(entry.Port); w.Put(entry.Event); w.Put(entry.StartDay); w.Put(entry.EndDay);
            }
        }
        public void Deserialize(NetDataReader r)
        {
            Revision = r.GetUInt(); BaseRevision = r.GetUInt(); Full = r.GetBool();
            int count = r.GetUShort();
            // Each entry is four ints: 16 bytes.
            if (count * 16 > r.AvailableBytes) throw new InvalidDataException("Truncated economic events");
            Entries = new EconomicEventEntry[count];
            for (int i = 0; i < count; i++)
                Entries[i] = new EconomicEventEntry { Port = r.GetInt(), Event = r.GetInt(), StartDay = r.GetInt(), EndDay = r.GetInt() };
        }
    }

    /// <summary>One port's event and the days it runs. A struct, so Equals compares the values.</summary>
    public struct EconomicEventEntry
    {
        public int Port, Event, StartDay, EndDay;
    }
}
