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
            using (var host = new GameHostProcess(WithEconomicEvents(Game(port, "Anne"))))
            using (var guest = new GameHostProcess(WithEconomicEvents(Game(port, "Bo"))))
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

        private static string Prices(string shown) => Regex.Match(shown, "prices [0-9, ]+").Value.TrimEnd();

        /// <summary>Installs the economic events mod's stand-in in the game folder's plug-ins.</summary>
        private static string WithEconomicEvents(string game)
        {
            string plugins = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins")).FullName;
            File.Copy(Path.Combine(GameHostProcess.BuiltHostFolder(), "mods", "EconomicEvents.dll"), Path.Combine(plugins, "EconomicEvents.dll"));
            return game;
        }
    }
}
