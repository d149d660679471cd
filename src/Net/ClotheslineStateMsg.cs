/*
 * Writes the host's clothesline table as a ushort line count, then for each line its two hook
 * ints, a ushort item count and each item's int, float and int. Deserialize reads the table back
 * in the same order, so the field order in the two methods must stay in step.
 */
using System;
using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>The host's whole clothesline table: every line between two hooks and what hangs on it.</summary>
    public sealed class ClotheslineStateMsg : INetMessage
    {
        public Line[] Lines = Array.Empty<Line>();
        public MsgType Type { get { return MsgType.ClotheslineState; } }

        public void Serialize(NetDataWriter w)
        {
            // The checked casts throw OverflowException past 65535 lines or items, rather than
            // writing a wrapped count that the reader would misparse.
            w.Put(checked((ushort)Lines.Length));
            foreach (Line line in Lines)
            {
                w.Put(line.HookA); w.Put(line.HookB);
                w.Put(checked((ushort)line.Items.Length));
                foreach (Hung hung in line.Items)
                {
                    w.Put(hung.Item); w.Put(hung.Along); w.Put(hung.Side);
                }
            }
        }
        public void Deserialize(NetDataReader r)
        {
            int count = r.GetUShort();
            // A line is at least its two hooks and its count: 10 bytes.
            if (count * 10 > r.AvailableBytes) throw new InvalidDataException("Truncated clothesline lines");
            Lines = new Line[count];
            for (int i = 0; i < count; i++)
            {
                var line = new Line { HookA = r.GetInt(), HookB = r.GetInt() };
                int hungCount = r.GetUShort();
                // Each hung item is 12 bytes: item, along and side.
                if (hungCount * 12 > r.AvailableBytes) throw new InvalidDataException("Truncated clothesline items");
                line.Items = new Hung[hungCount];
                for (int j = 0; j < hungCount; j++)
                    line.Items[j] = new Hung { Item = r.GetInt(), Along = r.GetFloat(), Side = r.GetInt() };
                Lines[i] = line;
            }
        }

        public sealed class Line
        {
            public int HookA, HookB;
            public Hung[] Items = Array.Empty<Hung>();
        }

        public sealed class Hung
        {
            public int Item;
            public float Along;
            public int Side;
        }
    }
}
