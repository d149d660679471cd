using System;
using System.Diagnostics;
using SailwindCoop.Sync;
using UnityEngine;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class KnockdownTests
    {
        [Fact]
        public void AFastThrownItemKnocksThePlayerDownAndSpaceGetsThemUpAfterASecond()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                host.Run("pick bottle");
                Assert.Contains("  held", host.Run("show bottle"));

                // The crate comes along the deck at the player's chest, as a crewmate's throw.
                host.Run("do crate position 0 2.2 1");
                host.Run("do crate velocity 0 0 -12");
                var limit = Stopwatch.StartNew();
                while (!host.Printed("[Knockdown] down"))
                {
                    if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the crate never knocked the player down");
                    host.Run("wait 0.1");
                }
                Assert.Contains("control off", host.Run("show player"));
                Assert.DoesNotContain("  held", host.Run("show bottle"));
                // Too soon: the player stays down.
                host.Run("key Space");
                Assert.Contains("control off", host.Run("show player"));

                host.Run("wait 1");
                Assert.True(Tilt(host.Run("show CoopKnockedBody")) >= 45f);
                // The guest sees the host's avatar lying too.
                limit.Restart();
                while (Tilt(guest.Run("show avatar Anne")) < 45f)
                {
                    if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the host's avatar never lay down");
                    guest.Run("wait 0.1");
                }
                host.Run("key Space");
                Assert.Contains("control on", host.Run("show player"));
                Assert.Contains("error", host.Run("show CoopKnockedBody"));
            }
        }

        [Fact]
        public void AnItemThatPassesThroughTheBodyBetweenTwoFramesStillHits()
        {
            // Both samples are a metre off the body's line, on either side of it.
            float distance = PlayerKnockdown.SegmentDistance(new Vector3(-1f, 1f, 0f), new Vector3(1f, 1f, 0f),
                Vector3.zero, new Vector3(0f, 2f, 0f), out Vector3 near);
            Assert.Equal(0f, distance, 3);
            Assert.Equal(1f, near.y, 3);
        }

        /// <summary>How far the shown object's up is tipped from the world's up, in degrees.</summary>
        private static float Tilt(string shown) => Vector3.Angle(PlayerSyncTests.Rotation(shown) * Vector3.up, Vector3.up);
    }
}
