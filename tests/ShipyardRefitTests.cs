/*
 * Runs two game processes, a host and a guest, through the co-op window helpers and checks that a
 * shipyard refit made on one side reaches the other side. In the first test the host refits with
 * the ShipyardExpansion mod loaded on both sides. In the second a guest refits and the host's boat
 * must change. Each test waits until the guest reports itself ready, makes the refit, then polls
 * the other process's "show" output for the new part.
 */
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class ShipyardRefitTests
    {
        [Fact]
        public void TheHostsRefitWithShipyardExpansionReachesTheGuestsBoat()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "ShipyardExpansion.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "ShipyardExpansion.dll")))
            {
                HostWorld(host);
                JoinByAddress(guest, port);
                WaitForScreen(guest, "Guest: Bo (Ready)");
                // This baseline matters: the guest starts with the short bowsprit, so the later
                // wait for the long one proves the refit travelled.
                Assert.Contains("parts short bowsprit", guest.Run("show boat"));

                // The host fits the long bowsprit and flips the sail to the mast's other side.
                host.Run("do shipyard Open");
                // Option 1 for the bowsprit is the one the later assertions expect to show as
                // "long bowsprit".
                host.Run("do shipyard SelectOption bowsprit 1");
                host.Run("do sail Flip");
                host.Run("do shipyard Close");

                WaitForShown(guest, "boat", "parts long bowsprit");
                // The flip shows up as a 180 degree turn about the vertical axis, printed with two
                // decimals.
                WaitForShown(guest, "sail", "rotation (0.00, 180.00, 0.00)");
            }
        }

        [Fact]
        public void AGuestsRefitIsDoneOnTheHostsBoat()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostWorld(host);
                JoinByAddress(guest, port);
                // The guest refits once it knows itself ready in the host's world.
                WaitForScreen(guest, "Guest: Bo (Ready)");

                guest.Run("do shipyard Open");
                guest.Run("do shipyard SelectOption bowsprit 1");
                guest.Run("do shipyard Close");

                // This checks the host's boat, not the guest's own, because the guest's refit has
                // to be done on the host's boat.
                WaitForShown(host, "boat", "parts long bowsprit");
            }
        }
    }
}
