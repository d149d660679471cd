using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>
    /// Wire order of these fields is set by each message's Serialize/Deserialize pair. The journal
    /// sends every field. MissionAcceptMsg leaves out MissionIndex and DeliveredGoods, which then
    /// read back as 0.
    /// </summary>
    public struct MissionEntry
    {
        public byte MissionIndex;
        public int OriginPort;
        public int DestinationPort;
        public int GoodPrefabIndex;
        public int GoodCount;
        public int TotalPrice;
        public float InsuranceLevel;
        public float Distance;
        public int DeliveredGoods;
        public int DueDay;
        public int ModModifiers;
        public byte ModFlags;
        public int ModOffered;

        // Postal mission state: kind 0=crate, 1=letter-stack, 2=special. Persisted so a client whose
        // connection dropped mid-job keeps the exact same consequence profile on recovery.
        public byte PostalKind;
        public byte PostalTab;
        public string PostalLetterId;

        /// <summary>
        /// Written after an entry's fixed fields in both messages that carry MissionEntry, so
        /// ReadPostal must be called at the same point.
        /// </summary>
        internal void WritePostal(NetDataWriter w)
        {
            w.Put(PostalKind);
            w.Put(PostalTab);
            // A null letter id goes out as an empty string, and ReadPostal turns empty back into
            // null, so null and "" are the same after a round trip.
            w.Put(PostalLetterId ?? "");
        }

        internal void ReadPostal(NetDataReader r)
        {
            PostalKind = r.GetByte();
            PostalTab = r.GetByte();
            // 512 bounds the letter id length the reader accepts.
            var letter = r.GetString(512);
            PostalLetterId = letter.Length == 0 ? null : letter;
        }
    }

    /// <summary>Client→host: re-seed the active-mission journal on connect.</summary>
    public sealed class MissionJournalMsg : INetMessage
    {
        public MissionEntry[] Missions = System.Array.Empty<MissionEntry>();
        public MsgType Type => MsgType.MissionJournal;
        public void Serialize(NetDataWriter w)
        {
            // The count is a single byte, so the journal must hold at most 255 missions.
            w.Put((byte)Missions.Length);
            for (int i = 0; i < Missions.Length; i++)
            {
                var m = Missions[i];
                w.Put(m.MissionIndex); w.Put(m.OriginPort); w.Put(m.DestinationPort); w.Put(m.GoodPrefabIndex);
                w.Put(m.GoodCount); w.Put(m.TotalPrice); w.Put(m.InsuranceLevel); w.Put(m.Distance);
                w.Put(m.DeliveredGoods); w.Put(m.DueDay); w.Put(m.ModModifiers); w.Put(m.ModFlags); w.Put(m.ModOffered);
                m.WritePostal(w);
            }
        }
        public void Deserialize(NetDataReader r)
        {
            int n = r.GetByte();
            // An entry has 48 bytes of fixed fields plus the letter id's length header, and 50
            // bytes is taken as the smallest entry. For example, 3 entries need at least 150
            // remaining bytes.
            if (n * 50 > r.AvailableBytes) throw new InvalidDataException("Truncated mission journal entries");
            Missions = new MissionEntry[n];
            for (int i = 0; i < n; i++)
            {
                Missions[i] = new MissionEntry { MissionIndex = r.GetByte(), OriginPort = r.GetInt(), DestinationPort = r.GetInt(), GoodPrefabIndex = r.GetInt(),
                    GoodCount = r.GetInt(), TotalPrice = r.GetInt(), InsuranceLevel = r.GetFloat(), Distance = r.GetFloat(),
                    DeliveredGoods = r.GetInt(), DueDay = r.GetInt(), ModModifiers = r.GetInt(), ModFlags = r.GetByte(), ModOffered = r.GetInt() };
                Missions[i].ReadPostal(r);
            }
        }
    }

    /// <summary>Client→host: a mission was paid in full, credit the coin. Host applies; money
    /// replicates via WalletState.</summary>
    public sealed class MissionRewardMsg : INetMessage
    {
        public int Region;
        public int Amount;
        /// <summary>Origin-port region; -1 when unknown. With Region (the destination), vanilla
        /// splits reputation 60/40 origin/destination — the host now replicates that split.</summary>
        public int OriginRegion = -1;
        public int DestinationRegion = -1;
        public int RepAmount;
        public string DestinationName = "";
        public int GoodPrefabIndex;
        /// <summary>Client's vanilla DeliveryReward.getReward computation; the host applies the coin
        /// only if this matches its own, so a tampered client can't mint money (independently
        /// verifiable — the host computes the identical vanilla formula from the same mission
        /// fields). 0 = legacy client, accepted.</summary>
        public int ExpectedReward;
        public bool PostalLetter;
        public int PostalOriginRep;
        public int PostalDestinationRep;
        public MsgType Type => MsgType.MissionReward;
        /// <summary>
        /// Field order must mirror Deserialize exactly, since nothing on the wire names the fields.
        /// </summary>
        public void Serialize(NetDataWriter w) { w.Put(Region); w.Put(Amount); w.Put(OriginRegion); w.Put(DestinationRegion); w.Put(RepAmount); w.Put(GoodPrefabIndex); w.Put(DestinationName ?? ""); w.Put(ExpectedReward);
            w.Put(PostalLetter); w.Put(PostalOriginRep); w.Put(PostalDestinationRep); }
        public void Deserialize(NetDataReader r) { Region = r.GetInt(); Amount = r.GetInt(); OriginRegion = r.GetInt(); DestinationRegion = r.GetInt(); RepAmount = r.GetInt(); GoodPrefabIndex = r.GetInt(); DestinationName = r.GetString(); ExpectedReward = r.GetInt();
            PostalLetter = r.GetBool(); PostalOriginRep = r.GetInt(); PostalDestinationRep = r.GetInt(); }
    }
}
