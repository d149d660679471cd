using LiteNetLib.Utils;
using UnityEngine;

namespace SailwindCoop.Net
{
    /// <summary>Host→others: announces a shop took a still-in-world pickup, so they free the bin and
    /// clear the pool reservation that would otherwise rot (the host's client never runs ShopSpawner).</summary>
    public sealed class ShopTakenMsg : INetMessage
    {
        public int PrefabIndex;
        public Vector3 Pos;
        public MsgType Type => MsgType.ShopTaken;
        public void Serialize(NetDataWriter w) { w.Put(PrefabIndex); w.PutVector3(Pos); }
        public void Deserialize(NetDataReader r) { PrefabIndex = r.GetInt(); Pos = r.GetVector3(); }
    }

    /// <summary>Host→others: a forage spawner was taken/respawned; joiners adopt the cooldown rather
    /// than instantly re-rolling the pickup.</summary>
    public sealed class ForageTakenMsg : INetMessage
    {
        public int Spawner;
        public float Cooldown;
        public MsgType Type => MsgType.ForageTaken;
        public void Serialize(NetDataWriter w) { w.Put(Spawner); w.Put(Cooldown); }
        public void Deserialize(NetDataReader r) { Spawner = r.GetInt(); Cooldown = r.GetFloat(); }
    }

    /// <summary>Host→clients: a remote player readied or emptied the toolBelt; clients mirror onto
    /// that player's visible belt.</summary>
    public sealed class BeltStateMsg : INetMessage
    {
        /// <summary>
        /// The slot count is not sent, so both ends must agree on it or every later field shifts.
        /// </summary>
        public const int Slots = 5;

        public uint NetId;
        public int[] Prefabs = new int[Slots]; // -1 empty
        public byte Lit; // bitmask: which lit variants (storedLit), bit i = Prefabs[i]
        public MsgType Type => MsgType.BeltState;
        public void Serialize(NetDataWriter w)
        {
            w.Put(NetId);
            // Always writes exactly Slots ints. A null or shorter Prefabs array is padded with 0,
            // so the frame stays 25 bytes (4 + 5×4 + 1).
            for (int i = 0; i < Slots; i++) w.Put(Prefabs != null && i < Prefabs.Length ? Prefabs[i] : 0);
            w.Put(Lit);
        }
        public void Deserialize(NetDataReader r)
        {
            NetId = r.GetUInt();
            Prefabs = new int[Slots];
            for (int i = 0; i < Slots; i++) Prefabs[i] = r.GetInt();
            Lit = r.GetByte();
        }
    }

    /// <summary>Client⇄host (relayed): a POSITIVE money offer, either a gift (host→client auto-apply)
    /// or an instant-trade question (client→host→addressee accept prompt).</summary>
    public sealed class MoneyOfferMsg : INetMessage
    {
        public uint FromNetId, ToNetId;
        public MoneyOfferKind Kind;
        public byte Currency;
        public int Amount;
        public MsgType Type => MsgType.MoneyOffer;
        /// <summary>
        /// Kind goes out as one byte, so MoneyOfferKind values must fit in 0–255. The reader casts
        /// any byte back without a range check.
        /// </summary>
        public void Serialize(NetDataWriter w) { w.Put(FromNetId); w.Put(ToNetId); w.Put((byte)Kind); w.Put(Currency); w.Put(Amount); }
        public void Deserialize(NetDataReader r) { FromNetId = r.GetUInt(); ToNetId = r.GetUInt(); Kind = (MoneyOfferKind)r.GetByte(); Currency = r.GetByte(); Amount = r.GetInt(); }
    }
}
