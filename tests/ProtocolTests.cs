/*
 * Checks the message table of the wire protocol. Each enum value must map to its own class and
 * back, every default message must survive a write and a read unchanged, one type must keep a
 * fixed leading byte, and a send is assigned a channel and delivery method by its size. Mapped
 * lists the types that Protocol.Create knows.
 */
using System;
using System.IO;
using System.Linq;
using LiteNetLib;
using LiteNetLib.Utils;
using SailwindCoop.Net;
using Xunit;

namespace SailwindCoop.Tests
{
    public class ProtocolTests
    {
        private static MsgType[] Mapped() =>
            Enum.GetValues(typeof(MsgType)).Cast<MsgType>().Where(t => Protocol.Create(t) != null).ToArray();

        [Fact]
        public void EveryMessageClassIsCreatedByItsOwnType()
        {
            // Duplicate numbers would make two names one wire type.
            Assert.Equal(Enum.GetNames(typeof(MsgType)).Length, Enum.GetValues(typeof(MsgType)).Cast<byte>().Distinct().Count());
            foreach (MsgType type in Mapped())
                Assert.Equal(type, Protocol.Create(type).Type);
            // A message class missing from the table could be sent but never decoded.
            var classes = typeof(Protocol).Assembly.GetTypes()
                .Where(t => typeof(INetMessage).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface);
            foreach (Type cls in classes)
            {
                // Activator with nonPublic set to true can build classes whose parameterless
                // constructor is not public, so those classes are checked too.
                var msg = (INetMessage)Activator.CreateInstance(cls, true);
                Assert.Equal(cls, Protocol.Create(msg.Type)?.GetType());
            }
            Assert.Null(Protocol.Create(MsgType.Unknown));
            // A lone Unknown byte cannot be decoded, and Read throws rather than returning null.
            Assert.Throws<InvalidDataException>(() => Protocol.Read(new NetDataReader(new[] { (byte)MsgType.Unknown })));
        }

        [Fact]
        public void DefaultMessagesRoundTripToTheSameBytes()
        {
            foreach (MsgType type in Mapped())
            {
                byte[] sent = Protocol.Write(Protocol.Create(type)).CopyData();
                var reader = new NetDataReader(sent);
                INetMessage back = Protocol.Read(reader);
                Assert.Equal(type, back.Type);
                // No bytes may be left after reading, so the reader consumed exactly what the
                // writer produced.
                Assert.Equal(0, reader.AvailableBytes);
                Assert.Equal(sent, Protocol.Write(back).CopyData());
            }
        }

        [Fact]
        public void TradePurchaseKeepsItsSavedTypeByte()
        {
            // Pending cargo trades are stored in profiles behind this byte.
            Assert.Equal(156, Protocol.Write(new TradePurchaseMsg()).Data[0]);
            // WriteShared must give the same bytes as Write for this message.
            Assert.Equal(Protocol.Write(new TradePurchaseMsg()).CopyData(), Protocol.WriteShared(new TradePurchaseMsg()).CopyData());
        }

        [Fact]
        public void OversizedSendsThatCannotFragmentGoReliableOnTheBulkChannel()
        {
            // 2000 bytes against a single-packet limit of 1000 cannot go sequenced, so the send
            // becomes reliable ordered on the bulk state channel.
            byte channel = PeerExt.ChannelForSend(MsgType.ControlState, 2000, 1000, DeliveryMethod.Sequenced,
                out DeliveryMethod effective, out bool oversized);
            Assert.True(oversized);
            Assert.Equal(DeliveryMethod.ReliableOrdered, effective);
            Assert.Equal(PeerExt.BulkStateChannel, channel);
            // The sequenced header is 3 bytes longer than the unreliable one maxSingle is measured with.
            PeerExt.ChannelForSend(MsgType.ControlState, 999, 1000, DeliveryMethod.Sequenced, out effective, out oversized);
            Assert.True(oversized);
            // Exactly 1000 unreliable bytes fit, so the send stays unreliable on the interactive
            // channel.
            channel = PeerExt.ChannelForSend(MsgType.ControlState, 1000, 1000, DeliveryMethod.Unreliable, out effective, out oversized);
            Assert.False(oversized);
            Assert.Equal(DeliveryMethod.Unreliable, effective);
            Assert.Equal(PeerExt.InteractiveChannel, channel);
            // A 5000-byte reliable ordered trade purchase is not flagged oversized, keeps its
            // delivery method and goes on the market channel.
            channel = PeerExt.ChannelForSend(MsgType.TradePurchase, 5000, 1000, DeliveryMethod.ReliableOrdered, out effective, out oversized);
            Assert.False(oversized);
            Assert.Equal(DeliveryMethod.ReliableOrdered, effective);
            Assert.Equal(PeerExt.MarketChannel, channel);
        }
    }
}
