using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class HangingHammocksTests
    {
        [Fact]
        public void AHammockHungByOnePlayerShowsForTheOther()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithHangingHammocks(Game(port, "Anne"))))
            using (var guest = new GameHostProcess(WithHangingHammocks(Game(port, "Bo"))))
            {
                HostAndJoin(host, guest, port);
                // The host hangs the boat's hammock; it hangs at the guest's too.
                host.Run("do hammock Hang");
                Assert.Contains("parent hammock", host.Run("show hung hammock"));
                WaitForShown(guest, "hung hammock", "parent hammock");

                // The guest takes it down; it comes down at the host's.
                guest.Run("do hammock Unhang");
                WaitForGone(host, "hung hammock");
            }
        }

        /// <summary>Waits until no object <paramref name="name"/> shows.</summary>
        private static void WaitForGone(GameHostProcess game, string name)
        {
            var limit = System.Diagnostics.Stopwatch.StartNew();
            while (!game.Run("show " + name).Contains("no object"))
            {
                if (limit.Elapsed.TotalSeconds > 10) throw new System.TimeoutException(name + " never went");
                game.Run("wait 0.2");
            }
        }

        /// <summary>Installs the hanging hammocks mod's stand-in in the game folder's plug-ins.</summary>
        private static string WithHangingHammocks(string game)
        {
            string plugins = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins")).FullName;
            File.Copy(Path.Combine(GameHostProcess.BuiltHostFolder(), "mods", "HangingHammock.dll"), Path.Combine(plugins, "HangingHammock.dll"));
            return game;
        }
    }
}
