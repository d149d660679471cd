using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class BetterStovesTests
    {
        [Fact]
        public void TheGuestsOvenDoorAndSoupPourAreTheHostsAndShowForBoth()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithBetterStoves(Game(port, "Anne"))))
            using (var guest = new GameHostProcess(WithBetterStoves(Game(port, "Bo"))))
            {
                HostAndJoin(host, guest, port);
                host.Run("key F8");
                guest.Run("key F8");

                // The guest opens the oven door: the host swings its door open, and the guest's follows.
                guest.Run("do \"oven door\" OnActivate \"player camera\"");
                WaitForShown(host, "oven door leaf", "rotation (0.00, 100.00, 0.00)");
                WaitForShown(guest, "oven door leaf", "rotation (0.00, 100.00, 0.00)");

                // The guest fills its mug at the soup pot: the host pours it, and the guest's mug holds
                // the host's soup.
                guest.Run("pick mug");
                guest.Run("do \"soup pot\" OnItemClick mug");
                WaitForShown(host, "mug", "amount 16.00");
                WaitForShown(guest, "mug", "soup: food 0.5, vitamins 0.25, protein 0.75, heat 60");
                Assert.Contains("amount 16.00", guest.Run("show mug"));
            }
        }

        /// <summary>Installs the Better Stoves stand-in in the game folder's plug-ins.</summary>
        private static string WithBetterStoves(string game)
        {
            string plugins = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins")).FullName;
            File.Copy(Path.Combine(GameHostProcess.BuiltHostFolder(), "mods", "BetterStoves.dll"), Path.Combine(plugins, "BetterStoves.dll"));
            return game;
        }
    }
}
