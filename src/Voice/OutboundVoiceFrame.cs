using System;

namespace SailwindCoop.Voice
{
    /// <summary>
    /// One outbound voice frame: encoded payload bytes with its sequence number,
    /// flags and used length.
    /// </summary>
    internal sealed class OutboundVoiceFrame
    {
        /// <summary>
        /// Fixed 240-byte buffer reused across frames. Only the first Length bytes are valid.
        /// </summary>
        public readonly byte[] Buffer = new byte[240];
        public ushort Sequence;
        public byte Flags;
        public int Length;
    }
}
