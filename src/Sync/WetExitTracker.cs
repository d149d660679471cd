/*
 * Turns per-frame in-water flags into a wet state that begins on leaving the water after at least
 * MinSubmergeSec submerged, then counts down over DryDurationSec. Advance is called each frame
 * with the frame time; IsWet and WetFactor read the remaining countdown.
 */
using System;

namespace SailwindCoop.Sync
{
    // Owns the real submerge-and-exit transition for a local player.
    public sealed class WetExitTracker
    {
        public const float MinSubmergeSec = 0.35f;
        public const float DryDurationSec = 6f;

        private bool _wasInWater;
        private float _submergedSec;
        private float _wetRemaining;

        public bool IsWet { get { return _wetRemaining > 0f; } }
        /// <summary>
        /// Fraction of drying left, 1 just after exit and 0 when dry; 3 seconds into the 6-second
        /// dry-off it is 0.5.
        /// </summary>
        public float WetFactor
        {
            get { return _wetRemaining > 0f ? Math.Min(1f, _wetRemaining / DryDurationSec) : 0f; }
        }

        public void Advance(bool inWater, float dt)
        {
            // Non-positive or infinite frame times count as no elapsed time.
            float deltaSec = dt > 0f && !float.IsInfinity(dt) ? dt : 0f;
            if (inWater)
            {
                // Being in the water cancels any running dry-off.
                _submergedSec += deltaSec;
                _wetRemaining = 0f;
                _wasInWater = true;
                return;
            }

            if (_wasInWater)
            {
                _wasInWater = false;
                // A dip shorter than MinSubmergeSec, such as 0.2 seconds, leaves the player dry;
                // the submerge timer restarts either way.
                if (_submergedSec >= MinSubmergeSec) _wetRemaining = DryDurationSec;
                _submergedSec = 0f;
            }

            // This also runs on the exit frame, so the countdown starts at once.
            if (_wetRemaining > 0f) _wetRemaining = Math.Max(0f, _wetRemaining - deltaSec);
        }

        public void Reset()
        {
            _wasInWater = false;
            _submergedSec = 0f;
            _wetRemaining = 0f;
        }
    }
}
