using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class WorldJoinTests
    {
        [Fact]
        public void AGuestSavesItsWorldGetsTheHostsInItsCoopSlotAndLeavesBackToItsOwn()
        {
            int port = CoopNetTests.FreePort();
            string guestGame = Game(port, "Bo");
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(guestGame))
            {
                guest.Run("load 0");
                guest.Run("do crate position 5 5 5");

                host.Run("load 0");
                host.Run("do crate position 1 2 3");
                host.Run("key F8");
                host.Run("click Host this world");
                JoinByAddress(guest, port);
                // Joining takes the guest out of its own world, which it saves first.
                WaitForScreen(guest, "Save this world and join 127.0.0.1:" + port + "?");
                guest.Run("click Save and join");
                WaitForScreen(host, "Guest: Bo (Ready)");

                Assert.Contains("position (1.00, 2.00, 3.00)", guest.Run("show crate"));
                Assert.True(File.Exists(Path.Combine(guestGame, "saves", "slot6.save")));

                // Leaving goes back to the title; the guest's own world is as it was.
                guest.Run("click Disconnect");
                WaitForScreen(guest, "New Game");
                Assert.Contains("error", guest.Run("show crate"));
                guest.Run("load 0");
                Assert.Contains("position (5.00, 5.00, 5.00)", guest.Run("show crate"));
            }
        }

        [Fact]
        public void AGuestWithADifferentModInstallIsAskedAndCanCancelOrJoinAnyway()
        {
            int port = CoopNetTests.FreePort();
            string hostGame = Game(port, "Anne");
            // The host's install of the co-op plug-in has a library the guest's lacks.
            string theirs = Directory.CreateDirectory(Path.Combine(hostGame, "BepInEx", "plugins", "SailwindCoop")).FullName;
            File.WriteAllText(Path.Combine(theirs, "Extra.dll"), "only the host's");
            using (var host = new GameHostProcess(hostGame))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostWorld(host);
                JoinByAddress(guest, port);
                Assert.Contains("SailwindCoop", WaitForScreen(guest, "The host's mods differ from yours"));
                guest.Run("click Cancel");
                WaitForScreen(host, "You are hosting: 0 of 4 guests");

                guest.Run("click Join again");
                WaitForScreen(guest, "The host's mods differ from yours");
                guest.Run("click Join anyway");
                WaitForScreen(host, "Guest: Bo (Ready)");
            }
        }

        [Fact]
        public void AGuestWhoseItemInASlotDiffersFromTheHostsIsRefusedAndKeepsItsOwnWorld()
        {
            int port = CoopNetTests.FreePort();
            string guestGame = Game(port, "Bo");
            // The guest's game has another item than the host's bottle installed in slot 1.
            File.WriteAllText(Path.Combine(guestGame, "items.txt"), "1 flask\n");
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(guestGame))
            {
                guest.Run("load 0");
                guest.Run("do crate position 5 5 5");

                HostWorld(host);
                JoinByAddress(guest, port);
                WaitForScreen(guest, "Save this world and join 127.0.0.1:" + port + "?");
                guest.Run("click Save and join");

                // The guest tells why it does not take the host's world and leaves the session.
                string screen = WaitForScreen(guest, "item slot 1 differs");
                Assert.Contains("host 'bottle'", screen);
                Assert.Contains("local 'flask'", screen);
                Assert.True(guest.Printed("[Join] Could not take the host's world: item slot 1 differs"));
                // The host's world, held while the guest was to load it, runs again.
                Assert.DoesNotContain("World paused", WaitForScreen(host, "You are hosting: 0 of 4 guests"));
                Assert.True(host.Printed("reasons=Loading"));

                // The host's world was neither written to the guest's co-op slot nor loaded.
                Assert.False(File.Exists(Path.Combine(guestGame, "saves", "slot6.save")));
                Assert.Contains("error", guest.Run("show bottle"));
                guest.Run("load 0");
                Assert.Contains("position (5.00, 5.00, 5.00)", guest.Run("show crate"));
                Assert.Contains("flask", guest.Run("show flask"));
            }
        }
    }
}
