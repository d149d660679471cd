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
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "MooringLineFix.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "MooringLineFix.dll")))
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
    }
}
