/*
 * Carries one voice packet: speaker id, sequence number, flags and up to 240 payload bytes behind
 * a one-byte length. Serialize clamps Length to what the buffer and the cap allow. DeserializeInto
 * reuses the existing buffer, so only the first Length bytes are meaningful after a read.
 */
using System;
using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    public sealed class VoiceDataMsg : INetMessage
    {
        /// <summary>
        /// 240 fits in the one-byte length field written below.
        /// </summary>
        public const int MaxPayloadBytes = 240;
        public uint SpeakerNetId;
        public ushort Sequence;
        public byte Flags;
        public byte[] Buffer = new byte[MaxPayloadBytes];
        public int Length;
        public MsgType Type { get { return MsgType.VoiceData; } }

        public void Serialize(NetDataWriter w)
        {
            int len = Length;
            if (len < 0) len = 0;
            if (Buffer == null) len = 0;
            else if (len > Buffer.Length) len = Buffer.Length;
            // Clamping applies in order: negative becomes 0, a null buffer becomes 0, then the
            // buffer size, then 240. For example, Length 300 with a 512-byte buffer sends 240
            // bytes.
            if (len > MaxPayloadBytes) len = MaxPayloadBytes;
            w.Put(SpeakerNetId); w.Put(Sequence); w.Put(Flags); w.Put((byte)len);
            if (len > 0) w.Put(Buffer, 0, len);
        }
        public void Deserialize(NetDataReader r) { DeserializeInto(r); }
        internal void DeserializeInto(NetDataReader r)
        {
            SpeakerNetId = r.GetUInt(); Sequence = r.GetUShort(); Flags = r.GetByte();
            int len = r.GetByte();
            if (len > MaxPayloadBytes || len > r.AvailableBytes)
                throw new InvalidDataException("voice payload length " + len);
            // A buffer of 240 bytes or more is kept and overwritten. Bytes past the new Length may
            // still hold data from an earlier packet.
            if (Buffer == null || Buffer.Length < MaxPayloadBytes) Buffer = new byte[MaxPayloadBytes];
            if (len > 0) r.GetBytes(Buffer, len);
            Length = len;
        }
    }
}
