using System.Threading;

namespace SailwindCoop.Net
{
    /// <summary>Debug-only UDP link emulation. Disabled unless explicitly enabled.</summary>
    public static class LinkSimulation
    {
        /// <summary>Whether delivery faults are injected at all.</summary>
        public static volatile bool Enabled;
        /// <summary>Fixed one-way delay added to every delivered packet, in ms.</summary>
        public static volatile int DelayMs;
        /// <summary>Uniform random jitter added on top of the delay, in ms.</summary>
        public static volatile int JitterMs;
        /// <summary>Percent of packets dropped.</summary>
        public static volatile int LossPercent;

        /// <summary>
        /// The counters are 64-bit, so they are read through Interlocked.Read. A plain read of a
        /// long is not atomic on 32-bit runtimes.
        /// </summary>
        static long _forwarded;
        static long _dropped;
        /// <summary>Packets actually relayed since the last reset.</summary>
        public static long Forwarded { get { return Interlocked.Read(ref _forwarded); } }
        /// <summary>Packets swallowed by the simulator since the last reset.</summary>
        public static long Dropped { get { return Interlocked.Read(ref _dropped); } }

        internal static void CountForwarded() { Interlocked.Increment(ref _forwarded); }
        internal static void CountDropped() { Interlocked.Increment(ref _dropped); }
        /// <summary>Zeroes both counters, e.g. at the start of an experiment.</summary>
        public static void ResetCounters()
        {
            // The two resets are separate operations, so a reader in between can see one counter
            // zeroed and the other not yet.
            Interlocked.Exchange(ref _forwarded, 0);
            Interlocked.Exchange(ref _dropped, 0);
        }
    }
}
