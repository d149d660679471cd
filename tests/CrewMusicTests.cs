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
            using (var host = new GameHostProcess(WithMusicMod(Game(port, "Anne"))))
            using (var guest = new GameHostProcess(WithMusicMod(Game(port, "Bo"))))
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

        /// <summary>Installs the MusicMod stand-in in the game folder's plug-ins.</summary>
        private static string WithMusicMod(string game)
        {
            string plugins = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins")).FullName;
            File.Copy(Path.Combine(GameHostProcess.BuiltHostFolder(), "mods", "LaudMod.dll"), Path.Combine(plugins, "LaudMod.dll"));
            return game;
        }
    }
}
