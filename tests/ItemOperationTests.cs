using System;
using System.Diagnostics;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class ItemOperationTests
    {
        [Fact]
        public void AGuestEatingBreadLowersItsAmountOnTheHost()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                Assert.Contains("amount 1.00", host.Run("show bread"));

                // Two bites, the second before the first is answered: the game's use of held food.
                guest.Run("pick bread");
                guest.Run("do bread OnAltHeld");
                guest.Run("do bread OnAltHeld");
                Assert.Contains("amount 0.50", guest.Run("show bread"));
                WaitForShown(host, "bread", "amount 0.50");
                // The guest's copy keeps its bites as the host's states and answers come in.
                guest.Run("wait 0.5");
                Assert.Contains("amount 0.50", guest.Run("show bread"));
            }
        }

    }
}
