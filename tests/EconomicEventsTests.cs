/*
 * Checks that an economic event started on the host changes its market prices, and that the
 * guest's market then shows the same new prices.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class EconomicEventsTests
    {
        [Fact]
        public void AnEventOnTheHostMovesTheGuestsPricesToo()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "EconomicEvents.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "EconomicEvents.dll")))
            {
                HostAndJoin(host, guest, port);
                string before = Prices(host.Run("show market"));
                // A new day on the host starts an event at its port, which moves the crate's price there.
                host.Run("do \"event scheduler\" UpdateEvents");
                string after = Prices(host.Run("show market"));
                Assert.NotEqual(before, after);
                WaitForShown(guest, "market", after);
            }
        }

        /// <summary>
        /// Keeps only the 'prices' run of digits, commas and spaces, trimmed, so the rest of the
        /// market answer does not affect the comparison.
        /// </summary>
        private static string Prices(string shown) => Regex.Match(shown, "prices [0-9, ]+").Value.TrimEnd();
    }
}
