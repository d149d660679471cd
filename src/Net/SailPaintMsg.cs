/*
 * Carries one sail paint string under a key, or a bare marker ending the baseline; a leading bool
 * says which, and only the non-marker form carries Key and Paint. Length limits are checked both
 * when writing and when reading.
 */
using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    public sealed class SailPaintMsg : INetMessage
    {
        internal const int MaxKeyLength = 512;
        internal const int MaxPaintLength = 2048;

        public string Key = "", Paint = "";

        public bool BaselineEnd;

        public MsgType Type { get { return MsgType.SailPaint; } }

        public void Serialize(NetDataWriter writer)
        {
            writer.Put(BaselineEnd);
            if (BaselineEnd) return;
            if (Key.Length > MaxKeyLength || Paint.Length > MaxPaintLength)
                throw new InvalidDataException("Sail paint exceeds the size limit.");
            writer.Put(Key);
            writer.Put(Paint);
        }

        public void Deserialize(NetDataReader reader)
        {
            BaselineEnd = reader.GetBool();
            if (BaselineEnd) return;
            Key     = ReadBoundedString(reader, MaxKeyLength);
            Paint   = ReadBoundedString(reader, MaxPaintLength);
        }

        private static string ReadBoundedString(NetDataReader reader, int maxChars)
        {
            if (reader.AvailableBytes < 2)
                throw new InvalidDataException("Truncated sail paint string length.");

            // The prefix is peeked before GetString so an oversized or truncated string is
            // rejected before decoding: it holds the byte count plus one, and a 512-character cap
            // allows at most 2048 bytes.
            ushort encodedLength = reader.PeekUShort();
            if (encodedLength > 0)
            {
                int byteLength = encodedLength - 1;
                if (byteLength > reader.AvailableBytes - 2 ||
                    byteLength > maxChars * 4)
                    throw new InvalidDataException("Sail paint exceeds the packet or size limit.");
            }

            string value = reader.GetString();
            // A string within the byte bound can still hold too many characters, so the decoded
            // length is checked too.
            if (value.Length > maxChars)
                throw new InvalidDataException("Sail paint exceeds the size limit.");
            return value;
        }
    }
}
