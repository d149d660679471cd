/*
 * Tests voice chat end to end by feeding a spoken sentence into the game as its microphone and
 * measuring what comes out. Speech renders the sentence to a WAV with espeak-ng, Heard points the
 * host's mic at it and records the guest's output for about three seconds, and Level reads that
 * recording's RMS amplitude through sox. Below 0.002 counts as silence and above 0.01 as voice.
 * The session test checks the key up, the key held, a muted host and open mic. The mic test
 * records one game's playback of its own microphone.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class VoiceTests
    {
        /// <summary>A spoken sentence, as espeak-ng says it into a WAV file.</summary>
        private static string Speech(string folder)
        {
            string path = Path.Combine(folder, "speech.wav");
            // The path is quoted so that a game folder with spaces stays one argument to
            // espeak-ng.
            Tool("espeak-ng", "-w \"" + path + "\" \"Ahoy there, the wind is fair and the tide is turning, haul away the anchor\"");
            return path;
        }

        /// <summary>The RMS amplitude of a WAV file, as sox stat measures it.</summary>
        private static double Level(string wav)
        {
            // Tool joins standard output and standard error, so the RMS line is found on whichever
            // stream sox prints it.
            Match m = Regex.Match(Tool("sox", "\"" + wav + "\" -n stat"), @"RMS\s+amplitude:\s+([\d.]+)");
            Assert.True(m.Success, "sox stat gave no RMS amplitude for " + wav);
            return double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>Runs a command-line tool and returns all it printed.</summary>
        private static string Tool(string name, string arguments)
        {
            var info = new ProcessStartInfo(name, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process tool = Process.Start(info))
            {
                // Both streams are read to their end before waiting, so the output is complete
                // once the tool has exited.
                string output = tool.StandardOutput.ReadToEnd() + tool.StandardError.ReadToEnd();
                tool.WaitForExit();
                // A nonzero exit fails the test with the tool's own messages, for example when
                // espeak-ng or sox is not installed.
                Assert.True(tool.ExitCode == 0, name + " failed: " + output);
                return output;
            }
        }

        /// <summary>What the guest's game plays while the host speaks the sentence anew for a while.</summary>
        private static double Heard(GameHostProcess host, GameHostProcess guest, string speech, string name, bool pushToTalk)
        {
            string wav = Path.Combine(guest.GameFolder, name + ".wav");
            // Setting the mic again restarts the sentence, so each recording hears it from its
            // start.
            host.Run("mic " + speech);
            // Recording starts before the key goes down, so the first words are caught.
            guest.Run("record " + wav);
            if (pushToTalk) host.Run("hold V");
            host.Run("wait 2.5");
            if (pushToTalk) host.Run("release V");
            // The extra half second catches voice still arriving after the host stops, making each
            // recording about three seconds long.
            guest.Run("wait 0.5");
            guest.Run("record stop");
            return Level(wav);
        }

        [Fact]
        public void TheHostsSpeechReachesTheGuestWithTheKeyHeldOrOpenMicAndNotWhenMuted()
        {
            int port = CoopNetTests.FreePort();
            string hostGame = Game(port, "Anne"), guestGame = Game(port, "Bo");
            string speech = Speech(hostGame);
            using (var host = new GameHostProcess(hostGame))
            using (var guest = new GameHostProcess(guestGame))
            {
                host.Run("mic " + speech);
                HostAndJoin(host, guest, port);
                host.Run("key F8");
                guest.Run("key F8");
                // A voice is placed at the speaker's avatar, so the guest waits until it sees the host's.
                var limit = Stopwatch.StartNew();
                while (guest.Run("show avatar Anne").Contains("> error") && limit.Elapsed.TotalSeconds < 20) guest.Run("wait 0.2");

                // Push-to-talk is the starting mode, so with the key up the guest should hear next
                // to nothing.
                double quiet = Heard(host, guest, speech, "quiet", false);
                Assert.True(quiet < 0.002, "heard voice with the key up: " + quiet);
                double heard = Heard(host, guest, speech, "heard", true);
                Assert.True(heard > 0.01, "no voice with the key held: " + heard);
                // The host's avatar showed rings while the voice came from it.
                Assert.Matches(@"particles \d+ live, [1-9]\d* emitted", guest.Run("show CoopVoiceWaves"));

                // The guest mutes the host in the co-op window.
                guest.Run("key F8");
                guest.Run("click Mute Anne");
                guest.Run("key F8");
                double muted = Heard(host, guest, speech, "muted", true);
                Assert.True(muted < 0.002, "heard a muted voice: " + muted);
                guest.Run("key F8");
                // Unmuting matters: a host left muted would make the later open-mic check hear
                // nothing.
                guest.Run("click Unmute Anne");
                guest.Run("key F8");

                // The host turns the settings page's mic mode to open mic and speaks with no key.
                host.Run("key Escape");
                host.Run("click Co-op");
                host.Run("click Settings");
                host.Run("click Audio");
                // Clicking the mode button switches it, and the label then reads "Open mic".
                host.Run("click Push-to-Talk");
                WaitForScreen(host, "Open mic");
                host.Run("key Escape");
                double open = Heard(host, guest, speech, "open", false);
                Assert.True(open > 0.01, "no voice in open mic: " + open);
            }
        }

        [Fact]
        public void TheMicTestPlaysTheMicrophoneBackWithItsLevel()
        {
            // The port only sets up the game folder; this test never hosts or joins.
            string game = Game(CoopNetTests.FreePort(), "Anne");
            string speech = Speech(game), wav = Path.Combine(game, "test.wav");
            using (var player = new GameHostProcess(game))
            {
                player.Run("mic " + speech);
                player.Run("load 0");
                player.Run("key F8");
                // The button is labelled with the current state, so clicking "off" turns the test
                // on and the label becomes "Mic test: on".
                player.Run("click Mic test: off");
                player.Run("record " + wav);
                player.Run("wait 2");
                player.Run("record stop");
                Assert.Contains("Mic level", player.Run("screen"));
                player.Run("click Mic test: on");
            }
            Assert.True(Level(wav) > 0.01, "the mic test played nothing back: " + Level(wav));
        }
    }
}
