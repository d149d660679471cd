using System;
using System.Diagnostics;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class ForageTests
    {
        [Fact]
        public void ASpotEmptiedByOnePlayerIsEmptyForBothAndTheTakenCoconutStaysTheTakers()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                Assert.Contains("grows coconut", host.Run("show palm 0"));
                Assert.Contains("grows coconut", guest.Run("show palm 0"));

                guest.Run("pick palm 0/coconut");
                Assert.Contains("empty", guest.Run("show palm 0"));
                WaitForShown(host, "palm 0", "empty");

                host.Run("pick palm 1/coconut");
                WaitForShown(guest, "palm 1", "empty");

                // Each world gave its coconut the same new id. The host's bite reaches the guest
                // before the sip after it, and stays off the guest's own coconut.
                host.Run("do coconut OnAltHeld");
                host.Run("wait 0.3");
                host.Run("do bottle OnAltHeld");
                WaitForShown(guest, "bottle", "health 0.75");
                Assert.Contains("amount 1.00", guest.Run("show coconut"));
            }
        }

    }
}
