/*
 * Each test starts a host and a guest game process on a free port, each with a mod that shapes the
 * world. It checks that a mismatch with the host is shown to the guest before any world loads, and
 * that a guest matching the host then reaches Ready. The helpers write a mod's config or bundle
 * file into a game folder and return that folder, so calls chain onto the shared Game and WithMod
 * builders.
 */
using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    /// <summary>Mods that make the world itself: a guest whose world mod differs from the host's is told before it loads.</summary>
    public class WorldModTests
    {
        [Fact]
        public void TerraIncognitaRefusesOtherIslandSettingsAndGivesAGuestWithAnotherSeedTheHostsIslands()
        {
            int port = CoopNetTests.FreePort();
            // The guest gets seed 2 with 4 islands and the host seed 1 with 3. The folder is kept
            // in a variable so it can be rewritten and inspected later.
            string guestGame = WithTerraIncognita(WithMod(Game(port, "Bo"), "TerraIncognita.dll"), 2, 4);
            using (var host = new GameHostProcess(WithTerraIncognita(WithMod(Game(port, "Anne"), "TerraIncognita.dll"), 1, 3)))
            using (var guest = new GameHostProcess(guestGame))
            {
                HostWorld(host);
                JoinByAddress(guest, port);
                WaitForScreen(guest, "Match the host's Terra Incognita world settings before joining");
                // No save slot file means the refused guest never loaded a world.
                Assert.False(File.Exists(Path.Combine(guestGame, "saves", "slot6.save")));

                // Its own seed is another, but the host's is the one its islands are spawned from.
                WithTerraIncognita(guestGame, 2, 3);
                // The file rewritten above now has the host's island count but still the guest's
                // own seed. This command is issued before joining again.
                guest.Run("config com.terraincognita");
                guest.Run("click Join again");
                WaitForScreen(host, "Guest: Bo (Ready)");
                // The seeds still differ (2 against 1), so matching island placement shows that
                // the guest's islands were spawned from the host's seed.
                Assert.Equal(IslandPlace(host), IslandPlace(guest));
            }
        }

        [Fact]
        public void ScrambledSeasTellsAGuestWithOtherRegionsAndWritesNoExportsWhileAGuestLoadsTheHostsWorld()
        {
            int port = CoopNetTests.FreePort();
            string hostGame = WithMod(Game(port, "Anne"), "ScrambledSeas.dll");
            string guestGame = WithMod(Game(port, "Bo"), "ScrambledSeas.dll");
            string regions = Path.Combine(guestGame, "BepInEx", "plugins", "regions.json");
            // Only the guest gets a regions.json, which is what makes its regions differ from the
            // host's.
            File.WriteAllText(regions, "[{\"index\":0,\"objectName\":\"Region Far\",\"bottomPlane\":\"bottom plane far\",\"islands\":[1,2]}]");
            using (var host = new GameHostProcess(hostGame))
            using (var guest = new GameHostProcess(guestGame))
            {
                HostWorld(host);
                // Hosting writes the coordinate export on the host side.
                Assert.True(File.Exists(Path.Combine(hostGame, "BepInEx", "plugins", "islandCoords.json")));
                JoinByAddress(guest, port);
                WaitForScreen(guest, "Scrambled Seas: your regions.json differs from the host's");
                // Cancelling keeps the guest running, so the same process can join again after the
                // file is gone.
                guest.Run("click Cancel");

                // With the host's regions it joins; its own exports are not written from the host's world.
                File.Delete(regions);
                guest.Run("click Join again");
                WaitForScreen(host, "Guest: Bo (Ready)");
                // Neither the deleted regions file nor any export exists, even though the guest
                // loaded the host's world.
                Assert.Empty(Directory.GetFiles(Path.Combine(guestGame, "BepInEx", "plugins"), "*.json"));
                // The export setting is still on, so the missing exports do not come from the
                // option being turned off.
                Assert.Contains("saveCoordsToJSON = true", File.ReadAllText(Path.Combine(guestGame, "BepInEx", "config", "com.nandbrew.scrambledseas.cfg")));
            }
        }

        [Fact]
        public void ShatteredSeasRefusesAGuestWhoseBoatBundleDiffersAndTakesOneWithTheHostsBundle()
        {
            int port = CoopNetTests.FreePort();
            string guestGame = WithVeilPiercer(Game(port, "Bo"), "the Veil Piercer, refitted");
            using (var host = new GameHostProcess(WithVeilPiercer(Game(port, "Anne"), "the Veil Piercer")))
            {
                HostWorld(host);
                // The first guest is disposed before the second starts, because a bundle is taken
                // only when the game starts.
                using (var guest = new GameHostProcess(guestGame))
                {
                    JoinByAddress(guest, port);
                    WaitForScreen(guest, "different boat bundle: Veil Piercer");
                    guest.Run("click Join anyway");
                    WaitForScreen(guest, "the Veil Piercer bundle differs from the host's bundle");
                    Assert.False(File.Exists(Path.Combine(guestGame, "saves", "slot6.save")));
                }
                // A game that loaded its bundle takes another only after a restart.
                WithVeilPiercer(guestGame, "the Veil Piercer");
                using (var guest = new GameHostProcess(guestGame))
                {
                    JoinByAddress(guest, port);
                    WaitForScreen(host, "Guest: Bo (Ready)");
                    // Shows that the host's boat exists in the joined guest's scene.
                    Assert.Contains("scene index 153", guest.Run("show BOAT Shroud Large(Clone)"));
                }
            }
        }

        /// <summary>Installs the Shattered Seas stand-in in its package folder, with its boat's bundle.</summary>
        private static string WithVeilPiercer(string game, string bundle)
        {
            // CreateDirectory also returns a folder that already exists, so this helper can be
            // called again on the same game.
            string package = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins", "ShatteredSeasExpansion")).FullName;
            File.Copy(Path.Combine(GameHostProcess.BuiltHostFolder(), "mods", "ShatteredSeas.dll"), Path.Combine(package, "ShatteredSeas.dll"), true);
            // The bundle is a file named after the boat whose text is the given string, so two
            // games differ only when these strings differ.
            File.WriteAllText(Path.Combine(package, "Veil Piercer"), bundle);
            return game;
        }

        /// <summary>Where one of Terra Incognita's islands lies, and how it is turned.</summary>
        private static string IslandPlace(GameHostProcess game)
        {
            string shown = game.Run("show terra incognita Greyfen");
            int at = shown.IndexOf("  position");
            Assert.True(at >= 0, shown);
            // Keeps the lines from the position line up to, but not including, the parent line, so
            // the two games compare only placement and rotation.
            return shown.Substring(at, shown.IndexOf("  parent", at) - at);
        }

        /// <summary>Terra Incognita's settings: the seed of a new world and how many islands it has.</summary>
        private static string WithTerraIncognita(string game, int seed, int islands)
        {
            // Overwrites the whole file. Per-game random seeds are off so that the given seed is
            // the one used.
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", "com.terraincognita.cfg"),
                "[World]\nIslands = " + islands + "\nRandomSeedPerGame = false\nWorldSeed = " + seed + "\n");
            return game;
        }
    }
}
