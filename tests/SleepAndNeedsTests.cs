using System.Globalization;
using System.Text.RegularExpressions;
using SailwindCoop.Sync;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class SleepAndNeedsTests
    {
        /// <summary>A number the game shows after <paramref name="label"/>, as in "water 99.639".</summary>
        private static float Shown(string shown, string label) =>
            float.Parse(Regex.Match(shown, label + @" (-?[\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// How much water the player drinks up in an hour of the game's day, over ten seconds of play
        /// (by the day, not the wall clock, so a busy machine's slower frames do not count).
        /// </summary>
        private static float ThirstIn10s(GameHostProcess game)
        {
            float before = Shown(game.Run("show player"), "water"), from = Shown(game.Run("show sun"), "time");
            game.Run("wait 10");
            float drunk = before - Shown(game.Run("show player"), "water");
            return drunk / (Shown(game.Run("show sun"), "time") - from);
        }

        /// <summary>The guest's time of day lies between the host's, read just before and just after it.</summary>
        private static void AssertOnTheHostsDay(GameHostProcess host, GameHostProcess guest, float slack)
        {
            float before = Shown(host.Run("show sun"), "time");
            float day = Shown(guest.Run("show sun"), "time");
            Assert.InRange(day, before - slack, Shown(host.Run("show sun"), "time") + slack);
        }

        [Fact]
        public void InASessionNeedsDrainAtSevenTenthsOfTheSoloRate()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                host.Run("load 0");
                float solo = ThirstIn10s(host);
                host.Run("key F8");
                host.Run("click Host this world");
                JoinByAddress(guest, port);
                WaitForScreen(host, "Guest: Bo (Ready)");
                WaitForScreen(guest, "Pause world");

                Assert.InRange(ThirstIn10s(host) / solo, 0.63f, 0.77f);
                Assert.InRange(ThirstIn10s(guest) / solo, 0.63f, 0.77f);
            }
        }

        [Fact]
        public void AGuestsSleepKeepsToTheHostsClockAndTheHostsSleepSpeedsUpBoth()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                WaitForScreen(guest, "Pause world");

                // Alone in bed the guest's day goes at the host's pace, not the game's sleep pace.
                guest.Run("do bed Sleep");
                guest.Run("wait 2");
                Assert.Contains("  asleep", guest.Run("show player"));
                Assert.Equal(1f, Shown(guest.Run("show sun"), "timescale"));
                AssertOnTheHostsDay(host, guest, 0.02f);

                // The host's sleep is the shared one: after the fade both days go four times as fast,
                // less where the host's frames are too slow to reach it (1.6 times at GameHost's slowest).
                host.Run("do bed Sleep");
                host.Run("wait 4");
                Assert.InRange(Shown(host.Run("show sun"), "timescale"), 1.6f, 4f);
                Assert.InRange(Shown(guest.Run("show sun"), "timescale"), 1.6f, 4f);
                AssertOnTheHostsDay(host, guest, 0.05f);
            }
        }

        [Fact]
        public void TheHostClockCountsPastMidnightAndStallsAfterFifteenSecondsStill()
        {
            var timing = new SharedSleepTiming();
            timing.Reset();
            // The first hour after a reset is only where counting starts.
            Assert.False(timing.ObserveHostClock(1f, 23.5f));
            Assert.False(timing.ObserveHostClock(1f, 0.5f));
            Assert.Equal(1f, timing.Hours, 3);
            for (int second = 1; second < 15; second++) Assert.False(timing.ObserveHostClock(1f, 0.5f));
            Assert.True(timing.ObserveHostClock(1f, 0.5f));
            // A jump of half a day or more is no progress either.
            Assert.True(timing.ObserveHostClock(1f, 13f));
            Assert.False(timing.ObserveHostClock(1f, 13.5f));
        }
    }
}
