using System;
using System.Diagnostics;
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
