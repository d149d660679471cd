using System;
using System.Threading;

namespace SailwindCoop.Voice {
    public static class VoiceAvatarVisuals {
        /// <summary>
        /// Values for the waveMode argument of ComputeMouthEffects.
        /// </summary>
        public const int WavesOff = 0;
        public const int WavesShoutOnly = 1;
        public const int WavesAlways = 2;

        public struct VoiceVisualState {
            public float Envelope;
            public float ShoutCupHold;
            public bool LatchShout;
            public bool LatchUnderwater;
        }

        public static void AdvanceState(ref VoiceVisualState state,
            bool voiceAllowed, float normalizedLevel,
            bool rawShout, bool rawUnderwater, float dt,
            out bool visualShout, out bool visualUnderwater) {
            // When voice is not allowed, the whole state is reset, so re-enabling starts from
            // silence with no hold or latch.
            if (!voiceAllowed) {
                state = default(VoiceVisualState);
                visualShout = false;
                visualUnderwater = false;
                return;
            }
            // Non-finite levels count as silence. Otherwise the level is clamped to [0, 1] before
            // the 0.005 speaking test.
            float level = float.IsNaN(normalizedLevel) || float.IsInfinity(normalizedLevel)
                ? 0f
                : (normalizedLevel <= 0f ? 0f : (normalizedLevel > 1f ? 1f : normalizedLevel));
            bool speaking = level > 0.005f;
            if (speaking) {
                // Shout and underwater flags are latched only while speaking, so the decaying
                // envelope keeps the last spoken look instead of flipping when the raw flags
                // change in a pause.
                state.LatchShout = rawShout;
                state.LatchUnderwater = rawUnderwater;
            }
            state.Envelope = StepEnvelope(state.Envelope, speaking ? level : 0f, dt);
            state.ShoutCupHold = StepShoutCupHold(state.ShoutCupHold, rawShout, speaking ? level : 0f, dt);
            // Latches are cleared only after the envelope has effectively reached zero, which
            // StepEnvelope snaps to exactly 0.
            if (!speaking && state.Envelope <= 0.001f) {
                state.LatchShout = false;
                state.LatchUnderwater = false;
            }
            visualShout = speaking ? rawShout : state.LatchShout;
            visualUnderwater = speaking ? rawUnderwater : state.LatchUnderwater;
        }

        public static float NormalizeSpeakingLevel(float rawSpeakingLevel) {
            if (float.IsNaN(rawSpeakingLevel) || float.IsInfinity(rawSpeakingLevel)
                || rawSpeakingLevel <= 0.020f) {
                return 0f;
            }
            // Below 0.02 the result is 0, and 0.55 or above maps to 1. For example, a raw level of
            // 0.285 gives 0.5.
            float mapped = (rawSpeakingLevel - 0.020f) / 0.53f;
            return mapped >= 1f ? 1f : mapped;
        }

        public static float StepEnvelope(float current, float targetLevel, float dt) {
            if (float.IsNaN(current) || float.IsInfinity(current) || current < 0f) {
                current = 0f;
            } else if (current > 1f) {
                current = 1f;
            }
            if (float.IsNaN(targetLevel) || float.IsInfinity(targetLevel) || targetLevel <= 0f) {
                targetLevel = 0f;
            } else if (targetLevel > 1f) {
                targetLevel = 1f;
            }
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f) {
                return current;
            }
            if (dt > 0.25f) {
                dt = 0.25f;
            }
            // Exponential smoothing that rises faster than it falls. At dt = 1/60 s, k ≈ 0.31 when
            // rising and ≈ 0.14 when falling. Capping dt at 0.25 s stops one long frame from
            // jumping the envelope.
            double rate = targetLevel > current ? 22.0 : 9.0;
            float k = 1f - (float)Math.Exp(-rate * dt);
            float n = current + (targetLevel - current) * k;
            // This snaps the tail to exactly 0 once the target is silent, so the release does not
            // approach zero forever.
            if (n < 0.002f && targetLevel <= 0.001f) {
                return 0f;
            }
            if (n < 0f) {
                return 0f;
            }
            return n > 1f ? 1f : n;
        }

        public static float StepShoutCupHold(float remainingSec, bool shoutActive,
                                             float normalizedLevel, float dt) {
            if (float.IsNaN(remainingSec) || float.IsInfinity(remainingSec) || remainingSec < 0f) {
                remainingSec = 0f;
            }
            if (float.IsNaN(normalizedLevel) || float.IsInfinity(normalizedLevel) || normalizedLevel < 0f) {
                normalizedLevel = 0f;
            }
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt < 0f) {
                dt = 0f;
            } else if (dt > 0.25f) {
                dt = 0.25f;
            }
            if (!shoutActive) {
                // Immediate un-shout: drop any lingering hold from a pause
                // instead of waiting out the clamp window.
                if (remainingSec > 0.12f) {
                    remainingSec = 0.12f;
                }
                return Math.Max(0f, remainingSec - dt);
            }
            // Drop shout latch only on a clear quiet gap (5% normalized).
            if (normalizedLevel >= 0.05f) {
                // Each frame at or above 5% while shouting refreshes the hold to 0.45 s. Quieter
                // frames count it down.
                return 0.45f;
            }
            return Math.Max(0f, remainingSec - dt);
        }

        public static void ComputeHeadMotion(float envelope, bool shout, float timeSec,
            float phaseOffset, out float pitchDeg, out float rollDeg, out float yawDeg) {
            if (float.IsNaN(envelope) || float.IsInfinity(envelope) || envelope <= 0.015f) {
                pitchDeg = 0f;
                rollDeg = 0f;
                yawDeg = 0f;
                return;
            }
            if (float.IsNaN(timeSec) || float.IsInfinity(timeSec)) timeSec = 0f;
            if (float.IsNaN(phaseOffset) || float.IsInfinity(phaseOffset)) phaseOffset = 0f;
            float e = envelope > 1f ? 1f : envelope;
            float shoutBoost = shout ? 1.35f : 1f;
            // The shout boost saturates at amp 1 once the envelope reaches about 0.74.
            float amp = Math.Min(1f, e * shoutBoost);
            double w = 8.4;
            // 8.4 rad/s is about 1.34 Hz. The other terms run at non-integer multiples of it, so
            // the combined motion does not repeat on a short period.
            double t = timeSec * w + phaseOffset;
            float s1 = (float)Math.Sin(t);
            float s2 = (float)Math.Sin(t * 1.63 + 0.9);
            float composite = 0.65f * s1 + 0.35f * s2;
            float r1 = (float)Math.Sin(t * 0.53 + 1.7);
            float r2 = (float)Math.Sin(t * 0.37 + 2.6);
            float pitchAmp = shout ? 2.9f : 2.1f;
            float rollAmp = shout ? 1.8f : 1.3f;
            float yawAmp = shout ? 1.2f : 0.8f;
            // The constant 0.45 biases pitch to one side. At full amplitude while shouting, pitch
            // spans about -2.45 to 3.35 degrees.
            pitchDeg = amp * (0.45f + pitchAmp * composite);
            rollDeg = amp * rollAmp * r1;
            yawDeg = amp * yawAmp * r2;
        }

        public static bool IsAudioSeqNewest(bool hasPrev, ushort prevSeq, float prevAt,
                                            ushort seq, float now, float expirySec = 1.0f) {
            if (!hasPrev) return true;
            if (float.IsNaN(prevAt) || float.IsInfinity(prevAt) || float.IsNaN(now) || float.IsInfinity(now)) {
                return true;
            }
            // An expired entry, or a clock that went backwards, accepts any sequence, so a
            // restarted stream is not rejected.
            if (now - prevAt > expirySec || now < prevAt) return true;
            // Sequence numbers wrap at 65536. The difference is taken as a signed 16-bit value, so
            // seq 2 after 65535 gives +3 and counts as newer. Anything more than 32767 ahead
            // counts as older.
            return ((short)(seq - prevSeq)) >= 0;
        }

        public static bool TryGetShoutCupHand(bool shoutCupActive, bool lying, bool chartNav,
            bool emoteActive, bool twoHandedEyeItem, bool rightHandBusy, bool leftHandBusy,
            float lookPitchDeg, out bool useRightHand, out float x, out float y, out float z,
            float lookYawDeg = 0f) {
            useRightHand = false;
            x = y = z = 0f;
            if (!shoutCupActive || lying || chartNav || emoteActive || twoHandedEyeItem) {
                return false;
            }
            if (rightHandBusy && leftHandBusy) {
                return false;
            }
            // The right hand is used whenever it is free. The left hand is used only when the
            // right is busy.
            useRightHand = !rightHandBusy;

            float pitchClamped = float.IsNaN(lookPitchDeg) || float.IsInfinity(lookPitchDeg) ? 0f : lookPitchDeg;
            if (pitchClamped < -35f) pitchClamped = -35f;
            else if (pitchClamped > 45f) pitchClamped = 45f;
            float yawClamped = float.IsNaN(lookYawDeg) || float.IsInfinity(lookYawDeg) ? 0f : lookYawDeg;
            if (yawClamped < -75f) yawClamped = -75f;
            else if (yawClamped > 75f) yawClamped = 75f;
            double pitchRad = pitchClamped * (Math.PI / 180.0);
            double yawRad = yawClamped * (Math.PI / 180.0);
            // Reach is a fraction of the look yaw so the cup tucks toward the
            // mouth without swinging around the body.
            const double yawReachFactor = 0.2;
            double yawCup = yawRad * yawReachFactor;
            float sign = useRightHand ? 1f : -1f;

            float forwardBase = 0.28f * (float)Math.Cos(pitchRad) + 0.04f;
            float cosYaw = (float)Math.Cos(yawRad);
            float sinYaw = (float)Math.Sin(yawRad);
            float cosCup = (float)Math.Cos(yawCup);
            float sinCup = (float)Math.Sin(yawCup);

            // Example for the right hand at pitch 0 and yaw 0: forwardBase is 0.32, giving x =
            // -0.18, y = 0.28 and z = 0.32.
            x = 0.10f * cosYaw + sign * forwardBase * sinYaw - 0.28f * cosCup;
            y = 0.28f + 0.14f * (float)Math.Sin(pitchRad);
            z = forwardBase * cosYaw - sign * 0.10f * sinYaw + sign * 0.28f * sinCup;
            return true;
        }

        public static void ComputeMouthEffects(float envelope, bool shout, bool underwater,
            int waveMode, float chillFactor, bool smoking, bool lying,
            out float waveRateHz, out float waveScale,
            out float bubbleRateHz, out float speechBreathRateHz) {
            waveRateHz = 0f;
            waveScale = 1f;
            bubbleRateHz = 0f;
            speechBreathRateHz = 0f;

            float e = float.IsNaN(envelope) || float.IsInfinity(envelope) || envelope <= 0f
                ? 0f
                : (envelope > 1f ? 1f : envelope);
            float chill = float.IsNaN(chillFactor) || float.IsInfinity(chillFactor) || chillFactor <= 0f
                ? 0f
                : (chillFactor > 1f ? 1f : chillFactor);

            // Underwater, only bubbles are produced. Waves and speech breath stay at their
            // defaults.
            if (underwater) {
                if (e > 0.030f) {
                    bubbleRateHz = (shout ? 18f : 11f) * (0.35f + 0.65f * e);
                }
                return;
            }
            bool allowAliveWaves = waveMode == WavesAlways || (waveMode == WavesShoutOnly && shout);
            if (allowAliveWaves && e > 0.040f) {
                if (shout) {
                    waveRateHz = 4.2f + 3.2f * e;
                    waveScale = 1.35f + 0.45f * e;
                } else {
                    waveRateHz = 2.6f + 2.4f * e;
                    waveScale = 0.85f + 0.30f * e;
                }
            }
            if (chill > 0.12f && !smoking && !lying && e > 0.040f) {
                // Example: envelope 0.5, chill 0.5, not shouting gives (6 + 4) * 0.5 = 5 Hz.
                speechBreathRateHz = (6f + 8f * e) * chill * (shout ? 1.35f : 1f);
            }
        }
    }

    // Single-producer single-consumer float ring. Fixed capacity; Write drops
    // samples rather than growing. Read returns whatever is available up to
    // count. RequestClear marks the current write position; the consumer
    // applies it on the next Read / ReadResampled start. Do not call Write,
    // Read, or ReadResampled from the same thread at the same time (there is
    // no internal lock). A pending clear only drops samples written before
    // the request, so speech written afterwards survives.
    internal sealed class SpscFloatRing {
        private readonly float[] _buf;
        private readonly int _mask;
        private int _writeIdx;
        private int _readIdx;
        private int _clearTarget;

        public int Capacity { get { return _buf.Length - 1; } }

        public SpscFloatRing(int minCapacity) {
            // Size is a power of two so "& _mask" wraps indices. One slot stays empty so a full
            // ring and an empty ring differ. For example, minCapacity 1000 gives size 1024 and
            // Capacity 1023.
            int size = 256;
            while (size - 1 < minCapacity) size <<= 1;
            _buf = new float[size];
            _mask = size - 1;
        }

        /// <summary>
        /// A pending clear is honoured only if its target still lies inside the unread span [r, w].
        /// If the reader has already passed it, or the ring has since wrapped, the plain read index
        /// is used instead.
        /// </summary>
        private int EffectiveReadIdx(int w) {
            int r = Volatile.Read(ref _readIdx);
            int ct = Volatile.Read(ref _clearTarget);
            if (ct > 0) {
                int target = ct - 1;
                int available = (w - r) & _mask;
                if (((target - r) & _mask) <= available) {
                    return target;
                }
            }
            return r;
        }

        public int RawReadIndex { get { return Volatile.Read(ref _readIdx); } }

        public int AvailableToRead {
            get {
                int w = Volatile.Read(ref _writeIdx);
                int r = EffectiveReadIdx(w);
                return (w - r) & _mask;
            }
        }

        public int AvailableToWrite {
            get {
                int w = Volatile.Read(ref _writeIdx);
                int r = Volatile.Read(ref _readIdx);
                return Capacity - ((w - r) & _mask);
            }
        }

        // Requests dropping the samples already written into the ring without
        // moving _readIdx directly, so a reader in the middle of a fetch is
        // not disturbed.
        public void RequestClear() {
            int w = Volatile.Read(ref _writeIdx);
            // The target is stored as write index plus one so that zero can mean "no request" even
            // when the write index itself is 0.
            Volatile.Write(ref _clearTarget, w + 1);
        }

        public bool ConsumeClearIfRequested() {
            // Exchange takes the request exactly once, so a clear is applied at most once even if
            // both Read and ReadResampled check it.
            int expected = Interlocked.Exchange(ref _clearTarget, 0);
            if (expected <= 0) return false;
            int target = expected - 1;
            int w = Volatile.Read(ref _writeIdx);
            int r = Volatile.Read(ref _readIdx);
            int available = (w - r) & _mask;
            int needed = (target - r) & _mask;
            // needed == 0 means the target equals r, so there is nothing to drop. needed >
            // available means the target is stale and is ignored.
            if (needed > 0 && needed <= available) {
                Volatile.Write(ref _readIdx, target);
                return true;
            }
            return false;
        }

        // Synchronous clear — only safe where no producer writes concurrently.
        public void ClearDirect() {
            Volatile.Write(ref _clearTarget, 0);
            int w = Volatile.Read(ref _writeIdx);
            Volatile.Write(ref _readIdx, w);
        }

        public int Write(float[] src, int offset, int count) {
            if (src == null || count <= 0) return 0;
            int w = Volatile.Read(ref _writeIdx);
            int r = Volatile.Read(ref _readIdx);
            int free = Capacity - ((w - r) & _mask);
            int n = count < free ? count : free;
            if (n <= 0) return 0;
            int firstChunk = _buf.Length - w;
            if (firstChunk > n) firstChunk = n;
            Array.Copy(src, offset, _buf, w, firstChunk);
            int secondChunk = n - firstChunk;
            if (secondChunk > 0) {
                Array.Copy(src, offset + firstChunk, _buf, 0, secondChunk);
            }
            // Sanitize NaN/Infinity at ingress so corrupt input never reaches
            // the consumer and silences playback.
            int sp = w;
            for (int i = 0; i < n; i++) {
                float v = _buf[sp];
                if (float.IsNaN(v) || float.IsInfinity(v)) _buf[sp] = 0f;
                sp = (sp + 1) & _mask;
            }
            // The write index is published only after copying and sanitising, so the consumer
            // never sees a slot that still holds NaN or Infinity.
            Volatile.Write(ref _writeIdx, (w + n) & _mask);
            return n;
        }

        /// <summary>
        /// srcFrames counts frames, not samples, and src must hold at least srcFrames * channels
        /// values starting at index 0. Each frame is stored as the mean of its channels.
        /// </summary>
        public int WriteInterleavedToMono(float[] src, int srcFrames, int channels) {
            if (src == null || srcFrames <= 0 || channels <= 0) return 0;
            if (channels == 1) return Write(src, 0, srcFrames);
            int w = Volatile.Read(ref _writeIdx);
            int r = Volatile.Read(ref _readIdx);
            int free = Capacity - ((w - r) & _mask);
            int n = srcFrames < free ? srcFrames : free;
            if (n <= 0) return 0;
            float invCh = 1f / channels;
            int sp = w;
            for (int f = 0; f < n; f++) {
                int baseIdx = f * channels;
                float sum = 0f;
                for (int ch = 0; ch < channels; ch++) {
                    float v = src[baseIdx + ch];
                    if (float.IsNaN(v) || float.IsInfinity(v)) v = 0f;
                    sum += v;
                }
                _buf[sp] = sum * invCh;
                sp = (sp + 1) & _mask;
            }
            // sp already equals (w + n) & _mask after the loop.
            Volatile.Write(ref _writeIdx, sp);
            return n;
        }

        public int Read(float[] dst, int offset, int count) {
            // The clear is applied before availability is measured, so samples covered by the
            // request are never returned.
            ConsumeClearIfRequested();
            if (dst == null || count <= 0) return 0;
            int w = Volatile.Read(ref _writeIdx);
            int r = Volatile.Read(ref _readIdx);
            int avail = (w - r) & _mask;
            int n = count < avail ? count : avail;
            if (n <= 0) return 0;
            int firstChunk = _buf.Length - r;
            if (firstChunk > n) firstChunk = n;
            Array.Copy(_buf, r, dst, offset, firstChunk);
            int secondChunk = n - firstChunk;
            if (secondChunk > 0) {
                Array.Copy(_buf, 0, dst, offset + firstChunk, secondChunk);
            }
            Volatile.Write(ref _readIdx, (r + n) & _mask);
            return n;
        }

        // Drop the oldest samples so the ring holds at most `keepSamples` of
        // ready audio, keeping pipeline depth bounded. Returns how many
        // samples were dropped.
        public int TrimTo(int keepSamples) {
            if (keepSamples < 0) keepSamples = 0;
            int w = Volatile.Read(ref _writeIdx);
            int r = Volatile.Read(ref _readIdx);
            int avail = (w - r) & _mask;
            if (avail <= keepSamples) return 0;
            int drop = avail - keepSamples;
            Volatile.Write(ref _readIdx, (r + drop) & _mask);
            return drop;
        }

        // Linear-interpolating resampler pull. `step` = srcSampleRate / dstSampleRate
        // (capture rate over playback rate; trivially 1.0f when everything is 48 kHz).
        // Caller maintains `fracPos` across calls so successive frame reads stay
        // phase-coherent; a step > 1 thins the signal (apparent playback
        // speedup for clock drift), < 1 stretches it (slowdown).
        // `drainTail` plays out remaining buffered samples even if one sample
        // shy of step, so small ring leftovers do not stall an audible tail.
        public int ReadResampled(float[] dst, int offset, int count, float step, ref float fracPos,
                                 bool drainTail = false) {
            if (ConsumeClearIfRequested()) {
                fracPos = 0f;
            }
            if (dst == null || count <= 0) return 0;
            int w = Volatile.Read(ref _writeIdx);
            int r = Volatile.Read(ref _readIdx);
            int avail = (w - r) & _mask;
            if (avail <= 0) {
                fracPos = 0f;
                return 0;
            }
            // Steps outside (0.5, 2) fall back to 1. A carried phase outside [0, 16) is reset to
            // 0.
            if (!(step > 0.5f && step < 2.0f)) step = 1f;
            if (!(fracPos >= 0f && fracPos < 16f)) fracPos = 0f;

            // Fast path: with a unit step and no fractional phase, skip the
            // interpolation loop and copy directly.
            if (Math.Abs(step - 1.0f) < 0.0001f && Math.Abs(fracPos) < 0.0001f) {
                fracPos = 0f;
                int n0 = count < avail ? count : avail;
                int firstChunk = _buf.Length - r;
                if (firstChunk > n0) firstChunk = n0;
                Array.Copy(_buf, r, dst, offset, firstChunk);
                int secondChunk = n0 - firstChunk;
                if (secondChunk > 0) Array.Copy(_buf, 0, dst, offset + firstChunk, secondChunk);
                Volatile.Write(ref _readIdx, (r + n0) & _mask);
                return n0;
            }

            // Example with step 1.5 from fracPos 0: the first output is buf[0]. fracPos then
            // becomes 1.5, so one sample is consumed and 0.5 is left. The next output is halfway
            // between the following two samples.
            int written = 0;
            while (written < count && avail > 0) {
                int idx0 = (int)fracPos;
                if (idx0 >= avail) break;
                float s0 = _buf[(r + idx0) & _mask];
                float sample;
                if (idx0 + 1 < avail) {
                    float s1 = _buf[(r + idx0 + 1) & _mask];
                    float frac = fracPos - idx0;
                    sample = s0 + (s1 - s0) * frac;
                } else if (drainTail) {
                    // Only the tail sample is available: hold it one sample.
                    sample = s0;
                } else {
                    break;
                }
                dst[offset + written++] = sample;
                fracPos += step;
                int consume = (int)fracPos;
                if (consume > 0) {
                    // Consumption is capped at what is buffered, so the read index never overtakes
                    // the write index.
                    if (consume > avail) consume = avail;
                    r = (r + consume) & _mask;
                    avail -= consume;
                    fracPos -= consume;
                }
            }
            // Once the ring is drained, the phase restarts at 0, so the next batch begins exactly
            // on its first sample.
            if (avail == 0) fracPos = 0f;
            Volatile.Write(ref _readIdx, r);
            return written;
        }
    }

    // One-pole high-pass (mic rumble before VAD / encode). Per-instance state —
    // keep on a single thread.
    internal sealed class OnePoleHighPass {
        private float _alpha;
        private float _prevIn;
        private float _prevOut;

        public OnePoleHighPass(float cutoffHz, int sampleRate) {
            Configure(cutoffHz, sampleRate);
        }

        public void Configure(float cutoffHz, int sampleRate) {
            if (sampleRate <= 0 || cutoffHz <= 0f) {
                _alpha = 1f;
                return;
            }
            double dt = 1.0 / sampleRate;
            double rc = 1.0 / (2.0 * Math.PI * cutoffHz);
            // Example: 80 Hz at 48000 Hz gives rc ≈ 0.00199 and dt ≈ 2.08e-5, so alpha ≈ 0.990.
            // When alpha is 1, the recurrence passes input through unchanged from a reset state.
            _alpha = (float)(rc / (rc + dt));
        }

        public void Reset() {
            _prevIn = 0f;
            _prevOut = 0f;
        }

        public void ProcessInPlace(float[] buf, int count) {
            if (buf == null || count <= 0) return;
            float a = _alpha;
            float prevIn = _prevIn;
            float prevOut = _prevOut;
            if (float.IsNaN(prevIn) || float.IsInfinity(prevIn)) prevIn = 0f;
            if (float.IsNaN(prevOut) || float.IsInfinity(prevOut)) prevOut = 0f;
            for (int i = 0; i < count; i++) {
                float x = buf[i];
                if (float.IsNaN(x) || float.IsInfinity(x)) x = 0f;
                float y = a * (prevOut + x - prevIn);
                // A non-finite result also resets the history, so one bad sample does not keep
                // poisoning later output.
                if (float.IsNaN(y) || float.IsInfinity(y)) {
                    y = 0f;
                    prevIn = 0f;
                    prevOut = 0f;
                } else if (y > -1e-20f && y < 1e-20f) {
                    y = 0f;
                }
                buf[i] = y;
                prevIn = x;
                prevOut = y;
            }
            _prevIn = prevIn;
            _prevOut = prevOut;
        }

        // Per-sample variant for callers already stepping a loop. Uses the
        // same recurrence as ProcessInPlace.
        public float ProcessSample(float x) {
            if (float.IsNaN(x) || float.IsInfinity(x)) x = 0f;
            if (float.IsNaN(_prevIn) || float.IsInfinity(_prevIn)
                || float.IsNaN(_prevOut) || float.IsInfinity(_prevOut)) {
                Reset();
            }
            float a = _alpha;
            float y = a * (_prevOut + x - _prevIn);
            if (float.IsNaN(y) || float.IsInfinity(y)) {
                Reset();
                return 0f;
            }
            if (y > -1e-20f && y < 1e-20f) y = 0f;
            _prevIn = x;
            _prevOut = y;
            return y;
        }
    }

    // One-pole low-pass with a per-sample API, for smoothing a scalar signal
    // such as a level envelope.
    internal sealed class OnePoleLowPass {
        private float _alpha;
        private float _state;

        public OnePoleLowPass(float cutoffHz, int sampleRate) {
            Configure(cutoffHz, sampleRate);
        }

        public void Configure(float cutoffHz, int sampleRate) {
            if (sampleRate <= 0 || cutoffHz <= 0f) {
                _alpha = 1f;
                return;
            }
            double dt = 1.0 / sampleRate;
            double rc = 1.0 / (2.0 * Math.PI * cutoffHz);
            // Example: 10 Hz at 48000 Hz gives alpha ≈ 0.0013. An alpha of 1 makes the output
            // follow the input directly.
            _alpha = (float)(dt / (rc + dt));
        }

        public void Reset() {
            _state = 0f;
        }

        public float ProcessSample(float x) {
            if (float.IsNaN(x) || float.IsInfinity(x)) x = 0f;
            if (float.IsNaN(_state) || float.IsInfinity(_state)) _state = 0f;
            _state += _alpha * (x - _state);
            if (float.IsNaN(_state) || float.IsInfinity(_state)) {
                _state = 0f;
            } else if (_state > -1e-20f && _state < 1e-20f) {
                _state = 0f;
            }
            return _state;
        }
    }

    // Ratio-based linear-interpolating resampler with internal phase carry.
    // Keeps the last consumed source sample across calls so successive
    // batches stay continuous.
    internal sealed class StreamResampler {
        private double _phase;
        private float _lastSample;
        private bool _hasLast;

        public int SrcRate { get; private set; }
        public int DstRate { get; private set; }

        public StreamResampler(int srcRate, int dstRate) {
            Reset(srcRate, dstRate);
        }

        public void Reset(int srcRate, int dstRate) {
            SrcRate = srcRate > 0 ? srcRate : 48000;
            DstRate = dstRate > 0 ? dstRate : 48000;
            _phase = 0;
            _lastSample = 0f;
            _hasLast = false;
        }

        private static float Sanitize(float x) {
            return (float.IsNaN(x) || float.IsInfinity(x)) ? 0f : x;
        }

        // Process up to maxDst destination samples from src[0..srcCount).
        // Returns the number of destination samples written. Guaranteed to
        // never write past maxDst.
        public int Process(float[] src, int srcCount, float[] dst, int maxDst) {
            int _;
            return Process(src, 0, srcCount, dst, maxDst, out _);
        }

        // Same as above, but reads from src starting at srcOffset.
        // srcConsumed receives how many source samples the resampler
        // advanced past; the caller feeds the remainder back on the next call.
        public int Process(float[] src, int srcOffset, int srcCount, float[] dst,
                           int maxDst, out int srcConsumed) {
            if (src == null || dst == null || srcCount <= 0 || maxDst <= 0) {
                srcConsumed = 0;
                return 0;
            }
            if (SrcRate == DstRate) {
                // Pass-through fast path: just copy and stop at whichever
                // runs out first.
                int n = srcCount < maxDst ? srcCount : maxDst;
                // The pass-through path fills dst from index 0 and carries the last sample, so a
                // later rate change stays continuous.
                for (int i = 0; i < n; i++) dst[i] = Sanitize(src[srcOffset + i]);
                _lastSample = dst[n - 1];
                _hasLast = true;
                srcConsumed = n;
                return n;
            }
            // Example: 48000 to 44100 gives a step of about 1.088 source samples per output
            // sample.
            double step = (double)SrcRate / DstRate;
            int written = 0;
            while (written < maxDst) {
                double pos = _phase;
                // A negative phase means the next output lies between the sample carried from the
                // previous call and src[srcOffset]. For example, pos -0.3 blends them with frac
                // 0.7.
                if (pos < 0.0) {
                    // Interpolate between the carried sample and the start of
                    // this call's source window.
                    float s0 = Sanitize(src[srcOffset]);
                    float s1 = _hasLast ? _lastSample : s0;
                    float frac = (float)(1.0 + pos);
                    dst[written++] = s1 + (s0 - s1) * frac;
                    _phase = pos + step;
                    continue;
                }
                int idx0 = (int)pos;
                if (idx0 >= srcCount - 1) break;
                float a = Sanitize(src[srcOffset + idx0]);
                float b = Sanitize(src[srcOffset + idx0 + 1]);
                float f = (float)(pos - idx0);
                dst[written++] = a + (b - a) * f;
                _phase = pos + step;
            }
            int consumed;
            if (_phase < 0.0) {
                consumed = 0;
            } else {
                int towards = (int)_phase;
                // Once the phase reaches the last input pair, the whole batch counts as consumed.
                // The phase then goes negative; for example, srcCount - 0.5 becomes -0.5. This
                // makes the next call interpolate from the carried last sample.
                consumed = towards >= srcCount - 1 ? srcCount : towards;
            }
            if (consumed > 0) {
                _phase -= consumed;
                _lastSample = Sanitize(src[srcOffset + consumed - 1]);
                _hasLast = true;
            }
            srcConsumed = consumed;
            return written;
        }
    }

    // Simple per-frame AGC with a soft limiter for peer voice. The gain is
    // pulled toward a target RMS only during speech frames and leaks back
    // toward 1.0 (no boost) otherwise, so fading syllables do not inflate
    // the gain for the next utterance. Peaks are held below clipping and
    // the output is soft-compressed above 0.85.
    internal sealed class VoiceAgcLimiter {
        private float _gain = 1f;
        private const float TargetRms = 0.16f;
        private const float MinGain = 0.55f;
        private const float MaxGain = 2.8f;

        public float CurrentGain { get { return _gain; } }

        public void Reset() {
            _gain = 1f;
        }

        // Gain state uses a slow release during non-speech so a cough or door
        // slam between sentences doesn't rubber-band the AGC hard. During
        // speech we pull the state with a fast attack so the first syllables
        // are level-matched.
        public void Process(float[] frame, int count, bool isSpeech) {
            if (frame == null || count <= 0) return;
            if (!(_gain >= MinGain && _gain <= MaxGain)) _gain = 1f;

            // Sanitise + find peak + compute RMS in a single pass.
            double sumSq = 0;
            float peak = 0f;
            for (int i = 0; i < count; i++) {
                float s = frame[i];
                // Input is clamped to ±8 and NaN is zeroed, so the RMS and peak stay finite. The
                // clamped value is written back into the frame.
                if (!(s >= -8f && s <= 8f)) {
                    s = float.IsNaN(s) ? 0f : (s > 8f ? 8f : -8f);
                    frame[i] = s;
                }
                sumSq += s * s;
                float a = s < 0f ? -s : s;
                if (a > peak) peak = a;
            }
            float rms = (float)Math.Sqrt(sumSq / count);
            if (float.IsNaN(rms) || float.IsInfinity(rms)) rms = 0f;

            // The peak test runs before speech-based levelling and only ever lowers the gain. For
            // example, peak 0.5 at gain 2.0 gives a product of 1.0, above 0.92, so the gain drops
            // to 1.84.
            if (peak * _gain > 0.92f) {
                // Constrain hard below clipping regardless of speech state so
                // loud transients don't spike back through a limited output.
                float safe = 0.92f / peak;
                if (!(safe >= MinGain && safe <= MaxGain)) safe = MinGain;
                if (safe < _gain) _gain = safe;
            } else if (isSpeech && rms > 0.008f) {
                float desired = TargetRms / rms;
                if (!(desired <= MaxGain)) desired = MaxGain;
                else if (desired < MinGain) desired = MinGain;
                // Gain falls quickly (25% of the gap per frame) and rises slowly (4.5% per frame).
                // For example, rms 0.04 wants gain 4.0, which is clamped to 2.8.
                float smoothing = desired < _gain ? 0.25f : 0.045f;
                _gain += (desired - _gain) * smoothing;
            } else {
                // No speech, or signal too quiet to estimate level: nudge
                // gain back to 1.0.
                _gain += (1f - _gain) * 0.01f;
            }
            if (!(_gain >= MinGain && _gain <= MaxGain)) _gain = 1f;

            float g = _gain;
            for (int i = 0; i < count; i++) {
                float s = frame[i] * g;
                if (!(s >= -16f && s <= 16f)) {
                    s = float.IsNaN(s) ? 0f : (s > 16f ? 16f : -16f);
                }
                // Soft-knee compression above 0.85 so boosted peaks don't
                // hard-clip the output.
                float absS = s < 0 ? -s : s;
                if (absS > 0.85f) {
                    float sign = s < 0 ? -1f : 1f;
                    float over = absS - 0.85f;
                    // Above 0.85 the excess is squashed as over / (1 + 6 * over). For example, 1.2
                    // maps to about 0.963. The curve approaches about 1.017, so the ±0.98 cap
                    // applies only to very large inputs.
                    s = sign * (0.85f + over / (1f + over * 6f));
                    if (s > 0.98f) s = 0.98f;
                    else if (s < -0.98f) s = -0.98f;
                }
                frame[i] = s;
            }
        }
    }

    // Pure energy-based VAD. The noise floor adapts quickly while the frame
    // is near the floor, only slowly while it is below the detection
    // threshold, and is clamped to the 0.0015 / 0.06 range so louder
    // background noise cannot be absorbed into it.
    internal sealed class FallbackRmsVad {
        private const float NoiseFloorInit = 0.004f;
        private const float NoiseFloorMin = 0.0015f;
        private const float NoiseFloorMax = 0.06f;
        private float _noiseFloor = NoiseFloorInit;

        public float NoiseFloor { get { return _noiseFloor; } }

        public void Reset() {
            _noiseFloor = NoiseFloorInit;
        }

        public float Evaluate(float[] frame, int count, out float rms) {
            if (frame == null || count <= 0) { rms = 0f; return 0f; }
            if (!(_noiseFloor >= NoiseFloorMin && _noiseFloor <= NoiseFloorMax)) {
                _noiseFloor = NoiseFloorInit;
            }
            double sumSq = 0;
            for (int i = 0; i < count; i++) {
                float s = frame[i];
                // Clamp NaN/Infinity explicitly so the noise-floor maths
                // below can't be corrupted.
                if (!(s >= -8f && s <= 8f)) {
                    s = float.IsNaN(s) ? 0f : (s > 8f ? 8f : -8f);
                }
                sumSq += s * s;
            }
            rms = (float)Math.Sqrt(sumSq / count);
            if (float.IsNaN(rms) || float.IsInfinity(rms)) rms = 0f;

            float floor = _noiseFloor;
            // The band checks use the threshold from the floor before this frame's update. The
            // score below uses the updated floor.
            float detectionThreshold = floor * 2.6f + 0.005f;
            if (rms < floor * 1.4f) {
                // Near the floor (below 1.4x), the floor tracks the frame RMS at 4% per frame.
                _noiseFloor = floor * 0.96f + rms * 0.04f;
            } else if (rms < detectionThreshold) {
                // Slow nudge only when signal is somewhat above floor; keeps
                // the ambient noise tracked without flipping the VAD into a
                // self-reinforcing loop.
                _noiseFloor = floor * 0.9995f + Math.Min(rms, 0.05f) * 0.0005f;
            }
            // The clamp keeps the floor between 0.0015 and 0.06. NaN also falls to the minimum
            // because the comparison fails.
            if (!(_noiseFloor >= NoiseFloorMin)) _noiseFloor = NoiseFloorMin;
            else if (_noiseFloor > NoiseFloorMax) _noiseFloor = NoiseFloorMax;

            float speechFloor = _noiseFloor * 2.6f + 0.005f;
            if (rms <= speechFloor * 0.5f) return 0f;
            // The score is 0 at half the speech floor and reaches 1 at 2.5 times it. For example,
            // floor 0.004 gives a speech floor of 0.0154, a score of 0 at rms 0.0077, and a score
            // of 1 at 0.0385.
            float score = (rms - speechFloor * 0.5f) / (speechFloor * 2f);
            if (score <= 0f) return 0f;
            return score > 1f ? 1f : score;
        }
    }
}
