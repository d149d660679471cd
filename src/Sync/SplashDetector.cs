using System;

namespace SailwindCoop.Sync
{
    // Detects one surface entry event from a local player's observers. It owns
    // classification and cooldown.
    public sealed class SplashDetector
    {
        private bool _initialized;
        private bool _wasInWater;
        private float _airSeconds, _cooldown;
        private float _minVelY;

        public bool Advance(bool inWater, StepGround ground, float velY, float dt, out float intensity)
        {
            intensity = 0f;
            // The first call only seeds the previous state, so a player who starts in water never
            // reports an entry.
            if (!_initialized) { _wasInWater = inWater; _initialized = true; return false; }

            // A zero, negative, NaN or infinite dt counts as no elapsed time, so timers never run
            // backwards or become NaN.
            float deltaSec = dt > 0f && !float.IsInfinity(dt) ? dt : 0f;
            float sampleVelY = float.IsNaN(velY) || float.IsInfinity(velY) ? 0f : velY;
            _cooldown = Math.Max(0f, _cooldown - deltaSec);

            if (!inWater)
            {
                // Accumulate the air run while there is no ground underfoot. Any
                // ground step resets the run.
                if (ground == StepGround.None)
                {
                    _airSeconds += deltaSec;
                    // _minVelY starts at zero, so only downward samples lower it.
                    _minVelY = Math.Min(_minVelY, sampleVelY);
                }
                else
                {
                    _airSeconds = 0f;
                    _minVelY = 0f;
                }
            }

            if (!_wasInWater && inWater)
            {
                // Probe buoyancy makes net velocity a poor impact signal: a
                // belly/raft entry can show only a few cm/s downward even after
                // an airborne fall. Use the lowest vertical velocity sampled
                // during the air run as well.
                float downwardSpeed = Math.Max(0f, -Math.Min(sampleVelY, _minVelY));
                // Either a long enough air run or a fast enough fall qualifies. For example, 0.2 s
                // airborne counts even at zero speed.
                if (_cooldown <= 0f && (_airSeconds >= 0.15f || downwardSpeed >= 1.8f))
                {
                    // Speed can grade the fallback impact, never erase the entry itself.
                    float speedImpact = downwardSpeed > 0.01f ? downwardSpeed / 7.5f : 0.45f;
                    intensity = Math.Min(1f, Math.Max(0.25f, speedImpact));
                    _cooldown = 0.8f; _airSeconds = 0f; _minVelY = 0f;
                    // All entry state was reset above, so this returns before the shared tail.
                    _wasInWater = true;
                    return true;
                }
            }

            _wasInWater = inWater;
            // Time spent in water never counts as air, so only the run since the last exit is
            // measured.
            if (inWater) { _airSeconds = 0f; _minVelY = 0f; }
            return false;
        }

        public void Reset()
        {
            _initialized = false;
            _wasInWater = false;
            _airSeconds = 0f;
            _cooldown = 0f;
            _minVelY = 0f;
        }
    }
}
