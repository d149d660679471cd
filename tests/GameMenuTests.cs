using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    /// <summary>Two games driven as players would, through the co-op pages in the game's own menu.</summary>
    public class GameMenuTests
    {
        /// <summary>Loads slot 0 and hosts it from the pause page's Co-op page.</summary>
        private static void HostFromPausePage(GameHostProcess host)
        {
            host.Run("load 0");
            host.Run("key Escape");
            host.Run("click Co-op");
            host.Run("click Host this world");
            WaitForPage(host, "You are hosting: 0 of 4 guests");
        }

        /// <summary>The page that says the join failed (its log line reads "Could not join" too, with a colon).</summary>
        private static string WaitForJoinFailure(GameHostProcess guest, int port) =>
            WaitForPage(guest, "Could not join 127.0.0.1:" + port + ". ");

        /// <summary>Once the title shows <paramref name="text"/>, clicks its Co-op button.</summary>
        private static void ClickCoopAtTheTitle(GameHostProcess game, string text)
        {
            WaitForScreen(game, text);
            // A page that just opened grows for a frame, and a click on it then is not taken, as in the game.
            game.Run("frames 2");
            game.Run("click Co-op");
        }

        /// <summary>At the title: opens the Co-op page and joins the typed address with Return; returns what Return printed.</summary>
        private static string JoinFromTitlePage(GameHostProcess guest, int port)
        {
            ClickCoopAtTheTitle(guest, "Co-op");
            guest.Run("click Join by address");
            guest.Run("type 127.0.0.1:" + port);
            return guest.Run("key Return");
        }

        /// <summary>
        /// Waits until the game has loaded a world since <paramref name="printed"/> (what the command that
        /// started the join printed), then opens the pause page and returns what it shows.
        /// </summary>
        private static string OpenPausePageOnceLoaded(GameHostProcess game, string printed)
        {
            var limit = Stopwatch.StartNew();
            while (!printed.Contains("[SaveLoadManager] loaded slot"))
            {
                if (limit.Elapsed.TotalSeconds > 20) throw new TimeoutException("never loaded a world:\n" + printed);
                printed += game.Run("wait 0.2");
            }
            game.Run("frames 5");
            game.Run("key Escape");
            return WaitForPage(game, "Resume");
        }

        /// <summary>A guest in the host's world leaves from its world page and is back at the title.</summary>
        private static void DisconnectFromWorldPage(GameHostProcess guest)
        {
            guest.Run("click Co-op");
            guest.Run("click Disconnect");
            guest.Run("click Yes, disconnect");
            WaitForScreen(guest, "New Game");
        }

        /// <summary>As WaitForScreen, on the screen as one line (see <see cref="Flat"/>), so a text may span the page's line breaks and labels.</summary>
        private static string WaitForPage(GameHostProcess game, string text)
        {
            var limit = Stopwatch.StartNew();
            string screen;
            while (!(screen = Flat(game.Run("screen"))).Contains(text))
            {
                if (limit.Elapsed.TotalSeconds > 20) throw new TimeoutException("never showed '" + text + "':\n" + screen);
                game.Run("wait 0.2");
            }
            return screen;
        }

        /// <summary>The screen as one line: each run of spaces and line breaks becomes one space.</summary>
        private static string Flat(string screen) => Regex.Replace(screen, @"\s+", " ");

        [Fact]
        public void TheTitleHasCoopAndAHostsPausePageCountsItsGuests()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            {
                ClickCoopAtTheTitle(host, "Co-op");
                WaitForPage(host, "Join by address");
                host.Run("click Back");
                WaitForScreen(host, "New Game");

                HostFromPausePage(host);
                host.Run("click Back");
                WaitForPage(host, "Hosting co-op (0/4 guests)");
            }
        }

        [Fact]
        public void AWorldHostedFromThePausePageRunsForAGuestJoiningWhileItIsOpenAndOnResume()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostFromPausePage(host);
                JoinByAddress(guest, port);
                WaitForScreen(guest, "Pause world");
                WaitForTheSunToMove(guest);
                WaitForTheSunToMove(host);
                host.Run("click Back");
                WaitForPage(host, "Resume");
                host.Run("click Resume");
                WaitForTheSunToMove(host);
            }
        }

        [Fact]
        public void AGuestJoinsFromTheTitlePageLeavesJoinsAgainAndSeesTheHostInTheLanList()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostFromPausePage(host);
                host.Run("click Back");
                WaitForPage(host, "Hosting co-op (0/4 guests)");

                string printed = JoinFromTitlePage(guest, port);
                WaitForPage(host, "Hosting co-op (1/4 guests)");
                Assert.Contains("Sailing with Anne", OpenPausePageOnceLoaded(guest, printed));
                DisconnectFromWorldPage(guest);
                WaitForPage(host, "Hosting co-op (0/4 guests)");

                // The host joined last is offered again; its "Recent:" row would name the same host, so the page shows it once.
                guest.Run("click Co-op");
                printed = guest.Run("click Join again: Anne (127.0.0.1:" + port + ")");
                WaitForPage(host, "Hosting co-op (1/4 guests)");
                Assert.Contains("Sailing with Anne", OpenPausePageOnceLoaded(guest, printed));
                DisconnectFromWorldPage(guest);

                // The title page's LAN list names the host, with its players and room.
                guest.Run("click Co-op");
                WaitForPage(guest, "Join Anne 1/5");
            }
        }

        [Fact]
        public void TheCoopSettingsPageKeepsANameAVolumeAndAKeyAcrossARestart()
        {
            string game = Game(CoopNetTests.FreePort(), "Bo");
            using (var player = new GameHostProcess(game))
            {
                ClickCoopAtTheTitle(player, "Co-op");
                player.Run("click Settings");
                WaitForPage(player, "Player name");
                player.Run("click Bo");
                player.Run("key Backspace");
                player.Run("key Backspace");
                player.Run("type Cora");
                player.Run("key Return");
                WaitForPage(player, "Player name Cora Avatar");

                player.Run("click Audio");
                WaitForPage(player, "Crew steps & work - 70%");
                player.Run("click -");
                WaitForPage(player, "Crew steps & work - 60%");

                player.Run("click Controls");
                player.Run("click F8");
                WaitForPage(player, "Press a key for Co-op menu");
                player.Run("key F9");
                WaitForPage(player, "Co-op menu F9");
                player.Run("click H");
                player.Run("key G");
                WaitForPage(player, "Offer / take money (G): Also: Gesture wheel");
            } // Dispose quits the game ("quit") and waits for it to end.

            string cfg = File.ReadAllText(Path.Combine(game, "BepInEx", "config", "sailwindcoop.cfg"));
            Assert.Contains("PlayerName = Cora", cfg);
            Assert.Contains("CrewSoundsVolume = 0.6", cfg);
            Assert.Contains("MenuKey = F9", cfg);

            using (var player = new GameHostProcess(game))
            {
                ClickCoopAtTheTitle(player, "Co-op");
                WaitForPage(player, "More (F9)");
                player.Run("click Settings");
                WaitForPage(player, "Player name Cora Avatar");
                player.Run("click Audio");
                WaitForPage(player, "Crew steps & work - 60%");
                player.Run("click Controls");
                WaitForPage(player, "Co-op menu F9");
            }
        }

        [Fact]
        public void ALockedSessionRefusesAGuestWhosePageSaysWhy()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostFromPausePage(host);
                host.Run("click Lock session");
                WaitForPage(host, "Open session");

                JoinFromTitlePage(guest, port);
                Assert.Contains("locked", WaitForJoinFailure(guest, port));
            }
        }

        [Fact]
        public void AJoinToAClosedPortShowsTheConnectionHint()
        {
            int port = CoopNetTests.FreePort();
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                JoinFromTitlePage(guest, port);
                Assert.Contains("hosting on UDP port " + port, WaitForJoinFailure(guest, port));
            }
        }

        [Fact]
        public void WhenTheHostEndsTheSessionTheGuestsPageSaysWhy()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostFromPausePage(host);
                string printed = JoinFromTitlePage(guest, port);
                WaitForPage(host, "You are hosting: 1 of 4 guests");
                OpenPausePageOnceLoaded(guest, printed);

                host.Run("click End session");
                WaitForPage(host, "End this co-op session?");
                host.Run("click Yes, end session");
                WaitForPage(host, "Host this world");

                ClickCoopAtTheTitle(guest, "New Game");
                WaitForPage(guest, "Session stopped");
            }
        }
    }
}
