using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class AlarmClockTests
    {
        [Fact]
        public void AnAlarmSetByTheGuestRingsForBoth()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "AlarmClock.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "AlarmClock.dll")))
            {
                HostAndJoin(host, guest, port);
                // The guest sets the chronometer's alarm two minutes on and turns it on; a game
                // minute passes each second, so both clocks soon reach it.
                guest.Run("do chronometer HandleScroll");
                guest.Run("do chronometer HandleScroll");
                Assert.Contains("returned True", guest.Run("do chronometer OnAltActivate"));
                WaitForShown(host, "chronometer", "playing alarm ring");
                WaitForShown(guest, "chronometer", "playing alarm ring");
            }
        }
    }
}
