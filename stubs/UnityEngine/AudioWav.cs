// Stand-in for the Unity engine: the sound card's part, done with WAV files. The microphone
// reads one (PCM 8/16/24/32-bit or float, any rate and channel count), the mix is
// written to one (16-bit PCM, 48 kHz stereo).
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// ReadMono walks the RIFF chunks in order. It keeps the format, channel count, rate and bit
    /// depth from the fmt chunk and hands the first data chunk to Decode, which averages each
    /// frame's channels into one float. Other chunks are skipped, each padded to an even length.
    /// Resample stretches that buffer to another rate, for example 44100 samples at 44100 Hz to
    /// 48000 samples at 48 kHz. Writer lays down a 44-byte header, and each Write patches the RIFF
    /// size at byte 4 and the data size at byte 40 before seeking back to the end.
    /// </summary>
    internal static class AudioWav
    {
        /// <summary>Reads a WAV file as mono samples (the channels averaged) at its own rate.</summary>
        public static float[] ReadMono(string path, out int rate)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (Tag(reader) != "RIFF") throw new InvalidDataException(path + " is not a RIFF file");
                reader.ReadUInt32();
                if (Tag(reader) != "WAVE") throw new InvalidDataException(path + " is not a WAVE file");
                int format = 0, channels = 0, bits = 0;
                rate = 0;
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    string id = Tag(reader);
                    long size = reader.ReadUInt32();
                    long start = reader.BaseStream.Position;
                    long left = reader.BaseStream.Length - start;
                    if (id == "fmt ")
                    {
                        format = reader.ReadUInt16();
                        channels = reader.ReadUInt16();
                        rate = reader.ReadInt32();
                        reader.ReadInt32();
                        reader.ReadUInt16();
                        bits = reader.ReadUInt16();
                        // WAVE_FORMAT_EXTENSIBLE: the sub-format GUID starts with the plain format tag.
                        if (format == 0xFFFE && size >= 40)
                        {
                            reader.ReadBytes(8);
                            format = reader.ReadUInt16();
                        }
                    }
                    else if (id == "data")
                    {
                        if (channels <= 0 || rate <= 0) throw new InvalidDataException(path + ": data before fmt");
                        // A writer that streamed to a pipe leaves the size at 0 or 0xFFFFFFFF: read to the end.
                        if (size == 0 || size > left) size = left;
                        return Decode(reader.ReadBytes((int)size), format, channels, bits, path);
                    }
                    reader.BaseStream.Position = start + size + (size & 1);
                }
                throw new InvalidDataException(path + " has no data chunk");
            }
        }

        private static string Tag(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));

        private static float[] Decode(byte[] bytes, int format, int channels, int bits, string path)
        {
            int width = bits / 8;
            if (!(format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32))
                && !(format == 3 && (bits == 32 || bits == 64)))
                throw new InvalidDataException(path + ": format " + format + " with " + bits + " bits is not PCM or float");
            int frames = bytes.Length / (width * channels);
            var mono = new float[frames];
            for (int f = 0; f < frames; f++)
            {
                float sum = 0f;
                for (int c = 0; c < channels; c++)
                {
                    int at = (f * channels + c) * width;
                    float v;
                    if (format == 3) v = bits == 32 ? BitConverter.ToSingle(bytes, at) : (float)BitConverter.ToDouble(bytes, at);
                    else if (bits == 8) v = (bytes[at] - 128) / 128f;
                    else if (bits == 16) v = BitConverter.ToInt16(bytes, at) / 32768f;
                    else if (bits == 24) v = ((bytes[at] << 8 | bytes[at + 1] << 16 | bytes[at + 2] << 24) >> 8) / 8388608f;
                    else v = BitConverter.ToInt32(bytes, at) / 2147483648f;
                    sum += v;
                }
                mono[f] = sum / channels;
            }
            return mono;
        }

        /// <summary>Linear interpolation from <paramref name="from"/> Hz to <paramref name="to"/> Hz.</summary>
        public static float[] Resample(float[] samples, int from, int to)
        {
            if (from == to || samples.Length == 0) return samples;
            int length = (int)((long)samples.Length * to / from);
            var result = new float[length];
            double step = (double)from / to;
            for (int i = 0; i < length; i++)
            {
                double at = i * step;
                int i0 = (int)at;
                int i1 = Math.Min(i0 + 1, samples.Length - 1);
                float frac = (float)(at - i0);
                result[i] = samples[i0] + (samples[i1] - samples[i0]) * frac;
            }
            return result;
        }

        /// <summary>
        /// A 16-bit PCM WAV file being written. The header's sizes are brought up to date after each
        /// block, so the file is whole even if the game never stops the recording.
        /// </summary>
        public sealed class Writer : IDisposable
        {
            private readonly FileStream _file;
            private readonly int _channels;
            private long _dataBytes;

            public Writer(string path, int rate, int channels)
            {
                _channels = channels;
                _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
                var header = new BinaryWriter(_file, Encoding.ASCII, true);
                header.Write(Encoding.ASCII.GetBytes("RIFF"));
                header.Write(36);
                header.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                header.Write(16);
                header.Write((short)1);
                header.Write((short)channels);
                header.Write(rate);
                header.Write(rate * channels * 2);
                header.Write((short)(channels * 2));
                header.Write((short)16);
                header.Write(Encoding.ASCII.GetBytes("data"));
                header.Write(0);
                header.Flush();
            }

            /// <summary>Appends interleaved samples, clipped to -1..1.</summary>
            public void Write(float[] samples, int count)
            {
                var bytes = new byte[count * 2];
                for (int i = 0; i < count; i++)
                {
                    float s = float.IsNaN(samples[i]) ? 0f : samples[i];
                    short v = s >= 1f ? short.MaxValue : s <= -1f ? (short)-short.MaxValue : (short)Math.Round(s * short.MaxValue);
                    bytes[2 * i] = (byte)v;
                    bytes[2 * i + 1] = (byte)(v >> 8);
                }
                _file.Write(bytes, 0, bytes.Length);
                _dataBytes += bytes.Length;
                _file.Position = 4;
                _file.Write(BitConverter.GetBytes((int)(36 + _dataBytes)), 0, 4);
                _file.Position = 40;
                _file.Write(BitConverter.GetBytes((int)_dataBytes), 0, 4);
                _file.Position = _file.Length;
                _file.Flush();
            }

            public void Dispose() => _file.Dispose();
        }
    }
}
