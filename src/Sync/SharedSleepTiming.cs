using System;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Timing model for a shared sleep. It tracks real and unpaused age and adds up the progress of the
    /// host's clock in hours. It also reports when the host clock stalls or is lost. It holds no Unity or
    /// network state.
    /// </summary>
    internal sealed class SharedSleepTiming
    {
        internal const float Warp = 4f;
        internal const float FadeInSeconds = 3f;
        internal const float HostSnapshotTimeout = 180f;
        private const float StallLimit = 15f;
        private const int MaxFixedSteps = 8;

        private float _realAge, _stalledFor, _lastHour;
        internal float Age { get; private set; }
        internal float Hours { get; private set; }
        internal bool WakeDelayElapsed { get { return _realAge >= FadeInSeconds; } }

        internal static float FrameBudget(float fixedStep, float normalBudget)
        {
            // With a 0.02 fixed step the budget is at most 0.16 seconds.
            return Math.Min(normalBudget, fixedStep * MaxFixedSteps);
        }
        internal static float EffectiveScale(float nominal, float simulated, float real)
        {
            // Caps the scale at the rate actually achieved: nominal 4 with 6 simulated over 2 real
            // seconds gives 3. With a zero on either side it falls back to nominal.
            return simulated > 0 && real > 0 ? Math.Min(nominal, simulated / real) : nominal;
        }
        /// <summary>True once the sleep has run for the timeout and no host snapshot has arrived for the
        /// timeout either.</summary>
        internal bool LostHostClock(float secondsSinceSnapshot)
        {
            return _realAge >= HostSnapshotTimeout && secondsSinceSnapshot >= HostSnapshotTimeout;
        }
        /// <summary>
        /// _lastHour starts as NaN, so the first observation after a reset never counts as
        /// progress.
        /// </summary>
        internal void Reset() { Age = _realAge = _stalledFor = Hours = 0; _lastHour = float.NaN; }
        internal void Advance(float elapsed, bool paused)
        {
            _realAge += elapsed;
            if (!paused) Age += elapsed;
        }
        /// <summary>Returns true after the host clock makes no progress for 15 seconds of elapsed time.</summary>
        internal bool ObserveHostClock(float elapsed, float hour)
        {
            float moved = hour - _lastHour;
            _lastHour = hour;
            // A wrap past midnight counts as forward progress: 23.5 followed by 0.5 gives -23,
            // plus 24 makes 1 hour.
            if (moved < -12f) moved += 24f;
            // Only forward moves of under 12 hours count. A zero or backward step, a jump of 12 or
            // more, or the NaN left by Reset adds the elapsed time to the stall count instead.
            if (moved > 0 && moved < 12f) { Hours += moved; _stalledFor = 0; }
            else _stalledFor += elapsed;
            return _stalledFor >= StallLimit;
        }
    }
}
