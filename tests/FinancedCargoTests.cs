using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class FinancedCargoTests
    {
        [Fact]
        public void CargoBoughtOnTheEconomyModsLoanIsLockedForTheGuestAsOnTheHostUntilRepaid()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "EconomyOverhaul.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "EconomyOverhaul.dll")))
            {
                // The host sells the boat's crate at the market and buys one back on the trade
                // office's loan: that crate is financed, and stays where it is.
                host.Run("load 0");
                host.Run("pick crate");
                host.Run("do player position 120 1.4 84");
                host.Run("key Mouse0");
                Assert.Contains("sold crate", host.Run("do market SellGood 0"));
                Assert.Contains("finances cargo", host.Run("do \"trade office\" BuyOnLoan market 0"));
                Assert.Contains("could not take", host.Run("pick crate"));

                host.Run("key F8");
                host.Run("click Host this world");
                JoinByAddress(guest, port);
                WaitForScreen(host, "Guest: Bo (Ready)");
                Assert.Contains("could not take", guest.Run("pick crate"));

                // Once the host has repaid the loan, the guest takes the crate too.
                Assert.Contains("repaid", host.Run("do \"trade office\" Repay"));
                var limit = Stopwatch.StartNew();
                while (guest.Run("pick crate").Contains("could not take"))
                {
                    if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the guest never took the repaid crate");
                    guest.Run("wait 0.2");
                }
            }
        }
    }
}
