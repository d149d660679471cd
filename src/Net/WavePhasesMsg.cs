/*
 * Encodes a jagged array of float phase sets: a byte count of sets, then for each set a ushort
 * length followed by its floats.
 */
using System;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>Host→client: per-sail wave phases.</summary>
    public sealed class WavePhasesMsg : INetMessage
    {
        public float[][] Sets = new float[0][];
        public MsgType Type => MsgType.WavePhases;
        public void Serialize(NetDataWriter w)
        {
            w.Put((byte)Sets.Length);
            foreach (var set in Sets)
            {
                // A null set is sent as zero-length, so the receiver always gets a non-null array.
                var ph = set ?? Array.Empty<float>();
                w.Put((ushort)ph.Length);
                foreach (var p in ph) w.Put(p);
            }
        }
        public void Deserialize(NetDataReader r)
        {
            int n = r.GetByte();
            Sets = new float[n][];
            for (int i = 0; i < n; i++)
            {
                // Comparing against AvailableBytes / 4 rejects any length the remaining data
                // cannot hold; with 10 bytes left, at most 2 floats pass.
                int c = r.GetUShort();
                // float wire size is 4.
                if (c > r.AvailableBytes / 4) throw new System.FormatException("Truncated wave phases");
                var ph = new float[c];
                for (int k = 0; k < c; k++) ph[k] = r.GetFloat();
                Sets[i] = ph;
            }
        }
    }
}
