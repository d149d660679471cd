using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class BetterStovesTests
    {
        [Fact]
        public void AJoiningGuestHasTheSoupOfTheHostsPartDrunkMugAndTheGuestsOvenDoorAndSoupPourAreTheHosts()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "BetterStoves.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "BetterStoves.dll")))
            {
                // The host fills its mug at the soup pot, drinks a sip and lets go of it, then hosts:
                // the guest that joins has the host's soup in the part-drunk mug.
                host.Run("load 0");
                host.Run("pick mug");
                host.Run("do \"soup pot\" OnItemClick mug");
                host.Run("do mug OnAltHeld");
                host.Run("key Mouse0");
                host.Run("key F8");
                host.Run("click Host this world");
                JoinByAddress(guest, port);
                WaitForScreen(host, "Guest: Bo (Ready)");
                WaitForScreen(guest, "Pause world");
                host.Run("key F8");
                guest.Run("key F8");
                WaitForShown(guest, "mug", "soup: food 0.5, vitamins 0.25, protein 0.75, heat 60");
                Assert.Contains("amount 16.00, health 0.75", guest.Run("show mug"));

                // The guest opens the oven door: the host swings its door open, and the guest's follows.
                guest.Run("do \"oven door\" OnActivate \"player camera\"");
                WaitForShown(host, "oven door leaf", "rotation (0.00, 100.00, 0.00)");
                WaitForShown(guest, "oven door leaf", "rotation (0.00, 100.00, 0.00)");

                // The guest fills the mug again at the soup pot: the host pours it, and both mugs are full.
                guest.Run("pick mug");
                guest.Run("do \"soup pot\" OnItemClick mug");
                WaitForShown(host, "mug", "health 1.00");
                WaitForShown(guest, "mug", "health 1.00");
            }
        }
    }
}
