/*
 * Shared helpers that write and read a byte-counted list of at most 64 doubles.
 */
using System;
using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    internal static class EconomyWire
    {
        public static void PutDoubles(NetDataWriter w, double[] values)
        {
            // A null array writes a count of 0. Longer arrays are cut off silently: for example,
            // 100 values send only the first 64.
            int count = values != null ? Math.Min(values.Length, 64) : 0;
            w.Put((byte)count);
            for (int i = 0; i < count; i++) w.Put(values[i]);
        }

        public static double[] GetDoubles(NetDataReader r)
        {
            int count = r.GetByte();
            // Each double needs 8 bytes. A count of 10 therefore requires 80 bytes left, or the
            // read fails before anything is allocated.
            if (count > 64 || count * 8 > r.AvailableBytes)
                throw new InvalidDataException("double count " + count);
            var result = new double[count];
            for (int i = 0; i < result.Length; i++) result[i] = r.GetDouble();
            return result;
        }
    }
}
