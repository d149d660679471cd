using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>
    /// Host→guests: the shared sleep under way, so that a guest's alarm clock can name the sleep it
    /// ends (AlarmClockStateMsg.Cycle); sent with the host's clock.
    /// </summary>
    public sealed class SleepStateMsg : INetMessage
    {
        /// <summary>The host's sleep cycle; 0 while the host is awake.</summary>
        public uint Cycle;

        public MsgType Type => MsgType.SleepState;

        public void Serialize(NetDataWriter w) => w.Put(Cycle);

        public void Deserialize(NetDataReader r) => Cycle = r.GetUInt();
    }
}
