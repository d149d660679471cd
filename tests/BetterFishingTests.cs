using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class BetterFishingTests
    {
        [Fact]
        public void AFishCrateTheGuestSealsWithTheHammerIsSealedForBoth()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "BetterFishing.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "BetterFishing.dll")))
            {
                HostAndJoin(host, guest, port);
                // The guest packs the fish in the crate and seals it with the hammer, by the nails.
                guest.Run("do \"fish crate\" InsertItem fish");
                guest.Run("pick hammer");
                guest.Run("do player position 0 1.9 1");
                guest.Run("do hammer SealCrate \"fish crate\"");
                Assert.Contains("amount 1.00", guest.Run("show fish crate"));

                // The host sealed it too: its crate holds the fish, which is gone, and a nail is spent.
                WaitForShown(host, "fish crate", "amount 1.00");
                WaitForShown(host, "nails", "amount 9.00");
                Assert.Contains("no object", host.Run("show fish"));
            }
        }
    }
}
