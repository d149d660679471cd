/*
 * Carries an opaque pet payload of up to 65535 bytes behind a two-byte length prefix. Two sealed
 * subclasses share the encoding and differ only in the message type they report.
 */
using System;
using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    public abstract class PetMessage : INetMessage
    {
        public const int MaxBytes = 65535;
        public byte[] Data = Array.Empty<byte>();
        public abstract MsgType Type { get; }

        public void Serialize(NetDataWriter w)
        {
            w.PutBytesWithLength(Data);
        }

        public void Deserialize(NetDataReader r)
        {
            // The two bytes checked here are the ushort length prefix that GetUShort reads next.
            if (r.AvailableBytes < 2) throw new InvalidDataException("Truncated pet message length");
            int length = r.GetUShort();
            if (length > MaxBytes || length > r.AvailableBytes) throw new InvalidDataException("Truncated pet message");
            // A zero length reuses the shared empty array instead of allocating.
            Data = length == 0 ? Array.Empty<byte>() : new byte[length];
            if (length > 0) r.GetBytes(Data, length);
        }
    }

    public sealed class PetStateMsg : PetMessage
    {
        public override MsgType Type { get { return MsgType.PetState; } }
    }

    public sealed class PetRequestMsg : PetMessage
    {
        public override MsgType Type { get { return MsgType.PetRequest; } }
    }
}
