using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;
using static SailwindCoop.Tests.WalletTests;

namespace SailwindCoop.Tests
{
    public class MissionTests
    {
        [Fact]
        public void AMissionTheGuestAcceptsShowsInTheHostsJournalAndItsDeliveryPaysOnce()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                WaitForShown(guest, "player", "gold 100, 0, 0");

                // The guest takes the market office's mission: the host's journal has it, its board offers it no more.
                guest.Run("do \"market/mission office\" OnActivate");
                guest.Run("do \"mission board\" SelectMission 0");
                guest.Run("do \"mission details\" ClickButton");
                WaitForShown(host, "player", "journal crate x1 from market to far port for 50, delivered 0");
                Assert.Contains("offers nothing", host.Run("show market/mission office"));

                // The guest carries the mission's crate to the far port's office and hands it over,
                // twice as fast as it can: the host takes the one good and pays the shared purse once.
                guest.Run("pick mission office/crate");
                guest.Run("do player position -56 1.4 38");
                guest.Run("do \"far port/mission office\" OnActivate");
                guest.Run("do \"mission board\" ShowPlayerMissions");
                for (int i = 0; i < 2; i++)
                {
                    guest.Run("do \"mission board\" SelectMission 0");
                    guest.Run("do \"mission details\" ClickButton");
                }
                WaitForShown(host, "player", "gold 150, 0, 0");
                // The crate, the seventh item in both worlds, is gone from both.
                WaitForShown(host, "#7", "no object");
                Assert.Contains("no object", guest.Run("show #7"));
                host.Run("wait 1");
                Assert.Contains("journal empty", host.Run("show player"));
                Assert.Contains("gold 150, 0, 0", host.Run("show player"));
                Assert.Contains("journal empty", guest.Run("show player"));
                Assert.Contains("gold 150, 0, 0", guest.Run("show player"));
            }
        }

        [Fact]
        public void TheCrateOfAGuestsMissionTakesAnIdNoneOfTheHostsItemsHas()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                // The host's crate is the world's seventh item; the guest's mission crate, made in
                // the guest's world, is the eighth in both.
                Assert.Contains("bought crate for", host.Run("do market PurchaseGood 0"));
                WaitForShown(guest, "#7", "name crate");
                guest.Run("do \"market/mission office\" OnActivate");
                guest.Run("do \"mission board\" SelectMission 0");
                guest.Run("do \"mission details\" ClickButton");
                WaitForShown(guest, "mission office/crate", "instance id 8");
                WaitForShown(host, "#8", "position (124.00, 0.50, 85.00)");

                // The guest takes its crate on its boat: at the host that crate comes to the guest, the host's stays.
                guest.Run("pick mission office/crate");
                PlayerSyncTests.WaitNearHosts(guest, "player", host, "#8");
                Assert.Contains("position (120.00, 0.50, 87.50)", host.Run("show #7"));
            }
        }
    }
}
