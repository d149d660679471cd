using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class SailCustomizationTests
    {
        [Fact]
        public void SailPaintCarriesOverAndTheGuestsOwnPictureStaysWithIt()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithSailEmblems(Game(port, "Anne"))))
            using (var guest = new GameHostProcess(WithSailEmblems(Game(port, "Bo"))))
            {
                // The host paints its sail before the guest comes: the guest's copy gets the paint.
                HostWorld(host);
                host.Run("frames 2");
                host.Run("do sail Paint anchor red");
                JoinByAddress(guest, port);
                WaitForScreen(host, "Guest: Bo (Ready)");
                WaitForScreen(guest, "emblem anchor, paint red");

                // The guest paints a picture of its own: the host's sail goes plain, without the picture.
                guest.Run("do sail Paint custom/gull blue");
                var limit = Stopwatch.StartNew();
                string screen;
                while ((screen = host.Run("screen")).Contains("emblem anchor"))
                {
                    if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the host's sail kept its paint:\n" + screen);
                    host.Run("wait 0.2");
                }
                Assert.DoesNotContain("custom/gull", screen);
                Assert.Contains("emblem custom/gull, paint blue", guest.Run("screen"));
            }
        }

        /// <summary>Installs the Sail Emblems stand-in in the game folder's plug-ins.</summary>
        private static string WithSailEmblems(string game)
        {
            string plugins = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins")).FullName;
            File.Copy(Path.Combine(GameHostProcess.BuiltHostFolder(), "mods", "SailEmblems.dll"), Path.Combine(plugins, "SailEmblems.dll"));
            return game;
        }
    }
}
