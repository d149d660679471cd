/*
 * Sends encoded protocol messages to LiteNetLib peers, picking a channel, counting traffic and
 * surfacing oversized payloads. Send encodes through Protocol.WriteShared and hands the writer to
 * the private SendWritten, which asks ChannelForSend for channel and delivery method, sends,
 * records the bytes in NetTrafficStats and, for any delivery other than unreliable, raises
 * ReliablePacketSent. The oversized flag returns to the caller; Send reports it through
 * ReportOversized itself.
 */
using System;
using LiteNetLib;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    public static partial class PeerExt
    {
        public const byte InteractiveChannel = 0;
        public const byte MarketChannel = 1;
        public const byte BulkStateChannel = 2;
        public const byte FileTransferChannel = 3;
        public const byte ChannelCount = 4;

        /// <summary>Raised for each non-unreliable send with its estimated fragment count.</summary>
        public static event Action<NetPeer, int> ReliablePacketSent;

        /// <summary>
        /// Save snapshot messages go to the file transfer channel, wave and dirt state to the bulk
        /// channel, and mission, wallet, economy, office, postal and trade messages to the market
        /// channel; every other type uses the interactive channel, or the bulk channel when
        /// oversizedFallback is true.
        /// </summary>
        public static byte ChannelFor(MsgType type, bool oversizedFallback = false)
        {
            switch (type)
            {
                case MsgType.SaveSnapshotBegin:
                case MsgType.SaveSnapshotChunk:
                case MsgType.SaveSnapshotEnd:
                    return FileTransferChannel;
                case MsgType.WavePhases:
                case MsgType.DirtState:
                    return BulkStateChannel;
                case MsgType.MissionJournal:
                case MsgType.MissionReward:
                case MsgType.WalletState:
                case MsgType.WalletDelta:
                case MsgType.EconomyState:
                case MsgType.EconomyDelta:
                case MsgType.OfficeState:
                case MsgType.PostalBoard:
                case MsgType.TradeSale:
                case MsgType.TradeSaleReceipt:
                case MsgType.TradePurchase:
                case MsgType.EconomicEventsState:
                    return MarketChannel;
                default:
                    return oversizedFallback ? BulkStateChannel : InteractiveChannel;
            }
        }

        public static void Send(this NetPeer peer,
            INetMessage msg, DeliveryMethod method)
        {
            var writer = Protocol.WriteShared(msg);
            var bytes = writer.Length;
            var oversized = peer.SendWritten(writer, method, msg.Type);
            if (oversized)
                ReportOversized(msg.Type, bytes);
        }

        /// <summary>Sends bytes already encoded via <see cref="Protocol.WriteShared"/>, so one
        /// payload can be encoded once and sent to several peers.</summary>
        public static bool SendWritten(this NetPeer peer,
            NetDataWriter writer, DeliveryMethod method)
        {
            // The writer's first byte is taken as the message type; a null or empty writer counts
            // as MsgType.Unknown.
            var typeByte = (writer != null && writer.Length > 0) ? writer.Data[0] : (byte)MsgType.Unknown;
            var type = (MsgType)typeByte;
            return peer.SendWritten(writer, method, type);
        }

        private static bool SendWritten(this NetPeer peer,
            NetDataWriter writer, DeliveryMethod method, MsgType type)
        {
            int maxSingle = peer.GetMaxSinglePacketSize(DeliveryMethod.Unreliable);

            // Voice data too big for one unreliable packet is dropped without sending, counting or
            // reporting, and returns false.
            if (type == MsgType.VoiceData && writer.Length > maxSingle)
                return false;

            byte channel = ChannelForSend(type, writer.Length, maxSingle, method, out DeliveryMethod effectiveMethod, out bool oversized);
            peer.Send(writer, channel, effectiveMethod);
            NetTrafficStats.RecordSend(type, writer.Length);
            if (effectiveMethod != DeliveryMethod.Unreliable)
            {
                // Listener exceptions are swallowed because the packet is already sent and
                // counted.
                try
                {
                    var chunkSize = Math.Max(1, maxSingle);
                    // Ceiling division estimates fragments: 2500 bytes with a 1000-byte limit
                    // gives (2500 + 999) / 1000 = 3; Max(1, maxSingle) avoids dividing by zero.
                    var fragmentCount = Math.Max(1, (writer.Length + chunkSize - 1) / chunkSize);
                    ReliablePacketSent?.Invoke(peer, fragmentCount);
                }
                catch { /* ignore */ }
            }
            return oversized;
        }

        /// <summary>Notifies <see cref="Oversized"/> listeners of an oversized message.</summary>
        public static void ReportOversized(MsgType type, int bytes)
        {
            try
            {
                Oversized?.Invoke(type, bytes);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// A plain field rather than an event, so any assignment replaces the listeners that
        /// ReportOversized calls.
        /// </summary>
        public static System.Action<MsgType, int> Oversized;
    }
}
