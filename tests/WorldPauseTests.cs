using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class WorldPauseTests
    {
        [Fact]
        public void TheHostsWorldStopsWhileAGuestLoadsAndEitherPlayerPausesBoth()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostWorld(host);
                JoinByAddress(guest, port);
                WaitForScreen(host, "Guest: Bo (Ready)");
                Assert.True(host.Printed("reasons=Loading"));
                Assert.True(host.Printed("reasons=None"));

                guest.Run("click Pause world");
                WaitForScreen(host, "World paused");
                WaitForScreen(guest, "Resume world");
                host.Run("click Resume world");
                WaitForScreen(guest, "Pause world");
            }
        }
    }
}
