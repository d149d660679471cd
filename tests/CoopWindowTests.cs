using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace SailwindCoop.Tests
{
    /// <summary>Two games on one machine, driven as a player would through the co-op window.</summary>
    public class CoopWindowTests
    {
        /// <summary>Installs the stand-in mod <paramref name="dll"/>, built into GameHost's mods folder, in the game folder's plug-ins (in its <paramref name="folder"/> there, if it has one).</summary>
        internal static string WithMod(string game, string dll, string folder = "")
        {
            string plugins = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins", folder)).FullName;
            File.Copy(Path.Combine(GameHostProcess.BuiltHostFolder(), "mods", dll), Path.Combine(plugins, dll));
            return game;
        }

        /// <summary>A game folder whose co-op settings use this port and search the LAN on this machine.</summary>
        internal static string Game(int port, string name)
        {
            string game = GameHostProcess.NewGameFolder();
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", "sailwindcoop.cfg"),
                "[General]\nPlayerName = " + name + "\n[Network]\nPort = " + port + "\nLanBeaconAddress = 127.0.0.1\n");
            return game;
        }

        /// <summary>Loads slot 0 and hosts it from the co-op window.</summary>
        internal static void HostWorld(GameHostProcess host)
        {
            host.Run("load 0");
            host.Run("key F8");
            host.Run("click Host this world");
        }

        /// <summary>The host hosts slot 0 and the guest, Bo, joins it from the title, is ready and its world has settled.</summary>
        internal static void HostAndJoin(GameHostProcess host, GameHostProcess guest, int port)
        {
            HostWorld(host);
            JoinByAddress(guest, port);
            WaitForScreen(host, "Guest: Bo (Ready)");
            WaitForScreen(guest, "Pause world");
        }

        /// <summary>Opens the co-op window and joins by typing the address.</summary>
        internal static void JoinByAddress(GameHostProcess guest, int port)
        {
            guest.Run("key F8");
            guest.Run("click Join by address");
            guest.Run("type 127.0.0.1:" + port);
            guest.Run("click Join");
        }

        /// <summary>Waits until `show NAME` says <paramref name="text"/>.</summary>
        internal static void WaitForShown(GameHostProcess game, string name, string text)
        {
            var limit = Stopwatch.StartNew();
            string shown;
            while (!(shown = game.Run("show " + name)).Contains(text))
            {
                if (limit.Elapsed.TotalSeconds > 10) throw new TimeoutException(name + " never showed '" + text + "':\n" + shown);
                game.Run("wait 0.2");
            }
        }

        /// <summary>Waits until the sun's time of day has moved on from what it shows now: the world runs.</summary>
        internal static void WaitForTheSunToMove(GameHostProcess game)
        {
            string time = Regex.Match(game.Run("show sun"), @"time [\d.]+").Value;
            var limit = Stopwatch.StartNew();
            while (Regex.Match(game.Run("show sun"), @"time [\d.]+").Value == time)
            {
                if (limit.Elapsed.TotalSeconds > 20) throw new TimeoutException("the sun stayed at " + time);
                game.Run("wait 0.2");
            }
        }

        internal static string WaitForScreen(GameHostProcess game, string text)
        {
            var limit = Stopwatch.StartNew();
            string screen;
            while (!(screen = game.Run("screen")).Contains(text))
            {
                if (limit.Elapsed.TotalSeconds > 20) throw new TimeoutException("never showed '" + text + "':\n" + screen);
                game.Run("wait 0.2");
            }
            return screen;
        }

        [Fact]
        public void AGuestJoinsByAddressThenAgainFromRecentAndFromTheLanList()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                HostWorld(host);
                WaitForScreen(host, "You are hosting: 0 of 4 guests");

                guest.Run("key F8");
                WaitForScreen(guest, "Join Anne 1/5");
                guest.Run("click Join by address");
                guest.Run("type 127.0.0.1:" + port);
                guest.Run("click Join");
                WaitForScreen(guest, "Sailing with");
                WaitForScreen(host, "Guest: Bo");

                guest.Run("click Disconnect");
                WaitForScreen(host, "You are hosting: 0 of 4 guests");
                guest.Run("click Recent: Anne (127.0.0.1:" + port + ")");
                WaitForScreen(guest, "Sailing with");
            }
        }

        [Fact]
        public void ALockedSessionRefusesWithItsReasonAndAClosedPortGetsAHint()
        {
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne")))
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                JoinByAddress(guest, port);
                Assert.Contains("Check that another copy of Sailwind on this PC is hosting on UDP port " + port,
                    WaitForScreen(guest, "Could not join"));

                HostWorld(host);
                host.Run("click Lock session");
                WaitForScreen(host, "Open session");
                guest.Run("click Try again");
                WaitForScreen(guest, "The session is locked");
            }
        }

        [Fact]
        public void AFriendHostingOverSteamIsInTheJoinListAndJoinsOverP2P()
        {
            ulong anne = 76561198000100000UL + (ulong)new Random().Next(0, 10000) * 2, bo = anne + 1;
            int port = CoopNetTests.FreePort();
            using (var host = new GameHostProcess(Game(port, "Anne"), "--steam-id", anne.ToString(), "--friends", bo.ToString()))
            using (var guest = new GameHostProcess(Game(port, "Bo"), "--steam-id", bo.ToString(), "--friends", anne.ToString()))
            {
                HostWorld(host);
                WaitForScreen(host, "Copy my Steam ID");
                guest.Run("key F8");
                string friend = "Join Player " + (anne % 10000).ToString("D4");
                WaitForScreen(guest, friend);
                guest.Run("click " + friend);
                WaitForScreen(guest, "Sailing with");
                WaitForScreen(host, "Guest: Bo");
            }
        }
    
        [Fact]
        public void ALostHostIsRejoinedWhenItHostsAgain()
        {
            int port = CoopNetTests.FreePort();
            string hostGame = Game(port, "Anne");
            using (var guest = new GameHostProcess(Game(port, "Bo")))
            {
                using (var host = new GameHostProcess(hostGame))
                {
                    HostAndJoin(host, guest, port);
                    // More rosters than the restarted host will have sent by the time the guest is back.
                    host.Run("click Lock session");
                    WaitForScreen(host, "Open session");
                    host.Run("click Open session");
                    WaitForScreen(host, "Lock session");
                    host.Kill();
                }
                WaitForScreen(guest, "Reconnecting to");
                using (var host = new GameHostProcess(hostGame))
                {
                    HostWorld(host);
                    WaitForScreen(host, "Guest: Bo (Ready)");
                    // The guest plays the restarted host's world as on a first join, once it has settled.
                    WaitForScreen(guest, "Host: Anne (Ready)");
                    WaitForScreen(guest, "Pause world");
                    WaitForTheSunToMove(guest);
                    Assert.False(guest.Printed("Exception"));
                }
            }
        }
    }
}
