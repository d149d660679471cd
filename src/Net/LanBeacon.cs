/*
 * Runs a LiteNetLib NetManager that only sends and receives unconnected messages. Start opens it;
 * Poll is called every frame with the current time to send the query when due, pump incoming
 * answers and drop stale hosts; Dispose stops it. Each answer is parsed by LanHost.Read and merged
 * into the host list by SessionId, so a host that answers again updates its entry instead of
 * adding a second one. The receive callback runs only inside PollEvents, so it stamps hosts with
 * the time Poll stored just before.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Utils;
using SailwindCoop.Runtime;

namespace SailwindCoop.Net
{
    /// <summary>
    /// The LAN search: asks the beacon address once a second and keeps the hosts that answer.
    /// The address is the broadcast address on a real LAN, or one host's address.
    /// </summary>
    internal sealed class LanBeacon : INetEventListener, IDisposable
    {
        private const string Query = "sailwind-coop?";
        private const float AskEvery = 1f;
        /// <summary>A host that stops answering drops off the list after this long.</summary>
        private const float ForgetAfter = 4f;

        private readonly string _address;
        private readonly int _port;
        private readonly CoopLog _log;
        private readonly NetManager _manager;
        private readonly List<LanHost> _hosts = new List<LanHost>();
        private float _now;
        private float _nextAsk;

        public LanBeacon(string address, int port, CoopLog log)
        {
            _address = address;
            _port = port;
            _log = log;
            _manager = new NetManager(this) { UnconnectedMessagesEnabled = true, BroadcastReceiveEnabled = true };
        }

        public IReadOnlyList<LanHost> Hosts => _hosts;

        public static bool IsQuery(NetDataReader reader)
        {
            try
            {
                // Reads at most 32 characters. An empty packet, a different string or any read
                // error counts as not a query.
                return reader.AvailableBytes > 0 && reader.GetString(32) == Query;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Start(float now)
        {
            if (!_manager.Start()) _log.LogWarning("[LAN] Could not open a port for the LAN search");
            // Setting the first ask to the start time makes the first Poll send the query at once.
            _nextAsk = now;
        }

        public void Poll(float now)
        {
            _now = now;
            // If Start failed the manager is not running, so no query goes out, but events are
            // still polled and stale hosts still dropped.
            if (now >= _nextAsk && _manager.IsRunning)
            {
                _nextAsk = now + AskEvery;
                var writer = new NetDataWriter();
                writer.Put(Query);
                if (IPAddress.TryParse(_address, out IPAddress ip) && ip.Equals(IPAddress.Broadcast))
                    _manager.SendBroadcast(writer, _port);
                else
                    _manager.SendUnconnectedMessage(writer, _address, _port);
            }
            _manager.PollEvents();
            // Pruning after PollEvents keeps a host that answered during this poll. For example, a
            // host last seen at 10.0 is still listed at 14.0 and dropped at 14.1, since only a gap
            // of more than 4 seconds counts.
            _hosts.RemoveAll(h => now - h.SeenAt > ForgetAfter);
        }

        public void Dispose() => _manager.Stop();

        void INetEventListener.OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType)
        {
            LanHost answer = LanHost.Read(reader);
            // The reader goes back to LiteNetLib's pool as soon as LanHost.Read has taken what it
            // needs, before the answer is merged.
            reader.Recycle();
            if (answer == null) return;
            LanHost known = _hosts.Find(h => h.SessionId == answer.SessionId);
            if (known == null) _hosts.Add(known = answer);
            else
            {
                known.ProtocolVersion = answer.ProtocolVersion;
                known.ModVersion = answer.ModVersion;
                known.HostName = answer.HostName;
                known.Players = answer.Players;
                known.MaxPlayers = answer.MaxPlayers;
                known.Accepting = answer.Accepting;
                known.Port = answer.Port;
            }
            string address = remoteEndPoint.Address.ToString();
            // AddressSeenAt marks when the host started answering from its current address; it
            // stays put while answers keep coming from that same address.
            if (known.Address != address) known.AddressSeenAt = _now;
            known.Address = address;
            known.SeenAt = _now;
        }

        /// <summary>
        /// Connection requests are refused, so this manager only ever carries the query and its
        /// answers.
        /// </summary>
        void INetEventListener.OnConnectionRequest(ConnectionRequest request) => request.Reject();
        void INetEventListener.OnPeerConnected(NetPeer peer) { }
        void INetEventListener.OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo) { }
        void INetEventListener.OnNetworkError(IPEndPoint endPoint, SocketError socketError) { }
        void INetEventListener.OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod deliveryMethod) => reader.Recycle();
        void INetEventListener.OnNetworkLatencyUpdate(NetPeer peer, int latency) { }
        void INetEventListener.OnMessageDelivered(NetPeer peer, object userData) { }
        void INetEventListener.OnNtpResponse(NtpPacket packet) { }
        void INetEventListener.OnPeerAddressChanged(NetPeer peer, IPEndPoint previousAddress) { }
    }
}
