/*
 * Runs a co-op host inside the test process against the Steam client, then starts two game
 * processes that join it through a Steam join link. One joiner is a friend and the other is a
 * stranger. With friends-only on, the friend must enter the roster and the stranger must be
 * refused, leaving the roster at two. The stranger's window must also name the reason. Every wait
 * pumps the host and runs Steam callbacks on the same thread.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using Steamworks;
using Xunit;

namespace SailwindCoop.Tests
{
    public class SteamJoinTests
    {
        /// <summary>Steam's callbacks run on the thread that polls the session, as in the game.</summary>
        private static bool Steam(bool done)
        {
            SteamClient.RunCallbacks();
            return done;
        }

        [Fact]
        public void AFriendJoinsFromASteamInviteOverP2PAndFriendsOnlyRefusesAStranger()
        {
            // A random base in steps of 10 gives each run a fresh trio of IDs: base+1, base+2 and
            // base+3.
            ulong baseId = 76561198000000000UL + (ulong)new Random().Next(0, 1000) * 10;
            ulong hostId = baseId + 1, friendId = baseId + 2, strangerId = baseId + 3;
            // Only friendId is listed as the host's friend, so strangerId falls outside the
            // friends-only check.
            SteamClient.Init(0, hostId, "Anne", new[] { friendId });
            var cfg = new CoopConfig(new ConfigFile(Path.Combine(GameHostProcess.NewGameFolder(), "coop.cfg"), false));
            var host = new CoopNet(cfg, new CoopLog(new ManualLogSource("host")));
            try
            {
                host.SteamFriendsOnly = true;
                Assert.True(host.Host(true));
                using (var friend = new GameHostProcess(GameHostProcess.NewGameFolder(), "--steam-id", friendId.ToString(), SteamJoinLink.Token, hostId.ToString()))
                {
                    // A roster length of 2 means the host plus the friend.
                    CoopNetTests.PumpUntil(() => Steam(host.RosterRaw.Length == 2), host);
                    using (var stranger = new GameHostProcess(GameHostProcess.NewGameFolder(), "--steam-id", strangerId.ToString(), SteamJoinLink.Token, hostId.ToString()))
                    {
                        CoopNetTests.PumpUntil(() => Steam(stranger.Printed("Could not join")), host);
                        // The stranger's refusal leaves the roster unchanged at two.
                        Assert.Equal(2, host.RosterRaw.Length);
                        // The refusal says why, and the stranger's window gives the friends-only hint.
                        stranger.Run("key F8");
                        CoopWindowTests.WaitForScreen(stranger, "The host enabled 'Friends only' on Steam");
                    }
                }
            }
            finally
            {
                // This runs even when an assertion fails, so neither the host nor the Steam
                // session outlives the test.
                host.Stop("");
                SteamClient.Shutdown();
            }
        }
    }
}
