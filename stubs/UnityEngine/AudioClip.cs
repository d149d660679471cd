// Stand-in for the Unity engine: AudioClip, a block of real samples (interleaved floats, one frame
// per sample index) that code creates, writes and reads, and that the mix plays.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        /// <summary>Interleaved samples: frame i, channel c is at i * channels + c.</summary>
        internal readonly float[] Data;

        private AudioClip(string name, int lengthSamples, int channels, int frequency)
        {
            this.name = name;
            samples = lengthSamples;
            this.channels = channels;
            this.frequency = frequency;
            Data = new float[lengthSamples * channels];
        }

        /// <summary>Frames (samples per channel).</summary>
        public int samples { get; }
        public int channels { get; }
        public int frequency { get; }

        /// <summary>Seconds.</summary>
        public float length => samples / (float)frequency;

        /// <summary>A silent clip; <paramref name="stream"/> makes no difference here, the samples are always held.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip(name, lengthSamples, channels, frequency);
        }

        /// <summary>
        /// Writes <paramref name="data"/> (interleaved) from frame <paramref name="offsetSamples"/>;
        /// past the end of the clip the write wraps around to its start, as in Unity.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= samples)
            {
                Debug.LogError("AudioClip.SetData: offsetSamples " + offsetSamples + " is outside the clip " + name);
                return false;
            }
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) Data[(start + i) % Data.Length] = data[i];
            return true;
        }

        /// <summary>
        /// Fills <paramref name="data"/> (interleaved) from frame <paramref name="offsetSamples"/>;
        /// past the end of the clip the read wraps around to its start, as in Unity.
        /// </summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= samples)
            {
                Debug.LogError("AudioClip.GetData: offsetSamples " + offsetSamples + " is outside the clip " + name);
                return false;
            }
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = Data[(start + i) % Data.Length];
            return true;
        }
    }
}
