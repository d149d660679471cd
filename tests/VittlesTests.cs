using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class VittlesTests
    {
        [Fact]
        public void TheGuestsJarFillingRunsOnTheHostARefusedOneShowsTheHostsNoticeTheHostsSealShowsOnTheGuestAndTheJarItDrinksEmptyIsReset()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "Vittles.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "Vittles.dll")))
            {
                HostAndJoin(host, guest, port);
                host.Run("key F8");
                guest.Run("key F8");

                // The guest pours its bottle into the Vittles jar: the host pours it, and both jars hold it.
                guest.Run("pick bottle");
                guest.Run("do jar OnItemClick bottle");
                WaitForShown(host, "jar", "health 1.00");
                WaitForShown(guest, "jar", "health 1.00");
                WaitForShown(guest, "bottle", "health 0.00");

                // The host eats the bread the guest has in hand, which the guest keeps until it lets
                // go: the guest's bread into the jar is refused by the host, with its notice.
                guest.Run("hold Mouse0");
                guest.Run("release Mouse0");
                guest.Run("pick bread");
                host.Run("do bread DestroyItem");
                host.Run("wait 0.5");
                guest.Run("do jar OnItemClick bread");
                WaitForScreen(guest, "already used or removed");
                Assert.Contains("health 1.00", host.Run("show jar"));
                // Let go of, the bread is gone from the guest's world too.
                guest.Run("key Mouse0");
                WaitForShown(guest, "bread", "no object");

                // The host seals the jar: the mod's record of it reaches the guest's jar with its state.
                host.Run("do jar Seal");
                WaitForShown(guest, "sealed jar", "health 1.00");

                // The guest's first sip opens the sealed jar, at the host too; it drinks the jar empty,
                // and the host resets the emptied jar, which is a plain jar again in both games.
                guest.Run("pick sealed jar");
                guest.Run("do \"sealed jar\" OnAltHeld");
                WaitForShown(host, "open jar", "health 0.75");
                for (int sip = 1; sip < 4; sip++) guest.Run("do \"open jar\" OnAltHeld");
                WaitForShown(host, "open jar", "no object");
                WaitForShown(guest, "open jar", "no object");
                Assert.Contains("health 0.00", host.Run("show jar"));
                Assert.Contains("health 0.00", guest.Run("show jar"));
            }
        }
    }
}
