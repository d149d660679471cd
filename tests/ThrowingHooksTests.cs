using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class ThrowingHooksTests
    {
        [Fact]
        public void AGuestsGrapplePullsTheHostsItemToTheGuest()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "ThrowingHooks.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "ThrowingHooks.dll")))
            {
                HostAndJoin(host, guest, port);
                // Bo stands at the stern, 4 m from the bottle, and hooks it; the rope reels in.
                guest.Run("do player position 0 1.9 -4");
                Assert.Contains("The hook holds bottle", guest.Run("do BepInEx_Manager Lanzar bottle"));

                // The host's bottle comes to Bo's hand, and Bo sees it come.
                WaitForZ(host, "bottle", -2.5f);
                WaitForZ(guest, "bottle", -2.5f);
            }
        }

        /// <summary>Waits until the object lies at z below <paramref name="most"/>.</summary>
        private static void WaitForZ(GameHostProcess game, string name, float most)
        {
            var limit = Stopwatch.StartNew();
            string shown;
            while (Z(shown = game.Run("show " + name)) >= most)
            {
                if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException(name + " never came below z " + most + ":\n" + shown);
                game.Run("wait 0.2");
            }
        }

        private static float Z(string shown) =>
            float.Parse(Regex.Match(shown, @"position \([^,]+, [^,]+, ([^)]+)\)").Groups[1].Value, CultureInfo.InvariantCulture);
    }
}
