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
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "SailEmblems.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "SailEmblems.dll")))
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
    }
}
