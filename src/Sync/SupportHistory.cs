using System;
using System.Collections.Generic;

namespace SailwindCoop.Sync
{
    // Bounded, tick-ordered history of samples, each tagged with the support
    // (world or a specific boat) it was recorded against.
    internal sealed class SupportHistory<T>
    {
        private const int Capacity = 128;

        private readonly Func<T, long> _tick;
        private readonly Func<T, T, bool> _sameSupport;
        private readonly List<T> _samples = new List<T>();
        /// <summary>
        /// After a restart, samples older than the restart tick are refused.
        /// </summary>
        private long _restartTick = long.MinValue;

        internal SupportHistory(Func<T, long> tick, Func<T, T, bool> sameSupport)
        {
            _tick = tick;
            _sameSupport = sameSupport;
        }

        internal bool Restarted { get; private set; }
        internal long PlayedTick { get; private set; } = long.MinValue;
        internal int Count { get { return _samples.Count; } }
        internal T this[int i] { get { return _samples[i]; } }

        internal bool Push(T sample)
        {
            // Restarted describes only the most recent Push.
            Restarted = false;
            long tick = _tick(sample);
            if (tick < _restartTick) return false;

            // A late sample is only useful while playback has not passed it.
            if (Count > 0 && tick < _tick(_samples[Count - 1]) && tick <= PlayedTick) return false;

            int i = Count - 1;
            while (i >= 0 && _tick(_samples[i]) > tick) i--;
            if (i >= 0 && _tick(_samples[i]) == tick)
            {
                // Same tick may only be replaced by a sample on the same support.
                if (!_sameSupport(_samples[i], sample)) return false;
                _samples[i] = sample;
                return true;
            }

            // Replacement returned above, so only a genuine insertion can trigger a restart.
            if (Count == Capacity)
            {
                // Full: an older sample is dropped, a newer one restarts the history.
                if (tick < _tick(_samples[Count - 1])) return false;
                _samples.Clear();
                i = -1;
                _restartTick = tick;
                Restarted = true;
            }

            _samples.Insert(i + 1, sample);
            return true;
        }

        // Index of the last sample sharing the support of the sample at start.
        internal int EndOfRun(int start)
        {
            int end = start;
            while (end + 1 < Count && _sameSupport(_samples[start], _samples[end + 1])) end++;
            return end;
        }

        internal void Prune(long tick)
        {
            // PlayedTick never moves backwards.
            PlayedTick = Math.Max(PlayedTick, tick);
            int keep = 0;
            while (keep + 1 < Count && _tick(_samples[keep + 1]) <= PlayedTick) keep++;
            if (keep > 0) _samples.RemoveRange(0, keep);
        }

        internal void Clear()
        {
            _samples.Clear();
            PlayedTick = _restartTick = long.MinValue;
            Restarted = false;
        }
    }
}
