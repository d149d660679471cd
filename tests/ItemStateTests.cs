using System;
using System.Diagnostics;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class ItemStateTests
    {
        [Fact]
        public void WhatTheHostDrinksFromABottleIsGoneFromTheGuestsBottleToo()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                Assert.Contains("amount 1.00", guest.Run("show bottle"));

                // A sip: the game's use of a held drink.
                host.Run("do bottle OnAltHeld");
                Assert.Contains("amount 0.75", host.Run("show bottle"));
                WaitForShown(guest, "bottle", "amount 0.75");
            }
        }

    }
}
