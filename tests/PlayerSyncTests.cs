/*
 * Checks that each player's avatar matches what happens on the other side. That covers position
 * ashore and on deck, removal on leaving, sitting, leaning on a rail, swimming with its splash and
 * drips, and an item worn on the belt. Most tests run a host and a guest, act on one and poll the
 * other's view until it agrees or ten seconds pass. One test drives the pose playback buffer
 * directly, and the helpers at the end poll for positions and read position and rotation out of
 * the text a game prints for an object.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using SailwindCoop.Sync;
using UnityEngine;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;
using static SailwindCoop.Tests.PlayerSoundTests;

namespace SailwindCoop.Tests
{
    public class PlayerSyncTests
    {
        [Fact]
        public void TheHostsAvatarFollowsItsPlayerAshoreAndRidesTheBoatOnDeck()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostWorld(host);
                // From the title the guest joins without being asked to leave a world.
                JoinByAddress(guest, port);
                WaitForScreen(host, "Guest: Bo (Ready)");

                host.Run("do player position 10 0 5");
                WaitForAvatar(guest, "avatar Anne", new Vector3(10f, 0f, 5f));
                // The host's avatar of Bo must stand where the guest's own player is, as read from
                // the guest's show output.
                WaitForAvatar(host, "avatar Bo", Position(guest.Run("show player")));

                // On deck the pose is in the boat's frame. Nothing moves the guest's copy of the
                // boat yet, so the test moves it as the boat sync will.
                host.Run("do boat position 0 0 50");
                host.Run("do player position 0 1 50");
                guest.Run("do boat position 0 0 50");
                // Posed at 0 1 50 with the boat at 0 0 50, the host stands one metre up in the
                // boat's frame, so the guest's avatar lands at 0 1 50 on the guest's boat.
                WaitForAvatar(guest, "avatar Anne", new Vector3(0f, 1f, 50f));
                // The avatar rides the guest's boat with no new pose from the host.
                guest.Run("do boat position 0 0 60");
                // Moving the guest's boat 10 m to z 60 carries the avatar from 0 1 50 to 0 1 60.
                WaitForAvatar(guest, "avatar Anne", new Vector3(0f, 1f, 60f));

                // A guest that leaves takes its avatar with it.
                guest.Run("click Disconnect");
                WaitForScreen(host, "You are hosting: 0 of 4 guests");
                host.Run("wait 0.2");
                // Once the guest has disconnected and the host counts no guests, showing the
                // avatar reports an error because it no longer exists.
                Assert.Contains("error", host.Run("show avatar Bo"));
            }
        }

        [Fact]
        public void TheGuestsSitKeySeatsItsPlayerAndTheHostSeesItSeated()
        {
            int port = CoopNetTests.FreePort();
            string guestGame = Game(port, "Bo");
            // The key binding is appended to the guest's config before its game is started with
            // that folder.
            File.AppendAllText(Path.Combine(guestGame, "BepInEx", "config", "sailwindcoop.cfg"), "[Keys]\nSitKey = X\n");
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(guestGame))
            {
                HostAndJoin(host, guest, port);
                // The co-op window is closed to play.
                guest.Run("key F8");
                string standing = guest.Run("show player");
                WaitForAvatar(host, "avatar Bo", Position(standing));

                guest.Run("key X");
                Assert.Contains("control off", guest.Run("show player"));
                // The host sees the guest's body sink to the seat.
                WaitForAvatar(host, "avatar Bo/body", Position(standing) + Vector3.down * 0.78f);

                guest.Run("key Space");
                Assert.Contains("control on", guest.Run("show player"));
                WaitForAvatar(host, "avatar Bo/body", Position(standing));
            }
        }

        [Fact]
        public void TheGuestsLeanKeyLeansItOnTheRailAndTheHostSeesItsAvatarLeanOverIt()
        {
            int port = CoopNetTests.FreePort();
            string guestGame = Game(port, "Bo");
            File.AppendAllText(Path.Combine(guestGame, "BepInEx", "config", "sailwindcoop.cfg"), "[Keys]\nLeanKey = L\n");
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(guestGame))
            {
                HostAndJoin(host, guest, port);
                guest.Run("key F8");
                // On deck beside the starboard rail, facing it.
                guest.Run("do player position 1 1.9 -1");
                // Yaw 90 turns the player toward +x, the rail side, which is the direction the
                // lean is checked along below.
                guest.Run("do player rotation 0 90 0");
                WaitForAvatar(host, "avatar Bo", new Vector3(1f, 1.9f, -1f));

                guest.Run("key L");
                Assert.True(guest.Printed("[PlayerSit] leaning (mode=Rail"));
                Assert.Contains("control off", guest.Run("show player"));
                // The host sees the guest's body bend over the rail, toward +x.
                Until(host, "show avatar Bo/body", shown => (Rotation(shown) * Vector3.up).x > 0.35f, "Bo's avatar never leaned over the rail");

                guest.Run("key Space");
                Assert.Contains("control on", guest.Run("show player"));
                Until(host, "show avatar Bo/body", shown => (Rotation(shown) * Vector3.up).y > 0.999f, "Bo's avatar never stood up");
            }
        }

        [Fact]
        public void AGuestWhoGoesOverboardSwimsAndItsAvatarSplashesInAndDripsOutInTheHostsWorld()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                guest.Run("key F8");
                WaitForAvatar(host, "avatar Bo", Position(guest.Run("show player")));

                // Over the side, out of the boat's reach: the guest falls into the sea.
                guest.Run("do player position 8 3 0");
                Until(host, "show avatar Bo/CoopAvatarSplash", shown => shown.Contains("playing CoopSplash"), "Bo's avatar never splashed");
                Assert.Contains("swimming", guest.Run("show player"));
                // While the guest is still swimming the drips object does not exist, so showing it
                // reports an error.
                Assert.Contains("error", host.Run("show avatar Bo/CoopWaterDrips"));

                // Back aboard after a swim, the guest drips for a while.
                guest.Run("wait 0.5");
                guest.Run("do player position 1 1.9 0");
                Assert.DoesNotContain("swimming", guest.Run("show player"));
                WaitForShown(host, "avatar Bo/CoopWaterDrips", "playing");
            }
        }

        [Fact]
        public void AnItemOnTheHostsBeltHangsAtItsAvatarInTheGuestsWorld()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                host.Run("do \"belt slot 2\" StoreItem lantern");
                var limit = Stopwatch.StartNew();
                string worn;
                // Showing the belt lantern reports an error until the host's stored item appears
                // at the avatar, and the poll gives up after ten seconds of wall time.
                while ((worn = guest.Run("show belt lantern")).Contains("error"))
                {
                    if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the lantern never hung on the avatar:\n" + worn);
                    guest.Run("wait 0.2");
                }
                // Hung on the belt, the lantern must be within 0.5 m of Anne's avatar.
                Assert.True(Vector3.Distance(Position(worn), Position(guest.Run("show avatar Anne"))) < 0.5f, worn);

                host.Run("do \"belt slot 2\" TakeItem");
                limit.Restart();
                // After TakeItem the same poll waits for the opposite, the lantern gone again.
                while (!guest.Run("show belt lantern").Contains("error"))
                {
                    if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the lantern stayed on the avatar");
                    guest.Run("wait 0.2");
                }
            }
        }

        [Fact]
        public void PlaybackInterpolatesBetweenSamplesAndExtrapolatesOnlyBriefly()
        {
            var pose = new NetTransform();
            // Two samples 100 ms apart move from x 0 to x 1, each carrying a velocity of 10 m/s
            // along x.
            pose.Push(1000, new Vector3(0f, 0f, 0f), Quaternion.identity, new Vector3(10f, 0f, 0f));
            pose.Push(1100, new Vector3(1f, 0f, 0f), Quaternion.identity, new Vector3(10f, 0f, 0f));
            var target = new GameObject("target").transform;

            pose.ApplyAt(target, 1050);
            // At 1050, halfway between the samples, x is interpolated to 0.5.
            Assert.Equal(0.5f, target.position.x, 3);
            // 250 ms past the newest sample at 10 m/s, then held.
            pose.ApplyAt(target, 1300);
            // At 1300 the pose is 200 ms past the newest sample, so x is 1 + 10 × 0.2 = 3.
            Assert.Equal(3f, target.position.x, 3);
            pose.ApplyAt(target, 5000);
            // At 5000 extrapolation has stopped at 250 ms, so x is 1 + 10 × 0.25 = 3.5.
            Assert.Equal(3.5f, target.position.x, 3);
        }

        /// <summary>
        /// Polls the shown object every 0.2 s of game time until it exists and is within 0.1 m of
        /// expected. It throws with the last output after ten seconds of wall time.
        /// </summary>
        internal static void WaitForAvatar(GameHostProcess game, string avatar, Vector3 expected)
        {
            var limit = Stopwatch.StartNew();
            string shown;
            while (true)
            {
                shown = game.Run("show " + avatar);
                if (!shown.Contains("error") && Vector3.Distance(Position(shown), expected) <= 0.1f) return;
                if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException(avatar + " never came to " + expected + ":\n" + shown);
                game.Run("wait 0.2");
            }
        }

        /// <summary>Waits until the guest shows <paramref name="guestObject"/> within a few metres of the host's <paramref name="hostObject"/>, wherever that moves meanwhile.</summary>
        internal static void WaitNearHosts(GameHostProcess host, string hostObject, GameHostProcess guest, string guestObject)
        {
            var limit = Stopwatch.StartNew();
            while (true)
            {
                // The host's position is read afresh on each pass because that object may move
                // while the guest catches up. The guest's output must contain a position before
                // its 5 m distance is checked.
                Vector3 theirs = Position(host.Run("show " + hostObject));
                string shown = guest.Run("show " + guestObject);
                if (shown.Contains("position") && Vector3.Distance(Position(shown), theirs) < 5f) return;
                if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the guest's " + guestObject + " never came to the host's at " + theirs + ":\n" + shown);
                guest.Run("wait 0.2");
            }
        }

        internal static Vector3 Position(string shown) => Shown(shown, "position");

        /// <summary>The shown object's rotation, from its world Euler angles.</summary>
        internal static Quaternion Rotation(string shown) => Quaternion.Euler(Shown(shown, "rotation"));

        private static Vector3 Shown(string shown, string what)
        {
            // Expects "what (x, y, z)" in the output and parses each part with the invariant
            // culture, so a point is the decimal separator whatever the machine's locale. Output
            // without that pattern throws FormatException carrying the text.
            Match m = Regex.Match(shown, what + @" \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
            if (!m.Success) throw new FormatException("no " + what + " in:\n" + shown);
            return new Vector3(Parse(m.Groups[1].Value), Parse(m.Groups[2].Value), Parse(m.Groups[3].Value));
        }

        private static float Parse(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
