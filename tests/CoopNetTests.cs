/*
 * Runs real CoopNet sessions over loopback UDP inside the test process. They cover joining and
 * roster exchange, routing before and after a guest reports its world loaded, LAN discovery,
 * refused joins, and disconnects seen from both ends. Each test makes its nets with NewNet on a
 * port from FreePort and drives them by polling through PumpUntil. It stops them in a finally
 * block. The game-process tests also take their ports from FreePort.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using LiteNetLib;
using LiteNetLib.Utils;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using Xunit;

namespace SailwindCoop.Tests
{
    public class CoopNetTests
    {
        /// <summary>
        /// One clock shared by every poll and LAN search, so all nets in a test see the same time.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>
        /// The random start, from 20000 to 29999, keeps separate runs off the same ports. Within
        /// one run the Interlocked increment gives each call a different number, the first being
        /// start plus one.
        /// </summary>
        private static int _nextPort = 20000 + new Random().Next(10000);

        /// <summary>
        /// A free UDP port for a test's session, each test its own, below the system's ephemeral ports
        /// (from 32768): a game's own sockets take those, and could take a port the system had just
        /// handed out here before the test's host binds it.
        /// </summary>
        internal static int FreePort()
        {
            while (true)
            {
                int port = Interlocked.Increment(ref _nextPort);
                try
                {
                    // Binding a UdpClient shows the port is free at this moment; the client is
                    // released at once. A SocketException moves on to the next number.
                    using (new UdpClient(port)) return port;
                }
                catch (SocketException) { }
            }
        }

        private static CoopNet NewNet(string name, int port, int maxClients = 4)
        {
            // Each net gets a config file in its own new temp folder, so two nets in one process
            // never share settings.
            var file = new ConfigFile(Path.Combine(GameHostProcess.NewGameFolder(), "coop.cfg"), false);
            var cfg = new CoopConfig(file);
            cfg.PlayerName.Value = name;
            cfg.Port.Value = port;
            cfg.MaxClients.Value = maxClients;
            cfg.LanBeaconAddress.Value = "127.0.0.1";
            return new CoopNet(cfg, new CoopLog(new ManualLogSource(name)));
        }

        internal static void PumpUntil(Func<bool> done, params CoopNet[] nets)
        {
            var limit = Stopwatch.StartNew();
            while (!done())
            {
                if (limit.Elapsed.TotalSeconds > 15) throw new TimeoutException("the session did not get there");
                // A CoopNet only moves when polled, so every net taking part must be listed. They
                // are polled in turn every 5 ms, giving up after 15 s.
                foreach (CoopNet net in nets) net.Poll((float)Clock.Elapsed.TotalSeconds);
                Thread.Sleep(5);
            }
        }

        [Fact]
        public void AClientJoinsBothRostersListBothAndBroadcastsArriveDecoded()
        {
            int port = FreePort();
            CoopNet host = NewNet("Anne", port), client = NewNet("Bo", port);
            try
            {
                Assert.True(host.Host(false));
                Assert.True(client.Join("127.0.0.1", port));
                // The client's roster may still be null just after Join, hence the
                // null-conditional.
                PumpUntil(() => client.RosterRaw?.Length == 2 && host.RosterRaw.Length == 2, host, client);
                Assert.Equal(new[] { "Anne", "Bo" }, Array.ConvertAll(client.RosterRaw, m => m.Name));
                // The guest gets net id 2 and is not yet ready, since it has not reported its
                // world loaded.
                Assert.Equal(2u, client.MyNetId);
                Assert.False(host.IsMemberReady(2));

                GameplayNoticeMsg heardByHost = null;
                uint sender = 0;
                host.On<GameplayNoticeMsg>((msg, peer) => { heardByHost = msg; sender = host.PlayerNetIdForPeer(peer); });
                client.Broadcast(new GameplayNoticeMsg { Detail = "to the host" }, DeliveryMethod.ReliableOrdered);
                PumpUntil(() => heardByHost != null, host, client);
                Assert.Equal(("to the host", 2u), (heardByHost.Detail, sender));

                // The host sends world traffic only to guests that finished loading.
                GameplayNoticeMsg heardByClient = null;
                client.On<GameplayNoticeMsg>((msg, peer) => heardByClient = client.IsHostPeer(peer) ? msg : null);
                // Sent before the guest is ready. Had it arrived, heardByClient would already be
                // set and the check below would fail on its detail, so this shows it is dropped.
                host.Broadcast(new GameplayNoticeMsg { Detail = "too early" }, DeliveryMethod.ReliableOrdered);
                client.Broadcast(new ClientWorldLoadedMsg { Ok = true }, DeliveryMethod.ReliableOrdered);
                PumpUntil(() => client.IsMemberReady(2), host, client);
                host.Broadcast(new GameplayNoticeMsg { ActorNetId = 7, Detail = "hello" }, DeliveryMethod.ReliableOrdered);
                PumpUntil(() => heardByClient != null, host, client);
                Assert.Equal((7u, "hello"), (heardByClient.ActorNetId, heardByClient.Detail));
            }
            finally
            {
                // Every net is stopped whatever happened, so none is left running after the test.
                client.Stop("");
                host.Stop("");
            }
        }

        [Fact]
        public void TheLanBeaconFindsTheHost()
        {
            int port = FreePort();
            CoopNet host = NewNet("Anne", port), searcher = NewNet("Bo", port);
            try
            {
                host.Host(false);
                searcher.SearchLan(true, (float)Clock.Elapsed.TotalSeconds);
                PumpUntil(() => searcher.LanHosts.Count == 1, host, searcher);
                LanHost found = searcher.LanHosts[0];
                // The expected tuple has one player, the host alone, and MaxPlayers 5 from
                // MaxClients 4. The address is the loopback the beacon was configured with.
                Assert.Equal(("Anne", Protocol.Version, 1, 5, true, port, "127.0.0.1"),
                    (found.HostName, found.ProtocolVersion, found.Players, found.MaxPlayers, found.Accepting, found.Port, found.Address));
            }
            finally
            {
                searcher.SearchLan(false, 0);
                host.Stop("");
            }
        }

        [Fact]
        public void ALockedAFullOrAnotherVersionIsRefusedWithItsReason()
        {
            int port = FreePort();
            CoopNet host = NewNet("Anne", port, maxClients: 1), first = NewNet("Bo", port), second = NewNet("Cy", port);
            try
            {
                host.Host(false);
                // A locked host refuses the join, which ends Idle with the reason in JoinFailure
                // and Rejected set.
                host.AcceptingClients = false;
                first.Join("127.0.0.1", port);
                PumpUntil(() => first.State == LinkState.Idle, host, first);
                Assert.Contains("locked", first.JoinFailure);
                Assert.True(first.Rejected);

                host.AcceptingClients = true;
                first.Join("127.0.0.1", port);
                PumpUntil(() => host.PeerCount == 1 && first.State == LinkState.Connected, host, first);
                // With MaxClients 1 and first connected, the second join is refused as full.
                second.Join("127.0.0.1", port);
                PumpUntil(() => second.State == LinkState.Idle, host, first, second);
                Assert.Contains("full", second.JoinFailure);

                first.Stop("");
                // The host must have no peers left, or the raw peer below would be refused as full
                // instead of for its version.
                PumpUntil(() => host.PeerCount == 0, host);
                string refusal = null;
                var listener = new EventBasedNetListener();
                listener.PeerDisconnectedEvent += (peer, info) => refusal = info.AdditionalData.GetString();
                // A plain LiteNetLib peer whose connect data is just the int 131. The host's
                // refusal reason arrives as a string in the disconnect's additional data.
                var old = new NetManager(listener);
                old.Start();
                var hello = new NetDataWriter();
                hello.Put(131);
                old.Connect("127.0.0.1", port, hello);
                PumpUntil(() => { old.PollEvents(); return refusal != null; }, host);
                old.Stop();
                Assert.Contains("protocol version", refusal);
            }
            finally
            {
                second.Stop("");
                first.Stop("");
                host.Stop("");
            }
        }

        [Fact]
        public void EitherSideStoppingIsSeenByTheOther()
        {
            int port = FreePort();
            CoopNet host = NewNet("Anne", port), client = NewNet("Bo", port);
            try
            {
                host.Host(false);
                client.Join("127.0.0.1", port);
                PumpUntil(() => host.RosterRaw.Length == 2, host, client);
                client.Stop("");
                // The host sees a stopped guest when its roster shrinks back to itself and its
                // peer count reaches 0.
                PumpUntil(() => host.RosterRaw.Length == 1 && host.PeerCount == 0, host, client);

                client.Join("127.0.0.1", port);
                PumpUntil(() => client.RosterRaw?.Length == 2, host, client);
                host.Stop("Session stopped");
                PumpUntil(() => client.State == LinkState.Idle, client);
                // A session ended by the host is reported as the last disconnect reason, not as a
                // join failure, and the client's role goes back to None.
                Assert.Equal((Role.None, "Session stopped", ""), (client.Role, client.LastDisconnectReason, client.JoinFailure));
            }
            finally
            {
                client.Stop("");
                host.Stop("");
            }
        }
    }
}
