using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using static SailwindCoop.Tests.CoopWindowTests;

namespace SailwindCoop.Tests
{
    public class WalletTests
    {
        [Fact]
        public void AGuestSeesTheHostsSharedWalletSettingAsTheHostSwitchesIt()
        {
            int port = CoopNetTests.FreePort();
            string hostGame = Game(port, "Anne");
            using (var host = new GameHostProcess(hostGame))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                // The wallet is shared by default; a guest shows personal until the host's state
                // arrives, which it sends once the guest is ready.
                WaitForScreen(guest, "Money: shared");

                host.Run("click Money: shared");
                Assert.Contains("[button] Money: personal", host.Run("screen"));
                WaitForScreen(guest, "Money: personal");
                // The setting is the host's, kept in its config file.
                Assert.Contains("SharedWallet = false",
                    File.ReadAllText(Path.Combine(hostGame, "BepInEx", "config", "sailwindcoop.cfg")));

                host.Run("click Money: personal");
                WaitForScreen(guest, "Money: shared");
            }
        }

        [Fact]
        public void TheSharedWalletSettingMakesBothSpendFromOnePurse()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                WaitForShown(guest, "player", "gold 100, 0, 0");

                // Shared: what either buys at the shop is paid from the one purse both show.
                guest.Run("do shopkeeper BuyItem shopkeeper/bottle");
                WaitForShown(host, "player", "gold 88, 0, 0");
                host.Run("do shopkeeper BuyItem shopkeeper/lantern");
                WaitForShown(guest, "player", "gold 76, 0, 0");

                // Personal: the guest has its own purse back, which the host's spending leaves alone.
                host.Run("click Money: shared");
                WaitForShown(guest, "player", "gold 0, 0, 0");
                host.Run("do dog Buy");
                Assert.Contains("gold 36, 0, 0", host.Run("show player"));
                guest.Run("wait 0.5");
                Assert.Contains("gold 0, 0, 0", guest.Run("show player"));
            }
        }


        [Fact]
        public void WithPersonalPursesTheOfferKeyHandsMoneyToTheCrewmateBeside()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostAndJoin(host, guest, port);
                WaitForScreen(guest, "Money: shared");
                host.Run("click Money: shared");
                WaitForShown(guest, "player", "gold 0, 0, 0");
                host.Run("key F8");
                guest.Run("key F8");
                // The two stand side by side on deck: the host offers, the guest takes it.
                PlayerSyncTests.WaitForAvatar(host, "avatar Bo", PlayerSyncTests.Position(guest.Run("show player")));
                host.Run("key H");
                var limit = Stopwatch.StartNew();
                while (!guest.Printed("Anne offers 10"))
                {
                    if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException("the guest never heard of the offer");
                    guest.Run("wait 0.1");
                }
                guest.Run("key H");
                WaitForShown(guest, "player", "gold 10, 0, 0");
                WaitForShown(host, "player", "gold 90, 0, 0");
            }
        }
    }
}
