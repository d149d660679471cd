using System;
using System.Collections.Generic;

namespace SailwindCoop.Sync
{
    // Ordered, bounded buffer of received states, pushed by tick. Decoupled from
    // the wire format: callers supply the state's tick.
    internal sealed class SnapshotBuffer<T>
    {
        /// <summary>
        /// Supplies each sample's tick. Ordering, staleness and replacement all go by this value
        /// alone.
        /// </summary>
        private readonly Func<T, long> _tick;
        private readonly int _capacity;
        private readonly List<T> _samples = new List<T>();

        internal SnapshotBuffer(Func<T, long> tick, int capacity)
        {
            _tick = tick;
            _capacity = capacity;
        }

        internal int Count { get { return _samples.Count; } }
        internal T this[int index] { get { return _samples[index]; } }

        internal void Push(T sample)
        {
            var tick = _tick(sample);

            // Drop anything stale (below the oldest state we kept): it can
            // only jump the playback clock backwards.
            if (_samples.Count > 0 && tick < _tick(_samples[0])) return;

            // Reliable sequencing splits one logical state across datagrams, so a
            // later piece of a NEWER state can arrive before an EARLIER piece of
            // the current one. Splicing those in out of order would capsize the
            // interval search, so place by tick and let the later arrival win.
            int i = _samples.Count - 1;
            while (i >= 0 && _tick(_samples[i]) > tick) i--;
            // An equal tick replaces in place, so a repeated tick never grows the buffer or evicts
            // anything.
            if (i >= 0 && _tick(_samples[i]) == tick)
                _samples[i] = sample;
            else
                _samples.Insert(i + 1, sample);

            while (_samples.Count > _capacity) _samples.RemoveAt(0);
        }

        // Insert a sample strictly BEFORE the current oldest. Returns false if
        // there is no room or the sample is not older than the current oldest.
        internal bool TryPrepend(T sample)
        {
            // Prepending never evicts. A full buffer refuses rather than dropping newer samples.
            if (_samples.Count >= _capacity) return false;
            // An equal tick is refused too, so ticks stay strictly increasing from the front.
            if (_samples.Count > 0 && _tick(sample) >= _tick(_samples[0])) return false;
            _samples.Insert(0, sample);
            return true;
        }

        internal void Clear() { _samples.Clear(); }
    }
}
