using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class HooksHangMoreTests
    {
        [Fact]
        public void AHookAttachmentShowsForBoth()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithHooks(Game(port, "Anne"))))
            using (var guest = new GameHostProcess(WithHooks(Game(port, "Bo"))))
            {
                HostAndJoin(host, guest, port);
                // The host hangs the bottle on the hook with the right mouse button; the guest sees it there.
                host.Run("pick bottle");
                host.Run("key Mouse1");
                Assert.Contains("parent hook", host.Run("show bottle"));
                WaitForShown(guest, "bottle", "parent hook");

                // The guest takes it off the hook; the host sees it come off.
                guest.Run("pick bottle");
                WaitForShown(host, "bottle", "parent deck");
            }
        }

        /// <summary>Installs the hook mod's stand-in in the game folder's plug-ins, with its hook in the lantern's slot.</summary>
        private static string WithHooks(string game)
        {
            WithMod(game, "HooksHangMore.dll");
            File.WriteAllText(Path.Combine(game, "items.txt"), "2 hook\n");
            return game;
        }
    }
}
