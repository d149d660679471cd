/*
 * Encodes one alarm-clock update, and its payload depends on Action. Every message starts with the
 * action byte and two ints. Configure adds the minute, the enabled flag and the next due time as a
 * double. Wake adds a cycle counter, and Dismiss adds nothing. Deserialize reads fields in the
 * same order and rejects bad Configure values or unknown actions.
 */
using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    public sealed class AlarmClockStateMsg : INetMessage
    {
        public AlarmClockAction Action;
        public int InstanceId, PrefabIndex;
        public int Minute;
        public bool Enabled;
        public double NextDue;
        public uint Cycle;

        public MsgType Type { get { return MsgType.AlarmClockState; } }
        public void Serialize(NetDataWriter w)
        {
            w.Put((byte)Action); w.Put(InstanceId); w.Put(PrefabIndex);
            // The Configure payload is 13 bytes: a 4-byte minute, a 1-byte flag and an 8-byte
            // double. With the 9-byte header that makes 22 bytes in all.
            if (Action == AlarmClockAction.Configure) { w.Put(Minute); w.Put(Enabled); w.Put(NextDue); }
            else if (Action == AlarmClockAction.Wake) w.Put(Cycle);
        }
        public void Deserialize(NetDataReader r)
        {
            Action = (AlarmClockAction)r.GetByte(); InstanceId = r.GetInt(); PrefabIndex = r.GetInt();
            if (Action == AlarmClockAction.Configure) {
                Minute = r.GetInt(); Enabled = r.GetBool(); NextDue = r.GetDouble();
                // Minute is a minute of the day, 0 to 1439, so a value of 1440 is rejected.
                // NextDue must be a finite double.
                if (Minute < 0 || Minute >= 24 * 60 || double.IsNaN(NextDue) || double.IsInfinity(NextDue))
                    throw new InvalidDataException("Invalid alarm clock setting");
            } else if (Action == AlarmClockAction.Wake) Cycle = r.GetUInt();
            else if (Action != AlarmClockAction.Dismiss) throw new InvalidDataException("Unknown alarm clock action");
        }
    }
}
