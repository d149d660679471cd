using LiteNetLib;

namespace SailwindCoop.Net
{
    public static partial class PeerExt
    {
        /// <summary>
        /// The channel and delivery method for a send of length bytes. LiteNetLib 2.x fragments
        /// only ReliableOrdered and ReliableUnordered and throws for any other method past one
        /// packet, so such a send that is too large goes ReliableOrdered instead (the order the
        /// sequenced methods promise is kept, and nothing is lost), is marked oversized, and moves
        /// off the interactive channel so its fragments do not hold up small messages.
        /// </summary>
        /// <param name="maxSingle">The largest unreliable payload in one packet.</param>
        internal static byte ChannelForSend(MsgType type, int length, int maxSingle, DeliveryMethod method,
            out DeliveryMethod effective, out bool oversized)
        {
            bool fragments = method == DeliveryMethod.ReliableOrdered || method == DeliveryMethod.ReliableUnordered;
            // maxSingle is measured with the 1-byte unreliable header; the sequenced methods carry
            // the longer channeled header and so fit that many bytes less in one packet.
            int limit = method == DeliveryMethod.Unreliable
                ? maxSingle
                : maxSingle - (NetConstants.ChanneledHeaderSize - NetConstants.HeaderSize);
            oversized = !fragments && length > limit;
            if (!oversized)
            {
                effective = method;
                return ChannelFor(type);
            }
            effective = DeliveryMethod.ReliableOrdered;
            return ChannelFor(type, oversizedFallback: true);
        }
    }
}
