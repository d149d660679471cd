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
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "BetterStoves.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "BetterStoves.dll")))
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
                WaitForShown(host, "mug", "health 1.00");
                WaitForShown(guest, "mug", "soup: food 0.5, vitamins 0.25, protein 0.75, heat 60");
                Assert.Contains("amount 16.00", guest.Run("show mug"));
            }
        }
    }
}
