/*
 * Checks boat controls across a host and a guest game. An anchor the guest drops, and then throws
 * after charging, must be set on the host's seabed, landing farther when charged. A wheel the
 * guest turns must move the host's rudder to the same angle. A unit test of CrankState pins how a
 * held crank follows the hand. The helpers poll GameHost's show answers and read positions and
 * angles out of their text.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using SailwindCoop.Sync;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class BoatControlTests
    {
        [Fact]
        public void AGuestDropsAndRaisesTheAnchorTheHostsFollowsAndAChargedThrowLandsFarther()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "AnchorImprovements.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "AnchorImprovements.dll")))
            {
                HostAndJoin(host, guest, port);
                // F8 closes the co-op window so the game takes the clicks that follow.
                guest.Run("key F8");
                // At the bow, the guest lets go of the anchor over the side with a click: a drop.
                guest.Run("do player position 0 1.9 3.6");
                guest.Run("pick anchor");
                guest.Run("key Mouse0");
                // The distance is read on the host, so the drop must have reached it before the
                // guest is checked to agree.
                float dropped = WaitUntilSet(host);
                Assert.Contains("anchor set", WaitFor(guest, "anchor", "anchor set"));

                guest.Run("do anchor Raise");
                WaitFor(host, "anchor", "anchor raised");

                // Held down for most of a second, the throw is charged.
                guest.Run("pick anchor");
                guest.Run("hold Mouse0");
                guest.Run("wait 0.8");
                guest.Run("release Mouse0");
                float thrown = WaitUntilSet(host);
                // A charged throw must land more than 3 m beyond the drop: for a drop at 2 m, the
                // throw needs over 5 m.
                Assert.True(thrown > dropped + 3f, "the charged throw landed " + thrown + " m out, the drop " + dropped + " m");
            }
        }

        [Fact]
        public void AGuestTurnsTheWheelAndTheHostsRudderTurns()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                // The co-op window closed, the guest takes the wheel and turns it to starboard for a second.
                guest.Run("key F8");
                guest.Run("do wheel OnActivate \"player camera\"");
                guest.Run("hold D");
                guest.Run("wait 1");
                guest.Run("release D");
                float turned = Yaw(guest.Run("show rudder"));
                Assert.True(turned > 10f, "the guest's wheel turned its rudder " + turned + " degrees");

                var limit = Stopwatch.StartNew();
                // Polls until the host's rudder yaw is within 0.5 degrees of the guest's, so the
                // host must settle on the guest's angle, not merely move.
                while (Math.Abs(Yaw(host.Run("show rudder")) - turned) > 0.5f)
                {
                    if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the host's rudder never turned:\n" + host.Run("show rudder"));
                    host.Run("wait 0.2");
                }
            }
        }

        [Fact]
        public void AHeldCrankFollowsTheHandOnlyByWhatItTurned()
        {
            var crank = new CrankState();
            crank.Bind(0f, 0f);
            // The third argument runs 10, 20, 20. The first step gives 10, and the angle ends at
            // 20 rather than a sum such as 50, so a repeated value adds nothing.
            crank.Advance(0f, true, 10f, 0.02f, 1f, out float first);
            crank.Advance(0f, true, 20f, 0.02f, 1f, out _);
            crank.Advance(0f, true, 20f, 0.02f, 1f, out _);
            Assert.Equal(10f, first, 3);
            Assert.Equal(20f, crank.Angle, 3);
        }

        /// <summary>Waits for the host's anchor to be set on the seabed; how far out from the hawse it lies, in metres.</summary>
        private static float WaitUntilSet(GameHostProcess host)
        {
            string anchor = WaitFor(host, "anchor", "anchor set");
            float[] at = Position(anchor), hawse = Position(host.Run("show hawse"));
            // Horizontal distance only, from x and z. For an anchor at (3, -5, 4) and a hawse at
            // (0, 2, 0) it is 5 m, whatever the depth.
            return (float)Math.Sqrt((at[0] - hawse[0]) * (at[0] - hawse[0]) + (at[2] - hawse[2]) * (at[2] - hawse[2]));
        }

        private static string WaitFor(GameHostProcess game, string name, string text)
        {
            var limit = Stopwatch.StartNew();
            string shown;
            // Each pass asks again and waits 0.2 s of game time. The last answer is returned so
            // callers can parse positions from it, and it also goes into the timeout message.
            while (!(shown = game.Run("show " + name)).Contains(text))
            {
                if (limit.Elapsed.TotalSeconds > 15) throw new TimeoutException("never '" + text + "':\n" + shown);
                game.Run("wait 0.2");
            }
            return shown;
        }

        private static float[] Position(string shown)
        {
            // Takes the first position triple in the answer. With no match the groups are empty
            // and float.Parse throws a FormatException.
            Match m = Regex.Match(shown, @"position \(([-0-9.]+), ([-0-9.]+), ([-0-9.]+)\)");
            return new[] { Parse(m.Groups[1].Value), Parse(m.Groups[2].Value), Parse(m.Groups[3].Value) };
        }

        private static float Yaw(string shown)
        {
            // Group 2 is the y rotation. Angles over 180 are wrapped to negative, so 350 reads as
            // -10 and turns to either side compare by sign.
            float yaw = Parse(Regex.Match(shown, @"rotation \(([-0-9.]+), ([-0-9.]+), ([-0-9.]+)\)").Groups[2].Value);
            return yaw > 180f ? yaw - 360f : yaw;
        }

        /// <summary>
        /// Invariant culture keeps the dot as the decimal separator whatever the machine's locale.
        /// </summary>
        private static float Parse(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
