/*
 * Wire messages for boat ownership, avatar choice, the chunked save-file handoff, the session
 * roster, gameplay notices and NPC boat state. Each writes its fields in a fixed order that its
 * Deserialize reads back in the same order. The save handoff is a Begin message with totals and a
 * world-compatibility blob, then indexed Chunk messages, then an End carrying an Ok flag;
 * ClientWorldLoadedMsg reports the load outcome back. Readers that size arrays from the wire check
 * the count against a cap and against the bytes left before allocating, and throw on a mismatch.
 */
using System;
using System.IO;
using LiteNetLib.Utils;
using UnityEngine;

namespace SailwindCoop.Net
{
    /// <summary>Host→others: a boat purchase for SceneIndex.</summary>
    public sealed class BoatPurchaseMsg : INetMessage
    {
        public int SceneIndex;
        /// <summary>
        /// Defaults to true, so a sender that only sets SceneIndex announces an owned boat.
        /// </summary>
        public bool Owned = true;
        public MsgType Type => MsgType.BoatPurchase;
        public void Serialize(NetDataWriter w) { w.Put(SceneIndex); w.Put(Owned); }
        public void Deserialize(NetDataReader r) { SceneIndex = r.GetInt(); Owned = r.GetBool(); }
    }

    /// <summary>Host→others: a player's chosen avatar bundle file.</summary>
    public sealed class AvatarChangeMsg : INetMessage
    {
        public uint NetId;
        public string BundleFile = "";
        public MsgType Type => MsgType.AvatarChange;
        public void Serialize(NetDataWriter w) { w.Put(NetId); w.Put(BundleFile ?? ""); }
        public void Deserialize(NetDataReader r) { NetId = r.GetUInt(); BundleFile = r.GetString(); }
    }

    /// <summary>Host→client: start of a chunked, byte-exact copy of the host's save files.</summary>
    public sealed class SaveSnapshotBeginMsg : INetMessage
    {
        /// <summary>
        /// Kept below 65535 because the blob travels behind the ushort length prefix that
        /// Deserialize reads back with GetUShort.
        /// </summary>
        public const int MaxWorldCompatibilityBytes = 60_000;
        public int TotalBytes, ChunkCount, GameVersion, RawBytes;
        public byte[] WorldCompatibility = System.Array.Empty<byte>();
        public MsgType Type => MsgType.SaveSnapshotBegin;
        public void Serialize(NetDataWriter w)
        {
            w.Put(TotalBytes);
            w.Put(ChunkCount);
            w.Put(GameVersion);
            w.Put(RawBytes);
            // Oversized blobs throw here before reaching the length-prefixed write, so the 16-bit
            // prefix never has to describe more than the cap.
            if (WorldCompatibility.Length > MaxWorldCompatibilityBytes)
                throw new InvalidDataException("World compatibility data is too large");
            w.PutBytesWithLength(WorldCompatibility);
        }
        public void Deserialize(NetDataReader r)
        {
            TotalBytes = r.GetInt();
            ChunkCount = r.GetInt();
            GameVersion = r.GetInt();
            RawBytes = r.GetInt();
            // The two-byte length prefix must be present before it is read, so a frame that ends
            // right after RawBytes throws instead of over-reading.
            if (r.AvailableBytes < 2) throw new InvalidDataException("Truncated world compatibility length");
            int len = r.GetUShort();
            // The length must fit both the cap and what remains in the packet. For example, a
            // prefix of 500 with 120 bytes left is rejected before any allocation.
            if (len > MaxWorldCompatibilityBytes || len > r.AvailableBytes)
                throw new InvalidDataException("Invalid world compatibility length");
            // A zero length reuses the shared empty array and skips GetBytes.
            WorldCompatibility = len == 0 ? System.Array.Empty<byte>() : new byte[len];
            if (len > 0) r.GetBytes(WorldCompatibility, len);
        }
    }

    /// <summary>
    /// Carries one slice of the save data, tagged with Index. Data uses the same ushort length
    /// prefix as the compatibility blob, so one chunk holds at most 65535 bytes.
    /// </summary>
    public sealed class SaveSnapshotChunkMsg : INetMessage
    {
        public const int MaxBytes = 65535;
        public int Index;
        public byte[] Data = System.Array.Empty<byte>();
        public MsgType Type => MsgType.SaveSnapshotChunk;
        public void Serialize(NetDataWriter w) { w.Put(Index); w.PutBytesWithLength(Data); }
        public void Deserialize(NetDataReader r)
        {
            Index = r.GetInt();
            if (r.AvailableBytes < 2) throw new InvalidDataException("Truncated save snapshot chunk length");
            int len = r.GetUShort();
            // A declared length larger than the remaining bytes throws rather than reading past
            // the end of the frame.
            if (len > MaxBytes || len > r.AvailableBytes) throw new InvalidDataException("Truncated save snapshot chunk");
            Data = len == 0 ? System.Array.Empty<byte>() : new byte[len];
            if (len > 0) r.GetBytes(Data, len);
        }
    }

    /// <summary>
    /// Ends the snapshot sequence; Ok is its only payload.
    /// </summary>
    public sealed class SaveSnapshotEndMsg : INetMessage
    {
        public bool Ok;
        public MsgType Type => MsgType.SaveSnapshotEnd;
        public void Serialize(NetDataWriter w) { w.Put(Ok); }
        public void Deserialize(NetDataReader r) { Ok = r.GetBool(); }
    }

    /// <summary>Client→host: the client finished loading the world; Ok=false if the import failed.</summary>
    public sealed class ClientWorldLoadedMsg : INetMessage
    {
        public bool Ok;
        public MsgType Type => MsgType.ClientWorldLoaded;
        public void Serialize(NetDataWriter w) { w.Put(Ok); }
        public void Deserialize(NetDataReader r) { Ok = r.GetBool(); }
    }

    /// <summary>One member of the session roster. Keep append-only for compatibility.</summary>
    public struct SessionMemberInfo
    {
        public uint NetId;
        public string Name;
        public bool IsHost;
        public MemberJoinState State;
        public int PingMs;
        public int BoatIndex;
        public string ModVersion;
        public string VoiceKey;
    }

    /// <summary>Host→all: the authoritative session table.</summary>
    public sealed class SessionRosterMsg : INetMessage
    {
        /// <summary>
        /// Applies in both directions: Serialize sends at most the first 16 entries, and
        /// Deserialize throws on any larger count.
        /// </summary>
        public const int MaxMembers = 16;

        public int Revision;
        public bool AcceptingClients;
        public SessionMemberInfo[] Members = new SessionMemberInfo[0];
        public MsgType Type => MsgType.SessionRoster;

        public void Serialize(NetDataWriter w)
        {
            // A null Members array is sent as an empty roster, and entries past MaxMembers are
            // dropped, so the count byte always fits the reader's limit.
            int count = Members == null ? 0 : Math.Min(Members.Length, MaxMembers);
            w.Put(Revision);
            w.Put(AcceptingClients);
            w.Put((byte)count);
            for (int i = 0; i < count; i++)
            {
                var m = Members[i];
                w.Put(m.NetId);
                w.Put(m.Name ?? "");
                w.Put(m.IsHost);
                w.Put((byte)m.State);
                w.Put(m.PingMs);
                w.Put(m.BoatIndex);
                // VoiceKey is written with a 32-character limit, which Deserialize mirrors with
                // GetString(32).
                w.Put(m.VoiceKey ?? "", 32);
            }
            // Versions go in a second pass after every member, in member order, each passed
            // through ModVersions.Clean.
            for (int i = 0; i < count; i++)
                w.Put(ModVersions.Clean(Members[i].ModVersion));
        }

        public void Deserialize(NetDataReader r)
        {
            Revision = r.GetInt();
            AcceptingClients = r.GetBool();
            int count = r.GetByte();
            if (count > MaxMembers)
                throw new InvalidOperationException("Roster member count exceeds limit");
            Members = new SessionMemberInfo[count];
            for (int i = 0; i < count; i++)
            {
                Members[i] = new SessionMemberInfo
                {
                    NetId = r.GetUInt(),
                    Name = r.GetString(),
                    IsHost = r.GetBool(),
                    State = (MemberJoinState)r.GetByte(),
                    PingMs = r.GetInt(),
                    BoatIndex = r.GetInt(),
                    VoiceKey = r.GetString(32),
                };
            }
            // Versions are appended after the members; older senders omit them.
            bool hasVersions = r.AvailableBytes > 0;
            // Any remaining byte is taken as the start of the version block. Without one, every
            // member gets an empty ModVersion rather than null.
            for (int i = 0; i < count; i++)
            {
                ref var m = ref Members[i];
                // The ref updates the array element in place; assigning to a copy of the struct
                // would leave Members unchanged.
                m.ModVersion = hasVersions ? r.GetString(32) : "";
            }
        }
    }

    /// <summary>
    /// Detail is sent as empty when null and read back with a 256-character limit.
    /// </summary>
    public sealed class GameplayNoticeMsg : INetMessage
    {
        public GameplayNoticeKind Kind;
        public uint ActorNetId;
        public string Detail = "";
        public MsgType Type => MsgType.GameplayNotice;

        public void Serialize(NetDataWriter w)
        {
            w.Put((byte)Kind);
            w.Put(ActorNetId);
            w.Put(Detail ?? "");
        }

        public void Deserialize(NetDataReader r)
        {
            Kind = (GameplayNoticeKind)r.GetByte();
            ActorNetId = r.GetUInt();
            Detail = r.GetString(256);
        }
    }

    public sealed class NpcBoatStateMsg : INetMessage
    {
        public const int MaxPerPacket = 16;

        public struct Entry
        {
            public ushort Index;
            public Vector3 RealPos;
            public Quaternion Rot;
            public Vector3 RealVel;
            public short TargetIndex; // NPCHandler.points index; -1 = null target
            public short DockIndex;   // NPCHandler.docks index
            public float ParkedTimer;
        }

        public long Tick;
        public Entry[] Boats = new Entry[0];
        public MsgType Type => MsgType.NpcBoatState;
        public void Serialize(NetDataWriter w)
        {
            w.Put(Tick);
            int n = Boats != null ? Boats.Length : 0;
            // The count is clamped so the byte cast cannot wrap. With 300 boats, only the first
            // 255 are sent.
            if (n > 255) n = 255;
            w.Put((byte)n);
            for (int i = 0; i < n; i++)
            {
                var e = Boats[i];
                w.Put(e.Index);
                w.PutVector3(e.RealPos); w.PutQuaternion(e.Rot); w.PutVector3(e.RealVel);
                w.Put(e.TargetIndex); w.Put(e.DockIndex); w.Put(e.ParkedTimer);
            }
        }
        public void Deserialize(NetDataReader r)
        {
            Tick = r.GetLong();
            int n = r.GetByte(); // max 255
            // Entry is 50B on the wire, so a count the remaining data can't back means a hostile or
            // truncated frame.
            if (n * 50 > r.AvailableBytes) throw new InvalidDataException("Truncated NPC boat entries");
            Boats = new Entry[n];
            for (int i = 0; i < n; i++)
                Boats[i] = new Entry
                {
                    Index = r.GetUShort(),
                    RealPos = r.GetVector3(), Rot = r.GetQuaternion(), RealVel = r.GetVector3(),
                    TargetIndex = r.GetShort(), DockIndex = r.GetShort(), ParkedTimer = r.GetFloat(),
                };
        }
    }

    /// <summary>Vector3/Quaternion helpers for messages.</summary>
    public static class WireExt
    {
        /// <summary>
        /// Components are written as x, y, z (and w last for quaternions). The Get methods rely on
        /// C# evaluating constructor arguments left to right to read them back in that order.
        /// </summary>
        public static void PutVector3(this NetDataWriter w, Vector3 v) { w.Put(v.x); w.Put(v.y); w.Put(v.z); }
        public static Vector3 GetVector3(this NetDataReader r) => new Vector3(r.GetFloat(), r.GetFloat(), r.GetFloat());
        public static void PutQuaternion(this NetDataWriter w, Quaternion q) { w.Put(q.x); w.Put(q.y); w.Put(q.z); w.Put(q.w); }
        public static Quaternion GetQuaternion(this NetDataReader r) => new Quaternion(r.GetFloat(), r.GetFloat(), r.GetFloat(), r.GetFloat());
    }
}
