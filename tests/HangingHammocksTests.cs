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
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "HangingHammock.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "HangingHammock.dll")))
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
    }
}
