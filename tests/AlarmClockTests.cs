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
                // The guest sets the chronometer's alarm four minutes on and turns it on; a game
                // minute passes each second, so both clocks soon reach it. The guest's clock keeps
                // to the host's within a minute or so, and the host times the alarm by its own.
                for (int notch = 0; notch < 4; notch++) guest.Run("do chronometer HandleScroll");
                Assert.Contains("returned True", guest.Run("do chronometer OnAltActivate"));
                WaitForShown(host, "chronometer", "playing alarm ring");
                WaitForShown(guest, "chronometer", "playing alarm ring");
            }
        }
    }
}
