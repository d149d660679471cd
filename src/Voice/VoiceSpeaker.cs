using System;
using System.Threading;
using UnityEngine;

namespace SailwindCoop.Voice
{
    /// <summary>
    /// Per-peer AudioSource with a generated carrier clip and OnAudioFilterRead DSP.
    /// A short looping mono placeholder clip (with audible <b>1.0f</b> carrier
    /// samples so OnAudioFilterRead is never culled) is played, and the actual PCM
    /// is synthesized from the decoded ring buffer in OnAudioFilterRead.
    /// </summary>
    /// <remarks>
    /// World playback keeps <see cref="AudioSource.spatialBlend"/> at 1.0 (full 3D)
    /// with a custom rolloff curve. Loopback is 2D and uses
    /// <see cref="AudioRolloffMode.Linear"/>.
    /// </remarks>
    internal sealed class VoiceSpeaker : IDisposable
    {
        /// <summary>
        /// Audible ranges in metres. They also scale the rolloff curves, whose x runs 0..1 over
        /// maxDistance.
        /// </summary>
        public const float NormalMaxDistance = 55f;
        public const float ShoutMaxDistance = 120f;

        // Network interest cutoffs, slightly larger than the audible ranges.
        public const float NormalNetworkCutoff = 70f;
        /// <summary>
        /// Each cutoff is 15 m beyond its audible range.
        /// </summary>
        public const float ShoutNetworkCutoff = 135f;

        private static AudioClip _carrierClip;
        private static AnimationCurve _normalCurve;
        private static AnimationCurve _shoutCurve;

        // Audible (non-zero) carrier samples so OnAudioFilterRead is guaranteed
        // to receive real PCM from Unity's resampling path. Shared and never mutated.
        private static readonly float[] CarrierOnes = CreateCarrierOnes();
        /// <summary>
        /// Being a const, this is usable in CreateCarrierOnes even though CarrierOnes is
        /// initialized first.
        /// </summary>
        private const int CarrierClipSamples = 2048;

        private static float[] CreateCarrierOnes()
        {
            float[] a = new float[CarrierClipSamples];
            // The filter multiplies the device buffer by the voice gain. With a carrier of exactly
            // 1.0, the output equals that gain.
            for (int i = 0; i < CarrierClipSamples; i++) a[i] = 1f;
            return a;
        }

        public uint NetId { get; }
        public bool IsLoopback { get; }
        public VoicePeerAudio Peer { get; }

        private readonly GameObject _go;
        private readonly AudioSource _source;
        private readonly VoiceSpeakerFilter _filter;
        public bool IsShoutActive { get; private set; }
        private bool _wasWantActive;
        private int _virtualFrames;

        public bool IsVirtualized
        {
            // Virtualized is reported only after two consecutive frames with isVirtual set,
            // because that flag lags Play().
            get { return _virtualFrames >= 2; }
        }

        public bool IsPlaying
        {
            get { return _source != null && _source.isPlaying && !_source.isVirtual; }
        }

        public VoiceSpeaker(uint netId, VoicePeerAudio peer, bool isLoopback)
        {
            NetId = netId;
            Peer = peer;
            IsLoopback = isLoopback;

            EnsureSharedAssets();

            _go = new GameObject(isLoopback ? "SailwindVoice_Loopback" : "SailwindVoice_" + netId);
            // Survives scene loads. Only Dispose destroys it.
            UnityEngine.Object.DontDestroyOnLoad(_go);

            _source = _go.AddComponent<AudioSource>();
            _source.clip = _carrierClip;
            _source.loop = true;
            _source.playOnAwake = false;
            // 0 is Unity's highest priority, making voice the last to be virtualized when voices
            // run short.
            _source.priority = 0;
            // No Doppler / 3D spread on a synthetic voice carrier (robotic, unwanted).
            _source.dopplerLevel = 0f;
            _source.spread = 0f;
            // Keeps voice audible while AudioListener.pause is set.
            _source.ignoreListenerPause = true;
            _source.volume = 1f;

            // Zero min distance leaves attenuation entirely to the rolloff curve (world) or to the
            // 2D mix (loopback).
            _source.minDistance = 0f;
            if (isLoopback)
            {
                _source.spatialBlend = 0f;
                _source.rolloffMode = AudioRolloffMode.Linear;
                _source.maxDistance = NormalMaxDistance;
            }
            else
            {
                _source.spatialBlend = 1f;
                _source.rolloffMode = AudioRolloffMode.Custom;
                _source.maxDistance = NormalMaxDistance;
                _source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, _normalCurve);
            }

            _filter = _go.AddComponent<VoiceSpeakerFilter>();
            _filter.Bind(peer, AudioSettings.outputSampleRate);
        }

        /// <summary>
        /// Moves a world speaker to the remote player's position. The loopback
        /// source never moves.
        /// </summary>
        public void UpdatePosition(Vector3 worldPos)
        {
            if (_go != null && !IsLoopback) _go.transform.position = worldPos;
        }

        public void ApplyState(Vector3 worldPos, bool hasPosition, bool audible,
                               bool forceShoutCurve, float volume, bool listenerUnderwater)
        {
            if (_go == null || _source == null || _filter == null || Peer == null) return;

            if (hasPosition && !IsLoopback) _go.transform.position = worldPos;

            // Keep the shout curve while a finished burst's audio is still
            // draining from the ring; once the ring is empty, it reverts.
            bool burstLive = Peer.PlaybackRing.AvailableToRead > 0;
            // Flag bit 0x01 requests shout. After a burst ends, shout is held while its audio
            // still drains, so range does not shrink mid-word.
            bool wantShout = (Peer.LatestFlags & 0x01) != 0 || forceShoutCurve ||
                             (IsShoutActive && !Peer.BurstActive && burstLive);
            // The loopback is 2D, so distance curves do not matter; its shout state only affects
            // the DSP.
            if (!IsLoopback && wantShout != IsShoutActive)
            {
                IsShoutActive = wantShout;
                _source.maxDistance = wantShout ? ShoutMaxDistance : NormalMaxDistance;
                _source.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                    wantShout ? _shoutCurve : _normalCurve);
            }

            // Same 0..2 range and non-finite fallback as the stored preference.
            float clampedVol = float.IsNaN(volume) || float.IsInfinity(volume)
                ? 1f : (volume < 0f ? 0f : (volume > 2f ? 2f : volume));

            // World speakers stay silent until they have a position. The loopback needs none.
            bool wantActive = (audible && clampedVol > 0.001f) && (IsLoopback || hasPosition);

            int outRate = AudioSettings.outputSampleRate;
            if (wantActive)
            {
                if (!_source.isPlaying)
                {
                    // RebuildCarrierClip may have replaced the shared clip since this source last
                    // played.
                    if (_source.clip != _carrierClip) _source.clip = _carrierClip;
                    // Reset the DSP before playing so no stale envelope or filter history leaks
                    // into the new stream.
                    _filter.RequestReset();
                    _source.Play();
                    _virtualFrames = 0;
                }
                else
                {
                    // isVirtual needs a frame or two to update after Play().
                    _virtualFrames = _source.isVirtual ? _virtualFrames + 1 : 0;
                }

                // A virtualized source consumes nothing: stop publishing PCM and drop what is
                // buffered.
                if (IsVirtualized)
                {
                    // A virtualized source consumes nothing: stop publishing PCM
                    // and drop what is buffered.
                    Peer.PlaybackEnabled = 0;
                    Peer.PlaybackRing.RequestClear();
                    _filter.SetState(clampedVol, true, wantShout, listenerUnderwater, outRate);
                    _filter.RequestReset();
                }
                else
                {
                    Peer.PlaybackEnabled = 1;
                    _filter.SetState(clampedVol, false, wantShout, listenerUnderwater, outRate);
                }
            }
            else
            {
                _virtualFrames = 0;
                Peer.PlaybackEnabled = 0;
                _filter.SetState(clampedVol, true, wantShout, listenerUnderwater, outRate);

                // Stop and clear only on the transition, so repeated inactive frames do not keep
                // clearing the ring.
                if (_wasWantActive || _source.isPlaying)
                {
                    _source.Stop();
                    Peer.PlaybackRing.RequestClear();
                    _filter.RequestReset();
                }
            }

            _wasWantActive = wantActive;
        }

        /// <summary>
        /// Called after an audio configuration change (device / sample-rate switch):
        /// stops the source, puts the carrier clip back, resets the DSP at the new
        /// output rate and resumes playback if it was wanted.
        /// </summary>
        public void HandleAudioConfigReset(int outputSampleRate)
        {
            _virtualFrames = 0;
            if (_source != null)
            {
                // Stop before swapping the clip, then resume only if the last ApplyState wanted
                // playback.
                if (_source.isPlaying) _source.Stop();
                _source.clip = _carrierClip;
            }
            if (Peer != null) Peer.PlaybackRing.RequestClear();
            if (_filter != null) _filter.HandleAudioReset(outputSampleRate);
            if (_source != null && _wasWantActive) _source.Play();
        }

        public void Dispose()
        {
            _wasWantActive = false;
            _virtualFrames = 0;
            // A rate of 0 leaves the filter's output rate unchanged, since SetState ignores
            // non-positive rates.
            if (_filter != null) _filter.SetState(0f, true, false, false, 0);
            if (_source != null && _source.isPlaying) _source.Stop();
            if (Peer != null)
            {
                Peer.PlaybackEnabled = 0;
                Peer.PlaybackRing.RequestClear();
            }
            if (_go != null) UnityEngine.Object.Destroy(_go);
        }

        public static AudioClip RebuildCarrierClip(int sampleRate)
        {
            // Returns the replaced clip. Sources still holding it switch over in
            // HandleAudioConfigReset or in the clip check before Play.
            AudioClip previous = _carrierClip;
            // An unknown (non-positive) rate falls back to 48 kHz.
            int rate = sampleRate > 0 ? sampleRate : 48000;
            _carrierClip = AudioClip.Create("SailwindVoiceCarrier", CarrierClipSamples, 1, rate, false);
            // Runtime-only asset: hidden and never saved.
            _carrierClip.hideFlags = HideFlags.HideAndDontSave;
            // Audible carrier so Unity actually invokes OnAudioFilterRead.
            _carrierClip.SetData(CarrierOnes, 0);
            return previous;
        }

        /// <summary>
        /// Creates the shared carrier clip and the normal / shout rolloff curves.
        /// Curve x is the distance normalized by the source's maxDistance.
        /// </summary>
        private static void EnsureSharedAssets()
        {
            if (_carrierClip == null) RebuildCarrierClip(AudioSettings.outputSampleRate);

            // Normal: full volume to 2.2 m, falling to exactly 0 at
            // NormalMaxDistance (55 m).
            if (_normalCurve == null)
            {
                // Points in metres (x × 55): 1.0 to 2.2 m, 0.58 at 10 m, 0.22 at 25 m, 0.06 at 40
                // m, 0 at 55 m.
                _normalCurve = BuildPiecewiseLinearCurve(new Vector2[]
                {
                    new Vector2(0f, 1f),
                    new Vector2(0.04f, 1f),
                    new Vector2(0.18181819f, 0.58f),
                    new Vector2(0.45454547f, 0.22f),
                    new Vector2(0.72727275f, 0.06f),
                    new Vector2(1f, 0f)
                });
            }

            // Shout: gentler core, longer tail to ShoutMaxDistance (120 m).
            if (_shoutCurve == null)
            {
                // Points in metres (x × 120): 1.0 to 5 m, 0.62 at 25 m, 0.28 at 60 m, 0.09 at 95
                // m, 0 at 120 m.
                _shoutCurve = BuildPiecewiseLinearCurve(new Vector2[]
                {
                    new Vector2(0f, 1f),
                    new Vector2(0.041666668f, 1f),
                    new Vector2(0.20833333f, 0.62f),
                    new Vector2(0.5f, 0.28f),
                    new Vector2(0.7916667f, 0.09f),
                    new Vector2(1f, 0f)
                });
            }
        }

        private static AnimationCurve BuildPiecewiseLinearCurve(Vector2[] pts)
        {
            Keyframe[] keys = new Keyframe[pts.Length];
            for (int i = 0; i < pts.Length; i++)
            {
                // Each tangent is the slope of its neighbouring segment, so the curve is straight
                // between points. Between (0.04, 1) and (0.1818, 0.58) the slope is about -2.96.
                // Points with nearly equal x get a flat tangent instead of dividing by ~0.
                float inT = 0f, outT = 0f;
                if (i > 0)
                {
                    float dx = pts[i].x - pts[i - 1].x;
                    if (dx > 1e-05f) inT = (pts[i].y - pts[i - 1].y) / dx;
                }
                if (i + 1 < pts.Length)
                {
                    float dx = pts[i + 1].x - pts[i].x;
                    if (dx > 1e-05f) outT = (pts[i + 1].y - pts[i].y) / dx;
                }
                keys[i] = new Keyframe(pts[i].x, pts[i].y, inT, outT);
            }
            return new AnimationCurve(keys);
        }

        /// <summary>
        /// Audio-thread DSP: reads decoded PCM from <see cref="VoicePeerAudio"/>'s
        /// lock-free ring and writes it to the device buffer. No Unity API calls,
        /// no allocations — only volatile state and the SPSC ring.
        /// </summary>
        private sealed class VoiceSpeakerFilter : MonoBehaviour
        {
            private const int ScratchSize = 4096;
            /// <summary>
            /// Device buffers longer than the scratch size are processed in chunks of at most 4096
            /// frames.
            /// </summary>
            private readonly float[] _scratch = new float[ScratchSize];

            // Shout high-pass (220 Hz) and underwater low-pass (550 Hz); both are
            // reconfigured for the live output rate whenever it changes.
            private readonly OnePoleHighPass _shoutHpf = new OnePoleHighPass(220f, 48000);
            private readonly OnePoleLowPass _underwaterLpf = new OnePoleLowPass(550f, 48000);

            private VoicePeerAudio _peer;
            private int _configuredRate = 48000;
            private float _fracPos;
            private float _envGain;
            private float _lastSample;
            private bool _playoutPrimed;
            private bool _wasLoudActive;
            private bool _wasUnderwater;

            // Main-thread writes; audio-thread reads without a lock.
            private volatile float _volume = 1f;
            private volatile bool _muted;
            private volatile bool _shout;
            private volatile bool _listenerUnderwater;
            // Output rate set from the main thread; a change (or a requested reset)
            // rebuilds the DSP state on the next audio callback.
            private volatile int _outputRate = 48000;
            /// <summary>
            /// Kept as an int so the audio thread can consume it atomically with
            /// Interlocked.Exchange.
            /// </summary>
            private int _resetDspRequested;

            public void Bind(VoicePeerAudio peer, int sampleRate)
            {
                _peer = peer;
                int rate = sampleRate > 0 ? sampleRate : 48000;
                _outputRate = rate;
                _configuredRate = rate;
                _shoutHpf.Configure(220f, rate);
                _underwaterLpf.Configure(550f, rate);
            }

            // Plain volatile writes are sufficient here: the audio thread only
            // reads this state, and the main thread is its sole writer.
            public void SetState(float volume, bool muted, bool shout,
                                 bool listenerUnderwater, int outputRate)
            {
                _volume = volume;
                _muted = muted;
                _shout = shout;
                _listenerUnderwater = listenerUnderwater;
                if (outputRate > 0) _outputRate = outputRate;
            }

            public void RequestReset()
            {
                Volatile.Write(ref _resetDspRequested, 1);
            }

            public void HandleAudioReset(int sampleRate)
            {
                if (sampleRate > 0) _outputRate = sampleRate;
                Volatile.Write(ref _resetDspRequested, 1);
            }

            // --- AUDIO THREAD ONLY from here ---
            // No Unity API calls, no allocations.
            private void OnAudioFilterRead(float[] data, int channels)
            {
                if (data == null || channels <= 0)
                    return;

                int frames = data.Length / channels;
                if (frames <= 0) return;

                int rate = _outputRate > 0 ? _outputRate : 48000;
                // A pending reset is consumed exactly once. A rate change alone also rebuilds the
                // filters for the new rate.
                if (Interlocked.Exchange(ref _resetDspRequested, 0) != 0 ||
                    rate != _configuredRate)
                {
                    _configuredRate = rate;
                    _fracPos = 0f;
                    _envGain = 0f;
                    _lastSample = 0f;
                    _playoutPrimed = false;
                    _shoutHpf.Configure(220f, rate);
                    _shoutHpf.Reset();
                    _underwaterLpf.Configure(550f, rate);
                    _underwaterLpf.Reset();
                }

                if (_peer != null && _peer.PlaybackRing.ConsumeClearIfRequested())
                {
                    _fracPos = 0f;
                    // After a clear, playout stays primed only if new audio already arrived.
                    if (_peer.PlaybackRing.AvailableToRead == 0) _playoutPrimed = false;
                }

                // When muted, unbound or at near-zero volume, output silence and close the
                // envelope, so resuming fades in from zero.
                if (_muted || _peer == null || _volume <= 0.001f)
                {
                    System.Array.Clear(data, 0, data.Length);
                    _envGain = 0f;
                    _lastSample = 0f;
                    _playoutPrimed = false;
                    return;
                }

                // Reset each filter when it is switched in or out so it does not
                // ring from stale history.
                bool loud = _shout;
                if (loud != _wasLoudActive)
                {
                    _wasLoudActive = loud;
                    _shoutHpf.Reset();
                }
                // Flag bit 0x02 from the sender forces the underwater filter even when the
                // listener is dry.
                bool forcedUnderwater = (_peer.LatestFlags & 0x02) != 0;
                bool underwater = _listenerUnderwater || forcedUnderwater;
                if (underwater != _wasUnderwater)
                {
                    _wasUnderwater = underwater;
                    _underwaterLpf.Reset();
                }

                // Caps buffered audio at 160 ms, and at least 1024 frames: 7680 at 48 kHz. A
                // positive trim count restarts the fractional read position.
                int targetFrames = Math.Max(1024, (int)(rate * 0.16f));
                if (_peer.PlaybackRing.TrimTo(targetFrames) > 0)
                    _fracPos = 0f;

                bool burst = _peer.BurstActive;
                int available = _peer.PlaybackRing.AvailableToRead;
                // Playout starts at 25 ms buffered (1200 frames at 48 kHz), or at once when the
                // burst has ended and anything is left.
                int startThreshold = (int)(rate * 0.025f);
                if (!_playoutPrimed)
                    _playoutPrimed = available >= startThreshold || (!burst && available > 0);

                if (!_playoutPrimed && _envGain <= 0.0001f)
                {
                    _envGain = 0f;
                    _lastSample = 0f;
                    System.Array.Clear(data, 0, data.Length);
                    return;
                }

                // Small level trim: quieter underwater, slightly louder when shouting.
                float outputLevel = _volume * (underwater ? 0.7f : 1f);
                if (loud && !underwater)
                    outputLevel *= 1.15f;

                // 3 ms fade ramp: at 48 kHz the step is 1/144, so 144 frames go from 0 to 1. The
                // step is capped at 1 for very low rates.
                float envStep = 1f / (rate * 0.003f);
                if (envStep > 1f) envStep = 1f;

                int frameOffset = 0;
                while (frameOffset < frames)
                {
                    int chunk = frames - frameOffset;
                    if (chunk > ScratchSize) chunk = ScratchSize;

                    int before = _peer.PlaybackRing.AvailableToRead;
                    // Buffer depth is steered toward 40 ms, with a ±15 ms dead zone. At 48 kHz,
                    // 3360 frames gives error 1440, correction 0.03, clamped to 0.005, so playout
                    // runs at 1.005.
                    float trackingTarget = rate * 0.040f;
                    float deadZone = rate * 0.015f;
                    float error = before - trackingTarget;
                    float playoutRate = 1f;
                    if (before > 0 && Math.Abs(error) > deadZone)
                    {
                        float correction = error / rate;
                        if (correction > 0.005f) correction = 0.005f;
                        else if (correction < -0.005f) correction = -0.005f;
                        playoutRate = 1f + correction;
                    }

                    int decoded = _playoutPrimed
                        ? _peer.PlaybackRing.ReadResampled(_scratch, 0, chunk, playoutRate, ref _fracPos, !burst)
                        : 0;

                    for (int i = 0; i < chunk; i++)
                    {
                        float s;
                        if (i < decoded)
                        {
                            s = _scratch[i];
                            _lastSample = s;
                            _envGain += envStep;
                            if (_envGain > 1f) _envGain = 1f;
                        }
                        else
                        {
                            // On underrun, playout must prime again before reading. The last
                            // sample is held while the envelope fades, so the cut does not click.
                            _playoutPrimed = false;

                            _envGain -= envStep;
                            if (_envGain <= 0f)
                            {
                                _envGain = 0f;
                                _lastSample = 0f;
                                s = 0f;
                            }
                            else
                            {
                                s = _lastSample;
                            }
                        }

                        int dataIndex = (frameOffset + i) * channels;
                        // Skip the filters for pure-silence frames so silent gaps
                        // stay exact zeros.
                        if (s == 0f && _envGain == 0f)
                        {
                            for (int c = 0; c < channels; c++)
                                data[dataIndex + c] = 0f;
                            continue;
                        }

                        if (loud)
                            s = _shoutHpf.ProcessSample(s);

                        if (underwater)
                            s = _underwaterLpf.ProcessSample(s);

                        float g = s * _envGain * outputLevel;
                        // The negated range test also catches NaN. NaN becomes 0, and magnitudes
                        // beyond 16 are pinned to ±16.
                        if (!(g >= -16f && g <= 16f))
                            g = float.IsNaN(g) ? 0f : (g > 16f ? 16f : -16f);

                        float abs = g < 0f ? -g : g;
                        // Soft knee above 0.95: a magnitude of 1.2 has excess 0.25 and becomes
                        // 0.95 + 0.25/2 = 1.075.
                        if (abs > 0.95f)
                        {
                            float sign = g < 0f ? -1f : 1f;
                            float excess = abs - 0.95f;
                            float compressed = 0.95f + excess / (1f + excess * 4f);
                            if (compressed > 1.2f) compressed = 1.2f;
                            g = sign * compressed;
                        }

                        for (int c = 0; c < channels; c++)
                        {
                            // Scales the carrier sample (1.0) in place. Non-finite results are
                            // zeroed so they never reach the device.
                            float o = data[dataIndex + c] * g;
                            if (float.IsNaN(o) || float.IsInfinity(o)) o = 0f;
                            data[dataIndex + c] = o;
                        }
                    }

                    frameOffset += chunk;
                }
            }
        }
    }
}
