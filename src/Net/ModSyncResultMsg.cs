/*
 * Reports the outcome of a mod comparison as a 7-byte record. The fields are the decision byte,
 * the missing and different counts, and the feature flags as a uint.
 */
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    public sealed class ModSyncResultMsg : INetMessage
    {
        public ModSyncDecision Decision;
        /// <summary>
        /// Each count is a single byte, so it can carry at most 255.
        /// </summary>
        public byte Missing, Different;
        public ModFeatures Features;
        public MsgType Type { get { return MsgType.ModSyncResult; } }

        public void Serialize(NetDataWriter w) { w.Put((byte)Decision); w.Put(Missing); w.Put(Different); w.Put((uint)Features); }
        public void Deserialize(NetDataReader r)
        {
            Decision = (ModSyncDecision)r.GetByte(); Missing = r.GetByte(); Different = r.GetByte();
            Features = (ModFeatures)r.GetUInt();
        }
    }
}
