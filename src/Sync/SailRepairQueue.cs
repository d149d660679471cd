/*
 * Tracks local sail changes as per-element deltas and sends them to the owner one packet at a
 * time. Observe adds deltas to Queued, and Mend replaces them with a request to restore the whole
 * values. TrySend moves either one into the in-flight slot, and UpdateAuthority with an ack frees
 * that slot. Until the slot is freed, TrySend sends nothing unless a timeout allows a retry.
 * Preview combines the owner's values, the in-flight packet and the queue into what should be
 * shown.
 */
using System;

namespace SailwindCoop.Sync
{
    // A remote helper first retains Mend until the owner accepts that exact
    // packet. A timed retry of a zero delta would otherwise cancel it.
    internal sealed class SailRepairQueue
    {
        internal const float RetryTimeoutSeconds = 30f;
        private readonly float[] _whole;
        private float[] _authority;
        private float[] _displayed;
        private float[] _sending;

        private bool _mend;
        private bool _sendingMend;

        internal float[] Queued
        {
            get;
            private set;
        }
        private float _sentAt = float.NaN;

        internal SailRepairQueue(float[] whole)
        {
            // Authority and displayed start as the whole array, so the first Observe measures
            // changes from it.
            _authority = _displayed = _whole = whole;
            Queued = new float[whole.Length];
        }

        internal void Observe(float[] actual)
        {
            // Adds each element's change since the last look: displayed 0.5 and actual 0.3 add
            // -0.2.
            for (int i = 0; i < Queued.Length; i++)
                Queued[i] += actual[i] - _displayed[i];
            _displayed = actual;
        }

        internal void MarkDisplayed(float[] actual)
        {
            _displayed = actual;
        }

        internal void Mend(float[] actual)
        {
            // Pending deltas are discarded because the mend overrides them.
            Array.Clear(Queued, 0, Queued.Length);
            _mend = true;
            MarkDisplayed(actual);
        }

        internal void UpdateAuthority(float[] values, bool ack)
        {
            _authority = values;
            if (ack)
            {
                _sending = null;
                _sendingMend = false;
                _sentAt = float.NaN;
            }
        }

        internal float[] Preview()
        {
            var result = new float[Queued.Length];
            for (int i = 0; i < result.Length; i++)
            {
                // A pending or in-flight Mend bases the preview on the whole values. Otherwise the
                // in-flight delta is added to authority: 0.4 + 0.1, plus 0.7 queued, gives 1.2,
                // which is clamped to 1.
                float value = _mend || _sendingMend
                    ? _whole[i]
                    : _authority[i] + (_sending == null ? 0f : _sending[i]);
                result[i] = Math.Max(0f, Math.Min(1f, value + Queued[i]));
            }
            return result;
        }

        internal bool TrySend(bool sendDelta, out float[] values, out bool mend)
        {
            // Without a time, _sentAt stays NaN, so an in-flight packet is never retried and only
            // an ack frees it.
            return TrySend(sendDelta, float.NaN, out values, out mend);
        }

        /// <summary>Replays a timed-out Mend, but never a timed-out Delta.</summary>
        internal bool TrySend(bool sendDelta, float now,
            out float[] values, out bool mend)
        {
            values = null;
            mend = false;
            if (_sending != null)
            {
                // A retry needs both times to be known and at least 30 seconds to have passed.
                if (float.IsNaN(now) || float.IsNaN(_sentAt)
                    || now - _sentAt < RetryTimeoutSeconds)
                    return false;
                if (_mend)
                {
                    // A Mend requested while another packet was in flight replaces that packet
                    // once it times out.
                    mend = _sendingMend = true;
                    values = _sending = _whole;
                    _mend = false;
                    _sentAt = now;
                    return true;
                }
                if (_sendingMend)
                {
                    values = _sending;
                    mend = true;
                    _sentAt = now;
                    return true;
                }
                // A timed-out Delta may already have been applied and acked.
                // Drop it; replaying could erase ordinary sanding.
                _sending = null;
                _sentAt = float.NaN;
                if (!sendDelta)
                    return false;
            }
            if (!_mend && !sendDelta)
                return false;

            mend = _sendingMend = _mend;
            if (mend)
            {
                values = _sending = _whole;
                _mend = false;
            }
            else
            {
                // The sent array leaves the queue, and a fresh zeroed array collects later
                // changes.
                values = _sending = Queued;
                Queued = new float[_whole.Length];
            }
            _sentAt = now;
            return true;
        }
    }
}
