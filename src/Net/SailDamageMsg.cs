/*
 * Sends sail damage as a list of keyed entries. Each entry has a mend flag and exactly six floats,
 * and two flags control how the receiver uses the list. The entry count is a ushort checked
 * against the remaining bytes before the array is allocated.
 */
using System;
using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    public sealed class SailDamageMsg : INetMessage
    {
        public bool ReplaceAll, RepairAck;
        public SailDamageEntry[] Entries = Array.Empty<SailDamageEntry>();
        public MsgType Type { get { return MsgType.SailDamage; } }
        public void Serialize(NetDataWriter w)
        {
            w.Put(ReplaceAll);
            w.Put(RepairAck);
            // The checked cast throws OverflowException for more than 65535 entries instead of
            // wrapping the count.
            w.Put(checked((ushort)Entries.Length));

            foreach (SailDamageEntry entry in Entries)
            {
                w.Put(entry.Key);
                w.Put(entry.Mend);
                // Values must hold at least ValueCount floats, because exactly six are written
                // regardless of its length.
                for (int i = 0; i < SailDamageEntry.ValueCount; i++) w.Put(entry.Values[i]);
            }
        }
        public void Deserialize(NetDataReader r)
        {
            ReplaceAll = r.GetBool();
            RepairAck = r.GetBool();
            int count = r.GetUShort();
            // 27 bytes is the smallest an entry can be with an empty key. That is the Mend byte
            // plus six 4-byte floats (25 bytes) plus two bytes counted for the key's length. For
            // example, 10 entries need at least 270 bytes left.
            if (count * 27 > r.AvailableBytes) throw new InvalidDataException("Truncated sail damage entries");

            Entries = new SailDamageEntry[count];
            for (int e = 0; e < count; e++)
            {
                var entry = new SailDamageEntry();
                // Keys longer than 512 characters are limited by the reader's maximum length.
                entry.Key = r.GetString(512);
                entry.Mend = r.GetBool();
                for (int i = 0; i < SailDamageEntry.ValueCount; i++) entry.Values[i] = r.GetFloat();
                Entries[e] = entry;
            }
        }
    }
    /// <summary>
    /// One sail's damage record. Values always starts as an array of ValueCount zeros.
    /// </summary>
    public sealed class SailDamageEntry
    {
        public const int ValueCount = 6;

        public string Key = "";
        public float[] Values = new float[ValueCount];
        public bool Mend;
    }
}
