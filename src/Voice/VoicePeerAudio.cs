namespace SailwindCoop.Voice
{
    /// <summary>
    /// Shared per-peer audio state between the main thread and the audio DSP
    /// callback (audio thread).
    /// </summary>
    /// <remarks>
    /// Owns the decoded-PCM <see cref="PlaybackRing"/> that
    /// <c>VoiceSpeaker.VoiceSpeakerFilter.OnAudioFilterRead</c> drains on the
    /// audio thread (lock-free SPSC).
    /// </remarks>
    internal sealed class VoicePeerAudio
    {
        public readonly uint NetId;
        /// <summary>
        /// 32768 samples, about 0.68 s at 48 kHz. It is written by the decoder and drained by the
        /// audio-thread filter.
        /// </summary>
        public readonly SpscFloatRing PlaybackRing = new SpscFloatRing(32768);
        public volatile float SpeakingLevel;
        /// <summary>
        /// Bit 0x01 selects the shout curve and high-pass. Bit 0x02 forces the underwater low-pass.
        /// </summary>
        public volatile int LatestFlags;
        public volatile bool BurstActive;
        public volatile bool RemoveRequested;

        // 1 = publish decoded PCM to PlaybackRing; 0 = don't. VoiceSpeaker enables
        // playback only while its speaker is audible (non-virtual); virtual/silent peers
        // stay at 0.
        public volatile int PlaybackEnabled = 1;
        /// <summary>
        /// Defaults to 48000, the same fallback rate the speaker uses.
        /// </summary>
        public volatile int OutputSampleRate = 48000;

        public VoicePeerAudio(uint netId)
        {
            NetId = netId;
        }
    }
}
