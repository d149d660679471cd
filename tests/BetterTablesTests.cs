using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;
using static SailwindCoop.Tests.PlayerSyncTests;

namespace SailwindCoop.Tests
{
    public class BetterTablesTests
    {
        [Fact]
        public void ALockedTableTheGuestCarriesIsInItsAvatarsHandAtTheHostAndStaysWhereTheGuestSetsItDownStandingStill()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "BetterTables.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "BetterTables.dll")))
            {
                HostAndJoin(host, guest, port);
                host.Run("key F8");
                guest.Run("key F8");

                guest.Run("pick table");
                guest.Run("do player position 1 1.9 1");
                WaitForAvatar(host, "avatar Bo", new UnityEngine.Vector3(1f, 1.9f, 1f));
                WaitForAvatar(host, "table", Position(host.Run("show avatar Bo/body/right hand")));

                // Standing still, the guest lets go: the table falls from before its eyes to the deck,
                // and at the host it does not go back to the avatar's hand, where it came to rest.
                guest.Run("hold Mouse0");
                guest.Run("release Mouse0");
                WaitForAvatar(guest, "table", new UnityEngine.Vector3(1f, 1f, 1.8f));
                WaitForAvatar(host, "table", new UnityEngine.Vector3(1f, 1f, 1.8f));
            }
        }
    }
}
