using System;
using System.Diagnostics;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class VirtualCrewTests
    {
        [Fact]
        public void TheGuestsSupercargoSaleSettlesOnTheHostAndTheHostsReachesTheGuestsMarket()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "VirtualCrew.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "VirtualCrew.dll")))
            {
                HostAndJoin(host, guest, port);
                WaitForScreen(guest, "Money: shared");
                // The guest's supercargo takes the boat's crate to the market and sells it there.
                Assert.Contains("returned True", guest.Run("do \"virtual crew\" SellCargo crate market 20"));
                var limit = Stopwatch.StartNew();
                while (!guest.Printed("[Trade] the host confirmed the trade"))
                {
                    if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the host never confirmed the sale");
                    guest.Run("wait 0.1");
                }
                // The host's market took the crate and its purse the price.
                Assert.Contains("supply 21.00, traded 1.00, prices 29\n  gold 130, 0, 0", host.Run("show market"));
                Assert.Contains("error", host.Run("show crate"));

                // The guest buys a crate back, which the host's market sells too; the host's own
                // supercargo then sells it, and the guest's market takes in the host's stock.
                Assert.Contains("bought crate", guest.Run("do market PurchaseGood 0"));
                WaitForShown(host, "market", "supply 20.00");
                WaitForShown(guest, "market", "supply 20.00");
                Assert.Contains("returned True", host.Run("do \"virtual crew\" SellCargo crate market 20"));
                WaitForShown(guest, "market", "supply 21.00");
            }
        }

        [Fact]
        public void TheGuestsCrewBailsTheHostsHull()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "VirtualCrew.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "VirtualCrew.dll")))
            {
                HostAndJoin(host, guest, port);
                WaitForScreen(host, "Guest: Bo (Ready)");
                Assert.Contains("water level 0.300", host.Run("show boat"));
                // Each scoop, one every two seconds, takes 10 of the hull's 200 units (0.05) off the
                // host's water too.
                guest.Run("do \"virtual crew\" OrderBail boat");
                WaitForShown(host, "boat", "water level 0.2");
            }
        }
    }
}
