/*
 * Estimates how far behind the server's clock to play a remote player's samples back, and moves a
 * smooth render tick toward that point. Observe and ObserveIdle update the observed delay from
 * each new tick as it arrives; Advance or AdvanceExact then read that delay, subtract it from the
 * server's time and step the render tick. Reset clears the delay estimate and can keep the render
 * tick running.
 */
using System;

namespace SailwindCoop.Sync;

internal sealed class PlayerPlaybackClock {
    const double ReserveMs = 25;
    const double FrameJitterMs = 22;
    const double FrameJitterGain = 0.25;
    const double MaxAutomaticDelayMs = 900;
    const double StreamBreakMs = 1000;
    /// <summary>
    /// A shrinking delay falls by at most 0.025 ms for each ms between arrivals, so 25 ms per
    /// second.
    /// </summary>
    const double ReleaseMsPerMs = 0.025;

    long _latestTick;
    double _lastArrival;
    double _lastFrame;
    double _observedDelay;
    double _renderTick;

    bool _hasSample;
    bool _started;
    bool _wasIdle;
    readonly double _initialReserveMs;

    internal PlayerPlaybackClock(double initialReserveMs = 75) {
        _initialReserveMs = initialReserveMs;
    }

    internal void Observe(long tick, long serverNow, long localNow) {
        Observe(tick, (double)serverNow, (double)localNow);
    }

    internal void Observe(long tick, double serverNow, double localNow) {
        // Repeated or older ticks change nothing, so the latest tick only moves forward.
        if (_hasSample && tick <= _latestTick) {
            return;
        }

        double age = serverNow - tick;
        double gap = Math.Max(0, localNow - _lastArrival);
        // After an idle run the delay is rebuilt from this sample's age,
        // but released no faster than the usual rate.
        if (!_hasSample || gap >= StreamBreakMs || tick - _latestTick >= StreamBreakMs) {
            _observedDelay = ClampDelay(age + _initialReserveMs);
        } else if (_wasIdle) {
            double rebuiltDelay = ClampDelay(age + _initialReserveMs);
            _observedDelay = Math.Max(rebuiltDelay, _observedDelay - gap * ReleaseMsPerMs);
        } else {
            // Measured from the previous tick rather than this one, so the spacing between packets
            // counts toward the delay.
            double delay = ClampDelay(serverNow - _latestTick + ReserveMs);
            if (delay < _observedDelay) {
                _observedDelay = Math.Max(delay, _observedDelay - gap * ReleaseMsPerMs);
            } else {
                // Growth of up to 22 ms is eased in at a quarter: 100 with a new 110 gives 102.5,
                // but a new 130 is taken at once.
                double jitter = delay - _observedDelay;
                _observedDelay = jitter <= FrameJitterMs
                    ? _observedDelay + jitter * FrameJitterGain
                    : delay;
            }
        }

        _latestTick = tick;
        _lastArrival = localNow;
        _hasSample = true;
        _wasIdle = false;
    }

    // Idle samples only ever lower the delay, at the usual release rate,
    // and mark the stream as idle.
    internal void ObserveIdle(long tick, double serverNow, double localNow) {
        if (_hasSample && tick <= _latestTick) {
            return;
        }

        double delay = ClampDelay(serverNow - tick + _initialReserveMs);
        if (!_hasSample) {
            _observedDelay = delay;
        } else if (delay < _observedDelay) {
            double gap = Math.Max(0, localNow - _lastArrival);
            _observedDelay = Math.Max(delay, _observedDelay - gap * ReleaseMsPerMs);
        }

        _latestTick = tick;
        _lastArrival = localNow;
        _hasSample = true;
        _wasIdle = true;
    }

    internal long Advance(long serverNow, long localNow, float minimumDelay) {
        return (long)Math.Floor(AdvanceExact(serverNow, localNow, minimumDelay));
    }

    internal double AdvanceExact(double serverNow, double localNow, float minimumDelay) {
        // The caller's minimum wins over a smaller observed delay.
        double delay = Math.Max((double)minimumDelay, _observedDelay);
        return AdvanceTowardsExact(serverNow - delay, localNow);
    }

    /// <summary>
    /// With preservePosition the render tick keeps going on the next call instead of jumping to the
    /// new target.
    /// </summary>
    internal void Reset(bool preservePosition = false) {
        _hasSample = false;
        _wasIdle = false;
        _observedDelay = 0;
        if (!preservePosition) {
            _started = false;
        }
    }

    internal long AdvanceTowards(double target, long localNow) {
        return (long)Math.Floor(AdvanceTowardsExact(target, localNow));
    }

    internal double AdvanceTowardsExact(double target, double localNow) {
        if (!_started) {
            _renderTick = target;
            _started = true;
        } else {
            double elapsed = Math.Max(0, localNow - _lastFrame);
            double predicted = _renderTick + elapsed;
            double validation = (target - predicted)
                * Math.Min(1, elapsed / 300);
            // The correction is capped so playback runs between 0.75 and 1.15 times real time: 16
            // ms elapsed with the target 100 ms ahead gives 5.3, capped to 2.4, so the tick moves
            // 18.4.
            _renderTick = predicted + Math.Max(-elapsed * FrameJitterGain,
                Math.Min(elapsed * 0.15, validation));
        }

        _lastFrame = localNow;
        return _renderTick;
    }

    /// <summary>
    /// Kept between 0 and 900 ms.
    /// </summary>
    static double ClampDelay(double delay) {
        return Math.Max(0, Math.Min(MaxAutomaticDelayMs, delay));
    }
}
