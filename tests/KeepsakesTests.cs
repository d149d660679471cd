/*
 * A host and a guest both running the same mod DLL take turns toggling an incense burner's smoke
 * with its Alternar call, and each change must show up on the other side.
 */
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class KeepsakesTests
    {
        [Fact]
        public void IncenseLitOrPutOutOnOneSideIsSoOnTheOther()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "AdornosMod.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "AdornosMod.dll")))
            {
                HostAndJoin(host, guest, port);
                WaitForShown(guest, "incense burner", "stopped");
                // The host lights the burner: the guest's smokes too.
                host.Run("do \"incense burner\" Alternar");
                WaitForShown(guest, "incense burner", "playing");
                // The guest puts it out: so is the host's.
                guest.Run("do \"incense burner\" Alternar");
                WaitForShown(host, "incense burner", "stopped");
                // The guest's own burner is checked too, so after the round trip both sides must
                // agree on stopped.
                Assert.Contains("stopped", guest.Run("show incense burner"));
            }
        }
    }
}
