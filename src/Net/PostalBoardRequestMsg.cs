/*
 * Requests one page of a port's postal board by tab. A reply echoes the whole request as its
 * address so the asker can match it.
 */
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    public sealed class PostalBoardRequestMsg : INetMessage
    {
        public uint Request;
        /// <summary>
        /// Request identifies the query. It comes back unchanged inside PostalBoardMsg.Address.
        /// </summary>
        public int Port, Page;
        public byte Tab;
        public MsgType Type { get { return MsgType.PostalBoardRequest; } }
        public void Serialize(NetDataWriter w) { w.Put(Request); w.Put(Port); w.Put(Page); w.Put(Tab); }
        public void Deserialize(NetDataReader r) { Request = r.GetUInt(); Port = r.GetInt(); Page = r.GetInt(); Tab = r.GetByte(); }
    }

    // One port's listings, answering a PostalBoardRequestMsg and echoing its address.
    public sealed class PostalBoardMsg : INetMessage
    {
        public PostalBoardRequestMsg Address = new PostalBoardRequestMsg();
        public int Total;
        public MissionJournalMsg Offers = new MissionJournalMsg();
        public MsgType Type { get { return MsgType.PostalBoard; } }
        /// <summary>
        /// The order on the wire is the four address fields, then Total, then the offers encoding.
        /// Deserialize must keep that order.
        /// </summary>
        public void Serialize(NetDataWriter w) { Address.Serialize(w); w.Put(Total); Offers.Serialize(w); }
        public void Deserialize(NetDataReader r) { Address.Deserialize(r); Total = r.GetInt(); Offers.Deserialize(r); }
    }
}
