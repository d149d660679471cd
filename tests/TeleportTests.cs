using Xunit;

namespace SailwindCoop.Tests
{
    public class TeleportTests
    {
        [Fact]
        public void APlayerAshoreTeleportsBackOntoItsBoatsDeckFromTheCoopWindow()
        {
            using (var game = new GameHostProcess(GameHostProcess.NewGameFolder()))
            {
                game.Run("load 0");
                game.Run("frames 3");
                // A load puts the player aboard: it rides the boat's deck.
                Assert.Contains("parent deck", game.Run("show player"));
                game.Run("key F8");
                Assert.DoesNotContain("Teleport to boat", game.Run("screen"));

                // Carried ashore, out of the boat's embark trigger, the player leaves the boat.
                game.Run("do player position 40 0 40");
                game.Run("frames 2");
                Assert.Contains("parent none", game.Run("show player"));
                game.Run("frames 2");

                Assert.Contains("> ok", game.Run("click Teleport to boat"));
                game.Run("frames 2");
                string player = game.Run("show player");
                Assert.Contains("parent deck", player);
                // Standing on the deck, a metre above the boat at the origin, where it was sent.
                Assert.Contains("position (0.00, 1.90, 0.00)", player);
                Assert.DoesNotContain("Teleport to boat", game.Run("screen"));
            }
        }
    }
}
