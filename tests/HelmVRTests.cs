using System.Linq;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class HelmVRTests
    {
        [Fact]
        public void InASessionAVrPlayerHoldsOneItemAtATimeThoughEachHandTakesOneAlone()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "HelmVR.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "HelmVR.dll")))
            {
                // Alone, each hand holds an item of its own; the host lets go of both.
                host.Run("load 0");
                Trigger(host, "right", "crate");
                Trigger(host, "left", "bread");
                Assert.Contains("  held", host.Run("show crate"));
                Assert.Contains("  held", host.Run("show bread"));
                Trigger(host, "right", "crate");
                Trigger(host, "left", "bread");

                host.Run("key F8");
                host.Run("click Host this world");
                JoinByAddress(guest, port);
                WaitForScreen(host, "Guest: Bo (Ready)");
                WaitForScreen(guest, "Pause world");
                // In the session, the guest's left hand takes nothing while the right holds the
                // crate, and the bread once the right hand has let go.
                Trigger(guest, "right", "crate");
                Assert.Contains("  held", guest.Run("show crate"));
                Trigger(guest, "left", "bread");
                Assert.DoesNotContain("  held", guest.Run("show bread"));
                Trigger(guest, "right", "crate");
                Trigger(guest, "left", "bread");
                Assert.DoesNotContain("  held", guest.Run("show crate"));
                Assert.Contains("  held", guest.Run("show bread"));
            }
        }

        /// <summary>The player puts the hand at the item and presses the hand's trigger.</summary>
        private static void Trigger(GameHostProcess game, string hand, string item)
        {
            string at = game.Run("show " + item).Split('\n').First(l => l.StartsWith("  position ")).Substring(11);
            game.Run("do \"" + hand + " hand\" position " + at.Trim().Trim('(', ')').Replace(",", ""));
            game.Run("key " + (hand == "left" ? "JoystickButton14" : "JoystickButton15"));
        }
    }
}
