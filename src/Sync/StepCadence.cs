using System;

namespace SailwindCoop.Sync
{
    // Stride-based step scheduling shared by the local player and every remote:
    // a step is due after walking one stride length rather than on a clock, so
    // the cadence matches gait (a marching run strides longer than a stroll)
    // and an in-air phase always yields exactly one landing cue on return.
    public sealed class StepCadence
    {
        /// <summary>
        /// Starts grounded, so the first grounded frame gives no landing cue.
        /// </summary>
        private bool _grounded = true;
        private float _walked;

        // stepLength: walked metres per step. maxSpeed: cap on per-frame speed,
        // so a teleport or save load counts one footfall.
        public bool Advance(StepGround ground, float speed, float dt,
                            float stepLength, float maxSpeed)
        {
            if (ground == StepGround.None)
            {
                _grounded = false;
                return false;
            }

            // Any airborne frame, however short, produces exactly one cue on the next grounded
            // frame.
            if (!_grounded)
            {
                _grounded = true;
                _walked = 0f;
                return true; // landing cue
            }

            // The landing cue is returned before this check, so it fires even when dt or
            // stepLength is zero.
            if (stepLength <= 0f || dt <= 0f) return false;
            // Negative speed counts as standing still.
            _walked += Math.Max(0f, Math.Min(maxSpeed, speed)) * dt;
            if (_walked < stepLength) return false;

            // Cap the debt so a speed burst pays at most stepLength; slower
            // walking never accrues a backlog of steps.
            _walked = Math.Min(_walked - stepLength, stepLength);
            return true;
        }
    }
}
