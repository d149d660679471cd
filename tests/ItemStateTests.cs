/*
 * Two game processes, a host and a guest on a free port, check that item state changed on the host
 * reaches the guest. A sip lowers a bottle's health on both sides, and selling a crate removes it
 * from both worlds. Each test starts both games, joins them, acts only on the host and then polls
 * the guest until it agrees.
 */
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
                // Both bottles start at full health, so any drop the guest shows later came from
                // the host.
                Assert.Contains("health 1.00", guest.Run("show bottle"));

                // A sip: the game's use of a held drink.
                host.Run("do bottle OnAltHeld");
                Assert.Contains("health 0.75", host.Run("show bottle"));
                WaitForShown(guest, "bottle", "health 0.75");
            }
        }

        [Fact]
        public void TheCrateTheHostSellsIsGoneFromTheGuestsWorldToo()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                // The guest's crate carries instance id 1, which is the "#1" the guest is asked
                // about once the host has sold it.
                Assert.Contains("instance id 1", guest.Run("show crate"));

                // The host carries the boat's crate to the market, drops it on its ground and sells it.
                host.Run("pick crate");
                host.Run("do player position 120 1.4 84");
                host.Run("key Mouse0");
                Assert.Contains("sold crate for 30", host.Run("do market SellGood 0"));
                WaitForShown(guest, "#1", "no object");
            }
        }

    }
}
