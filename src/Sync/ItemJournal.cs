/*
 * Decides how incoming item states are compared, ordered and held until they can be applied.
 * ItemSemanticState separates exact equality from a match whose only differences are ageing values
 * that no ItemAgeing check flags. ItemRequestOrder and ItemContentEpoch compare 32-bit request and
 * revision counters with wrap-around arithmetic, so a newer value still wins after the counter
 * overflows. PendingItemStateQueue keeps the latest state per instance id that could not yet be
 * applied, and retries it on each Drain until it applies or times out.
 */
using System;
using System.Collections.Generic;
using SailwindCoop.Net;

namespace SailwindCoop.Sync
{
    internal static class ItemSemanticState
    {
        internal static bool Equal(ItemStateMsg a, ItemStateMsg b)
        {
            return Equal(a, b, true);
        }

        /// <summary>
        /// Every non-ageing field must match first. After that, health, heat and food values may
        /// differ as long as no ItemAgeing check returns true for the pair. lampFull is passed only
        /// while both states have the light on; otherwise 0 is passed.
        /// </summary>
        internal static bool Settled(ItemStateMsg sent, ItemStateMsg now,
            float lampFull = 0)
        {
            if (!Equal(sent, now, false)) return false;
            var left = sent.Details; var right = now.Details;
            // Without details on both sides there is nothing to age, so health must match exactly.
            if (left == null || right == null) return sent.Health.Equals(now.Health);
            bool burning = sent.LightOn && now.LightOn;
            if (ItemAgeing.Health(sent.Health, now.Health,
                    BurningFuel(sent, now), burning ? lampFull : 0))
                return false;
            if (left.HasCookable && ItemAgeing.Heat(left.CookHeat, right.CookHeat))
                return false;
            if (left.HasStove && ItemAgeing.Heat(left.StoveHeat, right.StoveHeat))
                return false;
            if (left.HasMug && ItemAgeing.Heat(left.MugHeat, right.MugHeat))
                return false;
            // Items with no food and a RecipeKind other than 1 have no drying or spoilage to
            // check.
            if (!left.HasFood && left.RecipeKind != 1) return true;
            return !ItemAgeing.Dried(left.Dried, right.Dried) &&
                !ItemAgeing.Spoiled(left.Spoiled, right.Spoiled) &&
                !ItemAgeing.SoupSpoiled(left.SoupSpoiled, right.SoupSpoiled,
                    right.Energy + right.UncookedEnergy);
        }

        static bool BurningFuel(ItemStateMsg a, ItemStateMsg b)
        {
            return a.Details.HasFuel && a.Details.FuelLit
                && b.Details.HasFuel && b.Details.FuelLit;
        }

        /// <summary>
        /// With ageing false, health is skipped and Details.Equals is told to leave out its ageing
        /// fields, which Settled then checks with tolerance. A null on either side is never equal.
        /// </summary>
        static bool Equal(ItemStateMsg a, ItemStateMsg b, bool ageing)
        {
            if (a == null || b == null) return false;
            if (a.HolderNetId != b.HolderNetId || a.InventorySlot
                != b.InventorySlot || !a.Amount.Equals(b.Amount) || a.Sold
                != b.Sold || a.Nailed != b.Nailed || a.Attached != b.Attached
                || a.CrateId != b.CrateId || !(a.Details == null
                    ? b.Details == null : a.Details.Equals(b.Details, ageing))
                || a.CargoPort != b.CargoPort || a.LightOn != b.LightOn
                || a.Extras.Length != b.Extras.Length) return false;
            if (ageing && !a.Health.Equals(b.Health)) return false;
            for (int i = 0; i < a.Extras.Length; i++)
                if (!a.Extras[i].Equals(b.Extras[i])) return false;
            return true;
        }
    }

    /// <summary>
    /// Orders requests per actor so that stale or repeated ones are rejected; request 0 bypasses
    /// ordering.
    /// </summary>
    internal sealed class ItemRequestOrder
    {
        readonly Dictionary<uint, uint> _actions = new Dictionary<uint, uint>();
        Dictionary<uint, PoseOrder> _poses;

        internal bool AcceptPose(uint actor, uint request, long tick)
        {
            if (!Accept(actor, request, true)) return false;
            if (_poses == null)
                _poses = new Dictionary<uint, PoseOrder>();
            PoseOrder current;
            if (_poses.TryGetValue(actor, out current))
            {
                // If either request is 0 the counters cannot be compared, so only the tick
                // decides. With the same request, an equal or later tick is accepted.
                int delta = (int)(request == 0 || current.Request == 0
                    ? 0 : request - current.Request);
                if (delta < 0 || delta == 0 && tick < current.Tick)
                    return false;
            }
            _poses[actor] = new PoseOrder { Request = request, Tick = tick };
            return true;
        }

        internal void RemoveActor(uint actor)
        {
            _actions.Remove(actor);
            _poses?.Remove(actor);
        }

        /// <summary>
        /// Deltas are taken modulo 2^32: with current 0xFFFFFFFF and request 1, delta is 2 and the
        /// request is accepted. Actions must strictly advance and are recorded. Poses may repeat
        /// the last action number and never move it.
        /// </summary>
        internal bool Accept(uint actor, uint request, bool pose)
        {
            if (request == 0) return true;
            uint current;
            if (_actions.TryGetValue(actor, out current))
            {
                int delta = (int)(request - current);
                if (delta < 0 || !pose && delta == 0) return false;
            }
            if (!pose) _actions[actor] = request;
            return true;
        }

        struct PoseOrder { internal uint Request; internal long Tick; }
    }

    internal struct ItemContentEpoch
    {
        uint _revision, _author;

        internal void Record(uint revision, uint author)
        {
            // A zero revision or author counts as unknown, so the previous record is kept.
            if (revision == 0 || author == 0) return;
            _revision = revision; _author = author;
        }

        /// <summary>
        /// True only when another actor wrote a revision newer than the one the caller knows. For
        /// example, recorded 5 against known 3 gives 2 &gt; 0. A known revision of 0 means any
        /// recorded revision wins.
        /// </summary>
        internal bool SupersedesClientScalars(uint actor, uint knownRevision)
        {
            return _revision != 0 && _author != actor && (knownRevision == 0
                || unchecked((int)(_revision - knownRevision)) > 0);
        }
    }

    internal sealed class PendingItemStateQueue<T>
    {
        readonly int _capacity;
        readonly float _timeout;
        readonly Dictionary<int, Entry> _entries =
            new Dictionary<int, Entry>();
        readonly List<int> _scratch = new List<int>();

        internal PendingItemStateQueue(int capacity, float timeout)
        {
            _capacity = capacity;
            _timeout = timeout;
        }

        internal int Count { get { return _entries.Count; } }

        internal void Clear()
        {
            _entries.Clear();
            _scratch.Clear();
        }

        internal bool Remove(int instanceId)
        {
            return _entries.Remove(instanceId);
        }

        /// <summary>
        /// A state that applies at once also drops any older queued state for that id. Otherwise it
        /// replaces the queued state, but once capacity ids are queued, new ids are dropped.
        /// </summary>
        internal void Receive(int instanceId, T state, float now,
            Func<T, bool> tryApply)
        {
            if (instanceId == 0) return;
            if (tryApply(state)) { _entries.Remove(instanceId); return; }
            if (_entries.ContainsKey(instanceId) || _entries.Count < _capacity)
                _entries[instanceId] = new Entry { State = state, Time = now };
        }

        internal void Drain(float now, Func<T, bool> tryApply)
        {
            if (_entries.Count == 0) return;
            _scratch.Clear();
            // Expired entries are dropped without a last apply attempt because the timeout check
            // short-circuits. With timeout 5, an entry queued at 10 is discarded at 15.5. Keys are
            // collected in _scratch because the dictionary cannot be modified while it is
            // enumerated.
            foreach (var pair in _entries)
                if (now - pair.Value.Time > _timeout
                    || tryApply(pair.Value.State)) _scratch.Add(pair.Key);
            for (int i = 0; i < _scratch.Count; i++)
                _entries.Remove(_scratch[i]);
            _scratch.Clear();
        }

        struct Entry { internal T State; internal float Time; }
    }
}
