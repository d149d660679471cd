using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class BetterPortsTests
    {
        private const string Shut = "rotation (0.00, 0.00, 0.00)";
        private const string Open = "rotation (0.00, 0.00, 135.00)";

        [Fact]
        public void TheDryDockAGuestIsInIsShutAtTheHostUntilTheGuestLeaves()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithBetterPorts(Game(port, "Anne"))))
            using (var guest = new GameHostProcess(WithBetterPorts(Game(port, "Bo"))))
            {
                HostAndJoin(host, guest, port);
                WaitForShown(host, "drydock left", Open);

                // The guest's boat goes into the shipyard: the host's dock shuts, its water masked.
                guest.Run("do shipyard Open");
                WaitForShown(host, "drydock left", Shut);
                Assert.Contains("parent drydock", host.Run("show water mask"));

                // The guest's game ends with its boat in the dock: the host's dock opens again.
                guest.Dispose();
                WaitForShown(host, "drydock left", Open);
            }
        }

        /// <summary>Installs the Better Ports stand-in in its package folder, with its two bundles.</summary>
        private static string WithBetterPorts(string game)
        {
            WithMod(game, "BetterPorts.dll", "Better Ports");
            string package = Path.Combine(game, "BepInEx", "plugins", "Better Ports");
            File.WriteAllText(Path.Combine(package, "betterports"), "the dry dock");
            File.WriteAllText(Path.Combine(package, "betterportsscenery"), "the port's scenery");
            return game;
        }
    }
}
