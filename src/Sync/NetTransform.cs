using System;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Plays a remote object's motion from timed pose samples: it interpolates between the two
    /// samples around the playback tick, extrapolates briefly with the newest sample's velocity
    /// when the samples run out, and holds the pose after that. Ticks are the host clock's
    /// milliseconds (CoopNet.Clock). Samples are in the sender's frame; the ToWorld converters map
    /// them into this game's scene (a boat's frame, or real coordinates through CoordSpace).
    /// </summary>
    internal sealed class NetTransform
    {
        /// <summary>At 20 poses a second this keeps over a second and a half of motion.</summary>
        private const int Capacity = 32;
        /// <summary>
        /// How far past the newest sample the velocity is followed. Longer guesses overshoot
        /// stops and turns; after this the pose holds until a sample arrives.
        /// </summary>
        internal const double MaxExtrapolationMs = 250;
        /// <summary>How fast the jump left by an underrun is worked off: about 1/e in this many ms.</summary>
        private const double UnderrunSmoothingMs = 120;
        /// <summary>A gap between supports longer than this is a jump, not a step, and is not blended.</summary>
        private const double MaxTransitionMs = 600;

        private struct Sample
        {
            internal long Tick;
            internal Vector3 Pos;
            internal Quaternion Rot;
            internal Vector3 Vel;
        }

        private readonly SnapshotBuffer<Sample> _samples = new SnapshotBuffer<Sample>(s => s.Tick, Capacity);

        /// <summary>The delay <see cref="Apply"/> plays behind the clock, in milliseconds.</summary>
        internal float InterpDelayMs = 100f;
        /// <summary>
        /// After the playback ran past the newest sample, the jump back onto the received path is
        /// spread over a short time instead of shown at once. Player avatars use it; objects that
        /// should land exactly where the host put them do not.
        /// </summary>
        internal bool SmoothUnderruns;
        /// <summary>Maps a sample position into this scene; null keeps it as it is.</summary>
        internal Func<Vector3, Vector3> ToWorldPos;
        /// <summary>Maps an offset (a difference of sample positions) into this scene; null keeps it.</summary>
        internal Func<Vector3, Vector3> ToWorldOffset;
        /// <summary>Maps a sample rotation into this scene; null keeps it.</summary>
        internal Func<Quaternion, Quaternion> ToWorldRot;

        // Underrun smoothing state, in the samples' frame.
        private bool _underran;
        private bool _hasLast;
        private double _lastTick;
        private Vector3 _lastPos;
        private Quaternion _lastRot;
        private Vector3 _errorPos;
        private Quaternion _errorRot = Quaternion.identity;

        internal bool HasData => _samples.Count > 0;

        /// <summary>The oldest kept sample's tick; long.MinValue while empty, so any tick fits.</summary>
        internal long OldestTick => _samples.Count > 0 ? _samples[0].Tick : long.MinValue;

        /// <summary>
        /// Adds a sample. Late samples are placed by tick, a repeated tick replaces the sample,
        /// and one older than everything kept is dropped.
        /// </summary>
        internal void Push(long tick, Vector3 pos, Quaternion rot, Vector3 vel)
        {
            _samples.Push(new Sample { Tick = tick, Pos = pos, Rot = rot, Vel = vel });
        }

        internal void Clear()
        {
            _samples.Clear();
            _underran = false;
            _hasLast = false;
            _errorPos = Vector3.zero;
            _errorRot = Quaternion.identity;
        }

        /// <summary>Poses <paramref name="target"/> as it was <see cref="InterpDelayMs"/> before <paramref name="serverNow"/>.</summary>
        internal void Apply(Transform target, double serverNow)
        {
            ApplyAt(target, serverNow - InterpDelayMs);
        }

        /// <summary>
        /// Poses <paramref name="target"/> as it was at <paramref name="tick"/>. With a
        /// <paramref name="carrier"/> (the playback of what carries this object) the samples are
        /// taken in the carrier's frame as played at the same tick, so rider and carrier stay in
        /// step; otherwise they go through the ToWorld converters.
        /// </summary>
        internal void ApplyAt(Transform target, double tick, NetTransform carrier = null)
        {
            if (target == null || !PoseAt(tick, out Vector3 pos, out Quaternion rot)) return;
            Smooth(tick, pos, ref rot);
            target.position = WorldPos(pos, carrier, tick);
            target.rotation = WorldRot(rot, carrier, tick);
        }

        /// <summary>
        /// Between this run's last sample (<paramref name="lastTick"/>) and the first sample of the
        /// run on the next support (<paramref name="nextFirstTick"/>), blends from this run's pose
        /// into <paramref name="next"/>'s, each mapped into the scene by its own converters.
        /// Returns false, posing nothing, outside that gap or when the gap is too long to be one
        /// step, so the caller plays this run alone.
        /// </summary>
        internal bool TryApplyTransition(Transform target, NetTransform next, long lastTick, long nextFirstTick,
            double tick, NetTransform carrier)
        {
            if (target == null || next == null || !next.HasData || !HasData) return false;
            if (tick <= lastTick || tick >= nextFirstTick || nextFirstTick - lastTick > MaxTransitionMs) return false;
            if (!PoseAt(tick, out Vector3 fromPos, out Quaternion fromRot)) return false;
            if (!next.PoseAt(tick, out Vector3 toPos, out Quaternion toRot)) return false;
            Smooth(tick, fromPos, ref fromRot);
            Vector3 fromWorld = WorldPos(fromPos, carrier, tick);
            Quaternion fromWorldRot = WorldRot(fromRot, carrier, tick);
            Vector3 toWorld = next.WorldPos(toPos, carrier, tick);
            Quaternion toWorldRot = next.WorldRot(toRot, carrier, tick);
            float t = (float)((tick - lastTick) / (double)(nextFirstTick - lastTick));
            target.position = Vector3.Lerp(fromWorld, toWorld, t);
            target.rotation = Quaternion.Slerp(fromWorldRot, toWorldRot, t);
            return true;
        }

        /// <summary>
        /// The pose at <paramref name="tick"/> in the samples' frame: held at the oldest sample
        /// before it, interpolated between samples, then extrapolated for at most
        /// <see cref="MaxExtrapolationMs"/> past the newest and held there.
        /// </summary>
        private bool PoseAt(double tick, out Vector3 pos, out Quaternion rot)
        {
            int count = _samples.Count;
            if (count == 0)
            {
                pos = Vector3.zero;
                rot = Quaternion.identity;
                return false;
            }
            Sample newest = _samples[count - 1];
            if (tick >= newest.Tick)
            {
                // Velocities are per second, ticks are milliseconds.
                double ahead = Math.Min(tick - newest.Tick, MaxExtrapolationMs);
                pos = newest.Pos + newest.Vel * (float)(ahead / 1000.0);
                rot = newest.Rot;
                return true;
            }
            Sample oldest = _samples[0];
            if (tick <= oldest.Tick)
            {
                pos = oldest.Pos;
                rot = oldest.Rot;
                return true;
            }
            int i = count - 2;
            while (i > 0 && _samples[i].Tick > tick) i--;
            Sample a = _samples[i], b = _samples[i + 1];
            float t = (float)((tick - a.Tick) / (double)(b.Tick - a.Tick));
            pos = Vector3.LerpUnclamped(a.Pos, b.Pos, t);
            rot = Quaternion.Slerp(a.Rot, b.Rot, t);
            return true;
        }

        /// <summary>
        /// When playback comes back onto received samples after an underrun, the pose would jump
        /// from the guess to the real path; the difference is kept as an error that decays, so the
        /// avatar slides instead. The error is in the samples' frame: the position part is added
        /// through ToWorldOffset when placed, the rotation part is folded in here.
        /// </summary>
        private void Smooth(double tick, Vector3 pos, ref Quaternion rot)
        {
            bool underrunNow = tick > _samples[_samples.Count - 1].Tick;
            if (SmoothUnderruns && _hasLast)
            {
                double elapsed = Math.Max(0, tick - _lastTick);
                float keep = (float)Math.Exp(-elapsed / UnderrunSmoothingMs);
                _errorPos *= keep;
                _errorRot = Quaternion.Slerp(Quaternion.identity, _errorRot, keep);
                if (_underran && !underrunNow)
                {
                    // The guess was shown last; what is left of it stays as the error.
                    _errorPos = _lastPos - pos;
                    _errorRot = _lastRot * Quaternion.Inverse(rot);
                }
            }
            else
            {
                _errorPos = Vector3.zero;
                _errorRot = Quaternion.identity;
            }
            _underran = underrunNow;
            rot = _errorRot * rot;
            _hasLast = true;
            _lastTick = tick;
            _lastPos = pos + _errorPos;
            _lastRot = rot;
        }

        private Vector3 WorldPos(Vector3 pos, NetTransform carrier, double tick)
        {
            if (carrier != null && carrier.PoseAt(tick, out Vector3 carrierPos, out Quaternion carrierRot))
            {
                Quaternion frame = carrier.MapRot(carrierRot);
                return carrier.MapPos(carrierPos) + frame * (pos + _errorPos);
            }
            Vector3 world = ToWorldPos != null ? ToWorldPos(pos) : pos;
            if (_errorPos.sqrMagnitude > 0f) world += ToWorldOffset != null ? ToWorldOffset(_errorPos) : _errorPos;
            return world;
        }

        private Quaternion WorldRot(Quaternion rot, NetTransform carrier, double tick)
        {
            if (carrier != null && carrier.PoseAt(tick, out _, out Quaternion carrierRot))
                return carrier.MapRot(carrierRot) * rot;
            return MapRot(rot);
        }

        private Vector3 MapPos(Vector3 pos) => ToWorldPos != null ? ToWorldPos(pos) : pos;

        private Quaternion MapRot(Quaternion rot) => ToWorldRot != null ? ToWorldRot(rot) : rot;
    }
}
