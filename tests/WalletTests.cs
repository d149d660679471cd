using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class WalletTests
    {
        [Fact]
        public void AGuestSeesTheHostsSharedWalletSettingAsTheHostSwitchesIt()
        {
            int port = CoopNetTests.FreePort();
            string hostGame = Game(port, "Anne");
            using (var host = new GameHostProcess(hostGame))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                // The wallet is shared by default; a guest shows personal until the host's state
                // arrives, which it sends once the guest is ready.
                WaitForScreen(guest, "Money: shared");

                host.Run("click Money: shared");
                Assert.Contains("[button] Money: personal", host.Run("screen"));
                WaitForScreen(guest, "Money: personal");
                // The setting is the host's, kept in its config file.
                Assert.Contains("SharedWallet = false",
                    File.ReadAllText(Path.Combine(hostGame, "BepInEx", "config", "sailwindcoop.cfg")));

                host.Run("click Money: personal");
                WaitForScreen(guest, "Money: shared");
            }
        }
    }
}
