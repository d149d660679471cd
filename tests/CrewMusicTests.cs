/*
 * Has the host play a lute note and then hold a flute note. The guest's copy of each instrument
 * must sound the same note at the guest's own crew music volume. Only the guest's config sets that
 * volume to 0.5, so the 0.50 in its answers comes from the guest's setting.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class CrewMusicTests
    {
        [Fact]
        public void ANoteTheHostPlaysOnTheLuteIsHeardFromTheGuestsLute()
        {
            int port = CoopNetTests.FreePort();
            string guestGame = WithMod(Game(port, "Bo"), "LaudMod.dll");
            // The audio section is appended to the guest's existing config file; the host keeps
            // its default.
            File.AppendAllText(Path.Combine(guestGame, "BepInEx", "config", "sailwindcoop.cfg"), "[Audio]\nCrewMusicVolume = 0.5\n");
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "LaudMod.dll")))
            using (var guest = new GameHostProcess(guestGame))
            {
                HostAndJoin(host, guest, port);
                var limit = Stopwatch.StartNew();
                // Until the guest has the lute, showing it answers with an error.
                while (guest.Run("show lute").Contains("error"))
                {
                    if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the guest never had the lute");
                    guest.Run("wait 0.2");
                }

                host.Run("pick lute");
                host.Run("key Alpha3");
                Assert.Contains("playing lute note 3", host.Run("show lute"));
                limit.Restart();
                string shown;
                // Advances two frames per pass, for up to 10 s of wall clock, until the note shows
                // at volume 0.50.
                while (!(shown = guest.Run("show lute")).Contains("playing lute note 3 at volume 0.50"))
                {
                    if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the guest never heard the note:\n" + shown);
                    guest.Run("frames 2");
                }

                // A note held on the flute sounds from the guest's flute, at the crew instrument volume too.
                host.Run("key Mouse0");
                host.Run("pick flute");
                host.Run("hold Alpha2");
                WaitForShown(guest, "flute", "playing flute note 2 at volume 0.50");
            }
        }
    }
}
