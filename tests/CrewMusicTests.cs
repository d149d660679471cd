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
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "LaudMod.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "LaudMod.dll")))
            {
                HostAndJoin(host, guest, port);
                var limit = Stopwatch.StartNew();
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
                while (!(shown = guest.Run("show lute")).Contains("playing lute note 3"))
                {
                    if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the guest never heard the note:\n" + shown);
                    guest.Run("frames 2");
                }
            }
        }
    }
}
