using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class ClimateTests
    {
        [Fact]
        public void TheGuestsWindBlowsFromTheHostsPressureCells()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "Climate.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "Climate.dll")))
            {
                // Each game spawns its own cells as its world starts; the guest takes the host's
                // cells and systems, so the wind is the host's wherever it is read.
                HostAndJoin(host, guest, port);
                string[] points = { "0 0", "-5000 3000", "4000 -2500" };
                string hostWind = string.Join(" ", points.Select(p => Wind(host, p)));
                var limit = Stopwatch.StartNew();
                string guestWind;
                while ((guestWind = string.Join(" ", points.Select(p => Wind(guest, p)))) != hostWind)
                {
                    if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the guest's wind " + guestWind + " never became the host's " + hostWind);
                    guest.Run("wait 0.2");
                }
            }
        }

        /// <summary>The Climate mod's wind at a point of the map, as it says it.</summary>
        private static string Wind(GameHostProcess game, string point)
        {
            string answer = game.Run("do BepInEx_Manager WindAt " + point);
            return answer.Split('\n').First(line => line.Contains("returned")).Trim();
        }
    }
}
