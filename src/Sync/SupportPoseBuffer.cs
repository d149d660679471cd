/*
 * Plays back a remote pose stream whose samples are recorded either in world space or relative to
 * a particular boat. Every accepted sample goes into a SupportHistory, and the history is mirrored
 * as a list of segments, one per consecutive run on the same support, each feeding its own
 * NetTransform. Push keeps the segments in step with the history, either by extending one segment
 * or by rebuilding the list from the history. ApplyAt picks the segment covering the playback
 * tick, blends across a support change where it can, then discards segments and history already
 * played.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SailwindCoop.Net;

namespace SailwindCoop.Sync
{
    internal sealed class SupportPoseBuffer
    {
        /// <summary>
        /// One received pose with its support; Boat is compared for support only when Frame is
        /// Boat.
        /// </summary>
        private struct Sample
        {
            internal long Tick;
            internal CoordFrame Frame;
            internal ushort Boat;
            internal Vector3 Pos;
            internal Quaternion Rot;
            internal Vector3 Vel;
        }
        /// <summary>
        /// A run of consecutive samples on one support; First and Last bound its ticks, and Net
        /// interpolates only within that run.
        /// </summary>
        private sealed class Segment
        {
            internal Sample First, Last;
            internal readonly NetTransform Net = new NetTransform { SmoothUnderruns = true };
            internal Transform Boat;
            /// <summary>
            /// World-frame segments need no lookup. Boat-frame segments look up the boat by index
            /// on each call and return false while it cannot be found; the conversion delegates are
            /// rebound only when the found transform changes, so Net maps boat-local positions,
            /// rotations and offsets through the current boat.
            /// </summary>
            internal bool Resolve()
            {
                if (First.Frame != CoordFrame.Boat) return true;
                var resolvedBoat = BoatLocator.FindByIndex(First.Boat);
                if (resolvedBoat == null) return false;
                if (Boat != resolvedBoat)
                {
                    Boat = resolvedBoat;
                    Net.ToWorldPos = p => resolvedBoat.TransformPoint(p);
                    Net.ToWorldRot = r => resolvedBoat.rotation * r;
                    Net.ToWorldOffset = v => resolvedBoat.TransformVector(v);
                }
                return true;
            }
        }

        /// <summary>
        /// Two samples share support when their frames match and, for the boat frame, their boat
        /// indices match too.
        /// </summary>
        private readonly SupportHistory<Sample> _history = new SupportHistory<Sample>(
            s => s.Tick,
            (a, b) => a.Frame == b.Frame && (a.Frame != CoordFrame.Boat || a.Boat == b.Boat));
        private readonly List<Segment> _segments = new List<Segment>();
        internal bool HasData { get { return _segments.Count > 0; } }
        /// <summary>
        /// Apply plays back serverNow minus this delay, so with serverNow 5000 the pose at tick
        /// 4900 is shown.
        /// </summary>
        internal float InterpDelayMs = 100f;

        internal void Apply(Transform target, double serverNow)
        {
            ApplyAt(target, serverNow - InterpDelayMs);
        }

        internal long PlayedTick { get { return _history.PlayedTick; } }

        internal bool Push(long tick, CoordFrame frame, ushort boat,
                           Vector3 pos, Quaternion rot, Vector3 vel)
        {
            var sample = new Sample { Tick = tick, Frame = frame, Boat = boat, Pos = pos, Rot = rot, Vel = vel };
            // Measured before the history accepts the sample, because afterwards the history's
            // last entry could be this sample itself; an equal tick counts as newest.
            bool isNewest = _history.Count == 0 || tick >= _history[_history.Count - 1].Tick;
            if (!_history.Push(sample)) return false;
            // A restart emptied the history, so segments built from it are dropped too.
            if (_history.Restarted) _segments.Clear();

            if (isNewest)
            {
                var current = _segments.Count > 0 ? _segments[_segments.Count - 1] : null;
                // A change of frame or boat opens a new segment; otherwise the newest segment
                // simply grows.
                if (current == null || current.First.Frame != frame ||
                    (frame == CoordFrame.Boat && current.First.Boat != boat))
                {
                    current = new Segment { First = sample };
                    _segments.Add(current);
                }
                current.Last = sample;
                current.Net.Push(tick, pos, rot, vel);
                return true;
            }

            // A late sample tries only the newest segment starting at or before its tick, and
            // joins it only if the support matches and Net still holds samples back to that tick.
            for (int i = _segments.Count - 1; i >= 0; i--)
            {
                var old = _segments[i];
                if (tick < old.First.Tick) continue;
                if (old.First.Frame == frame && (frame != CoordFrame.Boat || old.First.Boat == boat)
                    && tick >= old.Net.OldestTick)
                {
                    old.Net.Push(tick, pos, rot, vel);
                    if (tick > old.Last.Tick) old.Last = sample;
                    return true;
                }
                break;
            }

            // Otherwise rebuild the segment list from the history's runs. An old segment is reused
            // only when its bounds, frame and boat match a run and the new tick lies outside that
            // run, so its NetTransform already holds the whole run; any other run gets a fresh
            // segment replayed from the history.
            var oldSegments = _segments.ToArray();
            _segments.Clear();
            int start = 0;
            while (start < _history.Count)
            {
                int end = _history.EndOfRun(start);
                var a = _history[start];
                var b = _history[end];
                Segment match = null;
                foreach (var old in oldSegments)
                    if (old.First.Tick == a.Tick && old.Last.Tick == b.Tick &&
                        old.First.Frame == a.Frame && old.First.Boat == a.Boat &&
                        (tick < a.Tick || tick > b.Tick)) { match = old; break; }
                if (match == null)
                {
                    match = new Segment { First = a, Last = b };
                    for (int i = start; i <= end; i++)
                    {
                        var s = _history[i];
                        match.Net.Push(s.Tick, s.Pos, s.Rot, s.Vel);
                    }
                }
                _segments.Add(match);
                start = end + 1;
            }
            return true;
        }

        internal void ApplyAt(Transform target, double tick, NetTransform carrier = null)
        {
            if (_segments.Count == 0) return;
            int i = 0;
            while (i + 1 < _segments.Count && _segments[i + 1].First.Tick <= tick) i++;
            // Picks the last segment starting at or before tick; with segments starting at 100,
            // 200 and 300 and tick 250, segment 200 plays and 300 is next.
            var segment = _segments[i];
            // While the boat cannot be found, nothing is applied, removed or pruned.
            if (!segment.Resolve()) return;
            var next = i + 1 < _segments.Count ? _segments[i + 1] : null;
            // A transition to a next segment that resolves is tried first; without one, or if it
            // declines, the pose comes from the current segment alone.
            if (next == null || !next.Resolve() || !segment.Net.TryApplyTransition(target, next.Net,
                    segment.Last.Tick, next.First.Tick, tick, carrier))
                segment.Net.ApplyAt(target, tick, carrier);
            // Earlier segments are finished; in the example the one starting at 100 is removed and
            // the history is pruned up to tick 250.
            if (i > 0) _segments.RemoveRange(0, i);
            _history.Prune((long)Math.Floor(tick));
        }

        internal void Clear() { _segments.Clear(); _history.Clear(); }
    }
}
