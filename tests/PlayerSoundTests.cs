using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class PlayerSoundTests
    {
        [Fact]
        public void AGuestDrinkingIsHeardAtItsAvatarInTheHostsWorld()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                Until(host, "show avatar Bo", shown => !shown.Contains("error"), "Bo's avatar never showed");

                guest.Run("pick bottle");
                guest.Run("do bottle OnAltHeld");
                // The game's own swallow, played at the drinker's avatar.
                Until(host, "show avatar Bo/CoopAvatarActionOneShot", shown => shown.Contains("playing drink"),
                    "the drink was never heard at Bo's avatar");
            }
        }

        [Fact]
        public void AGuestSmokingAPipeGlowsAndPuffsAtItsAvatarInTheHostsWorld()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithPipe(Game(port, "Anne"))))
            using (var guest = new GameHostProcess(WithPipe(Game(port, "Bo"))))
            {
                HostAndJoin(host, guest, port);
                Until(host, "show avatar Bo", shown => !shown.Contains("error"), "Bo's avatar never showed");

                // The co-op window holds the game's input while it is open.
                guest.Run("key F8");
                guest.Run("pick pipe");
                guest.Run("hold Mouse1");
                // While Bo draws on the pipe its ember glows at Bo's avatar,
                Until(host, "show avatar Bo", shown => shown.Contains("CoopPipeEmber light on"), "the ember never glowed at Bo's avatar");
                guest.Run("wait 1");
                guest.Run("release Mouse1");
                // and the smoke Bo breathes out puffs from it.
                Until(host, "show avatar Bo", shown => Regex.IsMatch(shown, @"CoopPipeExhale particles \d+ live, [1-9]\d* emitted"),
                    "no smoke puffed from Bo's avatar");
            }
        }

        /// <summary>The game's pipe in the lantern's slot, so the boat has one on deck.</summary>
        private static string WithPipe(string game)
        {
            File.WriteAllText(Path.Combine(game, "items.txt"), "2 pipe\n");
            return game;
        }

        internal static void Until(GameHostProcess game, string command, Func<string, bool> done, string failure)
        {
            var limit = Stopwatch.StartNew();
            string shown;
            while (!done(shown = game.Run(command)))
            {
                if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException(failure + ":\n" + shown);
                game.Run("frames 2");
            }
        }
    }
}
