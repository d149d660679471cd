/*
 * Starts a host and a guest game, both with the trade mod loaded. The guest buys three crates with
 * a single button. The host's market must then show the crates gone in one trade, paid from the
 * shared purse.
 */
using System;
using System.Diagnostics;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class BetterTradeBookTests
    {
        [Fact]
        public void AGuestsBulkBuyTakesItsGoodsFromTheHostsMarketAsOneTrade()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "BetterTradeBook.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "BetterTradeBook.dll")))
            {
                HostAndJoin(host, guest, port);
                WaitForScreen(guest, "Money: shared");
                // Before the buy the market holds 20 crates with none traded, so the later 17.00
                // and 3.00 are the three crates taken once.
                Assert.Contains("supply 20.00, traded 0.00", host.Run("show market"));

                // The guest opens the market's trade screen and buys three crates with one button.
                guest.Run("do \"trade screen\" OpenUI market");
                guest.Run("click Buy 3 crate");
                var limit = Stopwatch.StartNew();
                // Polls in 0.1 s game-time steps until the guest logs the host's confirmation, and
                // gives up after 10 s of wall-clock time.
                while (!guest.Printed("[Trade] the host confirmed the trade: 0 sold, 3 bought"))
                {
                    if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the host never confirmed the bulk buy");
                    guest.Run("wait 0.1");
                }
                // The host's market gave the three crates, paid from the shared purse, in one trade.
                Assert.Contains("supply 17.00, traded 3.00, prices 32\n  gold 7, 0, 0", host.Run("show market"));
                Assert.True(host.Printed("0 sold, 3 bought"));
                // No single-crate trade may have been logged, since separate one-crate buys would
                // print this line instead of the bulk one.
                Assert.False(host.Printed("0 sold, 1 bought"));
            }
        }
    }
}
