using System.IO;
using System.Linq;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class NandCommandTests
    {
        [Fact]
        public void AGuestsWorldCommandIsRefusedWithANoticeAndTheHostsRuns()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "NANDCommand.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "NANDCommand.dll")))
            {
                HostAndJoin(host, guest, port);
                // The guest's purse is the host's, once the shared purse has come.
                int gold = Gold(host);
                WaitForShown(guest, "player", "gold " + gold + ",");
                RunCommand(guest, "addmoney 50");
                Assert.Contains("Run it on the host", guest.Run("screen"));
                Assert.Equal(gold, Gold(guest));

                RunCommand(host, "addmoney 50");
                Assert.Equal(gold + 50, Gold(host));
            }
        }

        /// <summary>Opens the mod's console, types the line and runs it.</summary>
        private static void RunCommand(GameHostProcess game, string line)
        {
            game.Run("key BackQuote");
            game.Run("click Console");
            game.Run("type " + line);
            game.Run("click Run command");
            game.Run("frames 2");
        }

        /// <summary>The player's money in the first currency, as `show player` prints it.</summary>
        private static int Gold(GameHostProcess game)
        {
            string line = game.Run("show player").Split('\n').First(l => l.Trim().StartsWith("gold "));
            return int.Parse(line.Trim().Substring(5).Split(',')[0]);
        }
    }
}
