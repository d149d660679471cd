/*
 * Checks the world pause that host and guest share, using two running game processes. The first
 * test reads the host's printed pause reasons during a join, going Loading, then Settling, then
 * None. It then shows that the Pause and Resume buttons on either side switch both windows. The
 * second test polls each player's control state, so the paused world is seen taking control from
 * both players and resuming is seen giving it back.
 */
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class WorldPauseTests
    {
        [Fact]
        public void TheHostsWorldStopsWhileAGuestLoadsAndSettlesAndEitherPlayerPausesBoth()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                // These checks run after HostAndJoin returns, so they depend on the host having
                // printed each reason during the join.
                Assert.True(host.Printed("reasons=Loading"));
                // Once the guest has loaded, the world stays stopped while it settles, for both.
                Assert.True(host.Printed("reasons=Settling"));
                Assert.True(host.Printed("reasons=None"));
                Assert.True(guest.Printed("[HostPause] the world pause holds the player"));

                // The guest pauses, both windows switch, and then the host resumes for both.
                guest.Run("click Pause world");
                WaitForScreen(host, "World paused");
                WaitForScreen(guest, "Resume world");
                host.Run("click Resume world");
                WaitForScreen(guest, "Pause world");
            }
        }

        [Fact]
        public void ThePausedWorldHoldsEachPlayerAndResumingGivesControlBack()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                // Polls "show player" with 0.2 second game waits until the line "  control
                // <state>" appears. It throws after 20 seconds and includes the last output.
                void WaitForControl(GameHostProcess game, string state)
                {
                    var limit = System.Diagnostics.Stopwatch.StartNew();
                    string shown;
                    while (!(shown = game.Run("show player")).Contains("  control " + state))
                    {
                        if (limit.Elapsed.TotalSeconds > 20) throw new System.TimeoutException("player never had control " + state + ":\n" + shown);
                        game.Run("wait 0.2");
                    }
                }

                HostWorld(host);
                // Right after hosting and before any guest joins, the host already has control.
                Assert.Contains("  control on", host.Run("show player"));
                JoinByAddress(guest, port);
                WaitForScreen(host, "Guest: Bo (Ready)");
                WaitForScreen(guest, "Pause world");
                // This waits instead of asserting, because the world stays stopped while the guest
                // loads and settles, and control may come back late.
                WaitForControl(host, "on");
                WaitForControl(guest, "on");

                guest.Run("click Pause world");
                WaitForScreen(host, "World paused");
                // Either player's pause must take control from both players, not only from the one
                // who clicked.
                WaitForControl(host, "off");
                WaitForControl(guest, "off");

                host.Run("click Resume world");
                WaitForScreen(guest, "Pause world");
                WaitForControl(host, "on");
                WaitForControl(guest, "on");
            }
        }
    }
}
