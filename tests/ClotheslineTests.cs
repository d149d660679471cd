using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class ClotheslineTests
    {
        [Fact]
        public void AClotheslineHangShowsForBoth()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithClothesline(Game(port, "Anne"))))
            using (var guest = new GameHostProcess(WithClothesline(Game(port, "Bo"))))
            {
                HostAndJoin(host, guest, port);
                // The host ties a line between the two pegs; the guest gets the host's line.
                host.Run("pick peg");
                host.Run("key Mouse1");
                host.Run("key Mouse0");
                WaitForShown(guest, "clothesline", "name clothesline");

                // The guest hangs the bottle on it; the host hangs it on its own line, and both show it there.
                guest.Run("pick bottle");
                guest.Run("key Mouse1");
                WaitForShown(host, "bottle", "parent clothesline");
                guest.Run("wait 1");
                Assert.Contains("parent clothesline", guest.Run("show bottle"));
            }
        }

        /// <summary>Installs the clothesline mod's stand-in in the game folder's plug-ins, with pegs in the lantern's and the bread's slots.</summary>
        private static string WithClothesline(string game)
        {
            WithMod(game, "Clothesline.dll");
            File.WriteAllText(Path.Combine(game, "items.txt"), "2 peg\n4 peg\n");
            return game;
        }
    }
}
