using System;
using System.IO;
using LiteNetLib.Utils;
using UnityEngine;

namespace SailwindCoop.Net
{
    /// <summary>
    /// The host's storms: where each is and whether it rages, the game's storms first and then
    /// Better Storm's nine, with Better Storm's enabled mask (0 without the mod).
    /// </summary>
    public sealed class StormStateMsg : INetMessage
    {
        /// <summary>The host clock (CoopNet.Clock.ServerTick) when the storms were read, in ms.</summary>
        public long Tick;
        public Vector3[] Pos = Array.Empty<Vector3>();
        public bool[] Active = Array.Empty<bool>();
        public ushort BetterStormEnabled;
        public MsgType Type { get { return MsgType.StormState; } }

        public void Serialize(NetDataWriter w)
        {
            // One count byte covers both arrays, so they must be as long as each other.
            if (Pos.Length > byte.MaxValue || Active.Length != Pos.Length)
                throw new InvalidDataException("Storm state arrays do not fit");
            w.Put(Tick); w.Put(BetterStormEnabled); w.Put((byte)Pos.Length);
            for (int i = 0; i < Pos.Length; i++)
            {
                WireExt.PutVector3(w, Pos[i]);
                w.Put(Active[i]);
            }
        }

        public void Deserialize(NetDataReader r)
        {
            Tick = r.GetLong(); BetterStormEnabled = r.GetUShort(); int count = r.GetByte();
            // 13 bytes a storm: its position and its flag.
            if (count * 13 > r.AvailableBytes) throw new InvalidDataException("Truncated storm state");
            Pos = new Vector3[count];
            Active = new bool[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 p = WireExt.GetVector3(r);
                if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z)
                    || float.IsInfinity(p.x) || float.IsInfinity(p.y) || float.IsInfinity(p.z))
                    throw new InvalidDataException("Invalid storm position");
                Pos[i] = p;
                Active[i] = r.GetBool();
            }
        }
    }
}
