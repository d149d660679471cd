using System;

namespace SailwindCoop.Sync
{
    // Cosmetic rotation of a winch's crank column. On each logical-length change the crank turns
    // the length delta times 360 times the gear ratio; while held it follows the hand directly.
    // Pure math, no Unity.
    internal static class WinchCrank
    {
        // Length steps wider than this are ignored so a (re)bind never spins the handle.
        internal const float JumpLength = 0.25f;

        /// <summary>
        /// Chase closes 1 - exp(-20 * dt) of the remaining gap each tick, so the easing is the same
        /// at any frame rate. At dt = 0.02 that is 1 - e^-0.4, about a third of the gap per frame.
        /// </summary>
        internal const float SmoothPerSecond = 20f;
        /// <summary>
        /// Gaps this small snap exactly onto the target, so a chase ends with Angle == Target,
        /// which Advance checks before going idle.
        /// </summary>
        internal const float SnapDegrees = 0.05f;

        /// <summary>
        /// Paying out length turns the crank negatively. A step of 0.1 at gear ratio 2 gives -72
        /// degrees.
        /// </summary>
        internal static float Turn(float lengthStep, float gearRatio)
        {
            return -lengthStep * 360f * gearRatio;
        }

        /// <summary>
        /// Maps any angle into [-180, 180). For example 190 becomes -170, and 180 becomes -180.
        /// </summary>
        internal static float Fold(float degrees)
        {
            while (degrees >= 180f) degrees -= 360f;
            while (degrees < -180f) degrees += 360f;
            return degrees;
        }

        /// <summary>
        /// Shortest signed turn, so crossing the seam does not spin the crank: going from 170 to
        /// -170 gives +20, not -340.
        /// </summary>
        internal static float Delta(float from, float to)
        {
            return Fold(to - from);
        }

        internal static float Chase(float angle, float target, float dt)
        {
            float remaining = target - angle;
            // A zero or negative dt leaves the angle unchanged.
            if (remaining == 0f || dt <= 0f) return angle;
            if (Math.Abs(remaining) <= SnapDegrees) return target;
            return angle + remaining * (1f - (float)Math.Exp(-SmoothPerSecond * dt));
        }
    }

    // Per winch crank state.
    internal struct CrankState
    {
        internal float Angle;
        internal float Target;
        internal float Length;
        internal float Seen;
        internal bool Ready;

        // Keep the accumulated angle small so its float precision never erodes.
        private const float FoldAbove = 10000f;

        /// <summary>
        /// Clearing Ready makes the next idle Advance record a baseline instead of turning the
        /// crank.
        /// </summary>
        internal void Bind(float length, float seen)
        {
            Angle = 0f;
            Target = 0f;
            Length = length;
            Seen = seen;
            Ready = false;
        }

        // Held: track the hand's own angle. Idle: the first tick only records the level; each
        // later small length step adds a turn of 360 times the gear ratio, or resumes a Target
        // left mid-chase. Returns how the column moved; poseAngle is the resulting angle.
        internal CrankStep Advance(float length, bool held, float seen, float dt, float gearRatio, out float poseAngle)
        {
            poseAngle = Angle;

            if (held)
            {
                Angle += WinchCrank.Delta(Seen, seen);
                Seen = seen;
                Target = Angle;
                Length = length;
                KeepSmall();
                Ready = true;
                poseAngle = Angle;
                return CrankStep.Followed;
            }

            // Length always takes the new value, even on a jump, so the next step is measured from
            // the current level.
            float step = length - Length;
            Length = length;

            bool baseline = !Ready;
            Ready = true;
            // The first idle tick and any jump drop whatever chase was still pending.
            if (baseline || Math.Abs(step) > WinchCrank.JumpLength)
            {
                Target = Angle;
                return CrankStep.Idle;
            }
            if (step == 0f && Angle == Target) return CrankStep.Idle;

            // Target accumulates, so steps that arrive mid-chase add to the remaining turn instead
            // of replacing it.
            Target += WinchCrank.Turn(step, gearRatio);
            Angle = WinchCrank.Chase(Angle, Target, dt);
            KeepSmall();
            poseAngle = Angle;
            return CrankStep.Moved;
        }

        private void KeepSmall()
        {
            if (Angle <= FoldAbove && Angle >= -FoldAbove) return;
            // Shifts both values by the same whole number of turns, which keeps the pose and the
            // chase gap. For example, Angle 10100 gives round(28.06) = 28 turns, a shift of 10080,
            // and an Angle of 20.
            float shift = (float)Math.Round(Angle / 360f) * 360f;
            Angle -= shift;
            Target -= shift;
        }
    }
}
