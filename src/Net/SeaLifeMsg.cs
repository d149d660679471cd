/*
 * Encodes sea creature updates as one message whose leading action byte chooses the rest: Spawn
 * carries a tick, prefab name, scale, a male flag and one pose; Poses carries a tick and up to 16
 * poses; Despawn carries only an id. Deserialize rejects unknown actions and pose counts that are
 * too large or don't fit the remaining bytes.
 */
using System;
using System.IO;
using LiteNetLib.Utils;
using UnityEngine;

namespace SailwindCoop.Net
{
    /// <summary>
    /// Write and Read must keep the same field order; the reader's size check counts each pose as
    /// 60 bytes: 4 for Id, 12 each for Position and Velocity, 16 for Rotation and 4 each for the
    /// last four fields.
    /// </summary>
    public struct SeaLifePose
    {
        public uint Id;
        public Vector3 Position, Velocity;
        public Quaternion Rotation;
        public int Animation;
        public float Phase, Swim, Bend;

        internal void Write(NetDataWriter writer)
        {
            writer.Put(Id);
            writer.PutVector3(Position);
            writer.PutVector3(Velocity);
            writer.PutQuaternion(Rotation);
            writer.Put(Animation);
            writer.Put(Phase);
            writer.Put(Swim);
            writer.Put(Bend);
        }

        internal static SeaLifePose Read(NetDataReader reader)
        {
            return new SeaLifePose
            {
                Id = reader.GetUInt(),
                Position = reader.GetVector3(),
                Velocity = reader.GetVector3(),
                Rotation = reader.GetQuaternion(),
                Animation = reader.GetInt(),
                Phase = reader.GetFloat(),
                Swim = reader.GetFloat(),
                Bend = reader.GetFloat()
            };
        }
    }

    public sealed class SeaLifeMsg : INetMessage
    {
        internal const int PosesPerPacket = 16;
        /// <summary>
        /// The same cap goes to Put and GetString so both ends agree on the prefab name length.
        /// </summary>
        const int PrefabNameLimit = 64;
        public SeaLifeAction Action;
        public long Tick;
        public string Prefab = "";
        public uint DespawnId;
        public Vector3 Scale;
        public bool Male;
        public SeaLifePose Spawn;
        /// <summary>
        /// Starts empty so a Poses message with nothing assigned writes a count of zero.
        /// </summary>
        public SeaLifePose[] Poses = Array.Empty<SeaLifePose>();

        public MsgType Type { get { return MsgType.SeaLife; } }

        public void Serialize(NetDataWriter writer)
        {
            writer.Put((byte)Action);
            switch (Action)
            {
                case SeaLifeAction.Spawn:
                    writer.Put(Tick);
                    writer.Put(Prefab ?? "", PrefabNameLimit);
                    writer.PutVector3(Scale);
                    writer.Put(Male);
                    Spawn.Write(writer);
                    break;
                case SeaLifeAction.Poses:
                    writer.Put(Tick);
                    // The count is written as a single byte, so it is capped before the cast.
                    if (Poses.Length > PosesPerPacket)
                        throw new InvalidDataException("Too many Sea Life poses");
                    writer.Put((byte)Poses.Length);
                    foreach (var pose in Poses) pose.Write(writer);
                    break;
                case SeaLifeAction.Despawn:
                    writer.Put(DespawnId);
                    break;
            }
        }

        public void Deserialize(NetDataReader reader)
        {
            Action = (SeaLifeAction)reader.GetByte();
            switch (Action)
            {
                case SeaLifeAction.Spawn:
                    Tick = reader.GetLong();
                    Prefab = reader.GetString(PrefabNameLimit);
                    Scale = reader.GetVector3();
                    Male = reader.GetBool();
                    Spawn = SeaLifePose.Read(reader);
                    break;
                case SeaLifeAction.Poses:
                    Tick = reader.GetLong();
                    int count = reader.GetByte();
                    // Three poses need 180 remaining bytes; checking before the loop keeps a bad
                    // count from reading past the packet.
                    if (count > PosesPerPacket || count * 60 > reader.AvailableBytes)
                        throw new InvalidDataException("Too many or truncated Sea Life poses");
                    Poses = new SeaLifePose[count];
                    for (int i = 0; i < count; i++) Poses[i] = SeaLifePose.Read(reader);
                    break;
                case SeaLifeAction.Despawn:
                    DespawnId = reader.GetUInt();
                    break;
                default:
                    throw new InvalidDataException("Unknown Sea Life action " + Action);
            }
        }
    }
}
