/*
 * Sends a colour for a named key as a string followed by four floats in RGBA order.
 */
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    public sealed class BoatColorStateMsg : INetMessage
    {
        public string Key = "";
        /// <summary>
        /// Only A has an initializer, so a new message defaults to opaque black (R, G and B are 0).
        /// </summary>
        public float R, G, B, A = 1f;
        public MsgType Type { get { return MsgType.BoatColorState; } }

        /// <summary>
        /// A null Key is written as an empty string, so Deserialize never yields null.
        /// </summary>
        public void Serialize(NetDataWriter w) { w.Put(Key ?? ""); w.Put(R); w.Put(G); w.Put(B); w.Put(A); }
        /// <summary>
        /// Keys longer than 128 characters are limited by the reader's maximum length.
        /// </summary>
        public void Deserialize(NetDataReader r) { Key = r.GetString(128); R = r.GetFloat(); G = r.GetFloat(); B = r.GetFloat(); A = r.GetFloat(); }
    }
}
