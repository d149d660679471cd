/*
 * Stores one result per (actor, operation) pair so a repeated operation is detected and its
 * earlier result returned. TryBegin stores the first result, and Replace overwrites it later. Once
 * there are more than 1024 entries, the oldest keys are dropped.
 */
using System.Collections.Generic;

namespace SailwindCoop.Sync
{
    internal sealed class OperationLedger<T> where T : class
    {
        private const int MaxEntries = 1024;
        private readonly Dictionary<ulong, T> _results = new Dictionary<ulong, T>();
        private readonly Queue<ulong> _order = new Queue<ulong>();
        internal bool TryGet(uint actor, uint operation, out T result) =>
            _results.TryGetValue(((ulong)actor << 32) | operation, out result);
        internal bool TryBegin(uint actor, uint operation, T initial, out T previous)
        {
            // The actor goes in the high 32 bits and the operation in the low 32. For example,
            // actor 2 and operation 5 give 0x0000000200000005.
            ulong key = ((ulong)actor << 32) | operation;
            if (_results.TryGetValue(key, out previous)) return false;
            _results[key] = initial;
            _order.Enqueue(key);
            // Keys are evicted in the order TryBegin first queued them. Replace doesn't change
            // that order.
            while (_results.Count > MaxEntries && _order.Count > 0)
                _results.Remove(_order.Dequeue());
            return true;
        }
        internal void Replace(uint actor, uint operation, T result) =>
            _results[((ulong)actor << 32) | operation] = result;
        internal void Clear() { _results.Clear(); _order.Clear(); }
    }
}
