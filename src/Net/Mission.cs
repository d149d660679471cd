/*
 * Message types for a client's mission actions (accepting a mission, abandoning a slot, and
 * requesting a delivery) plus the host's reply to a delivery. Each Serialize writes its fields in
 * a fixed order, and the matching Deserialize reads them back in exactly that order.
 * MissionDeliverMsg and MissionDeliverResultMsg both carry a RequestId, so a reply can be paired
 * with the request it answers.
 */
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>Client→host: a mission was accepted; mirror it.</summary>
    public sealed class MissionAcceptMsg : INetMessage
    {
        public MissionEntry Mission;
        public MsgType Type => MsgType.MissionAccept;
        public void Serialize(NetDataWriter w)
        {
            var m = Mission;
            // MissionIndex and DeliveredGoods are not written, so a deserialized accept always has
            // both at 0. MissionJournalMsg is the message that carries them.
            w.Put(m.OriginPort); w.Put(m.DestinationPort); w.Put(m.GoodPrefabIndex); w.Put(m.GoodCount); w.Put(m.TotalPrice);
            w.Put(m.InsuranceLevel); w.Put(m.Distance); w.Put(m.DueDay); w.Put(m.ModModifiers); w.Put(m.ModFlags); w.Put(m.ModOffered);
            // The postal tail goes after the fixed fields, and Deserialize calls ReadPostal at the
            // same point so the reader stays aligned.
            m.WritePostal(w);
        }
        public void Deserialize(NetDataReader r)
        {
            // C# evaluates initializer expressions left to right, which keeps these reads in write
            // order. ModFlags is the only single-byte value in the sequence.
            Mission = new MissionEntry
            {
                OriginPort = r.GetInt(), DestinationPort = r.GetInt(), GoodPrefabIndex = r.GetInt(), GoodCount = r.GetInt(), TotalPrice = r.GetInt(),
                InsuranceLevel = r.GetFloat(), Distance = r.GetFloat(), DueDay = r.GetInt(), ModModifiers = r.GetInt(), ModFlags = r.GetByte(), ModOffered = r.GetInt(),
            };
            // Because Mission is a struct field, ReadPostal runs on it in place and fills the
            // postal fields of the stored entry.
            Mission.ReadPostal(r);
        }
    }

    /// <summary>Client→host: a mission slot was abandoned.</summary>
    public sealed class MissionAbandonMsg : INetMessage
    {
        public byte MissionIndex;
        public MsgType Type => MsgType.MissionAbandon;
        public void Serialize(NetDataWriter w) => w.Put(MissionIndex);
        public void Deserialize(NetDataReader r) => MissionIndex = r.GetByte();
    }

    /// <summary>Client→host: deliver a purchased good instance to PortIndex. Host replies with
    /// MissionDeliverResult.</summary>
    public sealed class MissionDeliverMsg : INetMessage
    {
        public int InstanceId;
        public int PrefabIndex;
        public int PortIndex;
        public bool PostalDropOff;
        public uint RequestId;
        public bool StagedCargo;
        public MsgType Type => MsgType.MissionDeliver;
        public void Serialize(NetDataWriter w) { w.Put(InstanceId); w.Put(PrefabIndex); w.Put(PortIndex); w.Put(PostalDropOff); w.Put(RequestId); w.Put(StagedCargo); }
        public void Deserialize(NetDataReader r) { InstanceId = r.GetInt(); PrefabIndex = r.GetInt(); PortIndex = r.GetInt(); PostalDropOff = r.GetBool(); RequestId = r.GetUInt(); StagedCargo = r.GetBool(); }
    }

    /// <summary>Host→client: result of a MissionDeliverMsg; Text carries the message shown when the
    /// delivery was refused.</summary>
    public sealed class MissionDeliverResultMsg : INetMessage
    {
        public bool Delivered;
        public string Text = "";
        public uint RequestId;
        public MsgType Type => MsgType.MissionDeliverResult;
        /// <summary>
        /// A null Text is sent as an empty string, so the receiver never gets null back.
        /// </summary>
        public void Serialize(NetDataWriter w) { w.Put(Delivered); w.Put(Text ?? ""); w.Put(RequestId); }
        public void Deserialize(NetDataReader r) { Delivered = r.GetBool(); Text = r.GetString(); RequestId = r.GetUInt(); }
    }
}
