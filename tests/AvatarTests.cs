using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class AvatarTests
    {
        [Fact]
        public void AGuestsLookFromTheStudioIsWornByItsAvatarAndItsOutfitOutlastsARestart()
        {
            int port = CoopNetTests.FreePort();
            string guestGame = Game(port, "Bo");
            using (var host = new GameHostProcess(Game(port, "Anne")))
            {
                using (var guest = new GameHostProcess(guestGame))
                {
                    HostAndJoin(host, guest, port);
                    // The host chose its look before the guest came: the guest's copy wears it too.
                    WaitForLook(guest, "avatar Anne", look => look.Length > 0);
                    // From the game's menu: the co-op settings page's Avatar row opens the studio.
                    guest.Run("key F8");
                    guest.Run("key Escape");
                    guest.Run("click Co-op");
                    guest.Run("click Settings");
                    WaitForScreen(guest, "Auto Sailor");
                    guest.Run("click Auto Sailor");
                    WaitForScreen(guest, "Character Studio");
                    // The studio shows the guest's auto sailor as the host sees it.
                    string auto = Worn(guest, "CoopNpcPreviewStudio");
                    Assert.NotEqual("", auto);
                    WaitForLook(host, "avatar Bo", worn => worn == auto);

                    guest.Run("click Female");
                    guest.Run("click Colors");
                    SetHex(guest, "#12345G");
                    WaitForScreen(guest, "Invalid hex");
                    SetHex(guest, "#AA2200");
                    guest.Run("click Randomize");
                    guest.Run("click Outfits");
                    guest.Run("click SAVE CURRENT APPEARANCE");
                    guest.Run("type Sea Dog");
                    guest.Run("click Save New");
                    WaitForScreen(guest, "Outfits (1)");

                    // The host's copy of the guest's avatar wears what the guest's preview shows.
                    string look = Worn(guest, "CoopNpcPreviewStudio");
                    Assert.NotEqual("", look);
                    WaitForLook(host, "avatar Bo", worn => worn == look);
                    // The guest goes back to the auto sailor; the outfit stays saved.
                    guest.Run("click Auto Sailor");
                }

                using (var guest = new GameHostProcess(guestGame))
                {
                    guest.Run("load 0");
                    guest.Run("key F8");
                    guest.Run("click Avatar");
                    guest.Run("key F8");
                    guest.Run("click Outfits (1)");
                    Assert.Contains("[label] Character Studio\n  [label] Auto Sailor", guest.Run("screen"));
                    guest.Run("click Wear");
                    Assert.Contains("[label] Character Studio\n  [label] Sea Dog", guest.Run("screen"));
                }
            }
        }

        /// <summary>Replaces the text of the studio's hex field and applies it.</summary>
        private static void SetHex(GameHostProcess game, string hex)
        {
            game.Run("click CUSTOM RGB & HEX");
            for (int i = 0; i < 7; i++) game.Run("key Backspace");
            game.Run("type " + hex);
            game.Run("click Apply Hex");
        }

        private static void WaitForLook(GameHostProcess game, string avatar, Func<string, bool> wanted)
        {
            var limit = Stopwatch.StartNew();
            string worn;
            while (!wanted(worn = Worn(game, avatar)))
            {
                if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException(avatar + " never wore the look; it wears: " + worn);
                game.Run("wait 0.2");
            }
        }

        /// <summary>The parts a model wears, from `show`; empty when it wears none.</summary>
        private static string Worn(GameHostProcess game, string model)
        {
            Match m = Regex.Match(game.Run("show " + model), @"wears (.*)");
            return m.Success ? m.Groups[1].Value.Trim() : "";
        }
    }
}
