/*
 * Runs a background voice pipeline between the game thread, the network layer and per-peer
 * playback rings. Microphone samples pushed into a capture ring are resampled to 48000 Hz, cut
 * into 960-sample frames, high-passed, gain-adjusted, denoised or gated, judged for speech and
 * encoded, and the encoded frames land in a lock-free outbound ring that the caller drains with
 * TryDequeueOutbound. Packets handed in through EnqueueInbound pass through an inbound ring into a
 * per-speaker jitter buffer and decoder, and the decoded audio is resampled into that speaker's
 * VoicePeerAudio playback ring. Peers are registered under peerLock in sharedPeers, and the worker
 * builds matching entries in workerPeers that own the native decoders. Start launches the loop;
 * Dispose stops it, and native handles are freed once, either when the loop exits or by Dispose
 * when no thread was started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace SailwindCoop.Voice
{
    internal sealed class VoiceWorker : IDisposable
    {
        /// <summary>
        /// Peer id reserved for hearing one's own voice: frames encoded while LoopbackEnabled is
        /// set are pushed straight into the jitter buffer of the worker peer under this id, so
        /// GetOrCreatePeerAudio(LoopbackNetId) must have been called for loopback to be heard.
        /// </summary>
        public const uint LoopbackNetId = 0xFFFFFFFFu;

        /// <summary>
        /// Other threads write these flags at any time and the worker reads them on each frame;
        /// volatile makes each read see the latest value, but several flags are not read together
        /// as one snapshot.
        /// </summary>
        public volatile bool TransmitNetwork;
        public volatile bool LoopbackEnabled;
        /// <summary>
        /// In push-to-talk mode network frames go out only while PushToTalkHeld or ShoutActive is
        /// set; otherwise the speech probability compared against VadThreshold decides, followed by
        /// a hangover.
        /// </summary>
        public volatile bool PushToTalkMode = true;
        public volatile bool PushToTalkHeld;
        public volatile bool ShoutActive;
        public volatile bool SpeakerUnderwater;
        public volatile bool NoiseSuppressionEnabled = true;
        /// <summary>
        /// MicGain is clamped to 0.1 to 3.5 on each frame and VadThreshold to 0.05 to 0.95; NaN or
        /// infinity fall back to 1 and 0.45.
        /// </summary>
        public volatile float MicGain = 1f;
        public volatile float VadThreshold = 0.45f;
        /// <summary>
        /// Meters written by the worker: LastInputLevel is the processed frame RMS times 2.5
        /// clamped to 0..1, LastVadProb the latest speech probability, IsTransmitting whether a
        /// burst is in progress.
        /// </summary>
        public volatile float LastInputLevel;
        public volatile float LastVadProb;
        public volatile bool IsTransmitting;
        public volatile bool UsingNativeRnnoise;
        /// <summary>
        /// Raised with Interlocked.Increment on the worker: TxFrames per encoded frame, RxFrames
        /// per normal decode, FecRecovered per decode with the FEC option, PlcFrames per DecodePlc
        /// frame.
        /// </summary>
        public long TxFrames;
        public long RxFrames;
        public long FecRecovered;
        public long PlcFrames;

        /// <summary>
        /// Ready depends only on the encoder handle, so it is false after a failed creation (see
        /// EncoderError) and after cleanup zeroes the handle.
        /// </summary>
        public bool Ready { get { return encoder != IntPtr.Zero; } }
        public string EncoderError { get; private set; } = "";

        /// <summary>
        /// Mono capture buffer written by the microphone side and read by the worker; clears
        /// requested from any thread are applied by the worker through ConsumeClearIfRequested.
        /// </summary>
        private readonly SpscFloatRing captureRing = new SpscFloatRing(65536);

        /// <summary>
        /// One inbound packet copied into a preallocated 240-byte buffer, so enqueuing never
        /// allocates; longer payloads are cut to 240 bytes before they get here.
        /// </summary>
        private sealed class InboundSlot
        {
            public uint SpeakerNetId;
            public ushort Sequence;
            public byte Flags;
            public int Length;
            public readonly byte[] Buffer = new byte[240];
        }

        /// <summary>
        /// Worker-only state for one remote speaker, paired with the VoicePeerAudio it feeds; the
        /// native decoder handle belongs to this object and is destroyed when the pair is pruned or
        /// the worker cleans up.
        /// </summary>
        private sealed class WorkerPeerDecoder
        {
            public readonly VoicePeerAudio Shared;
            public IntPtr Decoder;
            public readonly VoiceJitterBuffer Jitter = new VoiceJitterBuffer();
            public readonly StreamResampler OutResampler = new StreamResampler(48000, 48000);
            /// <summary>
            /// Running estimate of the decoded background level, held between 0.002 and 0.035 and
            /// reset to 0.004 whenever the decoder is reset.
            /// </summary>
            public float RxNoiseFloor = 0.004f;
            /// <summary>
            /// Times in worker-clock milliseconds of the last inbound packet, the last decoded
            /// frame, and the last observed movement of the playback ring's read index, which shows
            /// whether the audio consumer is still draining.
            /// </summary>
            public long LastPacketTickMs;
            public long LastDecodeTickMs;
            public int LastRingReadIdx;
            public long LastRingReadMoveMs;
            /// <summary>
            /// True after a decoded frame that did not end the burst; it gates the silence timeouts
            /// and idle clean-up in ProcessDecoders.
            /// </summary>
            public bool HadSpeech;

            public WorkerPeerDecoder(VoicePeerAudio shared)
            {
                Shared = shared;
            }
        }

        /// <summary>
        /// Capacities must stay powers of two because indices wrap with &amp; (capacity - 1): for
        /// 64, (63 + 1) &amp; 63 gives 0. One slot is always kept empty to tell full from empty, so
        /// the rings hold 511 and 63 entries.
        /// </summary>
        private const int InboundRingCapacity = 512;
        private const int OutboundRingCapacity = 64;
        /// <summary>
        /// Frames still sent after speech stops in voice-activation mode; 13 frames of 960 samples
        /// at 48000 Hz is 260 ms.
        /// </summary>
        private const int HangoverFrames = 13;

        private readonly InboundSlot[] inRing = new InboundSlot[InboundRingCapacity];
        private readonly OutboundVoiceFrame[] outRing = new OutboundVoiceFrame[OutboundRingCapacity];
        /// <summary>
        /// Indices are read and published with Volatile and no lock, so each ring needs exactly one
        /// producer and one consumer: the inbound ring is filled by EnqueueInbound and drained by
        /// the worker, the outbound ring the other way round.
        /// </summary>
        private int inWriteIdx;
        private int inReadIdx;
        private int outWriteIdx;
        private int outReadIdx;

        /// <summary>
        /// peerLock guards sharedPeers, which other threads change, and the worker's structural
        /// changes to workerPeers; the worker reads workerPeers without the lock elsewhere because
        /// only the worker adds or removes its entries while running.
        /// </summary>
        private readonly object peerLock = new object();
        private readonly Dictionary<uint, VoicePeerAudio> sharedPeers = new Dictionary<uint, VoicePeerAudio>();
        private readonly Dictionary<uint, WorkerPeerDecoder> workerPeers = new Dictionary<uint, WorkerPeerDecoder>();
        /// <summary>
        /// Scratch lists reused on each pass so peer synchronisation does not allocate.
        /// </summary>
        private readonly List<uint> pruneScratch = new List<uint>();
        private readonly List<KeyValuePair<uint, VoicePeerAudio>> addScratch = new List<KeyValuePair<uint, VoicePeerAudio>>();

        /// <summary>
        /// Transmit chain: resampler from the capture rate to 48000 Hz, an 80 Hz high-pass, gain
        /// control, and the RMS detector used when the native denoiser is not in use; all are reset
        /// together whenever the capture pipeline restarts.
        /// </summary>
        private readonly StreamResampler txResampler = new StreamResampler(48000, 48000);
        private readonly OnePoleHighPass txHighPass = new OnePoleHighPass(80f, 48000);
        private readonly VoiceAgcLimiter txAgc = new VoiceAgcLimiter();
        private readonly FallbackRmsVad fallbackVad = new FallbackRmsVad();
        /// <summary>
        /// Preallocated buffers: txAccum collects resampled samples until a 960-sample frame is
        /// complete, and the 480-sample pair feeds the denoiser half a frame at a time.
        /// </summary>
        private readonly float[] capScratch = new float[8192];
        private readonly float[] resampScratch = new float[8192];
        private readonly float[] txAccum = new float[16384];
        private int txAccumLen;
        private readonly float[] txFrame960 = new float[960];
        private readonly float[] rnFrame480 = new float[480];
        private readonly float[] rnScratch480 = new float[480];
        private readonly byte[] encodeScratch = new byte[240];
        private readonly float[] decodePcm960 = new float[960];
        private readonly float[] decodeResampScratch = new float[4096];

        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// captureRate is set by callers; configuredRate is the rate the worker last set its
        /// resampler to, and a mismatch makes ProcessCapture reset the resampler and drop
        /// accumulated samples.
        /// </summary>
        private volatile int captureRate = 48000;
        private volatile int configuredRate = 48000;
        private volatile int outputSampleRate = 48000;
        /// <summary>
        /// Remembers whether transmit was active on the previous pass, so the stop reset runs once
        /// instead of on every idle pass.
        /// </summary>
        private bool wasPipelineActive;

        private volatile bool running;
        private volatile bool disposed;
        private bool threadStarted;
        /// <summary>
        /// Set to 1 by the first CleanupNativeAndWake; the Interlocked.Exchange there keeps native
        /// handles from being freed twice.
        /// </summary>
        private int cleanedUp;

        private Thread thread;
        private IntPtr encoder;
        private IntPtr rnnoise;
        /// <summary>
        /// Set by ResetTxCapture from any thread and consumed with Interlocked.Exchange at the next
        /// capture pass.
        /// </summary>
        private int txResetRequested;
        /// <summary>
        /// Both counters are cast to ushort when used, so numbers wrap from 65535 to 0; loopback
        /// frames use their own counter, separate from the network numbering.
        /// </summary>
        private int txSequence;
        private int loopSequence;
        private int hangoverRemaining;
        /// <summary>
        /// wasBurstActive means any transmission is in progress, wasNetworkBurst that frames of it
        /// reached the outbound ring and no end marker has followed yet, activeBurstFlags the shout
        /// and underwater bits seen during it.
        /// </summary>
        private bool wasBurstActive;
        private bool wasNetworkBurst;
        private byte activeBurstFlags;
        private long lastBurstEndMs;
        /// <summary>
        /// A pending second copy of a network end-of-burst marker, due at pendingNetEobDueMs;
        /// pendingNetEobAllocSeq says whether it takes a fresh sequence number or reuses
        /// pendingNetEobSeq.
        /// </summary>
        private bool pendingNetEobRepeat;
        private bool pendingNetEobAllocSeq;
        private ushort pendingNetEobSeq;
        private byte pendingNetEobFlags;
        private long pendingNetEobDueMs;
        /// <summary>
        /// Added to the clock only by StepOnceForTest, so tests can move time forward without
        /// waiting.
        /// </summary>
        private long testClockOffsetMs;

        /// <summary>
        /// Loads the native library and creates the encoder and denoiser; an encoder failure is
        /// recorded in EncoderError instead of thrown, after which nothing is encoded while peers
        /// can still be decoded.
        /// </summary>
        public VoiceWorker(string explicitNativeDir = null)
        {
            // Every ring slot is allocated up front so the hot paths only copy into existing
            // objects.
            for (int i = 0; i < InboundRingCapacity; i++) inRing[i] = new InboundSlot();
            for (int i = 0; i < OutboundRingCapacity; i++) outRing[i] = new OutboundVoiceFrame();

            VoiceNative.EnsureLoaded(explicitNativeDir);
            if (!VoiceNative.CreateEncoder(out encoder, out string encErr))
            {
                EncoderError = encErr;
            }
            rnnoise = VoiceNative.CreateDenoise();
        }

        public void Start()
        {
            // Runs at most once: after Dispose, or once a thread exists, calls are ignored.
            if (disposed || running || thread != null) return;
            running = true;
            threadStarted = true;
            // A background thread never keeps the process alive on exit; it runs at above-normal
            // priority.
            thread = new Thread(WorkerLoop)
            {
                Name = "CoopVoiceWorker",
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal
            };
            thread.Start();
        }

        /// <summary>
        /// Samples already queued in each peer's ring were produced for the old rate, so every ring
        /// is cleared; the worker resets a peer's output resampler when it sees DstRate differ from
        /// the new rate.
        /// </summary>
        public void SetOutputSampleRate(int outputSampleRate)
        {
            // Non-positive rates fall back to 48000.
            int rate = outputSampleRate > 0 ? outputSampleRate : 48000;
            this.outputSampleRate = rate;
            lock (peerLock)
            {
                foreach (var pair in sharedPeers)
                {
                    pair.Value.OutputSampleRate = rate;
                    pair.Value.PlaybackRing.RequestClear();
                }
            }
        }

        /// <summary>
        /// Samples already captured belong to the previous rate and are dropped; the worker notices
        /// the new rate on its next pass and resets its resampler.
        /// </summary>
        public void SetCaptureFormat(int sampleRate)
        {
            if (disposed) return;
            int rate = sampleRate > 0 ? sampleRate : 48000;
            captureRate = rate;
            captureRing.RequestClear();
            if (running) wake.Set();
        }

        /// <summary>
        /// Asks the worker to restart transmit processing: on its next pass it closes any open
        /// burst with an end marker, then clears the accumulator and every filter stage. The meters
        /// are zeroed here at once so a display does not show stale levels meanwhile.
        /// </summary>
        public void ResetTxCapture()
        {
            captureRing.RequestClear();
            Volatile.Write(ref txResetRequested, 1);
            LastInputLevel = 0f;
            LastVadProb = 0f;
            IsTransmitting = false;
            if (running) wake.Set();
        }

        public void Wake()
        {
            if (!disposed && running) wake.Set();
        }

        /// <summary>
        /// Writes the interleaved block into the mono capture ring; passing wakeWorker false lets a
        /// caller push several blocks and wake the worker once.
        /// </summary>
        public void PushMicrophoneSamples(float[] samples, int frameCount, int channels, bool wakeWorker = true)
        {
            if (disposed || samples == null || frameCount <= 0 || channels <= 0) return;
            captureRing.WriteInterleavedToMono(samples, frameCount, channels);
            if (wakeWorker && running) wake.Set();
        }

        /// <summary>
        /// Consumer side of the outbound ring, for one thread only. A length of 0 is an
        /// end-of-burst marker carrying flag 4. If dstBuffer is shorter than the payload the copy
        /// is cut and lengthOut shrinks to match; with a null buffer lengthOut still reports the
        /// full length. The ushort sequence is widened into sequenceOut.
        /// </summary>
        public bool TryDequeueOutbound(ref uint sequenceOut, out byte flagsOut, byte[] dstBuffer, out int lengthOut)
        {
            flagsOut = 0;
            lengthOut = 0;
            int write = Volatile.Read(ref outWriteIdx);
            int read = Volatile.Read(ref outReadIdx);
            if (read == write) return false;

            var slot = outRing[read];
            sequenceOut = slot.Sequence;
            flagsOut = slot.Flags;
            lengthOut = slot.Length;
            if (lengthOut > 0 && dstBuffer != null)
            {
                int copy = lengthOut < dstBuffer.Length ? lengthOut : dstBuffer.Length;
                Array.Copy(slot.Buffer, 0, dstBuffer, 0, copy);
                lengthOut = copy;
            }
            // The read index is published last, so the worker reuses the slot only after its
            // contents were copied.
            Volatile.Write(ref outReadIdx, (read + 1) & (OutboundRingCapacity - 1));
            return true;
        }

        /// <summary>
        /// Producer side of the inbound ring, for one thread only. Id 0 is rejected, and when the
        /// ring is full the new packet is dropped rather than overwriting unread ones. Packets for
        /// ids without a worker decoder are discarded later by ProcessInbound.
        /// </summary>
        public void EnqueueInbound(uint speakerNetId, ushort sequence, byte flags, byte[] data, int length)
        {
            if (disposed || speakerNetId == 0) return;
            int write = Volatile.Read(ref inWriteIdx);
            int read = Volatile.Read(ref inReadIdx);
            int next = (write + 1) & (InboundRingCapacity - 1);
            if (next == read) return;

            var slot = inRing[write];
            slot.SpeakerNetId = speakerNetId;
            slot.Sequence = sequence;
            slot.Flags = flags;
            // Length is clamped to the slot's 240 bytes: -5 becomes 0 and 300 becomes 240.
            int len = length < 0 ? 0 : (length > 240 ? 240 : length);
            slot.Length = len;
            if (len > 0 && data != null) Array.Copy(data, 0, slot.Buffer, 0, len);
            // Published after the slot is filled, so the worker never sees a half-copied packet.
            Volatile.Write(ref inWriteIdx, next);
            if (running) wake.Set();
        }

        /// <summary>
        /// Returns the shared playback state for a peer, creating it at the current output rate;
        /// the worker builds its decoder on the next sync. Finding an existing entry also clears
        /// its removal flag.
        /// </summary>
        public VoicePeerAudio GetOrCreatePeerAudio(uint netId)
        {
            lock (peerLock)
            {
                if (sharedPeers.TryGetValue(netId, out var existing))
                {
                    existing.RemoveRequested = false;
                    return existing;
                }
                var pa = new VoicePeerAudio(netId);
                pa.OutputSampleRate = outputSampleRate;
                sharedPeers[netId] = pa;
                return pa;
            }
        }

        /// <summary>
        /// Flags the shared object as removed, mutes and clears it, and drops it from sharedPeers;
        /// the worker destroys the matching decoder on its next sync. A later GetOrCreatePeerAudio
        /// for the same id creates a new object, which the worker pairs with a fresh decoder.
        /// </summary>
        public void RemovePeer(uint netId)
        {
            lock (peerLock)
            {
                if (sharedPeers.TryGetValue(netId, out var existing))
                {
                    existing.RemoveRequested = true;
                    existing.PlaybackEnabled = 0;
                    existing.PlaybackRing.RequestClear();
                    sharedPeers.Remove(netId);
                }
            }
            if (running) wake.Set();
        }

        /// <summary>
        /// Same removal for every peer, optionally sparing the loopback entry; keys are collected
        /// first because a Dictionary cannot be changed while it is enumerated.
        /// </summary>
        public void ClearRemotePeers(bool keepLoopback)
        {
            if (disposed) return;
            lock (peerLock)
            {
                pruneScratch.Clear();
                foreach (var pair in sharedPeers)
                {
                    if (keepLoopback && pair.Key == LoopbackNetId) continue;
                    pair.Value.RemoveRequested = true;
                    pair.Value.PlaybackEnabled = 0;
                    pair.Value.PlaybackRing.RequestClear();
                    pruneScratch.Add(pair.Key);
                }
                for (int i = 0; i < pruneScratch.Count; i++) sharedPeers.Remove(pruneScratch[i]);
            }
            if (running) wake.Set();
        }

        /// <summary>
        /// Runs one pass of the loop on the calling thread with a shifted clock, always including a
        /// decode pass; it touches the same unlocked worker state as the thread, so only one of the
        /// two may run at a time.
        /// </summary>
        internal void StepOnceForTest(long advanceMs = 0)
        {
            if (advanceMs > 0) testClockOffsetMs += advanceMs;
            long now = clock.ElapsedMilliseconds + testClockOffsetMs;
            SyncPeerDecoders(now);
            ProcessCapture(now);
            ProcessInbound(now);
            ProcessDecoders(now);
        }

        /// <summary>
        /// Wakes on any Set or after 10 ms, runs sync, capture and inbound work each time, and
        /// paces decoding to one pass per 20 ms of clock.
        /// </summary>
        private void WorkerLoop()
        {
            try
            {
                long lastDecodeWork = clock.ElapsedMilliseconds;
                while (running)
                {
                    wake.WaitOne(10);
                    if (!running) break;
                    long now = clock.ElapsedMilliseconds;
                    SyncPeerDecoders(now);
                    ProcessCapture(now);
                    ProcessInbound(now);

                    // Catch-up: with a 60 ms gap three passes run and lastDecodeWork catches up
                    // exactly; with a 300 ms gap one pass runs, the remaining 280 ms exceeds 120,
                    // and lastDecodeWork jumps to now so a long stall does not set off a run of
                    // passes.
                    while (now - lastDecodeWork >= 20)
                    {
                        ProcessDecoders(now);
                        lastDecodeWork += 20;
                        if (now - lastDecodeWork > 120)
                        {
                            lastDecodeWork = now;
                            break;
                        }
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs however the loop ends, including by an exception, so native handles are
                // freed on the worker thread.
                CleanupNativeAndWake();
            }
        }

        /// <summary>
        /// Brings workerPeers in line with sharedPeers in two phases. Entries whose shared object
        /// was flagged, removed or replaced are pruned and their decoders destroyed. New shared
        /// entries are collected under the lock, decoders are created outside it, and each is
        /// stored only after checking under the lock again that its peer is still current;
        /// otherwise the new decoder is destroyed.
        /// </summary>
        private void SyncPeerDecoders(long now)
        {
            pruneScratch.Clear();
            addScratch.Clear();
            lock (peerLock)
            {
                foreach (var pair in workerPeers)
                {
                    // ReferenceEquals catches a peer removed and re-added between syncs, which
                    // keeps its id but brings a new object needing a fresh decoder.
                    if (pair.Value.Shared.RemoveRequested || !sharedPeers.TryGetValue(pair.Key, out var shared) || !ReferenceEquals(shared, pair.Value.Shared))
                    {
                        pruneScratch.Add(pair.Key);
                    }
                }
                for (int i = 0; i < pruneScratch.Count; i++)
                {
                    uint id = pruneScratch[i];
                    if (workerPeers.TryGetValue(id, out var wp))
                    {
                        if (wp.Decoder != IntPtr.Zero) VoiceNative.DestroyDecoder(wp.Decoder);
                        workerPeers.Remove(id);
                    }
                }

                foreach (var pair in sharedPeers)
                {
                    if (!pair.Value.RemoveRequested && !workerPeers.ContainsKey(pair.Key))
                    {
                        addScratch.Add(pair);
                    }
                }
            }

            for (int i = 0; i < addScratch.Count; i++)
            {
                var pair = addScratch[i];
                // A decoder that fails to create is skipped; the peer stays missing from
                // workerPeers, so the next sync tries again.
                if (!VoiceNative.CreateDecoder(out var dec, out _)) continue;
                bool stored = false;
                lock (peerLock)
                {
                    if (!pair.Value.RemoveRequested && sharedPeers.TryGetValue(pair.Key, out var current) && ReferenceEquals(current, pair.Value) && !workerPeers.ContainsKey(pair.Key))
                    {
                        workerPeers[pair.Key] = new WorkerPeerDecoder(pair.Value)
                        {
                            Decoder = dec,
                            LastPacketTickMs = now
                        };
                        stored = true;
                    }
                }
                if (!stored) VoiceNative.DestroyDecoder(dec);
            }
        }

        /// <summary>
        /// One capture pass: apply pending resets and clears, follow rate changes, close bursts
        /// when transmission stops, drain the capture ring through the resampler into 960-sample
        /// frames, and finally send any due repeat of an end marker. The stop checks run both
        /// before and after the drain because frame processing itself can open or close bursts.
        /// </summary>
        private void ProcessCapture(long now)
        {
            // An open burst is closed with an end marker before the reset; with none open and
            // network transmit off, any pending repeat is dropped.
            if (Interlocked.Exchange(ref txResetRequested, 0) != 0)
            {
                if (wasBurstActive) FlushEndOfBurst(now);
                else if (!TransmitNetwork)
                {
                    pendingNetEobRepeat = false;
                    pendingNetEobFlags = 0;
                }
                txAccumLen = 0;
                hangoverRemaining = 0;
                wasBurstActive = false;
                wasNetworkBurst = false;
                activeBurstFlags = 0;
                txResampler.Reset(configuredRate, 48000);
                txHighPass.Reset();
                txAgc.Reset();
                fallbackVad.Reset();
                VoiceNative.ResetDenoise(rnnoise);
            }

            // A clear requested on the capture ring also discards samples already accumulated,
            // since they belong to the old stream.
            if (captureRing.ConsumeClearIfRequested()) txAccumLen = 0;

            int cr = captureRate;
            if (cr != configuredRate)
            {
                configuredRate = cr;
                txResampler.Reset(cr, 48000);
                txAccumLen = 0;
            }

            // With transmission fully off an open burst is closed; with network off but loopback
            // on, the network side alone gets an empty end marker with a fresh number and no
            // repeat, and the burst goes on for loopback.
            bool wantsTx = TransmitNetwork || LoopbackEnabled;
            if (!wantsTx && wasBurstActive) FlushEndOfBurst(now);
            else if (!TransmitNetwork && wasNetworkBurst)
            {
                ushort seqNoAlloc = (ushort)(txSequence++);
                byte eobNoAlloc = (byte)(activeBurstFlags | 4);
                EnqueueOutbound(seqNoAlloc, eobNoAlloc, encodeScratch, 0);
                wasNetworkBurst = false;
                pendingNetEobRepeat = false;
                pendingNetEobFlags = 0;
            }

            // Stop reset runs once when transmission goes idle, or while stale accumulator or
            // meter values remain, so filter state does not carry into the next session.
            if (!wantsTx)
            {
                if (wasPipelineActive || txAccumLen > 0 || LastInputLevel != 0f || LastVadProb != 0f)
                {
                    wasPipelineActive = false;
                    txAccumLen = 0;
                    hangoverRemaining = 0;
                    LastInputLevel = 0f;
                    LastVadProb = 0f;
                    IsTransmitting = false;
                    txResampler.Reset(configuredRate, 48000);
                    txHighPass.Reset();
                    txAgc.Reset();
                    fallbackVad.Reset();
                    VoiceNative.ResetDenoise(rnnoise);
                }
            }
            else
            {
                wasPipelineActive = true;
            }

            // Keeps a quarter second of input at the current rate, at least 256 samples: 48000 Hz
            // gives 12000 samples, 8000 Hz gives 2000.
            int keepFrames = Math.Max(256, configuredRate / 4);
            captureRing.TrimTo(keepFrames);

            // Reads chunks of up to 1024 samples; when not transmitting they are still read and
            // thrown away so the ring keeps draining.
            int chunk = Math.Min(1024, capScratch.Length);
            while (captureRing.AvailableToRead > 0)
            {
                int readInputCount = captureRing.Read(capScratch, 0, chunk);
                if (readInputCount <= 0) break;
                if (!wantsTx) continue;

                int sIn = 0;
                int rem = readInputCount;
                while (rem > 0)
                {
                    int consumed;
                    int produced = txResampler.Process(capScratch, sIn, rem, resampScratch, resampScratch.Length, out consumed);
                    // Stops when the resampler neither consumes nor produces, so a stuck state
                    // cannot spin this loop.
                    if (consumed <= 0 && produced <= 0) break;
                    sIn += consumed;
                    rem -= consumed;
                    if (produced <= 0) continue;

                    // On overflow the oldest accumulated samples are dropped: with 16000 held and
                    // 1000 produced, 616 are shifted out so the newest audio is kept.
                    if (txAccumLen + produced > txAccum.Length)
                    {
                        int drop = (txAccumLen + produced) - txAccum.Length;
                        if (drop >= txAccumLen) txAccumLen = 0;
                        else
                        {
                            Array.Copy(txAccum, drop, txAccum, 0, txAccumLen - drop);
                            txAccumLen -= drop;
                        }
                    }
                    Array.Copy(resampScratch, 0, txAccum, txAccumLen, produced);
                    txAccumLen += produced;

                    // Each full frame is copied into txFrame960 and the remainder shifted down
                    // before ProcessTxFrame960 runs on it.
                    while (txAccumLen >= 960)
                    {
                        Array.Copy(txAccum, 0, txFrame960, 0, 960);
                        int remain = txAccumLen - 960;
                        if (remain > 0) Array.Copy(txAccum, 960, txAccum, 0, remain);
                        txAccumLen = remain;
                        ProcessTxFrame960(now);
                    }
                }
            }

            // Repeats the stop handling for burst state changed while frames were processed.
            if (!(TransmitNetwork || LoopbackEnabled) && wasBurstActive) FlushEndOfBurst(now);
            else if (!TransmitNetwork && wasNetworkBurst)
            {
                ushort seqNoAlloc = (ushort)(txSequence++);
                byte eobNoAlloc = (byte)(activeBurstFlags | 4);
                EnqueueOutbound(seqNoAlloc, eobNoAlloc, encodeScratch, 0);
                wasNetworkBurst = false;
                pendingNetEobRepeat = false;
                pendingNetEobFlags = 0;
            }

            if (!wantsTx)
            {
                if (wasPipelineActive || txAccumLen > 0 || LastInputLevel != 0f || LastVadProb != 0f)
                {
                    wasPipelineActive = false;
                    txAccumLen = 0;
                    hangoverRemaining = 0;
                    LastInputLevel = 0f;
                    LastVadProb = 0f;
                    IsTransmitting = false;
                    txResampler.Reset(configuredRate, 48000);
                    txHighPass.Reset();
                    txAgc.Reset();
                    fallbackVad.Reset();
                    VoiceNative.ResetDenoise(rnnoise);
                }
            }
            else
            {
                wasPipelineActive = true;
            }

            // The repeat of a network end marker follows the first copy by 20 ms, giving a
            // receiver a second chance to see the burst end; a new burst or network transmit
            // turning off cancels it.
            if (pendingNetEobRepeat)
            {
                if (wasBurstActive || !TransmitNetwork)
                {
                    pendingNetEobRepeat = false;
                    pendingNetEobFlags = 0;
                }
                else if (now - pendingNetEobDueMs >= 0)
                {
                    pendingNetEobRepeat = false;
                    // Markers scheduled by EmitEncodedFrame take a new sequence number here; those
                    // from FlushEndOfBurst reuse the number already sent.
                    ushort eobSeq = pendingNetEobAllocSeq ? (ushort)(txSequence++) : pendingNetEobSeq;
                    EnqueueOutbound(eobSeq, (byte)(pendingNetEobFlags | 4), encodeScratch, 0);
                    pendingNetEobAllocSeq = false;
                    pendingNetEobFlags = 0;
                }
            }
        }

        /// <summary>
        /// Processes one 20 ms frame at 48000 Hz: high-pass, clamped mic gain, then either the
        /// native denoiser on two 480-sample halves or the RMS detector with a soft gate, then
        /// metering, gain control and the choice to send, continue a hangover or close the burst.
        /// </summary>
        private void ProcessTxFrame960(long now)
        {
            // The native denoiser is used only when suppression is on, fallback is not forced, the
            // library is ready and a handle exists; otherwise the fallback detector supplies the
            // speech probability.
            bool useRn = NoiseSuppressionEnabled && !VoiceNative.ForceFallbackGate && VoiceNative.RnnoiseReady && rnnoise != IntPtr.Zero;
            UsingNativeRnnoise = useRn;

            txHighPass.ProcessInPlace(txFrame960, 960);
            float mg = MicGain;
            if (float.IsNaN(mg) || float.IsInfinity(mg)) mg = 1f;
            else if (mg < 0.1f) mg = 0.1f;
            else if (mg > 3.5f) mg = 3.5f;
            for (int i = 0; i < 960; i++) txFrame960[i] *= mg;

            float vadProb;
            if (useRn)
            {
                Array.Copy(txFrame960, 0, rnFrame480, 0, 480);
                float p0 = VoiceNative.ProcessDenoiseFrame480(rnnoise, rnFrame480, rnScratch480);
                Array.Copy(rnFrame480, 0, txFrame960, 0, 480);
                Array.Copy(txFrame960, 480, rnFrame480, 0, 480);
                float p1 = VoiceNative.ProcessDenoiseFrame480(rnnoise, rnFrame480, rnScratch480);
                Array.Copy(rnFrame480, 0, txFrame960, 480, 480);
                // The frame's speech probability is the larger of its two halves.
                vadProb = p0 > p1 ? p0 : p1;
            }
            else
            {
                float rms0;
                vadProb = fallbackVad.Evaluate(txFrame960, 960, out rms0);
                if (NoiseSuppressionEnabled)
                {
                    // Soft gate: gain runs from 0.08 at probability 0 to 1 at probability 1, so
                    // 0.5 gives 0.54; near 1 the multiply is skipped.
                    float gain = 0.08f + (0.92f * vadProb);
                    if (gain < 0.999f)
                    {
                        for (int i = 0; i < 960; i++) txFrame960[i] *= gain;
                    }
                }
            }

            double sumSq = 0d;
            for (int i = 0; i < 960; i++)
            {
                float v = txFrame960[i];
                sumSq += v * v;
            }
            float rms = (float)Math.Sqrt(sumSq / 960d);
            // An RMS of 0.2 reads as 0.5, and 0.4 or more reads as full scale.
            LastInputLevel = Mathf.Clamp01(rms * 2.5f);
            LastVadProb = vadProb;

            float rawThr = VadThreshold;
            if (float.IsNaN(rawThr) || float.IsInfinity(rawThr)) rawThr = 0.45f;
            else if (rawThr < 0.05f) rawThr = 0.05f;
            else if (rawThr > 0.95f) rawThr = 0.95f;
            bool speech = vadProb >= rawThr;
            // Gain control runs on every frame and is told whether it counts as speech, whatever
            // the push-to-talk state.
            txAgc.Process(txFrame960, 960, speech);

            bool sendSpeech = false;
            if (TransmitNetwork || LoopbackEnabled)
            {
                // Loopback alone sends every frame in push-to-talk mode and speech frames
                // otherwise; with network transmit, push-to-talk needs the key or shout and voice
                // activation needs the threshold.
                if (LoopbackEnabled && !TransmitNetwork) sendSpeech = PushToTalkMode || speech;
                else if (PushToTalkMode) sendSpeech = PushToTalkHeld || ShoutActive;
                else sendSpeech = speech;
            }

            if (sendSpeech)
            {
                // Each sent frame refills the hangover and cancels a pending repeat marker, since
                // the burst continues.
                hangoverRemaining = HangoverFrames;
                pendingNetEobRepeat = false;
                pendingNetEobFlags = 0;
                // The encoder is reset only when a new burst starts more than 120 ms after the
                // last one ended, so closely spaced bursts keep encoder state.
                if (!wasBurstActive && (now - lastBurstEndMs) > 120)
                {
                    VoiceNative.ResetEncoder(encoder);
                }
                wasBurstActive = true;
                activeBurstFlags = CurrentTxBaseFlags();
                IsTransmitting = true;
                EmitEncodedFrame(txFrame960, false, activeBurstFlags, now);
                return;
            }

            // Voice activation only: up to 13 more frames are encoded after speech stops, and the
            // last is flagged as end of burst and closes the burst here.
            if (!PushToTalkMode && hangoverRemaining > 0 && (TransmitNetwork || LoopbackEnabled))
            {
                activeBurstFlags |= CurrentTxBaseFlags();
                hangoverRemaining--;
                bool eob = hangoverRemaining == 0;
                byte burstFlags = activeBurstFlags;
                if (eob)
                {
                    wasBurstActive = false;
                    activeBurstFlags = 0;
                    lastBurstEndMs = now;
                    IsTransmitting = false;
                }
                EmitEncodedFrame(txFrame960, eob, burstFlags, now);
                return;
            }

            // A push-to-talk release, or any burst still open with no hangover left, is closed
            // with a separate empty end marker.
            if (wasBurstActive) FlushEndOfBurst(now);
            else IsTransmitting = false;
        }

        /// <summary>
        /// Flag bits: 1 for shout, 2 for underwater; end-of-burst markers add bit 4.
        /// </summary>
        private byte CurrentTxBaseFlags()
        {
            byte flags = 0;
            if (ShoutActive) flags |= 1;
            if (SpeakerUnderwater) flags |= 2;
            return flags;
        }

        /// <summary>
        /// Closes the current burst with an empty packet flagged 4 plus the burst's flags. The
        /// network gets it only if the burst reached the network, and a repeat with the same
        /// sequence number is scheduled while network transmit is on; the loopback peer gets it in
        /// its jitter buffer so its playback ends too. A sequence number is taken even when neither
        /// side gets a copy.
        /// </summary>
        private void FlushEndOfBurst(long now)
        {
            bool wasNet = wasNetworkBurst;
            byte eobFlags = (byte)(activeBurstFlags | 4);
            hangoverRemaining = 0;
            wasBurstActive = false;
            wasNetworkBurst = false;
            activeBurstFlags = 0;
            lastBurstEndMs = now;
            IsTransmitting = false;
            ushort eobSeq = (ushort)(txSequence++);

            if (wasNet)
            {
                EnqueueOutbound(eobSeq, eobFlags, encodeScratch, 0);
                if (TransmitNetwork)
                {
                    pendingNetEobRepeat = true;
                    pendingNetEobAllocSeq = false;
                    pendingNetEobSeq = eobSeq;
                    pendingNetEobFlags = eobFlags;
                    pendingNetEobDueMs = now + 20;
                }
                else
                {
                    pendingNetEobRepeat = false;
                    pendingNetEobAllocSeq = false;
                    pendingNetEobFlags = 0;
                }
            }

            WorkerPeerDecoder loopback;
            if (LoopbackEnabled && workerPeers.TryGetValue(LoopbackNetId, out loopback))
            {
                ushort loopEobSeq = (ushort)(loopSequence++);
                loopback.Jitter.Push(loopEobSeq, eobFlags, encodeScratch, 0);
                loopback.LastPacketTickMs = now;
            }
        }

        /// <summary>
        /// Encodes one frame and routes it. Failed encodes and results over 240 bytes are dropped
        /// without taking a sequence number. With network transmit on, the frame goes to the
        /// outbound ring, and a frame that ends the burst schedules a repeat marker with a fresh
        /// number. With it off but a network burst still open, only an empty end marker is sent.
        /// Loopback gets each frame under its own numbering.
        /// </summary>
        private void EmitEncodedFrame(float[] pcm960, bool endOfBurst, byte baseFlags, long now)
        {
            if (encoder == IntPtr.Zero) return;
            int encLen = VoiceNative.EncodeFloat(encoder, pcm960, encodeScratch, encodeScratch.Length);
            if (encLen <= 0 || encLen > 240) return;

            ushort seq = (ushort)(txSequence++);
            byte flags = endOfBurst ? (byte)(baseFlags | 4) : baseFlags;
            Interlocked.Increment(ref TxFrames);

            if (TransmitNetwork)
            {
                EnqueueOutbound(seq, flags, encodeScratch, encLen);
                // A frame that ends the burst closes the network burst, so no further marker is
                // owed.
                wasNetworkBurst = !endOfBurst;
                if (endOfBurst)
                {
                    pendingNetEobRepeat = true;
                    pendingNetEobAllocSeq = true;
                    pendingNetEobFlags = baseFlags;
                    pendingNetEobDueMs = now + 20;
                }
            }
            else if (wasNetworkBurst)
            {
                ushort eobSeq = (ushort)(txSequence++);
                EnqueueOutbound(eobSeq, (byte)(baseFlags | 4), encodeScratch, 0);
                wasNetworkBurst = false;
                pendingNetEobRepeat = false;
                pendingNetEobFlags = 0;
            }

            WorkerPeerDecoder loopback;
            if (LoopbackEnabled && workerPeers.TryGetValue(LoopbackNetId, out loopback))
            {
                ushort localSeq = (ushort)(loopSequence++);
                loopback.Jitter.Push(localSeq, flags, encodeScratch, encLen);
                loopback.LastPacketTickMs = now;
            }
        }

        /// <summary>
        /// Producer side of the outbound ring, called only by the worker; when the consumer is 63
        /// entries behind, new packets are dropped.
        /// </summary>
        private void EnqueueOutbound(ushort seq, byte flags, byte[] data, int len)
        {
            int write = Volatile.Read(ref outWriteIdx);
            int read = Volatile.Read(ref outReadIdx);
            int next = (write + 1) & (OutboundRingCapacity - 1);
            if (next == read) return;

            var o = outRing[write];
            o.Sequence = seq;
            o.Flags = flags;
            o.Length = len;
            if (len > 0 && data != null) Array.Copy(data, 0, o.Buffer, 0, len);
            Volatile.Write(ref outWriteIdx, next);
        }

        /// <summary>
        /// Drains each pending inbound packet into its speaker's jitter buffer. Packets for unknown
        /// ids are skipped; a packet for a muted peer resets its jitter buffer instead of being
        /// kept.
        /// </summary>
        private void ProcessInbound(long now)
        {
            while (true)
            {
                int write = Volatile.Read(ref inWriteIdx);
                int read = Volatile.Read(ref inReadIdx);
                if (read == write) break;

                var slot = inRing[read];
                WorkerPeerDecoder wp;
                if (workerPeers.TryGetValue(slot.SpeakerNetId, out wp))
                {
                    if (wp.Shared.PlaybackEnabled != 0)
                    {
                        wp.Jitter.Push(slot.Sequence, slot.Flags, slot.Buffer, slot.Length);
                        wp.LastPacketTickMs = now;
                    }
                    else
                    {
                        wp.Jitter.Reset();
                    }
                }
                Volatile.Write(ref inReadIdx, (read + 1) & (InboundRingCapacity - 1));
            }
        }

        /// <summary>
        /// Decodes at most one or two frames per peer per pass into the playback ring, and handles
        /// muted peers, silence timeouts, the speaking level and end-of-burst resets.
        /// </summary>
        private void ProcessDecoders(long now)
        {
            foreach (var pair in workerPeers)
            {
                var rp = pair.Value;
                if (rp.Decoder == IntPtr.Zero) continue;
                // Muted peer: everything is reset once, and the guard keeps later passes from
                // repeating it while nothing new arrives.
                if (rp.Shared.PlaybackEnabled == 0)
                {
                    if (rp.HadSpeech || rp.Jitter.BufferedFrames > 0 || rp.Shared.SpeakingLevel > 0f || rp.Shared.LatestFlags != 0)
                    {
                        rp.Jitter.Reset();
                        VoiceNative.ResetDecoder(rp.Decoder);
                        rp.RxNoiseFloor = 0.004f;
                        rp.OutResampler.Reset(48000, rp.Shared.OutputSampleRate);
                        rp.Shared.PlaybackRing.RequestClear();
                        rp.Shared.SpeakingLevel = 0f;
                        rp.Shared.BurstActive = false;
                        rp.Shared.LatestFlags = 0;
                        rp.HadSpeech = false;
                    }
                    continue;
                }

                if (rp.OutResampler.DstRate != rp.Shared.OutputSampleRate)
                {
                    rp.OutResampler.Reset(48000, rp.Shared.OutputSampleRate);
                }

                // Movement of the ring's raw read index shows whether the audio consumer is still
                // pulling samples.
                int ringReadIdx = rp.Shared.PlaybackRing.RawReadIndex;
                if (ringReadIdx != rp.LastRingReadIdx)
                {
                    rp.LastRingReadIdx = ringReadIdx;
                    rp.LastRingReadMoveMs = now;
                }

                // Silence since the last packet: after 160 ms with nothing buffered, a burst in
                // progress is closed; after 220 ms, a jitter buffer still reporting Buffering with
                // frames in it gets FlushStrandedBurst; after 600 ms an empty initialized buffer
                // with no burst is reset.
                long silenceMs = now - rp.LastPacketTickMs;
                if (silenceMs > 160 && rp.Jitter.BufferedFrames == 0 && rp.HadSpeech)
                {
                    rp.Jitter.Reset();
                    VoiceNative.ResetDecoder(rp.Decoder);
                    rp.RxNoiseFloor = 0.004f;
                    rp.OutResampler.Reset(48000, rp.Shared.OutputSampleRate);
                    rp.Shared.SpeakingLevel = 0f;
                    rp.Shared.BurstActive = false;
                    rp.Shared.LatestFlags = 0;
                    rp.HadSpeech = false;
                }
                else if (silenceMs > 220 && rp.Jitter.Buffering && rp.Jitter.BufferedFrames > 0)
                {
                    rp.Jitter.FlushStrandedBurst();
                }
                else if (silenceMs > 600 && !rp.HadSpeech && rp.Jitter.BufferedFrames == 0 && rp.Jitter.IsInitialized)
                {
                    rp.Jitter.Reset();
                }

                // The ring counts as drained when empty, or when for over 200 ms nothing was
                // decoded and the consumer did not read from it.
                bool ringMotionStale = (now - rp.LastDecodeTickMs) > 200 &&
                                       (now - rp.LastRingReadMoveMs) > 200;
                bool ringDrained = rp.Shared.PlaybackRing.AvailableToRead == 0 || ringMotionStale;
                // Idle peer with a drained ring: leftover samples and the indicators are cleared,
                // each written only when it differs.
                if (!rp.HadSpeech && rp.Jitter.BufferedFrames == 0 && ringDrained)
                {
                    if (rp.Shared.PlaybackRing.AvailableToRead > 0) rp.Shared.PlaybackRing.RequestClear();
                    if (rp.Shared.LatestFlags != 0) rp.Shared.LatestFlags = 0;
                    if (rp.Shared.SpeakingLevel != 0f) rp.Shared.SpeakingLevel = 0f;
                    if (rp.Shared.BurstActive) rp.Shared.BurstActive = false;
                }

                // With more than 5 frames buffered and less than a floor of audio queued, two
                // frames are decoded this pass. The floor is a twelfth of a second with an
                // 800-sample minimum: 4000 samples at 48000 Hz.
                int burstFloorFrames = Math.Max(800, rp.Shared.OutputSampleRate / 12);
                int decodeBudget = (rp.Jitter.BufferedFrames > 5 && rp.Shared.PlaybackRing.AvailableToRead < burstFloorFrames) ? 2 : 1;
                for (int b = 0; b < decodeBudget; b++)
                {
                    JitterStep step;
                    if (!rp.Jitter.PopNext(out step)) break;

                    // A silence step decodes nothing and ends this peer's pass; with ResetAfter it
                    // also closes the burst and resets the decoder.
                    if (step.Kind == JitterStepKind.Silence)
                    {
                        if (step.ResetAfter)
                        {
                            VoiceNative.ResetDecoder(rp.Decoder);
                            rp.RxNoiseFloor = 0.004f;
                            rp.OutResampler.Reset(48000, rp.Shared.OutputSampleRate);
                            rp.Shared.BurstActive = false;
                            if (rp.Shared.PlaybackRing.AvailableToRead == 0)
                            {
                                rp.Shared.SpeakingLevel = 0f;
                                rp.Shared.LatestFlags = 0;
                            }
                            rp.HadSpeech = false;
                            break;
                        }
                        else if (rp.Shared.PlaybackRing.AvailableToRead == 0 || ringMotionStale)
                        {
                            rp.Shared.SpeakingLevel = 0f;
                        }
                        break;
                    }

                    // Three decode paths, each counted separately: a normal decode of the packet,
                    // a decode with the FEC option set, or DecodePlc with no packet data.
                    int decLen;
                    if (step.Kind == JitterStepKind.DecodeNormal)
                    {
                        decLen = VoiceNative.DecodeFloat(rp.Decoder, step.Data, step.Length, decodePcm960, false);
                        Interlocked.Increment(ref RxFrames);
                    }
                    else if (step.Kind == JitterStepKind.DecodeFec)
                    {
                        decLen = VoiceNative.DecodeFloat(rp.Decoder, step.Data, step.Length, decodePcm960, true);
                        Interlocked.Increment(ref FecRecovered);
                    }
                    else
                    {
                        decLen = VoiceNative.DecodePlc(rp.Decoder, decodePcm960);
                        Interlocked.Increment(ref PlcFrames);
                    }

                    if (decLen > 0)
                    {
                        double sumSq = 0d;
                        for (int i = 0; i < decLen; i++)
                        {
                            float v = decodePcm960[i];
                            // Non-finite samples are zeroed before they reach the level math or
                            // the ring.
                            if (float.IsNaN(v) || float.IsInfinity(v)) { v = 0f; decodePcm960[i] = 0f; }
                            sumSq += v * v;
                        }
                        float rmsNow = (float)Math.Sqrt(sumSq / decLen);
                        // The floor falls quickly toward quieter frames (weight 0.2) and rises
                        // slowly for frames under 0.04 (weight 0.04); louder frames leave it
                        // alone. From 0.004, a frame at 0.002 moves it to 0.0036.
                        if (!(rp.RxNoiseFloor >= 0.002f && rp.RxNoiseFloor <= 0.035f))
                            rp.RxNoiseFloor = 0.004f;
                        if (rmsNow < rp.RxNoiseFloor)
                            rp.RxNoiseFloor = rp.RxNoiseFloor * 0.8f + rmsNow * 0.2f;
                        else if (rmsNow < 0.04f)
                            rp.RxNoiseFloor = rp.RxNoiseFloor * 0.96f + rmsNow * 0.04f;
                        if (rp.RxNoiseFloor < 0.002f) rp.RxNoiseFloor = 0.002f;
                        else if (rp.RxNoiseFloor > 0.035f) rp.RxNoiseFloor = 0.035f;
                        // Speaking level is the RMS above 1.8 times the floor, times 2.5: RMS 0.1
                        // with floor 0.004 gives (0.1 - 0.0072) * 2.5, about 0.23.
                        float excess = rmsNow - (rp.RxNoiseFloor * 1.8f);
                        if (excess < 0f) excess = 0f;
                        rp.Shared.SpeakingLevel = Mathf.Clamp01(excess * 2.5f);
                        rp.Shared.LatestFlags = step.Flags;
                        // An empty ring gave the consumer nothing to read, so the stall timer
                        // restarts from this write.
                        if (rp.Shared.PlaybackRing.AvailableToRead == 0)
                        {
                            rp.LastRingReadIdx = rp.Shared.PlaybackRing.RawReadIndex;
                            rp.LastRingReadMoveMs = now;
                        }
                        rp.LastDecodeTickMs = now;
                        if (!step.ResetAfter)
                        {
                            rp.Shared.BurstActive = true;
                        }
                        // A frame that ends the burst leaves HadSpeech false so the idle clean-up
                        // can run.
                        rp.HadSpeech = !step.ResetAfter;

                        // Equal rates skip the resampler; otherwise output is produced in chunks
                        // through the 4096-sample scratch buffer.
                        if (rp.OutResampler.SrcRate == rp.OutResampler.DstRate)
                        {
                            WriteToPlaybackRing(rp.Shared.PlaybackRing, decodePcm960, decLen);
                        }
                        else
                        {
                            int sIn = 0;
                            int rem = decLen;
                            while (rem > 0)
                            {
                                int consumed;
                                int produced = rp.OutResampler.Process(decodePcm960, sIn, rem, decodeResampScratch, decodeResampScratch.Length, out consumed);
                                if (produced > 0) WriteToPlaybackRing(rp.Shared.PlaybackRing, decodeResampScratch, produced);
                                if (consumed <= 0 && produced <= 0) break;
                                sIn += consumed;
                                rem -= consumed;
                            }
                        }

                        // After the last frame of a burst the decoder and resampler are reset and
                        // this peer's pass ends.
                        if (step.ResetAfter)
                        {
                            VoiceNative.ResetDecoder(rp.Decoder);
                            rp.RxNoiseFloor = 0.004f;
                            rp.OutResampler.Reset(48000, rp.Shared.OutputSampleRate);
                            rp.Shared.BurstActive = false;
                            if (rp.Shared.PlaybackRing.AvailableToRead == 0)
                            {
                                rp.Shared.SpeakingLevel = 0f;
                            }
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A write that does not fit clears the whole ring, dropping queued audio instead of
        /// keeping a partial frame.
        /// </summary>
        private static void WriteToPlaybackRing(SpscFloatRing ring, float[] buf, int count)
        {
            if (ring.Write(buf, 0, count) < count) ring.RequestClear();
        }

        /// <summary>
        /// Frees every decoder, the encoder and the denoiser and disposes the wake event, exactly
        /// once; both peer maps are emptied under peerLock.
        /// </summary>
        private void CleanupNativeAndWake()
        {
            if (Interlocked.Exchange(ref cleanedUp, 1) != 0) return;

            lock (peerLock)
            {
                foreach (var pair in workerPeers)
                {
                    if (pair.Value.Decoder != IntPtr.Zero) VoiceNative.DestroyDecoder(pair.Value.Decoder);
                }
                workerPeers.Clear();
                sharedPeers.Clear();
            }

            if (encoder != IntPtr.Zero)
            {
                VoiceNative.DestroyEncoder(encoder);
                encoder = IntPtr.Zero;
            }
            if (rnnoise != IntPtr.Zero)
            {
                VoiceNative.DestroyDenoise(rnnoise);
                rnnoise = IntPtr.Zero;
            }
            try { wake.Dispose(); } catch { }
        }

        /// <summary>
        /// Stops the loop and wakes it. If a thread was started, its finally block does the cleanup
        /// and this waits up to 2 seconds for it; otherwise cleanup runs here.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            running = false;
            try { wake.Set(); } catch { }

            if (threadStarted)
            {
                if (thread != null && thread.IsAlive) thread.Join(2000);
                thread = null;
                return;
            }
            CleanupNativeAndWake();
        }
    }
}
