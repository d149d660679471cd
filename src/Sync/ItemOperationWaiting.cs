/*
 * Tracks per-actor waiting operations and resumable application of sectioned results. Waiting keys
 * carry the actor id in their upper 32 bits, so all of an actor's entries can be dropped at once.
 * ItemResultProgress remembers each section and index that applied, so after End(false) a new
 * Begin retries only the parts that did not.
 */
using System;
using System.Collections.Generic;

namespace SailwindCoop.Sync
{
    internal static class ItemOperationWaiting
    {
        internal static void RemoveActor<T>(Dictionary<ulong, T> waiting,
            uint actor)
        {
            // Keys are copied first because removing from a Dictionary while enumerating it
            // throws.
            foreach (ulong id in new List<ulong>(waiting.Keys))
                if ((uint)(id >> 32) == actor) waiting.Remove(id);
        }
    }

    internal sealed class ItemResultProgress
    {
        readonly HashSet<ulong> done = new HashSet<ulong>();

        internal bool Applying { get; private set; }
        internal bool Completed { get; private set; }

        internal bool Begin()
        {
            if (Applying || Completed) return false;
            Applying = true;
            return true;
        }

        internal bool TryApply(ItemResultSection section, int index,
            Func<bool> apply, Action<Exception> fault)
        {
            ulong key = ((ulong)(int)section << 32) | (uint)index;
            if (done.Contains(key)) return true;
            try
            {
                if (!apply()) return false;
                done.Add(key);
                return true;
            }
            catch (Exception error)
            {
                fault(error);
                return false;
            }
        }

        internal void End(bool complete)
        {
            Applying = false;
            Completed = complete;
        }
    }
}
