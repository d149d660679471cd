/*
 * Produces a smoothed playback tick that follows the lower of the hull tick and the newest
 * received tick. It never steps backwards and advances at most CatchUpRate ticks per unit of local
 * time, except that a marked rest span is skipped. Clear restarts it at the next target.
 */
using System;

namespace SailwindCoop.Sync
{
    internal sealed class HingePlayback
    {
        const double CatchUpRate = 1.35;

        double _tick, _lastLocal;
        long _restStart, _restEnd;
        bool _started;

        internal void MarkRest(long from, long to) { _restStart = from; _restEnd = to; }

        internal long Advance(long hullTick, long newestTick, long localNow)
        {
            return (long)Math.Floor(AdvanceExact(hullTick, newestTick, localNow));
        }

        internal double AdvanceExact(double hullTick, long newestTick, double localNow)
        {
            double target = Math.Min(hullTick, newestTick);
            if (!_started)
            {
                _started = true;
                _tick = target;
            }
            else if (target > _tick)
            {
                // Inside the rest span [from, to), the tick first jumps to its end, capped by the
                // target.
                if (_tick >= _restStart && _tick < _restEnd)
                    _tick = Math.Min(target, _restEnd);
                // Rate-limited step. For example, with tick 10, target 20 and 4 local units
                // elapsed, the tick becomes 10 + 4 × 1.35 = 15.4. A backwards local clock adds
                // nothing.
                _tick = Math.Min(target, _tick + Math.Max(0, localNow - _lastLocal) * CatchUpRate);
            }
            _lastLocal = localNow;
            return _tick;
        }

        internal void Clear() { _started = false; _restStart = _restEnd = 0; }
    }
}
