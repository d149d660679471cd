using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using SailwindCoop.Net;
using SailwindCoop.Sync;
using UnityEngine;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class DeckForceTests
    {
        [Fact]
        public void AGuestsOarStrokesPushTheHostsBoat()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                float before = BoatZ(host);

                // A second of rowing: the game calls the held oar each frame.
                for (int frame = 0; frame < 60; frame++) guest.Run("do oar OnAltHeld");

                var limit = Stopwatch.StartNew();
                while (BoatZ(host) < before + 0.2f)
                {
                    if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the host's boat never moved:\n" + host.Run("show boat"));
                    host.Run("wait 0.2");
                }
                // The host moves the hull; the guest's strokes do not push its own copy as well.
                Assert.Equal(0f, BoatZ(guest), 3);
            }
        }

        [Fact]
        public void AnOarStrokeIsPlayedBackWholeAndFadesWithTheBoatsSpeed()
        {
            var hull = new GameObject("hull");
            Rigidbody body = hull.AddComponent<Rigidbody>();
            // Heavy enough that the stroke barely speeds it up, so it barely fades.
            body.mass = 1000f;
            var oar = new GameObject("oar").AddComponent<ShipItemOar>();
            oar.maxBoatSpeed = 4f;
            var playback = new DeckForcePlayback();
            // A tenth of a second of strokes, 10 N s forward in all.
            var stroke = new OarStrokeMsg { BoatIndex = 0, InstanceId = 7, LinearImpulse = new Vector3(0f, 0f, 10f), Seconds = 0.1f };

            playback.Enqueue(1, hull.transform, body, stroke, oar);
            for (int step = 0; step < 20; step++) playback.Apply(0.02f);
            // At rest an oar's stroke is played as the game's own, times the step.
            Assert.Equal(10f * 0.02f, body.velocity.z * body.mass, 3);

            // At the oar's top speed a stroke pulls no more.
            body.velocity = new Vector3(0f, 0f, 4f);
            playback.Enqueue(1, hull.transform, body, stroke, oar);
            for (int step = 0; step < 20; step++) playback.Apply(0.02f);
            Assert.Equal(4f, body.velocity.z, 4);
        }

        private static float BoatZ(GameHostProcess game)
        {
            Match position = Regex.Match(game.Run("show boat"), @"position \(([-0-9.]+), ([-0-9.]+), ([-0-9.]+)\)");
            return float.Parse(position.Groups[3].Value, CultureInfo.InvariantCulture);
        }
    }
}
