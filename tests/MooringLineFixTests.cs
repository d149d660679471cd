using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class MooringLineFixTests
    {
        [Fact]
        public void TheModRepairsAMooredRopeOnTheHostButNotOnAGuest()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMooringLineFix(Game(port, "Anne"))))
            using (var guest = new GameHostProcess(WithMooringLineFix(Game(port, "Bo"))))
            {
                HostAndJoin(host, guest, port);
                // Each moors the rope and pays 3 m more out: the host's mod pulls its rope back to
                // the tied length, the guest's leaves the rope as it is.
                foreach (GameHostProcess game in new[] { host, guest })
                {
                    game.Run("do \"mooring rope\" Moor");
                    game.Run("do \"mooring rope\" PayOut 3");
                    game.Run("frames 2");
                }
                Assert.Contains("mooring moored, rope 5.00", host.Run("show mooring rope"));
                Assert.Contains("mooring moored, rope 8.00", guest.Run("show mooring rope"));
            }
        }

        /// <summary>Installs the Mooring Line Fix stand-in in the game folder's plug-ins.</summary>
        private static string WithMooringLineFix(string game)
        {
            string plugins = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins")).FullName;
            File.Copy(Path.Combine(GameHostProcess.BuiltHostFolder(), "mods", "MooringLineFix.dll"), Path.Combine(plugins, "MooringLineFix.dll"));
            return game;
        }
    }
}
