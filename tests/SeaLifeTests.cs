using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;
using static SailwindCoop.Tests.PlayerSyncTests;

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
                WaitNearHosts(host, "Orca", guest, "Orca (crew)");
                // Driven off elsewhere on the host, it turns up there on the guest too.
                Vector3 at = Position(host.Run("show Orca")) + new Vector3(150f, 0f, -100f);
                host.Run(FormattableString.Invariant($"do Orca position {at.x} {at.y} {at.z}"));
                WaitNearHosts(host, "Orca", guest, "Orca (crew)");
                // The guest's own encounters were kept from spawning.
                Assert.Contains("no object \"Orca\"", guest.Run("show Orca"));
            }
        }
    }
}
