/*
 * Counts packets and bytes per message type and in total, separately for sending and receiving;
 * PeerExt.SendWritten feeds RecordSend after each send, and Reset zeroes every counter at once.
 */
using System;

namespace SailwindCoop.Net
{
    public static class NetTrafficStats
    {
        /// <summary>
        /// Each per-type array has 256 slots, one for every value a byte can hold, so the index
        /// from casting a MsgType to byte always lands inside it.
        /// </summary>
        public static readonly long[] SentPackets = new long[256];
        public static readonly long[] SentBytes = new long[256];
        public static readonly long[] RecvPackets = new long[256];
        public static readonly long[] RecvBytes = new long[256];

        public static long TotalSentPackets;
        public static long TotalSentBytes;
        public static long TotalRecvPackets;
        public static long TotalRecvBytes;

        internal static void RecordSend(MsgType type, int bytes)
        {
            var i = (byte)type;
            SentPackets[i]++;
            // Byte counts are summed into longs, so totals can grow past the range of the int
            // sizes handed in.
            SentBytes[i] += bytes;
            TotalSentPackets++;
            TotalSentBytes += bytes;
        }

        internal static void RecordRecv(MsgType type, int bytes)
        {
            var i = (byte)type;
            RecvPackets[i]++;
            RecvBytes[i] += bytes;
            TotalRecvPackets++;
            TotalRecvBytes += bytes;
        }

        /// <summary>Clears all byte and packet counters.</summary>
        public static void Reset()
        {
            Array.Clear(SentPackets, 0, SentPackets.Length);
            Array.Clear(SentBytes, 0, SentBytes.Length);
            Array.Clear(RecvPackets, 0, RecvPackets.Length);
            Array.Clear(RecvBytes, 0, RecvBytes.Length);
            TotalSentPackets = 0;
            TotalSentBytes = 0;
            TotalRecvPackets = 0;
            TotalRecvBytes = 0;
        }
    }
}
