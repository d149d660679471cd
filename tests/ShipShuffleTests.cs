using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class ShipShuffleTests
    {
        [Fact]
        public void TheHostOffersTheShuffleSettingItsWorldWasLoadedWith()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithShipShuffle(Game(port, "Anne"), true)))
            using (var guest = new GameHostProcess(WithShipShuffle(Game(port, "Bo"), true)))
            {
                // The host's world is loaded shuffled; the setting turned off while it plays takes
                // effect only at the next load, so the guest, shuffled too, joins with no difference.
                HostWorld(host);
                WithShipShuffle(host.GameFolder, false);
                host.Run("config com.skeptic043.sailwind.shipshuffle");
                JoinByAddress(guest, port);
                WaitForScreen(host, "Guest: Bo (Ready)");
                Assert.False(guest.Printed("mods differ"));
            }
        }

        /// <summary>Installs the Ship Shuffle stand-in in the game folder's plug-ins, with its setting in the config file.</summary>
        private static string WithShipShuffle(string game, bool enabled)
        {
            string plugins = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins")).FullName;
            string mod = Path.Combine(plugins, "ShipShuffle.dll");
            if (!File.Exists(mod)) File.Copy(Path.Combine(GameHostProcess.BuiltHostFolder(), "mods", "ShipShuffle.dll"), mod);
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", "com.skeptic043.sailwind.shipshuffle.cfg"),
                "[General]\nEnabled = " + (enabled ? "true" : "false") + "\n");
            return game;
        }
    }
}
