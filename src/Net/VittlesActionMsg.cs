/*
 * Sends a cooking action with a request id, a target and an ingredient. Grind actions also carry a
 * mill position vector. Deserialize rejects action bytes above PlateDrainOil before reading
 * anything else.
 */
using System.IO;
using LiteNetLib.Utils;
using UnityEngine;

namespace SailwindCoop.Net
{
    internal sealed class VittlesActionMsg : INetMessage
    {
        internal VittlesAction Action;
        internal uint Request;
        internal int Target;
        internal int Ingredient;
        internal Vector3 Mill;

        public MsgType Type { get { return MsgType.VittlesAction; } }
        public void Serialize(NetDataWriter writer)
        {
            writer.Put((byte)Action); writer.Put(Request); writer.Put(Target); writer.Put(Ingredient);
            // Only Grind writes Mill, so the reader must test the same action to keep the byte
            // stream aligned.
            if (Action == VittlesAction.Grind) WireExt.PutVector3(writer, Mill);
        }
        public void Deserialize(NetDataReader reader)
        {
            Action = (VittlesAction)reader.GetByte();
            if ((byte)Action > (byte)VittlesAction.PlateDrainOil)
                throw new InvalidDataException("Unknown Vittles action.");
            Request = reader.GetUInt(); Target = reader.GetInt(); Ingredient = reader.GetInt();
            if (Action == VittlesAction.Grind) Mill = WireExt.GetVector3(reader);
        }
    }
}
