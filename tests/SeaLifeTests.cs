using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class SeaLifeTests
    {
        [Fact]
        public void TheGuestSeesTheHostsWildlifeSwimAndSpawnsNoneOfItsOwn()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "SeaLife.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "SeaLife.dll")))
            {
                HostAndJoin(host, guest, port);
                // The host's orca swims; the guest's copy of it swims along.
                WaitForShown(host, "Orca", "position");
                WaitAlongside(host, guest);
                // Driven off elsewhere on the host, it turns up there on the guest too.
                Vector3 at = Position(host.Run("show Orca")) + new Vector3(150f, 0f, -100f);
                host.Run(FormattableString.Invariant($"do Orca position {at.x} {at.y} {at.z}"));
                WaitAlongside(host, guest);
                // The guest's own encounters were kept from spawning.
                Assert.Contains("no object \"Orca\"", guest.Run("show Orca"));
            }
        }

        /// <summary>Waits until the guest's copy of the orca is within a few metres of the host's orca.</summary>
        private static void WaitAlongside(GameHostProcess host, GameHostProcess guest)
        {
            var limit = Stopwatch.StartNew();
            while (true)
            {
                Vector3 theirs = Position(host.Run("show Orca"));
                string shown = guest.Run("show Orca (crew)");
                if (shown.Contains("position") && Vector3.Distance(Position(shown), theirs) < 5f) return;
                if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the guest's orca never came to the host's at " + theirs + ":\n" + shown);
                guest.Run("wait 0.2");
            }
        }

        private static Vector3 Position(string shown)
        {
            string line = shown.Split('\n').First(l => l.Trim().StartsWith("position "));
            float[] v = line.Trim().Substring("position ".Length).Trim('(', ')', ' ', '\r')
                .Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }
    }
}
