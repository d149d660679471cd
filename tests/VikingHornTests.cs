using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class VikingHornTests
    {
        [Fact]
        public void TheHostsHornBlastIsHeardFromTheGuestsHornAtTheCrewInstrumentVolume()
        {
            int port = CoopNetTests.FreePort();
            string guestGame = WithMod(Game(port, "Bo"), "HornMod.dll");
            File.AppendAllText(Path.Combine(guestGame, "BepInEx", "config", "sailwindcoop.cfg"), "[Audio]\nCrewMusicVolume = 0.5\n");
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "HornMod.dll")))
            using (var guest = new GameHostProcess(guestGame))
            {
                HostAndJoin(host, guest, port);
                // The co-op window holds the game's input while it is open.
                host.Run("key F8");
                WaitForShown(guest, "horn", "name horn");

                // The host blows its horn: the guest hears it at half the horn's volume, for as
                // long as the host blows, past the 2 s grace of a blast nobody refreshes.
                host.Run("pick horn");
                host.Run("hold Mouse1");
                Assert.Contains("playing horn blast at volume 0.80", host.Run("show horn"));
                WaitForShown(guest, "horn", "playing horn blast at volume 0.40");
                guest.Run("wait 3");
                Assert.Contains("playing horn blast at volume 0.40", guest.Run("show horn"));

                // The host stops: so does the guest's horn, within the grace.
                host.Run("release Mouse1");
                var limit = Stopwatch.StartNew();
                string shown;
                while ((shown = guest.Run("show horn")).Contains("playing"))
                {
                    if (limit.Elapsed.TotalSeconds > 2) throw new TimeoutException("the guest's horn went on:\n" + shown);
                    guest.Run("frames 2");
                }
            }
        }
    }
}
