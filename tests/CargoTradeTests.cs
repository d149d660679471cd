using System;
using System.Diagnostics;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class CargoTradeTests
    {
        [Fact]
        public void TheHostConfirmsAGuestsCargoSaleAndARejectedOneIsPutBack()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                // The guest spends from the host's purse (the wallet is shared by default).
                WaitForScreen(guest, "Money: shared");
                const string before = "supply 20.00, traded 0.00, prices 30\n  gold 0, 0, 0";

                // The host has the crate in hand as the guest sells its copy of it at the market.
                host.Run("pick crate");
                guest.Run("do crate position 120 0.5 85");
                // The guest's market takes the crate and pays at once; the host's answer follows.
                Assert.Contains("sold crate for 30", guest.Run("do market SellGood 0"));
                WaitForLog(guest, "[Trade] the host rejected the trade");
                // The crate is back where it lay, and the stock and the purse are as they were.
                Assert.Contains("position (120.00, 0.50, 85.00)", guest.Run("show crate"));
                Assert.Contains(before, guest.Run("show market"));
                Assert.Contains(before, host.Run("show market"));
                Assert.Contains("  held", host.Run("show crate"));

                host.Run("do \"player camera\" DropItem");
                guest.Run("do market SellGood 0");
                WaitForLog(guest, "[Trade] the host confirmed the trade");
                const string after = "supply 21.00, traded 1.00, prices 29\n  gold 30, 0, 0";
                Assert.Contains(after, host.Run("show market"));
                Assert.Contains("error", host.Run("show crate"));
                // The host's purse, with the sale in it, reaches the guest's shared wallet.
                var limit = Stopwatch.StartNew();
                while (!guest.Run("show market").Contains(after))
                {
                    if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException(guest.Run("show market"));
                    guest.Run("wait 0.2");
                }
                Assert.Contains("error", guest.Run("show crate"));
            }
        }

        private static void WaitForLog(GameHostProcess game, string text)
        {
            var limit = Stopwatch.StartNew();
            while (!game.Printed(text))
            {
                if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("never printed '" + text + "'");
                game.Run("wait 0.1");
            }
        }
    }
}
