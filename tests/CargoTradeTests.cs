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

                // The guest carries the boat's crate to the market and drops it on its ground.
                guest.Run("pick crate");
                guest.Run("do player position 120 1.4 84");
                guest.Run("key Mouse0");
                WaitFor(host, "show crate", "position (120.00, 0.00, 84.80)");
                // The guest's market takes the crate and pays at once; the host confirms it.
                Assert.Contains("sold crate for 30", guest.Run("do market SellGood 0"));
                WaitForLog(guest, "[Trade] the host confirmed the trade");
                const string after = "supply 21.00, traded 1.00, prices 29\n  gold 130, 0, 0";
                Assert.Contains(after, host.Run("show market"));
                Assert.Contains("error", host.Run("show crate"));
                // The host's purse, with the sale in it, reaches the guest's shared wallet.
                WaitFor(guest, "show market", after);
                Assert.Contains("error", guest.Run("show crate"));

                // The guest buys a crate back, which the host makes too; then the host takes it in
                // hand at the market and the guest sells it: the host rejects the sale of an item in
                // a player's hand, and the guest's game puts it back.
                Assert.Contains("bought crate for 29", guest.Run("do market PurchaseGood 0"));
                WaitForLog(guest, "[Trade] the host confirmed the trade");
                // The purchase took a crate from the host's market and its price from the guest's gold.
                const string bought = "supply 20.00, traded 2.00, prices 30\n  gold 101, 0, 0";
                WaitFor(host, "show market", bought);
                WaitFor(guest, "show market", bought);
                WaitFor(host, "show crate", "position (120.00, 0.50, 87.50)");
                host.Run("do player position 120 1.4 84");
                host.Run("pick crate");
                string hostBefore = Market(host);
                string guestBefore = Market(guest);
                Assert.Contains("sold crate for", guest.Run("do market SellGood 0"));
                WaitForLog(guest, "[Trade] the host rejected the trade");
                // The guest's stock and purse are as before its sale, the host's untouched, and the
                // crate, which the host's world still has, is back.
                Assert.Equal(guestBefore, Market(guest));
                Assert.Equal(hostBefore, Market(host));
                Assert.Contains("name crate", guest.Run("show crate"));
            }
        }

        [Fact]
        public void TheHostsPurchaseIsMadeInTheGuestsWorldAndAGuestsPurchaseAfterItTakesTheHostsNextId()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                // The host's crate, the world's seventh item, lies at the guest's market too.
                Assert.Contains("bought crate for", host.Run("do market PurchaseGood 0"));
                WaitForShown(guest, "#7", "position (120.00, 0.50, 87.50)");
                // The guest's crate is the eighth in both worlds, once the host has confirmed it.
                Assert.Contains("bought crate for", guest.Run("do market PurchaseGood 0"));
                WaitForLog(guest, "[Trade] the host confirmed the trade");
                WaitForShown(host, "#8", "position (120.00, 0.50, 87.50)");
                WaitForShown(guest, "#8", "position (120.00, 0.50, 87.50)");
            }
        }

        /// <summary>What `show market` says of the market's stock and the purse.</summary>
        private static string Market(GameHostProcess game)
        {
            string shown = game.Run("show market");
            return shown.Substring(shown.IndexOf("  supply", StringComparison.Ordinal));
        }

        private static void WaitFor(GameHostProcess game, string command, string text)
        {
            var limit = Stopwatch.StartNew();
            string shown;
            while (!(shown = game.Run(command)).Contains(text))
            {
                if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("'" + command + "' never showed '" + text + "':\n" + shown);
                game.Run("wait 0.2");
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
