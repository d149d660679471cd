/*
 * Runs local voice chat on Unity's main thread. Each tick drains a looping microphone clip into a
 * background worker, pulls encoded frames back out and sends them: the host relays to nearby peers
 * and clients broadcast. Inbound frames are filtered by distance, mute and volume before the
 * worker decodes them. One speaker object is kept per ready roster member; each is placed at that
 * member's remote voice origin and gated by range, prefs and the underwater probes. The per-peer
 * dictionaries are cleared together on peer removal or session stop. Call Tick (or TickIdlePreview
 * outside a session) each frame; audio-device changes flagged from the audio thread are applied at
 * the start of the next tick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Crest;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using SailwindCoop.Voice;
using UnityEngine;

namespace SailwindCoop.Sync
{
    // Long-lived local voice pipeline (Opus + RNNoise in a background native
    // worker). Unity APIs are called from the main thread only: one long-lived
    // microphone AudioClip is drained from the main-thread tick and destroyed on
    // shutdown. Avoid rebuilding the microphone clip and native codec context on
    // join/leave churn.
    internal sealed class VoiceSync : IDisposable
    {
        private readonly CoopNet _net;
        private readonly PlayerSync _players;
        private readonly VoicePrefsStore _prefs;
        /// <summary>
        /// Background worker that holds the codec, per-peer audio, the outbound queue and the
        /// counters; several public properties read straight through to it.
        /// </summary>
        private readonly VoiceWorker _worker;

        /// <summary>
        /// Remote speakers keyed by NetId. The loopback speaker uses uint.MaxValue and is kept
        /// separately in _loopbackSpeaker, never in this map.
        /// </summary>
        private readonly Dictionary<uint, VoiceSpeaker> _speakers = new Dictionary<uint, VoiceSpeaker>();
        /// <summary>
        /// Unscaled-time deadline until which a peer still counts as speaking, bridging short quiet
        /// gaps between loud frames.
        /// </summary>
        private readonly Dictionary<uint, float> _speakingHoldUntil = new Dictionary<uint, float>();
        /// <summary>
        /// Unscaled-time deadline until which a peer is still shown as shouting after its last
        /// shout-flagged frame.
        /// </summary>
        private readonly Dictionary<uint, float> _peerShoutUntil = new Dictionary<uint, float>();
        /// <summary>
        /// Last accepted sequence per peer and when it arrived; only frames judged newest by
        /// IsAudioSeqNewest may update the shout hold.
        /// </summary>
        private readonly Dictionary<uint, PeerAudioSeqState> _peerLatestAudioSeq = new Dictionary<uint, PeerAudioSeqState>();

        private VoiceSpeaker _loopbackSpeaker;

        /// <summary>
        /// Prefs looked up by NetId are cached here because ResolveVoiceKey scans the roster; the
        /// cache is dropped on roster change and when a pref is written.
        /// </summary>
        private readonly Dictionary<uint, VoicePrefsStore.Entry> _peerPrefsCache =
            new Dictionary<uint, VoicePrefsStore.Entry>();
        /// <summary>
        /// Reused list of NetIds to prune, so _speakers is never modified while its keys are being
        /// enumerated.
        /// </summary>
        private readonly List<uint> _pruneScratch = new List<uint>();
        /// <summary>
        /// Built once in the constructor so relay calls do not allocate a delegate. It reads the
        /// three _relay* fields below, which must be set just before each RelayVoiceToNearbyPeers
        /// call.
        /// </summary>
        private readonly Func<uint, bool> _relayFilterPredicate;
        private uint _relaySpeakerNetId;
        private bool _relayShout;
        private bool _relayIsEndMarker;
        /// <summary>
        /// One reused outbound message. TryDequeueOutbound writes each payload into this 240-byte
        /// buffer, and the same object is sent for every frame.
        /// </summary>
        private readonly VoiceDataMsg _outMsg = new VoiceDataMsg { Buffer = new byte[240] };

        private AudioClip _micClip;
        private string _activeMicDevice;
        private string _requestedMicDevice;
        private int _activeMicRate = 48000;
        private int _micChannels = 1;
        /// <summary>
        /// Clip length in sample frames; _micReadPos wraps modulo this value.
        /// </summary>
        private int _clipSamples;
        private int _micReadPos;
        private bool _micStarted;
        /// <summary>
        /// Backoff state: no start attempt before _nextMicRetryAt, and _micFailCount drives the
        /// delay in ScheduleMicRetry.
        /// </summary>
        private float _nextMicRetryAt;
        private int _micFailCount;
        private string[] _cachedDevices = Array.Empty<string>();
        /// <summary>
        /// Negative so the first GetInputDevices call always queries Microphone.devices.
        /// </summary>
        private float _nextDeviceRefreshAt = -10f;
        /// <summary>
        /// Previous focus state, used by ApplyWorkerConfig to act once on the focused-to-unfocused
        /// edge.
        /// </summary>
        private bool _wasAppFocused = true;
        /// <summary>
        /// Last microphone start failure, shown through StatusError while the codec is ready;
        /// cleared on a successful start.
        /// </summary>
        private string _micError = "";

        /// <summary>
        /// Chunk buffers of 512, 128, 32, 8 and 1 frames, each times the channel count, so every
        /// GetData call fills a whole buffer with exactly the frames pushed.
        /// </summary>
        private float[] _chunk512;
        private float[] _chunk128;
        private float[] _chunk32;
        private float[] _chunk8;
        private float[] _chunk1;
        private int _chunkChannels;

        /// <summary>
        /// Separate water probes for the local mouth and ear positions, so each keeps its own
        /// sampling state.
        /// </summary>
        private readonly SampleHeightHelper _mouthWaterProbe = new SampleHeightHelper();
        private readonly SampleHeightHelper _earWaterProbe = new SampleHeightHelper();
        private bool _speakerUnderwater;
        private bool _listenerUnderwater;
        /// <summary>
        /// Last boat seen and its BoatDamage, so GetComponent runs only when the current boat
        /// changes.
        /// </summary>
        private Transform _cachedDryBoat;
        private BoatDamage _cachedDryBoatDamage;
        /// <summary>
        /// Volatile because it is set on the audio thread and read and cleared on the main thread.
        /// </summary>
        private volatile bool _audioConfigChangedPending;
        private bool _disposed;

        public bool MicTestActive { get; private set; }
        public bool CodecReady => _worker.Ready;
        public bool NativeRnnoiseReady => VoiceNative.RnnoiseReady && !VoiceNative.ForceFallbackGate;
        public bool MicCapturing => _micStarted && _micClip != null;
        public string ActiveMicLabel => string.IsNullOrEmpty(_activeMicDevice) ? "Default" : _activeMicDevice;
        /// <summary>
        /// While the codec is ready this reports the microphone error; otherwise it reports the
        /// encoder failure.
        /// </summary>
        public string StatusError => CodecReady ? _micError : _worker.EncoderError;
        public float LocalInputLevel => _worker.LastInputLevel;
        public float LocalVadProb => _worker.LastVadProb;
        public bool LocalTransmitting => _worker.IsTransmitting;
        public int ActiveSpeakersCount { get; private set; }
        /// <summary>
        /// Interlocked.Read gives an untorn 64-bit read of counters the worker updates on its own
        /// thread.
        /// </summary>
        public long TxFrames => System.Threading.Interlocked.Read(ref _worker.TxFrames);
        public long RxFrames => System.Threading.Interlocked.Read(ref _worker.RxFrames);
        public long FecRecovered => System.Threading.Interlocked.Read(ref _worker.FecRecovered);
        public long PlcFrames => System.Threading.Interlocked.Read(ref _worker.PlcFrames);
        public long RelayDroppedDistance { get; private set; }
        public long InboundDroppedDistance { get; private set; }

        public VoiceSync(CoopNet net, PlayerSync players)
        {
            _net = net;
            _players = players;
            // The delegate is cached once here so relaying does not allocate per packet.
            _relayFilterPredicate = RelayDistanceFilter;

            // Per-peer mute and volume prefs are loaded from voice_peers.txt in a SailwindCoop
            // folder under the BepInEx config path; load problems are only logged as warnings.
            string cfgDir = Path.Combine(BepInEx.Paths.ConfigPath, "SailwindCoop");
            _prefs = new VoicePrefsStore();
            _prefs.Load(Path.Combine(cfgDir, "voice_peers.txt"),
                msg => Plugin.Logger?.LogWarning(msg));

            // Native libraries are looked for in a "native" folder beside the plugin DLL. If the
            // DLL location is unknown, nativeDir stays null.
            string dllDir = Plugin.Instance != null && Plugin.Instance.Info != null &&
                            !string.IsNullOrEmpty(Plugin.Instance.Info.Location)
                ? Path.GetDirectoryName(Plugin.Instance.Info.Location)
                : "";
            string nativeDir = string.IsNullOrEmpty(dllDir) ? null : Path.Combine(dllDir, "native");

            _worker = new VoiceWorker(nativeDir);
            // The output rate is set before Start; later device changes update it again through
            // HandlePendingAudioReset.
            _worker.SetOutputSampleRate(AudioSettings.outputSampleRate);
            _worker.Start();

            // Health is Failed only when Opus is unavailable. A missing RNNoise still reports Ok,
            // with the fallback gate and its error in the detail.
            if (!_worker.Ready)
            {
                Plugin.Logger?.LogError("[Voice] Opus codec unavailable: " + _worker.EncoderError);
                PatchHealth.Set("VoiceChat", PatchHealthState.Failed, _worker.EncoderError);
            }
            else if (!NativeRnnoiseReady)
            {
                Plugin.Logger?.LogWarning("[Voice] RNNoise unavailable, using fallback gate: " + VoiceNative.RnnoiseError);
                PatchHealth.Set("VoiceChat", PatchHealthState.Ok, "Opus 1.5.2 + fallback gate (" + VoiceNative.RnnoiseError + ")");
            }
            else
            {
                PatchHealth.Set("VoiceChat", PatchHealthState.Ok, "Opus 1.5.2 + RNNoise");
            }
            // Both subscriptions are removed in Dispose.
            if (_net != null) _net.OnRosterChanged += OnRosterChanged;
            AudioSettings.OnAudioConfigurationChanged += OnAudioConfigurationChanged;
        }

        private void OnRosterChanged()
        {
            // Voice keys come from the roster, so any roster change can change which pref entry a
            // NetId maps to.
            _peerPrefsCache.Clear();
        }

        private void OnAudioConfigurationChanged(bool deviceWasChanged)
        {
            // Audio thread — never touch Unity objects. Drain on main thread.
            _audioConfigChangedPending = true;
        }

        public void SetMicTest(bool active)
        {
            if (_disposed) return;
            // A test cannot start without a codec, but it can always be stopped.
            if (active && !CodecReady) return;
            if (MicTestActive == active) return;
            MicTestActive = active;
            if (active)
            {
                // Resetting the backoff lets the next tick open the microphone at once.
                _micFailCount = 0;
                _nextMicRetryAt = 0f;
            }
            else
            {
                // Turning the test off tears loopback down in the worker and locally, including
                // the worker's uint.MaxValue peer audio.
                _worker.LoopbackEnabled = false;
                _worker.ResetTxCapture();
                if (_loopbackSpeaker != null) { _loopbackSpeaker.Dispose(); _loopbackSpeaker = null; }
                _worker.RemovePeer(uint.MaxValue);
            }
        }

        public string[] GetInputDevices(bool forceRefresh = false)
        {
            float now = Time.unscaledTime;
            // Microphone.devices is queried at most every 2 seconds unless forced; any exception
            // leaves an empty list.
            if (forceRefresh || now >= _nextDeviceRefreshAt)
            {
                _nextDeviceRefreshAt = now + 2f;
                try
                {
                    string[] d = Microphone.devices;
                    _cachedDevices = d ?? Array.Empty<string>();
                }
                catch { _cachedDevices = Array.Empty<string>(); }
            }
            return _cachedDevices;
        }

        public string ResolveVoiceKey(uint netId)
        {
            // NetId 0 never consults the roster and always derives from an empty string and 0.
            if (netId == 0) return VoiceKeyUtil.Derive("", 0);
            SessionMemberInfo[] roster = _net != null ? _net.RosterRaw : null;
            if (roster != null)
            {
                // The first roster entry with this NetId and a non-empty VoiceKey wins; if none
                // matches, a key is derived from the NetId alone.
                for (int i = 0; i < roster.Length; i++)
                    if (roster[i].NetId == netId && !string.IsNullOrEmpty(roster[i].VoiceKey))
                        return roster[i].VoiceKey;
            }
            return VoiceKeyUtil.Derive("", netId);
        }

        private VoicePrefsStore.Entry GetPeerPrefsCached(uint netId)
        {
            // NetId 0 gets unmuted full volume and is never cached.
            if (netId == 0) return new VoicePrefsStore.Entry { Muted = false, Volume = 1f };
            if (_peerPrefsCache.TryGetValue(netId, out VoicePrefsStore.Entry cached)) return cached;
            VoicePrefsStore.Entry fresh = _prefs.Get(ResolveVoiceKey(netId));
            _peerPrefsCache[netId] = fresh;
            return fresh;
        }

        public bool IsPeerMuted(uint netId) => GetPeerPrefsCached(netId).Muted;
        public float GetPeerVolume(uint netId) => GetPeerPrefsCached(netId).Volume;

        public void SetPeerMuted(uint netId, bool muted)
        {
            // The stored volume is kept, only the mute flag changes, and the cache entry is
            // dropped so the next read reloads it.
            string key = ResolveVoiceKey(netId);
            VoicePrefsStore.Entry e = _prefs.Get(key);
            _prefs.Set(key, muted, e.Volume, msg => Plugin.Logger?.LogWarning(msg));
            _peerPrefsCache.Remove(netId);
            // Muting clears the hold and sequence state and stops playback with a ring clear.
            // Unmuting does not re-enable playback here; OnRemoteVoice does that on the next
            // accepted frame.
            if (muted)
            {
                _speakingHoldUntil.Remove(netId);
                _peerShoutUntil.Remove(netId);
                _peerLatestAudioSeq.Remove(netId);
                if (_speakers.TryGetValue(netId, out VoiceSpeaker sp))
                {
                    sp.Peer.PlaybackEnabled = 0;
                    sp.Peer.PlaybackRing.RequestClear();
                }
            }
        }

        public void SetPeerVolume(uint netId, float volume)
        {
            string key = ResolveVoiceKey(netId);
            VoicePrefsStore.Entry e = _prefs.Get(key);
            _prefs.Set(key, e.Muted, volume, msg => Plugin.Logger?.LogWarning(msg));
            _peerPrefsCache.Remove(netId);
            // Volumes at or below 0.005 are treated as silence, the same threshold used by every
            // audibility check in this class.
            if (volume <= 0.005f)
            {
                _speakingHoldUntil.Remove(netId);
                _peerShoutUntil.Remove(netId);
                _peerLatestAudioSeq.Remove(netId);
                if (_speakers.TryGetValue(netId, out VoiceSpeaker sp))
                {
                    sp.Peer.PlaybackEnabled = 0;
                    sp.Peer.PlaybackRing.RequestClear();
                }
            }
        }

        public bool IsPeerSpeaking(uint netId)
        {
            // Only the hold deadline matters here; it is refreshed in UpdateRemoteSpeakers and
            // shortened by end markers.
            if (_speakingHoldUntil.TryGetValue(netId, out float until) && Time.unscaledTime < until)
                return true;
            return false;
        }

        public bool IsPeerAudibleEnabled(uint netId)
        {
            // All of session readiness, codec, config, mute and combined volume must pass.
            // Example: crew volume 0.5 times peer volume 0.01 is 0.005, which is not above 0.005,
            // so the result is false.
            if (_disposed || netId == 0 || !CodecReady || !IsSessionWorldReady()) return false;

            CoopConfig cfg = Plugin.Cfg;
            if (cfg == null) return false;

            VoicePrefsStore.Entry prefs = GetPeerPrefsCached(netId);
            return !prefs.Muted && cfg.CrewVoiceVolume.Value * prefs.Volume > 0.005f;
        }

        public bool TryGetPeerVoiceVisual(uint netId, out float normalizedLevel, out bool shout, out bool underwater)
        {
            normalizedLevel = 0f;
            shout = false;
            underwater = false;
            if (!IsPeerAudibleEnabled(netId)) return false;

            // Visuals need a live speaker that is neither virtualized nor playing silence.
            if (!_speakers.TryGetValue(netId, out VoiceSpeaker speaker) ||
                speaker == null ||
                speaker.IsVirtualized ||
                !speaker.IsPlaying)
            {
                return false;
            }

            float now = Time.unscaledTime;
            byte flags = (byte)speaker.Peer.LatestFlags;
            bool packetShout = (flags & 0x01) != 0;

            // When the worker reports a burst but the latest packet has no shout flag, shout is
            // forced off, overriding the hold and the speaker's own shout state.
            bool burstShout = speaker.Peer.BurstActive && !packetShout;
            bool memberHold = !burstShout && _peerShoutUntil.TryGetValue(netId, out float until) && now < until;
            shout = !burstShout && (speaker.IsShoutActive || packetShout || memberHold);

            // Flag bit 0x02 carries the sender's underwater state; 0x01 is shout and 0x04 marks an
            // end frame.
            underwater = (flags & 0x02) != 0;
            normalizedLevel = VoiceAvatarVisuals.NormalizeSpeakingLevel(speaker.Peer.SpeakingLevel);

            // True while the normalized level is above 0.005 or the speaking hold is still
            // running, so icons do not flicker between syllables.
            return normalizedLevel > 0.005f ||
                (_speakingHoldUntil.TryGetValue(netId, out float holdUntil) && now < holdUntil);
        }

        public void OnPeerRemoved(uint netId)
        {
            if (_disposed) return;
            if (_speakers.TryGetValue(netId, out VoiceSpeaker speaker))
            {
                // All per-peer state is removed together with the worker's peer audio so a
                // returning NetId starts fresh.
                speaker.Dispose();
                _speakers.Remove(netId);
            }
            _speakingHoldUntil.Remove(netId);
            _peerShoutUntil.Remove(netId);
            _peerLatestAudioSeq.Remove(netId);
            _peerPrefsCache.Remove(netId);
            _worker.RemovePeer(netId);
        }

        // Stops world audio, drops any PTT / TX state. Keep mic capture running
        // if the calibration panel is still open.
        public void StopSession()
        {
            if (_disposed) return;
            _worker.TransmitNetwork = false;
            _worker.PushToTalkHeld = false;
            _worker.ShoutActive = false;

            // Every remote speaker and all per-peer state go; the loopback speaker is not touched
            // here.
            foreach (KeyValuePair<uint, VoiceSpeaker> kv in _speakers) kv.Value.Dispose();
            _speakers.Clear();
            _speakingHoldUntil.Clear();
            _peerShoutUntil.Clear();
            _peerLatestAudioSeq.Clear();
            _peerPrefsCache.Clear();
            _speakerUnderwater = _listenerUnderwater = false;
            _cachedDryBoat = null;
            _cachedDryBoatDamage = null;
            ActiveSpeakersCount = 0;
            _worker.ClearRemotePeers(MicTestActive);

            // Microphone capture survives only while a mic test is running, so the calibration
            // loopback keeps working.
            if (!MicTestActive)
            {
                StopMicrophone();
                _worker.ResetTxCapture();
            }
        }

        // Incoming voice must match the gameplay roster/world gate that owns PlayerSync's
        // disabled ghost transforms; do not positionally cutoff against the near-origin stub.
        private bool IsSessionWorldReady()
        {
            // Requires a connected link with a role, then a playing, non-loading game. Any
            // exception while reading GameState counts as not ready.
            if (_net == null || _net.State != LinkState.Connected || _net.Role == Role.None) return false;
            bool playing = false;
            bool currentlyLoading = true;
            try
            {
                playing = GameState.playing;
                currentlyLoading = GameState.currentlyLoading;
            }
            catch { return false; }
            if (!playing || currentlyLoading) return false;
            // A client is ready only once it has joined: CoopBehaviour's ClientJoined when
            // present, otherwise its own member-ready state. The host needs no extra check.
            if (_net.Role == Role.Client)
            {
                CoopBehaviour coop = CoopBehaviour.Instance;
                if (coop != null) return coop.ClientJoined;
                return _net.IsMemberReady(_net.MyNetId);
            }
            return true;
        }

        public void TickIdlePreview(bool allowPttInput = false)
        {
            if (_disposed) return;
            HandlePendingAudioReset();

            // Without an active test and a codec, capture stops and anything queued outbound is
            // dropped.
            if (!MicTestActive || !CodecReady)
            {
                if (_micStarted) { StopMicrophone(); _worker.ResetTxCapture(); }
                DiscardOutbound();
                return;
            }

            CoopConfig cfg = Plugin.Cfg;
            // Called with inSession false, so network transmit is off and only loopback plays;
            // outbound frames are always discarded here.
            ApplyWorkerConfig(cfg, false, allowPttInput, false);
            EnsureAndDrainMicrophone(cfg.VoiceInputDevice.Value);
            DiscardOutbound();
            UpdateLoopbackSpeaker(cfg.CrewVoiceVolume.Value, false);
        }

        public void Tick(bool allowPttInput)
        {
            if (_disposed) return;
            HandlePendingAudioReset();

            CoopConfig cfg = Plugin.Cfg;
            bool inSession = IsSessionWorldReady();
            bool voiceEnabled = cfg.VoiceEnabled.Value;
            // Local hearing needs a codec and a crew volume above 0.005; per-peer prefs are
            // applied later in UpdateRemoteSpeakers.
            bool localHearingEnabled = CodecReady && cfg.CrewVoiceVolume.Value > 0.005f;

            bool speakerUnderwater = false;
            bool listenerUnderwater = false;
            // Water probes run only in session; otherwise the cached states reset to dry and both
            // locals stay false.
            if (inSession)
                UpdateUnderwaterStates(out speakerUnderwater, out listenerUnderwater);
            else
                _speakerUnderwater = _listenerUnderwater = false;

            // The worker flags are set before the mic is drained this frame.
            ApplyWorkerConfig(cfg, inSession, allowPttInput, speakerUnderwater);

            // Always drain the mic when capturing — never stall on menus.
            if (CodecReady && (MicTestActive || (voiceEnabled && inSession)))
                EnsureAndDrainMicrophone(cfg.VoiceInputDevice.Value);
            else if (_micStarted) { StopMicrophone(); _worker.ResetTxCapture(); }

            // Backlog from the previous session must not leak into this world.
            if (inSession) DrainOutboundToNetwork();
            else DiscardOutbound();
            // Loopback is updated before remote speakers. UpdateRemoteSpeakers calls StopSession
            // itself when the world is not ready.
            UpdateLoopbackSpeaker(cfg.CrewVoiceVolume.Value, listenerUnderwater);
            UpdateRemoteSpeakers(localHearingEnabled, inSession, cfg.CrewVoiceVolume.Value, listenerUnderwater);
        }

        public void LatePlaceSpeakers()
        {
            // Only existing speakers are moved; a peer with no current voice origin keeps its last
            // position.
            if (_disposed || _speakers.Count == 0 || _players == null) return;
            if (!IsSessionWorldReady()) return;
            foreach (KeyValuePair<uint, VoiceSpeaker> kv in _speakers)
            {
                if (_players.TryGetRemoteVoiceOrigin(kv.Key, out Vector3 voiceOrigin))
                    kv.Value.UpdatePosition(voiceOrigin);
            }
        }

        public void OnRemoteVoice(VoiceDataMsg msg, NetPeer fromPeer)
        {
            // Nothing is relayed or played until this machine's own world gate passes.
            if (_disposed || msg == null || !IsSessionWorldReady()) return;
            bool isShout = (msg.Flags & 0x01) != 0;
            // An end marker is a 0x04-flagged frame with no payload.
            bool isEndMarker = (msg.Flags & 0x04) != 0 && msg.Length == 0;

            // On the host the speaker id is replaced with the one mapped from the sending
            // connection. Frames from unknown or unready senders are dropped. Relay happens before
            // any local mute or volume filtering.
            if (_net.Role == Role.Host)
            {
                uint realSenderNetId = _net.PlayerNetIdForPeer(fromPeer);
                if (realSenderNetId == 0u || !_net.IsMemberReady(realSenderNetId)) return;
                msg.SpeakerNetId = realSenderNetId;
                // The relay predicate reads these fields during RelayVoiceToNearbyPeers, so they
                // must be set right before that call.
                _relaySpeakerNetId = realSenderNetId;
                _relayShout = isShout;
                _relayIsEndMarker = isEndMarker;
                _net.RelayVoiceToNearbyPeers(msg, fromPeer, _relayFilterPredicate);
            }

            CoopConfig cfg = Plugin.Cfg;
            if (!CodecReady) return;
            // The local playback path ignores id 0 and this client's own id, including frames
            // echoed back.
            if (msg.SpeakerNetId == 0u || msg.SpeakerNetId == _net.MyNetId) return;
            VoicePrefsStore.Entry prefs = GetPeerPrefsCached(msg.SpeakerNetId);
            if (prefs.Muted || cfg.CrewVoiceVolume.Value * prefs.Volume <= 0.005f) return;
            float now = Time.unscaledTime;

            const float peerShoutHoldSeconds = 0.32f;
            const float postEndHoldSeconds = 0.14f;
            const float postEndSpeakingSeconds = 0.06f;
            const float shoutReleaseHoldSeconds = 0.12f;

            // End markers skip the distance cutoff. They update the newest sequence and can only
            // shorten the holds, never extend them.
            if (isEndMarker)
            {
                bool acceptedEnd = VoiceAvatarVisuals.IsAudioSeqNewest(
                    _peerLatestAudioSeq.TryGetValue(msg.SpeakerNetId, out PeerAudioSeqState endAudioState),
                    endAudioState.Seq, endAudioState.LastAt, msg.Sequence, now, 1f);
                // The sequence is recorded only if IsAudioSeqNewest accepts it, with a window
                // argument of 1; otherwise the stored state is unchanged.
                if (acceptedEnd)
                    _peerLatestAudioSeq[msg.SpeakerNetId] = new PeerAudioSeqState
                    {
                        Seq = msg.Sequence, LastAt = now
                    };
                // With no speaker, or playback disabled, the marker is dropped without being
                // enqueued.
                if (!_speakers.TryGetValue(msg.SpeakerNetId, out VoiceSpeaker endSpeaker) ||
                    endSpeaker.Peer.PlaybackEnabled == 0)
                    return;
                // Example: a shout hold at now+0.30 becomes now+0.14. A speaking hold at now+0.05
                // stays, since it is already shorter than 0.06.
                if (_peerShoutUntil.TryGetValue(msg.SpeakerNetId, out float shoutUntil) &&
                    shoutUntil > now + postEndHoldSeconds)
                    _peerShoutUntil[msg.SpeakerNetId] = now + postEndHoldSeconds;
                if (_speakingHoldUntil.TryGetValue(msg.SpeakerNetId, out float speakUntil) &&
                    speakUntil > now + postEndSpeakingSeconds)
                    _speakingHoldUntil[msg.SpeakerNetId] = now + postEndSpeakingSeconds;
            }
            else
            {
                // The first gate is the 70 m (or 135 m for shouts) cutoff; a drop here increments
                // InboundDroppedDistance.
                if (!IsWithinCutoff(msg.SpeakerNetId, _net.MyNetId, isShout, false)) return;
                if (VoiceAvatarVisuals.IsAudioSeqNewest(
                        _peerLatestAudioSeq.TryGetValue(msg.SpeakerNetId, out PeerAudioSeqState audioState),
                        audioState.Seq, audioState.LastAt, msg.Sequence, now, 1f))
                {
                    _peerLatestAudioSeq[msg.SpeakerNetId] = new PeerAudioSeqState
                    {
                        Seq = msg.Sequence, LastAt = now
                    };
                    // A newest shout frame sets a 0.32 s hold. A newest normal frame cuts any
                    // longer shout hold to 0.12 s.
                    if (isShout)
                        _peerShoutUntil[msg.SpeakerNetId] = now + peerShoutHoldSeconds;
                    else if (_peerShoutUntil.TryGetValue(msg.SpeakerNetId, out float su) &&
                             su > now + shoutReleaseHoldSeconds)
                        _peerShoutUntil[msg.SpeakerNetId] = now + shoutReleaseHoldSeconds;
                }

                // A second, tighter range of 55 m (120 m for shouts) decides decoding. Example: a
                // normal speaker at 60 m passes the 70 m cutoff and updates hold state, but stops
                // here and is not enqueued.
                const float distantReceiveRange = 55f;
                const float distantShoutReceiveRange = 120f;
                float receiveRange = isShout ? distantShoutReceiveRange : distantReceiveRange;
                if (!IsWithinRange(msg.SpeakerNetId, _net.MyNetId, receiveRange)) return;
                // Frames for virtualized speakers are not decoded.
                if (_speakers.TryGetValue(msg.SpeakerNetId, out VoiceSpeaker existingSpeaker) &&
                    existingSpeaker.IsVirtualized)
                    return;
                // Creates the worker's peer audio if needed and re-enables playback, undoing an
                // earlier mute or volume drop.
                VoicePeerAudio peer = _worker.GetOrCreatePeerAudio(msg.SpeakerNetId);
                if (peer.PlaybackEnabled == 0) peer.PlaybackEnabled = 1;
            }

            _worker.EnqueueInbound(msg.SpeakerNetId, msg.Sequence, msg.Flags, msg.Buffer, msg.Length);
        }

        private void HandlePendingAudioReset()
        {
            if (!_audioConfigChangedPending) return;
            // The flag is cleared first, so a change signalled while this runs is handled on a
            // later tick.
            _audioConfigChangedPending = false;

            int rate = AudioSettings.outputSampleRate;
            // A non-positive output rate falls back to 48000.
            if (rate <= 0) rate = 48000;
            _worker.SetOutputSampleRate(rate);

            // The carrier clip is rebuilt for the new rate and every speaker, including loopback,
            // is reset. Any clip RebuildCarrierClip returns is then destroyed.
            AudioClip rebuilt = VoiceSpeaker.RebuildCarrierClip(rate);
            foreach (KeyValuePair<uint, VoiceSpeaker> kv in _speakers)
                kv.Value.HandleAudioConfigReset(rate);
            if (_loopbackSpeaker != null) _loopbackSpeaker.HandleAudioConfigReset(rate);
            if (rebuilt != null)
            {
                try { UnityEngine.Object.Destroy(rebuilt); }
                catch {}
            }

            // Restart the microphone clip. Do not interrupt the Opus codec state.
            if (_micStarted)
            {
                StopMicrophone();
                _worker.ResetTxCapture();
            }
            _micFailCount = 0;
            _nextMicRetryAt = 0f;
        }

        private void ApplyWorkerConfig(CoopConfig cfg, bool inSession, bool allowPttInput, bool speakerUnderwater)
        {
            bool focused = Application.isFocused;
            bool openMic = cfg.VoiceOpenMic.Value;
            // Push-to-talk and shout keys count only when input is allowed and the app is focused.
            // A key of None disables that key.
            bool textInputAllowed = allowPttInput && focused;
            bool ptt = allowPttInput && focused && cfg.PushToTalkKey.Value != KeyCode.None &&
                       Input.GetKey(cfg.PushToTalkKey.Value);
            bool shout = textInputAllowed && cfg.VoiceShoutKey.Value != KeyCode.None &&
                        Input.GetKey(cfg.VoiceShoutKey.Value);

            // Network transmit is off during a mic test and whenever the app is unfocused;
            // loopback also needs focus.
            _worker.TransmitNetwork = inSession && focused && cfg.VoiceEnabled.Value && !MicTestActive && CodecReady;
            _worker.LoopbackEnabled = MicTestActive && focused && CodecReady;
            _worker.PushToTalkMode = !openMic;
            // Holding shout also counts as holding push-to-talk, so shouting transmits in
            // push-to-talk mode.
            _worker.PushToTalkHeld = ptt || shout;
            _worker.ShoutActive = shout;
            _worker.SpeakerUnderwater = speakerUnderwater;
            _worker.NoiseSuppressionEnabled = cfg.VoiceNoiseSuppression.Value;
            _worker.MicGain = cfg.VoiceMicGain.Value;
            _worker.VadThreshold = cfg.VoiceVadThreshold.Value;

            // On losing focus, TX capture is reset once and the worker is woken to act on the new
            // state.
            if (_wasAppFocused && !focused)
            {
                _worker.ResetTxCapture();
                _worker.Wake();
            }
            _wasAppFocused = focused;
        }

        private bool IsDryOnUprightBoat()
        {
            try
            {
                Transform boat = GameState.currentBoat;
                // A boat tilted more than 60 degrees from upright does not count as dry.
                if (boat == null || Vector3.Angle(boat.up, Vector3.up) > 60f) return false;
                if (boat != _cachedDryBoat)
                {
                    _cachedDryBoat = boat;
                    Transform wrapper = boat.parent;
                    // BoatDamage is looked up on the boat's parent only when the current boat
                    // changes. A sunk boat is not dry, and any exception gives false.
                    _cachedDryBoatDamage = wrapper != null ? wrapper.GetComponent<BoatDamage>() : null;
                }
                if (_cachedDryBoatDamage != null && _cachedDryBoatDamage.sunk) return false;
                return true;
            }
            catch { return false; }
        }

        private void UpdateUnderwaterStates(out bool speakerUnderwater, out bool listenerUnderwater)
        {
            // Without players or an ocean there is no water to test, so both states are dry.
            if (_players == null || OceanRenderer.Instance == null)
            {
                _speakerUnderwater = _listenerUnderwater = false;
                speakerUnderwater = listenerUnderwater = false;
                return;
            }

            bool dryOnBoat = IsDryOnUprightBoat();

            // Photo mode, free camera or the boat camera move the listener off the player, so the
            // ear is probed even when the player stands dry on a boat.
            bool photoOpen = false;
            try { photoOpen = BoatCamera.on || FreeCamCompat.IsFreeCameraOn || FreeCamCompat.IsPhotoModeOpen; }
            catch { }

            bool speakerOriginValid = false;
            Vector3 speakerOrigin = Vector3.zero;
            // A dry player on an upright boat never probes the mouth. In that case
            // speakerOriginValid stays false, so a listener probe, when one runs, always samples
            // separately.
            if (dryOnBoat)
            {
                _speakerUnderwater = false;
            }
            else
            {
                speakerOriginValid = _players.TryGetLocalSpeakerOrigin(out speakerOrigin);
                if (speakerOriginValid) SampleProbe(_mouthWaterProbe, speakerOrigin, ref _speakerUnderwater);
                else _speakerUnderwater = false;
            }

            if (dryOnBoat && !photoOpen) _listenerUnderwater = false;
            else if (_players.TryGetLocalListenerOrigin(out Vector3 listenerOrigin))
            {
                // When the listener sits within 0.1 m of the speaker origin (squared distance
                // under 0.01), the speaker's result is reused instead of a second sample.
                if (!dryOnBoat && speakerOriginValid &&
                    (listenerOrigin - speakerOrigin).sqrMagnitude < 0.01f)
                    _listenerUnderwater = _speakerUnderwater;
                else
                    SampleProbe(_earWaterProbe, listenerOrigin, ref _listenerUnderwater);
            }
            else _listenerUnderwater = _speakerUnderwater;

            speakerUnderwater = _speakerUnderwater;
            listenerUnderwater = _listenerUnderwater;
        }

        /// <summary>
        /// State changes only on a successful sample. A failed sample or an exception keeps the
        /// previous frame's value, so the _speakerUnderwater and _listenerUnderwater fields persist
        /// across ticks.
        /// </summary>
        private static void SampleProbe(SampleHeightHelper probe, Vector3 pos, ref bool state)
        {
            try
            {
                probe.Init(pos, 0.2f, false);
                // Underwater means more than 0.18 below the sampled surface. Example: water at 1.0
                // and y at 0.85 gives 0.85 < 0.82, false, so dry.
                if (probe.Sample(out float waterHeight))
                    state = pos.y < waterHeight - 0.18f;
            }
            catch { }
        }

        private void EnsureAndDrainMicrophone(string configuredDevice)
        {
            // An empty configured device becomes null, which Unity's Microphone API treats as the
            // default device.
            string requested = string.IsNullOrEmpty(configuredDevice) ? null : configuredDevice;
            // A device change restarts capture and clears the backoff so the new device is tried
            // right away.
            if (!string.Equals(_requestedMicDevice, requested, StringComparison.Ordinal))
            {
                _requestedMicDevice = requested;
                if (_micStarted)
                {
                    StopMicrophone();
                    _worker.ResetTxCapture();
                }
                _micFailCount = 0;
                _nextMicRetryAt = 0f;
            }

            // A clip that vanished or stopped recording counts as a failure and schedules a retry.
            if (_micStarted && (_micClip == null || !Microphone.IsRecording(_activeMicDevice)))
            {
                StopMicrophone();
                _worker.ResetTxCapture();
                ScheduleMicRetry();
            }
            if (!_micStarted)
            {
                // While backing off, the method returns without draining.
                if (Time.unscaledTime < _nextMicRetryAt) return;
                if (!TryStartMicrophone(requested)) { ScheduleMicRetry(); return; }
                _micFailCount = 0;
                _nextMicRetryAt = 0f;
            }
            DrainMicrophone();
        }

        /// <summary>
        /// Counts 1 to 3 wait 1.5 s. After that the wait doubles from 3 s: count 4 is 3 s, 5 is 6
        /// s, 6 is 12 s, 7 is 24 s, and 8 or more gives 48 s, capped to 30 s.
        /// </summary>
        private void ScheduleMicRetry()
        {
            _micFailCount++;
            float delay = _micFailCount <= 3
                ? 1.5f
                : Math.Min(30f, 1.5f * (1 << Math.Min(5, _micFailCount - 3)));
            _nextMicRetryAt = Time.unscaledTime + delay;
        }

        private bool TryStartMicrophone(string requestedDevice)
        {
            try
            {
                _requestedMicDevice = requestedDevice;
                // The device list is always refreshed before starting. An empty list fails with
                // "No microphone detected".
                string[] devices = GetInputDevices(true);
                if (devices.Length == 0) { _micError = "No microphone detected"; return false; }

                string selected = null;
                // The requested device is used only on an exact ordinal match in the list;
                // otherwise selected stays null and the default device is opened.
                if (requestedDevice != null)
                {
                    for (int i = 0; i < devices.Length; i++)
                    {
                        if (string.Equals(devices[i], requestedDevice, StringComparison.Ordinal))
                        {
                            selected = requestedDevice;
                            break;
                        }
                    }
                }

                // Starts from 48000 and clamps into the device's caps, where 0 means no limit on
                // that side; a non-positive result falls back to 48000.
                Microphone.GetDeviceCaps(selected, out int minRate, out int maxRate);
                int rate = 48000;
                if (maxRate > 0 && rate > maxRate) rate = maxRate;
                if (minRate > 0 && rate < minRate) rate = minRate;
                if (rate <= 0) rate = 48000;

                // A looping 3-second clip; the read cursor chases Unity's write position around
                // it.
                AudioClip clip = Microphone.Start(selected, true, 3, rate);
                if (clip == null) { _micError = "Microphone unavailable"; return false; }

                _micClip = clip;
                _activeMicDevice = selected;
                // The clip's actual frequency and channel count win over the requested values, and
                // the worker is told that capture rate.
                _activeMicRate = clip.frequency > 0 ? clip.frequency : rate;
                _micChannels = clip.channels > 0 ? clip.channels : 1;
                _clipSamples = clip.samples;
                _micReadPos = 0;
                _micStarted = true;
                _micError = "";
                EnsureChunkBuffers(_micChannels);
                _worker.SetCaptureFormat(_activeMicRate);
                return true;
            }
            catch (Exception ex) { _micError = ex.Message; StopMicrophone(); return false; }
        }

        private void EnsureChunkBuffers(int channels)
        {
            // Buffers are reallocated only when the channel count changes.
            if (_chunkChannels == channels && _chunk512 != null) return;
            _chunkChannels = channels;
            _chunk512 = new float[512 * channels];
            _chunk128 = new float[128 * channels];
            _chunk32 = new float[32 * channels];
            _chunk8 = new float[8 * channels];
            _chunk1 = new float[channels];
        }

        private void DrainMicrophone()
        {
            if (_micClip == null || _clipSamples <= 0) return;
            int pos = Microphone.GetPosition(_activeMicDevice);
            if (pos < 0) return;
            // While unfocused, the cursor jumps to the write position so stale audio is skipped
            // rather than sent after refocus.
            if (!Application.isFocused) { _micReadPos = pos; return; }

            int available = pos - _micReadPos;
            // Wrap example: with 144000 samples, a read position of 143900 and a write position of
            // 100 give -143800 + 144000 = 200 frames available.
            if (available < 0) available += _clipSamples;
            if (available <= 0) return;

            // A backlog over a quarter second is cut to the newest tenth of a second. At 48 kHz,
            // more than 12000 frames keeps only the last 4800.
            int maxBacklog = _activeMicRate / 4;
            if (available > maxBacklog)
            {
                int keep = _activeMicRate / 10;
                _micReadPos = pos - keep;
                if (_micReadPos < 0) _micReadPos += _clipSamples;
                available = keep;
            }

            bool newSamples = false;
            while (available > 0)
            {
                // A chunk never crosses the clip's end. The largest fitting power-of-two chunk is
                // taken, so 700 frames go as 512, 128, 32, 8, 8, 8, then four single frames.
                int frames = _clipSamples - _micReadPos;
                if (frames > available) frames = available;

                int chunkFrames;
                float[] chunk;
                if (frames >= 512) { chunkFrames = 512; chunk = _chunk512; }
                else if (frames >= 128) { chunkFrames = 128; chunk = _chunk128; }
                else if (frames >= 32) { chunkFrames = 32; chunk = _chunk32; }
                else if (frames >= 8) { chunkFrames = 8; chunk = _chunk8; }
                else { chunkFrames = 1; chunk = _chunk1; }

                // A failed GetData stops this drain; the cursor stays put and the frames are
                // retried next tick.
                if (!_micClip.GetData(chunk, _micReadPos)) break;
                _worker.PushMicrophoneSamples(chunk, chunkFrames, _micChannels, false);
                newSamples = true;
                _micReadPos += chunkFrames;
                if (_micReadPos >= _clipSamples) _micReadPos -= _clipSamples;
                available -= chunkFrames;
            }

            // The worker is woken once per drain, and only if samples were pushed.
            if (newSamples) _worker.Wake();
        }

        private void StopMicrophone()
        {
            // Microphone.End is called only for a started mic, and the clip is destroyed
            // separately. _micError is left untouched.
            if (_micStarted)
            {
                try { Microphone.End(_activeMicDevice); } catch { }
            }
            if (_micClip != null)
            {
                try { UnityEngine.Object.Destroy(_micClip); } catch { }
                _micClip = null;
            }
            _micStarted = false;
            _activeMicDevice = null;
            _clipSamples = 0;
            _micReadPos = 0;
        }

        private void DrainOutboundToNetwork()
        {
            uint sequence = 0;
            byte flags;
            int length;
            while (_worker.TryDequeueOutbound(ref sequence, out flags, _outMsg.Buffer, out length))
            {
                // Frames are still dequeued when unconnected and simply dropped, so the queue
                // never builds up.
                if (_net == null) continue;
                if (_net.State != LinkState.Connected) continue;

                _outMsg.SpeakerNetId = _net.MyNetId;
                // The worker's sequence is passed by ref and truncated to 16 bits for the wire.
                _outMsg.Sequence = (ushort)sequence;
                _outMsg.Flags = flags;
                _outMsg.Length = length;
                bool shout = (flags & 0x01) != 0;
                bool end = (flags & 0x04) != 0 && length == 0;
                // The host relays its own frames through the same distance filter, with no source
                // peer. Clients broadcast unreliably and leave filtering to the host.
                if (_net.Role == Role.Host)
                {
                    _relaySpeakerNetId = _net.MyNetId;
                    _relayShout = shout;
                    _relayIsEndMarker = end;
                    _net.RelayVoiceToNearbyPeers(_outMsg, null, _relayFilterPredicate);
                }
                else
                {
                    _net.Broadcast(_outMsg, DeliveryMethod.Unreliable);
                }
            }
        }

        private bool RelayDistanceFilter(uint targetId)
        {
            // End markers use a plain range with 15 m of slack, 85 m normal or 150 m shout, and
            // are never counted as drops. Audio frames use the counted 70/135 m cutoff.
            if (_relayIsEndMarker)
            {
                const float postEndRelaySlack = 15f;
                const float shoutRelayRange = 135f;
                const float normalRelayRange = 70f;
                float finiteEndRange = (_relayShout ? shoutRelayRange : normalRelayRange) + postEndRelaySlack;
                return IsWithinRange(_relaySpeakerNetId, targetId, finiteEndRange);
            }
            return IsWithinCutoff(_relaySpeakerNetId, targetId, _relayShout, true);
        }

        private void DiscardOutbound()
        {
            // Drains the worker's outbound queue and drops every frame.
            uint seq = 0; byte flags; int len;
            while (_worker.TryDequeueOutbound(ref seq, out flags, _outMsg.Buffer, out len)) {}
        }

        private bool IsWithinRange(uint speakerNetId, uint listenerNetId, float maxRange)
        {
            // Distances use real positions, not the virtual voice origins. A missing position for
            // either side counts as out of range.
            if (_players == null) return false;
            if (!TryGetRealOrigin(speakerNetId, false, out Vector3 speakerReal)) return false;
            if (!TryGetRealOrigin(listenerNetId, true, out Vector3 listenerReal)) return false;
            return (speakerReal - listenerReal).sqrMagnitude <= maxRange * maxRange;
        }

        private bool IsWithinCutoff(uint speakerNetId, uint listenerNetId, bool shout, bool countDropOnRelay)
        {
            if (_players == null) return false;
            if (!TryGetRealOrigin(speakerNetId, false, out Vector3 speakerReal)) return false;
            if (!TryGetRealOrigin(listenerNetId, true, out Vector3 listenerReal)) return false;

            // The cutoff is 70 m, or 135 m for shouts, compared squared. Only a real out-of-range
            // result increments a drop counter; missing positions return false without counting.
            float cutoff = shout ? 135f : 70f;
            bool inside = (speakerReal - listenerReal).sqrMagnitude <= cutoff * cutoff;
            if (!inside)
            {
                if (countDropOnRelay) RelayDroppedDistance++;
                else InboundDroppedDistance++;
            }
            return inside;
        }

        private bool TryGetRealOrigin(uint netId, bool asListener, out Vector3 realPos)
        {
            // For the local player, the speaker side uses the mouth position and the listener side
            // the ear position; every other NetId uses its remote voice position.
            if (_net != null && netId == _net.MyNetId)
            {
                if (!asListener)
                    return _players.TryGetLocalSpeakerRealPos(out realPos);
                return _players.TryGetLocalListenerRealPos(out realPos);
            }
            return _players.TryGetRemoteVoiceRealPos(netId, out realPos);
        }

        private void UpdateLoopbackSpeaker(float masterVolume, bool listenerUnderwater)
        {
            // The loopback speaker exists only during a mic test and is disposed as soon as the
            // test ends.
            if (!MicTestActive)
            {
                if (_loopbackSpeaker != null) { _loopbackSpeaker.Dispose(); _loopbackSpeaker = null; }
                return;
            }
            if (_loopbackSpeaker == null)
            {
                // The loopback peer is created lazily under uint.MaxValue, the id SetMicTest later
                // removes from the worker.
                VoicePeerAudio peer = _worker.GetOrCreatePeerAudio(uint.MaxValue);
                _loopbackSpeaker = new VoiceSpeaker(uint.MaxValue, peer, true);
            }
            // The volume is clamped to 0.25 to 2, so a test stays audible even with crew voice at
            // 0. The speaker is non-positional at the origin and always audible.
            float loopbackVolume = Mathf.Clamp(masterVolume, 0.25f, 2f);
            _loopbackSpeaker.ApplyState(Vector3.zero, true, true, false, loopbackVolume, listenerUnderwater);
        }

        private void UpdateRemoteSpeakers(bool enabled, bool inSession, float masterVolume, bool listenerUnderwater)
        {
            // Leaving the session tears everything down once; later calls find no speakers and
            // only zero the count.
            if (!inSession)
            {
                if (_speakers.Count > 0) StopSession();
                ActiveSpeakersCount = 0;
                return;
            }

            SessionMemberInfo[] members = _net.RosterRaw;
            for (int i = 0; i < members.Length; i++)
            {
                SessionMemberInfo member = members[i];
                // Speakers are created only for ready members other than self and id 0.
                if (member.NetId == 0 || member.NetId == _net.MyNetId) continue;
                if (member.State != MemberJoinState.Ready) continue;
                if (_speakers.ContainsKey(member.NetId)) continue;

                VoicePeerAudio peer = _worker.GetOrCreatePeerAudio(member.NetId);
                _speakers[member.NetId] = new VoiceSpeaker(member.NetId, peer, false);
            }

            // Pruning removes only NetIds missing from the roster entirely; a member that drops
            // out of Ready keeps its speaker.
            _pruneScratch.Clear();
            foreach (uint netId in _speakers.Keys)
            {
                bool found = false;
                for (int j = 0; j < members.Length; j++)
                    if (members[j].NetId == netId) { found = true; break; }
                if (!found) _pruneScratch.Add(netId);
            }
            for (int i = 0; i < _pruneScratch.Count; i++) OnPeerRemoved(_pruneScratch[i]);

            Vector3 localListenerRealPos = Vector3.zero;
            bool hasLocalListenerPos = _players != null && _players.TryGetLocalListenerRealPos(out localListenerRealPos);
            float now = Time.unscaledTime;
            const float normalIconSpeakingRange = 55f;
            const float shoutIconSpeakingRange = 120f;
            int activeCount = 0;

            foreach (KeyValuePair<uint, VoiceSpeaker> kv in _speakers)
            {
                uint netId = kv.Key;
                VoiceSpeaker speaker = kv.Value;
                Vector3 voicePos = Vector3.zero;
                Vector3 realPos = Vector3.zero;
                bool hasVirtualPos = _players != null && _players.TryGetRemoteVoiceOrigin(netId, out voicePos);
                bool hasRealPos = _players != null && _players.TryGetRemoteVoiceRealPos(netId, out realPos);
                byte flags = (byte)speaker.Peer.LatestFlags;
                bool packetShout = (flags & 0x01) != 0;
                bool burstShout = speaker.Peer.BurstActive && !packetShout;
                bool memberHold = !burstShout && _peerShoutUntil.TryGetValue(netId, out float until) && now < until;
                bool shoutActive = packetShout || memberHold;
                // The icon range is 55 m, or 120 m while shouting, measured between real
                // positions. All three positions must be known, or the speaker is not audible.
                float iconRange = shoutActive ? shoutIconSpeakingRange : normalIconSpeakingRange;
                bool inRange = hasVirtualPos && hasLocalListenerPos && hasRealPos &&
                    (realPos - localListenerRealPos).sqrMagnitude < iconRange * iconRange;
                VoicePrefsStore.Entry prefs = GetPeerPrefsCached(netId);
                // When hearing is disabled, volume is forced to 0, so the speaker is inaudible
                // regardless of prefs.
                float peerVolume = enabled ? masterVolume * prefs.Volume : 0f;
                bool audible = enabled && !prefs.Muted && inRange && peerVolume > 0.005f;
                speaker.ApplyState(voicePos, hasVirtualPos, audible, shoutActive, peerVolume, listenerUnderwater);
                // Silenced peers lose shout and sequence state, so stale holds do not return when
                // they become audible again.
                if (!enabled || prefs.Muted || peerVolume <= 0.005f)
                {
                    _peerShoutUntil.Remove(netId);
                    _peerLatestAudioSeq.Remove(netId);
                }
                if (!audible || speaker.IsVirtualized) _speakingHoldUntil.Remove(netId);

                // A level above 0.04 refreshes a 0.18 s speaking hold. After that, the hold alone
                // keeps counting the peer as active while it stays audible and not virtualized.
                if (audible && speaker.IsPlaying && VoiceAvatarVisuals.NormalizeSpeakingLevel(speaker.Peer.SpeakingLevel) > 0.04f)
                {
                    _speakingHoldUntil[netId] = now + 0.18f;
                    activeCount++;
                }
                else if (_speakingHoldUntil.TryGetValue(netId, out float holdUntil) && now < holdUntil &&
                         audible && !speaker.IsVirtualized)
                {
                    activeCount++;
                }
            }

            ActiveSpeakersCount = activeCount;
        }

        public void Dispose()
        {
            if (_disposed) return;
            // StopSession runs before _disposed is set, because it returns early once the object
            // is disposed.
            StopSession();
            _disposed = true;
            MicTestActive = false;
            if (_net != null) _net.OnRosterChanged -= OnRosterChanged;
            AudioSettings.OnAudioConfigurationChanged -= OnAudioConfigurationChanged;
            if (_loopbackSpeaker != null) { _loopbackSpeaker.Dispose(); _loopbackSpeaker = null; }
            StopMicrophone();
            _worker.Dispose();
        }

        /// <summary>
        /// Last accepted frame sequence per peer and the unscaled time it was accepted, fed back
        /// into IsAudioSeqNewest.
        /// </summary>
        private struct PeerAudioSeqState
        {
            public ushort Seq;
            public float LastAt;
        }
    }
}
