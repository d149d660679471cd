/*
 * Decides whether a dropped session qualifies for automatic rejoining, then runs a timed retry
 * loop. Arm starts the schedule. The caller polls Tick and starts a join whenever it returns true,
 * then reports a failure through OnAttemptFailed, which either reschedules or cancels once the
 * attempt cap is reached. WaitingForResult keeps at most one attempt outstanding, and Cancel
 * clears every field.
 */
using System;

namespace SailwindCoop.Runtime
{
    // Tracks an unexpected LAN drop and schedules rejoin attempts with a pause between tries.
    // A user-initiated leave never qualifies.
    internal sealed class AutoReconnectController
    {
        private float _delaySec;
        private double _nextAttemptAt;

        public bool Active { get; private set; }
        public JoinTarget Target { get; private set; }
        public int Attempt { get; private set; }
        public int MaxAttempts { get; private set; }
        public bool WaitingForResult { get; private set; }

        public static bool ShouldAutoReconnect(bool enabled, bool wasInSession, bool userInitiated,
            bool rejected, string disconnectReason, string lastError)
        {
            if (!enabled || !wasInSession || userInitiated || rejected) return false;
            // A non-blank disconnect reason also vetoes reconnecting, as do error texts containing
            // refused, rejected or RemoteConnectionClose in any letter case.
            if (!string.IsNullOrWhiteSpace(disconnectReason)) return false;
            if (!string.IsNullOrEmpty(lastError) &&
                (lastError.IndexOf("refused", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 lastError.IndexOf("rejected", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 lastError.IndexOf("RemoteConnectionClose", StringComparison.OrdinalIgnoreCase) >= 0))
                return false;
            return true;
        }

        public void Arm(JoinTarget target, int maxAttempts, float delaySec, double nowSec)
        {
            if (target == null) return;
            Target = target;
            // Clamps to 1..10 attempts and 1..60 seconds, and the first try waits a full delay;
            // e.g. Arm(t, 3, 5, 100) schedules it at 105.
            MaxAttempts = Math.Max(1, Math.Min(10, maxAttempts));
            _delaySec = Math.Max(1f, Math.Min(60f, delaySec));
            Attempt = 0;
            WaitingForResult = false;
            _nextAttemptAt = nowSec + _delaySec;
            Active = true;
        }

        // Returns true when the caller should start another join attempt now.
        public bool Tick(double nowSec, out JoinTarget target)
        {
            target = null;
            if (!Active || WaitingForResult || nowSec < _nextAttemptAt) return false;
            Attempt++;
            WaitingForResult = true;
            target = Target;
            return true;
        }

        // Returns true when a retry was scheduled, false when the configured attempts are exhausted.
        public bool OnAttemptFailed(double nowSec)
        {
            if (!Active) return false;
            WaitingForResult = false;
            // Tick has already incremented Attempt, so with MaxAttempts 3 the third failure
            // cancels instead of rescheduling.
            if (Attempt >= MaxAttempts)
            {
                Cancel();
                return false;
            }
            _nextAttemptAt = nowSec + _delaySec;
            return true;
        }

        // Make the next attempt fire as soon as Tick runs again.
        public void TriggerNow(double nowSec)
        {
            if (!Active || WaitingForResult) return;
            _nextAttemptAt = nowSec;
        }

        public int SecondsRemaining(double nowSec)
        {
            if (!Active || WaitingForResult) return 0;
            // Rounds up, so a next attempt at 112 checked at 110.2 shows 2 seconds; the result is
            // zero while an attempt is in flight or the controller is idle.
            return Math.Max(0, (int)Math.Ceiling(_nextAttemptAt - nowSec));
        }

        public void Cancel()
        {
            Active = false;
            Target = null;
            Attempt = 0;
            MaxAttempts = 0;
            WaitingForResult = false;
            _nextAttemptAt = 0;
        }
    }
}
