using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;
using static SailwindCoop.Tests.PlayerSyncTests;

namespace SailwindCoop.Tests
{
    public class BetterTablesTests
    {
        [Fact]
        public void ALockedTableTheGuestCarriesIsInItsAvatarsHandAtTheHost()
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
            }
        }
    }
}
