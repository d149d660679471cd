using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;
using static SailwindCoop.Tests.PlayerSyncTests;

namespace SailwindCoop.Tests
{
    public class StormTests
    {
        [Fact]
        public void TheHostsStormIsWhereTheGuestSeesIt()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                // The host's storm is far from where the guest's own would drift; the guest's
                // storm comes to it.
                host.Run("do \"storm 2\" position 5000 0 5000");
                WaitNearHosts(host, "storm 2", guest, "storm 2");
            }
        }

        [Fact]
        public void BetterStormsStormsFollowTheHostsSettings()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithBetterStorm(Game(port, "Anne"), true)))
            using (var guest = new GameHostProcess(WithBetterStorm(Game(port, "Bo"), false)))
            {
                HostAndJoin(host, guest, port);
                // The guest has the magnetic mist turned off, the host on: the guest's mist
                // comes on with the host's, and is where the host's is.
                host.Run("do MagneticMist position -2000 0 3000");
                WaitNearHosts(host, "MagneticMist", guest, "MagneticMist");
            }
        }

        /// <summary>Installs Better Storm's stand-in in the game folder's plug-ins, with the magnetic mist on or off.</summary>
        private static string WithBetterStorm(string game, bool mist)
        {
            WithMod(game, "BetterStorm.dll");
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", "DogEggz.BetterStorm.cfg"), "[Storms]\nMagneticMist = " + (mist ? "true" : "false") + "\n");
            return game;
        }
    }
}
