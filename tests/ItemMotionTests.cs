using System;
using System.Diagnostics;
using UnityEngine;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;
using static SailwindCoop.Tests.PlayerSyncTests;

namespace SailwindCoop.Tests
{
    public class ItemMotionTests
    {
        [Fact]
        public void AnItemTheGuestPicksUpIsInItsAvatarsHandAtTheHostAndLandsWhereTheGuestDropsIt()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                // The co-op windows are closed to play.
                host.Run("key F8");
                guest.Run("key F8");

                guest.Run("pick bottle");
                guest.Run("do player position 1 1.9 1");
                WaitForAvatar(host, "avatar Bo", new Vector3(1f, 1.9f, 1f));
                WaitForAvatar(host, "bottle", Position(host.Run("show avatar Bo/body/right hand")));

                // A short click lets go: the bottle falls from before the guest's eyes to the deck.
                guest.Run("hold Mouse0");
                guest.Run("release Mouse0");
                WaitForAvatar(guest, "bottle", new Vector3(1f, 1f, 1.8f));
                WaitForAvatar(host, "bottle", new Vector3(1f, 1f, 1.8f));
            }
        }

        [Fact]
        public void AnItemTheHostCarriesAndDropsMovesTheSameForTheGuest()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                host.Run("key F8");

                host.Run("pick lantern");
                host.Run("do player position -1 1.9 0");
                WaitForAvatar(guest, "lantern", new Vector3(-1f, 2.85f, 0.8f));

                host.Run("hold Mouse0");
                host.Run("release Mouse0");
                WaitForAvatar(host, "lantern", new Vector3(-1f, 1f, 0.8f));
                WaitForAvatar(guest, "lantern", new Vector3(-1f, 1f, 0.8f));
            }
        }

        [Fact]
        public void AThrownItemIsCaughtByTheOtherPlayer()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                host.Run("key F8");
                guest.Run("key F8");
                // The guest stands at the bow, facing the host at the stern.
                guest.Run("do player position 0 1.9 2");
                guest.Run("do player rotation 0 180 0");

                guest.Run("pick crate");
                ThrowAndCatch(guest, host);
                // The host holds it before its eyes, and the guest sees it there.
                WaitForAvatar(guest, "crate", new Vector3(0f, 2.85f, -1.2f));

                ThrowAndCatch(host, guest);
                WaitForItemInHand(host, "crate", "avatar Bo/body/right hand");
            }
        }

        /// <summary>Waits for the item to be where the hand is now: the catcher's reach may still be moving the hand.</summary>
        private static void WaitForItemInHand(GameHostProcess game, string item, string hand)
        {
            var limit = Stopwatch.StartNew();
            while (Vector3.Distance(Position(game.Run("show " + item)), Position(game.Run("show " + hand))) > 0.1f)
            {
                if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException(item + " never came to " + hand + ":\n" + game.Run("show " + item));
                game.Run("wait 0.2");
            }
        }

        /// <summary>
        /// A full throw (the button held past the charge), and the catcher's grab key as it comes:
        /// E, since a click with the item already in hand would let go of it again.
        /// </summary>
        private static void ThrowAndCatch(GameHostProcess thrower, GameHostProcess catcher)
        {
            thrower.Run("hold Mouse0");
            thrower.Run("wait 1.4");
            thrower.Run("release Mouse0");
            var limit = Stopwatch.StartNew();
            while (!catcher.Printed("[ItemCatch] caught 'crate'"))
            {
                if (limit.Elapsed.TotalSeconds > 5) throw new TimeoutException("the crate was not caught");
                catcher.Run("key E");
            }
            Assert.Contains("  held", catcher.Run("show crate"));
        }
    }
}
