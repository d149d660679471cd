/*
 * Reorders numbered voice packets into a fixed ring of 32 slots and hands them back one decode
 * step per call. Push files each packet at slot seq & 31, resyncs on far jumps and trims the
 * backlog so at most 8 frames wait. During startup buffering, RefreshBufferingReady decides when
 * enough has arrived to start output. PopNext then yields a normal decode, an FEC decode from the
 * following packet, up to four concealment steps, or end-of-burst silence, and drops back to
 * buffering when it runs dry. All paths share _nextSeq (the next seq to play), _minSeq (the floor
 * for late arrivals) and the _buffering/_poppedInBurst phase flags.
 */
using System;

namespace SailwindCoop.Voice
{
    /// <summary>
    /// What PopNext asks the caller to do for one frame: decode a held packet, decode the in-band
    /// FEC of the packet after a missing one, run loss concealment with no data, or output silence.
    /// </summary>
    internal enum JitterStepKind
    {
        DecodeNormal,
        DecodeFec,
        DecodePlc,
        Silence
    }

    /// <summary>
    /// Data points at the slot's own preallocated buffer, not a copy, so it is only valid until a
    /// later Push reuses that slot; Length is left 0 for the DecodePlc and Silence kinds.
    /// </summary>
    internal struct JitterStep
    {
        public JitterStepKind Kind;
        public byte[] Data;
        public int Length;
        public byte Flags;
        /// <summary>Reset decoder state after this step (end of burst).</summary>
        public bool ResetAfter;
    }

    /// <summary>
    /// Small preallocated jitter buffer for Steam voice opus_tier datagrams.
    /// Main-thread use only. No per-packet allocation.
    /// </summary>
    internal sealed class VoiceJitterBuffer
    {
        /// <summary>
        /// Slots are picked with seq &amp; 31, so this must stay a power of two that matches that
        /// mask.
        /// </summary>
        public const int SlotCount = 32;
        /// <summary>
        /// Startup buffering ends once this many audio frames are held, unless an end-flagged frame
        /// allows an earlier start.
        /// </summary>
        public const int TargetFrames = 3;
        /// <summary>
        /// If the held span from _nextSeq to the newest packet exceeds this, Push skips forward so
        /// only TargetFrames frames plus the newest remain.
        /// </summary>
        public const int MaxBufferedFrames = 8;
        /// <summary>
        /// Concealment steps allowed in a row before PopNext gives up and returns to buffering.
        /// </summary>
        public const int MaxPlcFrames = 4;

        /// <summary>
        /// Flag bit marking the last packet of a talk burst; PopNext uses it to ask for a decoder
        /// reset.
        /// </summary>
        private const byte EndFlag = 4;

        private struct Slot
        {
            public bool Occupied;
            public ushort Seq;
            public byte Flags;
            public int Length;
            public byte[] Data;
        }

        /// <summary>
        /// Ring indexed by seq &amp; 31; a slot's Seq tells apart the packet actually stored from
        /// others that map to the same index.
        /// </summary>
        private readonly Slot[] _slots = new Slot[SlotCount];
        private bool _initialized;
        /// <summary>
        /// While true, PopNext returns false so that frames can accumulate.
        /// </summary>
        private bool _buffering = true;
        /// <summary>
        /// Set once a step has been emitted in the current burst; after that, late packets behind
        /// _nextSeq are dropped instead of pulling playback back.
        /// </summary>
        private bool _poppedInBurst;
        private int _ancientStreak;
        private ushort _nextSeq;
        /// <summary>
        /// _minSeq, once set, is the oldest seq that may still be admitted during startup
        /// reordering; it is raised whenever frames are played or skipped.
        /// </summary>
        private bool _hasMinSeq;
        private ushort _minSeq;
        /// <summary>
        /// Approximate count of occupied slots, clamped at zero on every decrement.
        /// </summary>
        private int _bufferedCount;
        private int _consecutivePlc;
        private byte _lastFlags;

        // Consecutive far-behind packets needed before the buffer resyncs to the sender.
        private const int AncientStreakResetThreshold = 3;

        public bool IsInitialized => _initialized;
        public bool Buffering => _buffering;
        public int BufferedFrames => _bufferedCount;
        public byte LastFlags => _lastFlags;

        public VoiceJitterBuffer()
        {
            for (var i = 0; i < SlotCount; i++)
            {
                // Each slot buffer is allocated once at 240 bytes, the same limit Push clamps to,
                // so Push only copies and never allocates.
                _slots[i].Data = new byte[240];
            }
        }

        /// <summary>
        /// Clears occupancy and all sequencing state but keeps the slot buffers, so the next Push
        /// reinitializes from its own seq.
        /// </summary>
        public void Reset()
        {
            for (var i = 0; i < SlotCount; i++)
            {
                _slots[i].Occupied = false;
            }

            _initialized = false;
            _buffering = true;
            _poppedInBurst = false;
            _ancientStreak = 0;
            _nextSeq = 0;
            _hasMinSeq = false;
            _minSeq = 0;
            _bufferedCount = 0;
            _consecutivePlc = 0;
            _lastFlags = 0;
        }

        /// <summary>
        /// Wraparound-aware difference in the range -32768..32767. For example, a = 2 and b = 65534
        /// gives -65532 as an int, and the short cast turns that into 4, so 2 counts as four ahead
        /// of 65534.
        /// </summary>
        private static int SeqDiff(ushort a, ushort b)
        {
            return (short)(unchecked(a - b));
        }

        /// <summary>
        /// Stores one packet; data may be null or len 0, which leaves an empty placeholder slot
        /// that still takes part in sequencing.
        /// </summary>
        public void Push(ushort seq, byte flags, byte[] data, int len)
        {
            if (len < 0)
            {
                len = 0;
            }
            if (len > 240)
            {
                len = 240;
            }

            // The first packet after construction or Reset becomes the playback start.
            if (!_initialized)
            {
                _initialized = true;
                _nextSeq = seq;
                _buffering = true;
                _poppedInBurst = false;
                _ancientStreak = 0;
                _consecutivePlc = 0;
            }
            else
            {
                var diff = SeqDiff(seq, _nextSeq);
                if (diff < 0)
                {
                    // Only tolerate out-of-order reorders while still inside the pre-pop
                    // startup buffering window. Once decoded output has started, a seq
                    // older than _nextSeq is too late to decode coherently; counting it as
                    // ancient makes a single stale burst look like a burst of fake forward
                    // jumps and resets the encoder/decoder epoch in the middle of speech.
                    if (!_poppedInBurst && diff > -SlotCount)
                    {
                        if (!_hasMinSeq || SeqDiff(seq, _minSeq) >= 0)
                        {
                            _nextSeq = seq;
                            _ancientStreak = 0;
                        }
                        else
                        {
                            return;
                        }
                    }
                    else if (diff < -50)
                    {
                        _ancientStreak++;
                        if (_ancientStreak >= AncientStreakResetThreshold)
                        {
                            Reset();
                            _initialized = true;
                            _nextSeq = seq;
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        // Behind by up to 50 after output started, or by 32 to 50 before it:
                        // dropped without effect.
                        return;
                    }
                }
                else
                {
                    _ancientStreak = 0;
                    // A lead of 32 or more would alias onto a slot that is still needed.
                    if (diff >= SlotCount)
                    {
                        // Jumps over 50 resync outright; smaller ones discard just enough that seq
                        // lands in the last slot of the window. With _nextSeq = 100 and seq = 140,
                        // playback advances to 109 and seqs 100 to 108 are dropped.
                        if (diff > 50)
                        {
                            Reset();
                            _initialized = true;
                            _nextSeq = seq;
                        }
                        else
                        {
                            AdvanceNextSeqTo(unchecked((ushort)(seq - (SlotCount - 1))));
                        }
                    }
                }
            }

            var idx = seq & 31;
            // A duplicate only matters if it carries data for a placeholder that was empty; its
            // flags are ORed in and readiness is rechecked.
            if (_slots[idx].Occupied && _slots[idx].Seq == seq)
            {
                if (_slots[idx].Length == 0 && len > 0 && data != null)
                {
                    Array.Copy(data, 0, _slots[idx].Data, 0, len);
                    _slots[idx].Length = len;
                    _slots[idx].Flags |= flags;
                    RefreshBufferingReady();
                }
                return;
            }

            // The slot holds an older seq that maps to the same index; it is overwritten, so it
            // stops counting.
            if (_slots[idx].Occupied)
            {
                _bufferedCount = Math.Max(0, _bufferedCount - 1);
            }

            if (len > 0 && data != null)
            {
                Array.Copy(data, 0, _slots[idx].Data, 0, len);
            }

            _slots[idx].Occupied = true;
            _slots[idx].Seq = seq;
            _slots[idx].Flags = flags;
            _slots[idx].Length = len;
            _bufferedCount++;

            ushort newest;
            // Caps latency. If _nextSeq = 100 and the newest is 109, the span is 10, which exceeds
            // 8, so playback jumps to 106 and keeps 106 to 109.
            var span = SpanAhead(out newest);
            if (span > MaxBufferedFrames)
            {
                AdvanceNextSeqTo(unchecked((ushort)(newest - TargetFrames)));
            }

            if (_buffering)
            {
                RefreshBufferingReady();
            }
            else if (!_poppedInBurst)
            {
                // Late packets arriving just before output started can open the target
                // out-of-order. Keep consuming only empty leading gaps until the first
                // buffered frame so PopNext cannot return a stale tail mid-burst.
                while (HasAnyAhead() && !_slots[_nextSeq & 31].Occupied)
                {
                    _nextSeq++;
                }
            }
        }

        /// <summary>
        /// Only acts during buffering; it may move _nextSeq forward and, when enough audio is
        /// ready, clears _buffering.
        /// </summary>
        private void RefreshBufferingReady()
        {
            if (!_buffering || !_initialized)
            {
                return;
            }

            // Despite its name, newestAhead ends up holding the seq of the nearest audio-bearing
            // slot at or after _nextSeq.
            var earliestAhead = false;
            var newestAhead = _nextSeq;
            var earliestAheadGap = int.MaxValue;
            for (var i = 0; i < SlotCount; i++)
            {
                if (!_slots[i].Occupied || _slots[i].Length <= 0)
                {
                    continue;
                }

                var g = SeqDiff(_slots[i].Seq, _nextSeq);
                if (g < 0)
                {
                    continue;
                }
                if (g < earliestAheadGap)
                {
                    earliestAheadGap = g;
                    newestAhead = _slots[i].Seq;
                    earliestAhead = true;
                }
            }

            // With no audio held, only empty leading seqs are skipped, up to the first occupied
            // slot.
            if (!earliestAhead)
            {
                while (HasAnyAhead() && !_slots[_nextSeq & 31].Occupied)
                {
                    _nextSeq++;
                }
                return;
            }

            // Walks up to that first audio frame, discarding zero-length placeholders on the way
            // and raising _minSeq so they are not admitted again.
            while (SeqDiff(_nextSeq, newestAhead) < 0)
            {
                var idx = _nextSeq & 31;
                if (_slots[idx].Occupied && _slots[idx].Seq == _nextSeq && _slots[idx].Length == 0)
                {
                    _slots[idx].Occupied = false;
                    _bufferedCount = Math.Max(0, _bufferedCount - 1);
                    _hasMinSeq = true;
                    _minSeq = unchecked((ushort)(_nextSeq + 1));
                }
                _nextSeq++;
            }

            var frames = 0;
            var sawEnd = false;
            for (var i = 0; i < SlotCount; i++)
            {
                if (!_slots[i].Occupied)
                {
                    continue;
                }
                if (SeqDiff(_slots[i].Seq, _nextSeq) < 0)
                {
                    continue;
                }
                if (_slots[i].Length > 0)
                {
                    frames++;
                }
                if ((_slots[i].Flags & EndFlag) != 0 && SeqDiff(_slots[i].Seq, newestAhead) >= 0)
                {
                    sawEnd = true;
                }
            }

            // A short burst can start early. Two frames with END on the second gives frames = 2
            // and sawEnd, so output begins instead of waiting for a third frame that will not
            // come.
            if (frames >= TargetFrames || (frames > 0 && sawEnd))
            {
                _buffering = false;
            }
        }

        /// <summary>
        /// Returns false while buffering or once concealment is used up; otherwise it produces
        /// exactly one step and advances _nextSeq by one.
        /// </summary>
        public bool PopNext(out JitterStep step)
        {
            step = default(JitterStep);
            if (!_initialized || _buffering)
            {
                return false;
            }

            var idx = _nextSeq & 31;
            if (_slots[idx].Occupied && _slots[idx].Seq == _nextSeq)
            {
                var flags = _slots[idx].Flags;
                var len = _slots[idx].Length;
                var poppedEnd = (flags & EndFlag) != 0;
                _lastFlags = flags;
                _slots[idx].Occupied = false;
                _bufferedCount = Math.Max(0, _bufferedCount - 1);
                _consecutivePlc = 0;
                _nextSeq++;
                _hasMinSeq = true;
                // Raising the floor to the next seq keeps the startup reorder check in Push from
                // re-admitting anything already consumed.
                _minSeq = _nextSeq;

                // Packets still held past an END frame mean the next burst is already queued, so
                // the decoder is not reset and output continues.
                var newerBackfill = HasAnyAhead();
                var flushAfter = poppedEnd && !newerBackfill;

                if (len > 0)
                {
                    step.Kind = JitterStepKind.DecodeNormal;
                    step.Data = _slots[idx].Data;
                    step.Length = len;
                    step.Flags = flags;
                    step.ResetAfter = flushAfter;
                    // At a real end, the next burst must rebuffer before output resumes.
                    if (flushAfter)
                    {
                        _buffering = true;
                        _poppedInBurst = false;
                    }
                    else
                    {
                        _poppedInBurst = true;
                    }
                    return true;
                }
                // Zero-length frame (END drain or residual gap sentinel): refill only.
                if (poppedEnd)
                {
                    _buffering = true;
                    _poppedInBurst = false;
                    // The recheck can end buffering at once if the next burst's frames are already
                    // queued.
                    RefreshBufferingReady();
                    step.Kind = JitterStepKind.Silence;
                    step.Flags = flags;
                    step.ResetAfter = true;
                    return true;
                }
                // Unexpected residual: loop to next step.
                return PopNext(out step);
            }

            // On a miss, the next packet's in-band FEC rebuilds the lost frame. If 200 is missing
            // and 201 is held, this returns FEC with 201's data and sets _nextSeq to 201, and the
            // next call pops 201 normally.
            var futureSeq = unchecked((ushort)(_nextSeq + 1));
            var futureIdx = futureSeq & 31;
            if (_slots[futureIdx].Occupied
                && _slots[futureIdx].Seq == futureSeq
                && _slots[futureIdx].Length > 0)
            {
                var fecFlags = _slots[futureIdx].Flags;
                _lastFlags = fecFlags;
                _consecutivePlc = 0;
                _nextSeq = futureSeq;
                _hasMinSeq = true;
                _minSeq = _nextSeq;
                _poppedInBurst = true;
                step.Kind = JitterStepKind.DecodeFec;
                step.Data = _slots[futureIdx].Data;
                step.Length = _slots[futureIdx].Length;
                step.Flags = fecFlags;
                step.ResetAfter = false;
                return true;
            }

            // Concealment is limited; any real or FEC frame resets the counter, and the step
            // reuses the last real frame's flags.
            if (_consecutivePlc < MaxPlcFrames)
            {
                _consecutivePlc++;
                _nextSeq = futureSeq;
                _hasMinSeq = true;
                _minSeq = _nextSeq;
                _poppedInBurst = true;
                step.Kind = JitterStepKind.DecodePlc;
                step.Flags = _lastFlags;
                step.ResetAfter = false;
                return true;
            }

            // After MaxPlcFrames misses in a row, output stops and the next burst must rebuffer.
            _buffering = true;
            _poppedInBurst = false;
            return false;
        }

        /// <summary>
        /// Counts inclusively from _nextSeq to the farthest occupied slot at or after it. With only
        /// _nextSeq + 5 held, the result is 6; with nothing ahead it is 0 and newestSeq stays
        /// _nextSeq.
        /// </summary>
        private int SpanAhead(out ushort newestSeq)
        {
            var span = 0;
            newestSeq = _nextSeq;
            for (var i = 0; i < SlotCount; i++)
            {
                if (!_slots[i].Occupied)
                {
                    continue;
                }
                var d = SeqDiff(_slots[i].Seq, _nextSeq);
                if (d < 0)
                {
                    continue;
                }
                var gap = d + 1;
                if (gap > span)
                {
                    span = gap;
                    newestSeq = _slots[i].Seq;
                }
            }
            return span;
        }

        /// <summary>
        /// Zero-length placeholders count as held here.
        /// </summary>
        private bool HasAnyAhead()
        {
            for (var i = 0; i < SlotCount; i++)
            {
                if (!_slots[i].Occupied)
                {
                    continue;
                }
                if (SeqDiff(_slots[i].Seq, _nextSeq) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Discards every held frame before targetSeq and always sets the floor to the resulting
        /// _nextSeq, even when no advance was needed.
        /// </summary>
        private void AdvanceNextSeqTo(ushort targetSeq)
        {
            while (SeqDiff(_nextSeq, targetSeq) < 0)
            {
                var idx = _nextSeq & 31;
                if (_slots[idx].Occupied && _slots[idx].Seq == _nextSeq)
                {
                    _slots[idx].Occupied = false;
                    _bufferedCount = Math.Max(0, _bufferedCount - 1);
                }
                _nextSeq++;
            }
            _hasMinSeq = true;
            _minSeq = _nextSeq;
        }

        /// <summary>
        /// Makes a burst that stalled without an END packet drain: the farthest held frame is
        /// marked END and buffering is cleared so PopNext plays out the rest and then signals a
        /// reset. If nothing is held, or only empty placeholders are, the whole buffer resets
        /// instead.
        /// </summary>
        public void FlushStrandedBurst()
        {
            if (!_initialized || _bufferedCount <= 0)
            {
                Reset();
                return;
            }

            while (HasAnyAhead() && !_slots[_nextSeq & 31].Occupied)
            {
                _nextSeq++;
            }

            var bestGap = -1;
            var bestIdx = -1;
            var sawAudio = false;
            for (var i = 0; i < SlotCount; i++)
            {
                if (!_slots[i].Occupied)
                {
                    continue;
                }
                var d = SeqDiff(_slots[i].Seq, _nextSeq);
                if (d < 0)
                {
                    continue;
                }
                if (_slots[i].Length > 0)
                {
                    sawAudio = true;
                }
                if (d > bestGap)
                {
                    bestGap = d;
                    bestIdx = i;
                }
            }

            if (!sawAudio || bestIdx < 0)
            {
                Reset();
                return;
            }

            _slots[bestIdx].Flags |= EndFlag;
            _buffering = false;
        }
    }
}
