/*
 * Runs a host and a guest with the mission mod DLL. The guest takes an office mission, carries its
 * crate to the far port and hands it over there, and the host must settle it. With the mod on both
 * sides the reward reaches the gold and both journals empty. With the mod only on the guest, the
 * guest is told the host lacks it and nothing is delivered.
 */
using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class MissionReworkTests
    {
        [Fact]
        public void GoodsTheGuestStagesAtTheOfficeAreHandedOverThroughTheHost()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(WithMod(Game(port, "Anne"), "MissionRework.dll")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "MissionRework.dll")))
            {
                HostAndJoin(host, guest, port);
                StageAndHandOver(host, guest);
                // 150 is the 100 shown before the mission plus the 50 the journal entry pays.
                WaitForShown(host, "player", "gold 150, 0, 0");
                WaitForShown(host, "player", "journal empty");
                WaitForShown(guest, "player", "journal empty");
            }
        }

        [Fact]
        public void AHostWithoutMissionReworkTakesNoStagedGoods()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(WithMod(Game(port, "Bo"), "MissionRework.dll")))
            {
                // The mods differ: the guest joins anyway.
                HostWorld(host);
                JoinByAddress(guest, port);
                // Differing mods stop the join on a screen offering to go ahead, which the guest
                // accepts.
                WaitForScreen(guest, "Join anyway");
                guest.Run("click Join anyway");
                WaitForScreen(guest, "Pause world");
                StageAndHandOver(host, guest);
                WaitForScreen(guest, "The host does not use Mission Rework.");
                // A second's wait gives any late handover time to arrive before the host's
                // delivered count is read as 0.
                host.Run("wait 1");
                Assert.Contains("delivered 0", host.Run("show player"));
            }
        }

        /// <summary>
        /// The guest takes the market office's mission, leaves its crate at the far port 10 m from
        /// the office (beyond the game's own reach, within Mission Rework's staging) and presses
        /// the mission's button there.
        /// </summary>
        private static void StageAndHandOver(GameHostProcess host, GameHostProcess guest)
        {
            WaitForScreen(host, "Guest: Bo (Ready)");
            WaitForShown(guest, "player", "gold 100, 0, 0");
            guest.Run("do \"market/mission office\" OnActivate");
            guest.Run("do \"mission board\" SelectMission 0");
            guest.Run("do \"mission details\" ClickButton");
            // The mission accepted on the guest must appear in the host's journal before the crate
            // is moved.
            WaitForShown(host, "player", "journal crate x1 from market to far port for 50, delivered 0");
            guest.Run("pick mission office/crate");
            guest.Run("do player position -64 1.4 44");
            guest.Run("key Mouse0");
            guest.Run("do \"far port/mission office\" OnActivate");
            guest.Run("do \"mission board\" ShowPlayerMissions");
            guest.Run("do \"mission board\" SelectMission 0");
            guest.Run("do \"mission details\" ClickButton");
        }
    }
}
