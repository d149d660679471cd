/*
 * Starts one game in a fresh folder and checks the plugin's load line and the title screen after
 * three frames. It then reads the default config the game wrote.
 */
using System.IO;
using Xunit;

namespace SailwindCoop.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void GameHostLoadsThePluginShowsTheTitleAndWritesTheDefaultConfig()
        {
            string game = GameHostProcess.NewGameFolder();
            using (var host = new GameHostProcess(game))
            {
                string loaded = host.Run("frames 3");
                Assert.Contains("Sailwind Co-op 1.0.0 (sailwindcoop) loaded", loaded);
                string screen = host.Run("screen");
                Assert.Contains("New Game", screen);
                Assert.Contains("Settings", screen);
            }
            // The config is read only after the game's process has been disposed at the end of the
            // using block.
            string cfg = File.ReadAllText(Path.Combine(game, "BepInEx", "config", "sailwindcoop.cfg"));
            Assert.Contains("MenuKey = F8", cfg);
            Assert.Contains("PushToTalkKey = V", cfg);
            Assert.Contains("CoopSaveSlot = 6", cfg);
        }
    }
}
