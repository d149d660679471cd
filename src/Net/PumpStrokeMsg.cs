using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>
    /// A bilge pump's crank strokes since the last send: the handle's turn in degrees and, from a
    /// guest, the human effort behind it (the input times the seconds it was held), which only the
    /// host turns into drained water. The host relays the turn to the other guests with no effort.
    /// </summary>
    public sealed class PumpStrokeMsg : INetMessage, IBoatLayoutMessage
    {
        public ushort BoatIndex = ushort.MaxValue;
        public uint Generation;
        /// <summary>The pump's place among the boat's pumps (GetComponentsInChildren order).</summary>
        public ushort PumpIndex;
        public float Rotation;
        public float Effort;

        ushort IBoatLayoutMessage.LayoutBoat => BoatIndex;
        uint IBoatLayoutMessage.LayoutGeneration { get => Generation; set => Generation = value; }
        public MsgType Type => MsgType.PumpStroke;

        public void Serialize(NetDataWriter w)
        {
            w.Put(BoatIndex); w.Put(Generation); w.Put(PumpIndex); w.Put(Rotation); w.Put(Effort);
        }

        public void Deserialize(NetDataReader r)
        {
            BoatIndex = r.GetUShort(); Generation = r.GetUInt(); PumpIndex = r.GetUShort();
            Rotation = r.GetFloat(); Effort = r.GetFloat();
            // Remote bytes may be hostile: a NaN or infinite effort would leave the host's hull
            // with no water level at all, and a NaN turn would wreck the handle for good.
            if (!Finite(Rotation) || !Finite(Effort)) throw new InvalidDataException("Invalid pump stroke");
        }

        static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    }
}
