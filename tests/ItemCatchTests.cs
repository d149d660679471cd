/*
 * Runs a host alone, with catching of thrown items turned on or off in its config, throws a crate
 * at the player's head and clicks. With catching on, the crate must end up held and the player
 * stays standing. With it off, the player is knocked down and nothing is caught.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class ItemCatchTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AClickCatchesAnItemThrownAtThePlayerUnlessCatchingIsOff(bool catchThrownItems)
        {
            int port = CoopNetTests.FreePort();
            string game = Game(port, "Anne");
            File.AppendAllText(Path.Combine(game, "BepInEx", "config", "sailwindcoop.cfg"),
                "[General]\nCatchThrownItems = " + catchThrownItems.ToString().ToLowerInvariant() + "\n");
            using (var host = new GameHostProcess(game))
            {
                HostWorld(host);
                // The co-op window is closed again: over the game it would keep the player from catching.
                host.Run("key F8");

                // The crate comes at the player's head, as a crewmate's throw, and the player clicks.
                host.Run("do crate position 0 2.6 0.4");
                host.Run("do crate velocity 0 1 -5");
                host.Run("key Mouse0");
                var limit = Stopwatch.StartNew();
                // Waits for whichever log line the setting should produce, in 0.1 s game steps,
                // failing after 10 s.
                while (!host.Printed(catchThrownItems ? "[ItemCatch] caught 'crate'" : "[Knockdown] down"))
                {
                    if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the crate was neither caught nor hit");
                    host.Run("wait 0.1");
                }
                // Half a second more lets the outcome settle, so a late knockdown after a catch,
                // or a late catch, would still show.
                host.Run("wait 0.5");
                if (catchThrownItems)
                {
                    Assert.Contains("  held", host.Run("show crate"));
                    Assert.False(host.Printed("[Knockdown] down"));
                }
                else
                {
                    Assert.DoesNotContain("  held", host.Run("show crate"));
                    Assert.False(host.Printed("[ItemCatch] caught"));
                }
            }
        }
    }
}
