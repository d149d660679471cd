/*
 * Exercises boat and shop state shared between a host and a guest game: pumping the bilge, mending
 * a sail, taking a shop good and buying a dog. Each test starts both games on its own port and
 * joins them. It then acts on one side through GameHost commands and polls show answers until the
 * expected state appears. Number reads a single value out of those answers.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class BoatsTests
    {
        [Fact]
        public void TheGuestPumpsTheBilgeAndTheHostsWaterFallsWhileBothCranksTurn()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                float water = Number(host.Run("show boat"), "water level");
                float hostCrank = Number(host.Run("show bilge pump"), "rotation");
                float guestCrank = Number(guest.Run("show bilge pump"), "rotation");

                // The guest grabs the handle and cranks it for a second.
                guest.Run("do \"bilge pump\" OnActivate \"player camera\"");
                guest.Run("hold Mouse0");
                guest.Run("wait 1");
                guest.Run("release Mouse0");

                var limit = Stopwatch.StartNew();
                // Waits until the host's water is at least 0.01 below where it started, polling in
                // 0.2 s game-time steps for up to 10 s of wall clock.
                while (Number(host.Run("show boat"), "water level") > water - 0.01f)
                {
                    if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the host's bilge never drained:\n" + host.Run("show boat"));
                    host.Run("wait 0.2");
                }
                // With precision 1 the rotations must differ once rounded to one decimal place, so
                // both cranks have turned, not just the guest's.
                Assert.NotEqual(hostCrank, Number(host.Run("show bilge pump"), "rotation"), 1);
                Assert.NotEqual(guestCrank, Number(guest.Run("show bilge pump"), "rotation"), 1);
            }
        }

        [Fact]
        public void ASailMendedByTheGuestIsMendedForTheHostOnceAcked()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                const string whole = "sail damage 0.00, 0.00, 0.00, 0.00, 0.00, 0.00";
                // The guest's sail must start damaged, or the mend would prove nothing.
                Assert.DoesNotContain(whole, guest.Run("show sail"));

                guest.Run("do sail Mend");
                WaitForShown(host, "sail", whole);
                // The host's damage, once it has the mend, keeps the guest's sail whole.
                guest.Run("wait 1");
                Assert.Contains(whole, guest.Run("show sail"));
            }
        }

        [Fact]
        public void AGoodTakenFromTheShopIsGoneFromTheOthersShop()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                Assert.Contains("for sale bottle, lantern", host.Run("show shopkeeper"));

                guest.Run("do shopkeeper BuyItem shopkeeper/bottle");
                // Both sides must drop the bottle from the list, the guest's own shop as well as
                // the host's.
                WaitForShown(guest, "shopkeeper", "for sale lantern");
                WaitForShown(host, "shopkeeper", "for sale lantern");
            }
        }

        [Fact]
        public void ADogBoughtByTheGuestIsPaidOnce()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                Assert.Contains("gold 100, 0, 0", host.Run("show player"));
                WaitForShown(guest, "player", "gold 100, 0, 0");

                // The wallet is shared: the host sells the dog and its purse pays, once, even
                // when the guest buys again before or after the answer.
                guest.Run("do dog Buy");
                // Two buys sent back to back, before the host could answer, must still charge
                // once.
                guest.Run("do dog Buy");
                WaitForShown(host, "dog", "dog owned");
                WaitForShown(guest, "dog", "dog owned");
                guest.Run("do dog Buy");
                // The host runs a second so the third buy, sent after ownership, has time to
                // arrive before the purse is checked.
                host.Run("wait 1");
                // Going from 100 to 60 is a single charge of 40; a second charge would leave 20.
                Assert.Contains("gold 60, 0, 0", host.Run("show player"));
                WaitForShown(guest, "player", "gold 60, 0, 0");
            }
        }


        /// <summary>The first number after <paramref name="label"/> in a show answer (for a rotation, its z).</summary>
        private static float Number(string shown, string label)
        {
            // The optional parenthesis and leading pair let one pattern read a plain value, as
            // 'water level 0.42' gives 0.42, and a triple, as 'rotation (1, 2, 3)' gives 3. A
            // missing label throws with the whole answer.
            Match match = Regex.Match(shown, Regex.Escape(label) + @" \(?(?:[-0-9.]+, [-0-9.]+, )?([-0-9.]+)");
            if (!match.Success) throw new InvalidOperationException("no " + label + " in:\n" + shown);
            return float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }
    }
}
