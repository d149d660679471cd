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
            using (var host = new GameHostProcess(WithAlarmClock(Game(port, "Anne"))))
            using (var guest = new GameHostProcess(WithAlarmClock(Game(port, "Bo"))))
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

        /// <summary>Installs the alarm clock mod's stand-in in the game folder's plug-ins.</summary>
        private static string WithAlarmClock(string game)
        {
            string plugins = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins")).FullName;
            File.Copy(Path.Combine(GameHostProcess.BuiltHostFolder(), "mods", "AlarmClock.dll"), Path.Combine(plugins, "AlarmClock.dll"));
            return game;
        }
    }
}
