using System;
using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class VoiceTests
    {
        /// <summary>A voiced sound with a pitch and harmonics, as a 48 kHz mono 16-bit WAV.</summary>
        private static string Voice(string folder)
        {
            const int rate = 48000;
            var samples = new short[rate * 4];
            for (int i = 0; i < samples.Length; i++)
            {
                double t = (double)i / rate;
                double v = 0.5 * Math.Sin(2 * Math.PI * 180 * t) + 0.25 * Math.Sin(2 * Math.PI * 360 * t) + 0.12 * Math.Sin(2 * Math.PI * 720 * t);
                samples[i] = (short)(v * 0.6 * short.MaxValue);
            }
            string path = Path.Combine(folder, "voice.wav");
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(samples.Length * 2);
                foreach (short s in samples) w.Write(s);
            }
            return path;
        }

        /// <summary>The root mean square of a 16-bit WAV's samples.</summary>
        private static double Level(string wav)
        {
            byte[] data = File.ReadAllBytes(wav);
            double sum = 0;
            int count = (data.Length - 44) / 2;
            for (int i = 0; i < count; i++)
            {
                double v = BitConverter.ToInt16(data, 44 + i * 2) / 32768.0;
                sum += v * v;
            }
            return Math.Sqrt(sum / Math.Max(1, count));
        }

        [Fact]
        public void TheHostsVoiceReachesTheGuestOnlyWhilePushToTalkIsHeld()
        {
            int port = CoopNetTests.FreePort();
            string hostGame = Game(port, "Anne"), guestGame = Game(port, "Bo");
            using (var host = new GameHostProcess(hostGame))
            using (var guest = new GameHostProcess(guestGame))
            {
                host.Run("mic " + Voice(hostGame));
                HostAndJoin(host, guest, port);
                host.Run("key F8");
                guest.Run("key F8");
                // A voice is placed at the speaker's avatar, so the guest waits until it sees the host's.
                var limit = System.Diagnostics.Stopwatch.StartNew();
                while (guest.Run("show avatar Anne").Contains("> error") && limit.Elapsed.TotalSeconds < 20) guest.Run("wait 0.2");

                string quiet = Path.Combine(guestGame, "quiet.wav"), heard = Path.Combine(guestGame, "heard.wav");
                guest.Run("record " + quiet);
                host.Run("wait 1.5");
                guest.Run("record stop");

                guest.Run("record " + heard);
                host.Run("hold V");
                host.Run("wait 2.5");
                host.Run("release V");
                guest.Run("wait 0.5");
                guest.Run("record stop");

                Assert.True(Level(quiet) < 0.002, "heard voice with the key up: " + Level(quiet));
                Assert.True(Level(heard) > 0.01, "no voice with the key held: " + Level(heard));
                // The host's avatar showed rings while the voice came from it.
                Assert.Matches(@"particles \d+ live, [1-9]\d* emitted", guest.Run("show CoopVoiceWaves"));
            }
        }
    }
}
