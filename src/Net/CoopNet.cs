using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Utils;
using SailwindCoop.Runtime;
using Steamworks;

namespace SailwindCoop.Net
{
    /// <summary>This game's part in a session.</summary>
    public enum Role
    {
        None,
        Standalone,
        Host,
        Client,
    }

    /// <summary>The state of the link to the session.</summary>
    public enum LinkState
    {
        Idle,
        Connecting,
        Connected,
    }

    /// <summary>The host's clock, in milliseconds since the session started.</summary>
    public sealed class NetClock
    {
        private readonly Stopwatch _local = Stopwatch.StartNew();
        private long _offsetMs;

        public long ServerTick => _local.ElapsedMilliseconds + _offsetMs;

        internal void Restart()
        {
            _local.Restart();
            _offsetMs = 0;
        }

        /// <summary>A client takes the host's time as sent, plus half the round trip.</summary>
        internal void Sync(long hostMs, int oneWayMs) => _offsetMs = hostMs + oneWayMs - _local.ElapsedMilliseconds;
    }

    /// <summary>The host's ids for entities it spawns for everyone.</summary>
    public sealed class EntityIdRegistry
    {
        private uint _last;

        public uint AllocateId() => ++_last;

        internal void Reset() => _last = 0;
    }

    /// <summary>
    /// The session: hosts on the configured port or over Steam, joins an address or a Steam user,
    /// keeps the roster, and sends and receives the co-op messages. The host is the authority;
    /// clients talk only to it. Polled once a frame from the main thread.
    /// </summary>
    public sealed class CoopNet : INetEventListener
    {
        /// <summary>The host's own member id.</summary>
        public const uint HostNetId = 1;

        /// <summary>The Steam rich presence keys a host publishes: its join link and protocol version.</summary>
        public const string PresenceConnect = "connect";
        public const string PresenceProtocol = "coop_protocol";

        private sealed class Member
        {
            public uint NetId;
            public string Name;
            public string ModVersion;
            public ModFeatures Features;
            public MemberJoinState State;
            public ulong SteamId;
        }

        private readonly CoopConfig _cfg;
        private readonly CoopLog _log;
        private readonly Dictionary<MsgType, Action<INetMessage, NetPeer>> _handlers = new Dictionary<MsgType, Action<INetMessage, NetPeer>>();
        private readonly Dictionary<NetPeer, Member> _members = new Dictionary<NetPeer, Member>();
        private NetManager _manager;
        private NetPeer _hostPeer;
        private SteamRelay _relay;
        private RelayBridge _bridge;
        private LanBeacon _beacon;
        private ulong _sessionId;
        private uint _lastNetId;
        private int _rosterRevision;
        private bool _stopAfterPoll;
        private CoopLog.Repeat _decodeFaults;
        private CoopLog.Repeat _handlerFaults;

        public CoopNet(CoopConfig cfg, CoopLog log)
        {
            _cfg = cfg;
            _log = log;
            On<SessionRosterMsg>(OnRoster);
            On<WelcomeMsg>(OnWelcome);
            On<ClientWorldLoadedMsg>(OnClientWorldLoaded);
        }

        public Role Role { get; private set; }
        public LinkState State { get; private set; }
        public uint MyNetId { get; private set; }
        public bool OverSteam { get; private set; }
        /// <summary>Where the session is: the host's Steam name over Steam, else its address.</summary>
        public string HostLabel { get; private set; } = "";
        public NetClock Clock { get; } = new NetClock();
        public EntityIdRegistry Registry { get; } = new EntityIdRegistry();
        /// <summary>This game's co-op features, announced to the other side on connect.</summary>
        public ModFeatures ModFeatures { get; set; }
        /// <summary>Client: the features the host announced.</summary>
        public ModFeatures HostModFeatures { get; private set; }
        /// <summary>Why the last join failed, or "".</summary>
        public string JoinFailure { get; private set; } = "";
        /// <summary>The reason the other side gave when it ended the link, or "".</summary>
        public string LastDisconnectReason { get; private set; } = "";
        /// <summary>How the last link ended, as LiteNetLib names it, or "".</summary>
        public string LastError { get; private set; } = "";
        /// <summary>The last join was refused by the host.</summary>
        public bool Rejected { get; private set; }
        /// <summary>The live roster; null outside a session.</summary>
        public SessionMemberInfo[] RosterRaw { get; private set; }
        public IEnumerable<SessionMemberInfo> RosterSnapshot => RosterRaw ?? Array.Empty<SessionMemberInfo>();
        public event Action OnRosterChanged;
        /// <summary>Host: a guest connected and was given its member id.</summary>
        public event Action<NetPeer> OnPeerJoined;
        /// <summary>The LAN hosts that answered this game's beacon.</summary>
        public IReadOnlyList<LanHost> LanHosts => _beacon != null ? _beacon.Hosts : (IReadOnlyList<LanHost>)Array.Empty<LanHost>();

        private bool _accepting = true;
        /// <summary>Host: whether new guests may join.</summary>
        public bool AcceptingClients
        {
            get => _accepting;
            set
            {
                if (_accepting == value) return;
                _accepting = value;
                if (Role == Role.Host) PublishRoster();
            }
        }

        private bool _friendsOnly;
        /// <summary>Host over Steam: only Steam friends may join.</summary>
        public bool SteamFriendsOnly
        {
            get => _friendsOnly;
            set
            {
                _friendsOnly = value;
                if (_relay != null) _relay.FriendsOnly = value;
            }
        }

        /// <summary>Host: the guests connected now.</summary>
        public int PeerCount => Role == Role.Host ? _members.Count : _hostPeer != null ? 1 : 0;

        /// <summary>Calls <paramref name="handler"/> for every received message of this class.</summary>
        public void On<T>(Action<T, NetPeer> handler) where T : INetMessage, new()
        {
            MsgType type = new T().Type;
            _handlers.TryGetValue(type, out var before);
            _handlers[type] = before + ((message, peer) => handler((T)message, peer));
        }

        public bool Host(bool overSteam)
        {
            Stop("");
            ResetSession();
            _manager = NewManager();
            if (overSteam)
            {
                if (!SteamClient.IsValid) return Fail("Steam is not running");
                if (!_manager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0)) return Fail("Could not open a local port");
                _relay = new SteamRelay(0, SteamFriendsOnly);
                _bridge = new RelayBridge(_relay, _manager.LocalPort);
                SteamNetworking.OnP2PSessionRequest += OnSessionRequest;
                HostLabel = SteamClient.Name;
                // Friends see the session in their join list, and Steam's "Join game" starts the
                // game with the join link.
                SteamFriends.SetRichPresence(PresenceConnect, SteamJoinLink.Format(SteamClient.SteamId));
                SteamFriends.SetRichPresence(PresenceProtocol, Protocol.Version.ToString());
            }
            else
            {
                int port = _cfg.Port.Value;
                if (!_manager.Start(port)) return Fail("UDP port " + port + " is in use");
                HostLabel = LocalAddress() + ":" + port;
            }
            OverSteam = overSteam;
            Role = Role.Host;
            State = LinkState.Connected;
            MyNetId = HostNetId;
            _lastNetId = HostNetId;
            _sessionId = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0);
            _log.LogInfo("[Net] Hosting " + (overSteam ? "over Steam as " : "on ") + HostLabel);
            PublishRoster();
            return true;
        }

        /// <summary>Joins a host at an address and port.</summary>
        public bool Join(string address, int port)
        {
            Stop("");
            ResetSession();
            _manager = NewManager();
            if (!_manager.Start()) return Fail("Could not open a local port");
            BeginJoin(address + ":" + port);
            _manager.Connect(address, port, ConnectData());
            return true;
        }

        /// <summary>Joins a host over Steam's P2P layer.</summary>
        public bool JoinSteam(ulong hostSteamId)
        {
            Stop("");
            ResetSession();
            if (!SteamClient.IsValid) return Fail("Steam is not running");
            _manager = NewManager();
            if (!_manager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0)) return Fail("Could not open a local port");
            _relay = new SteamRelay(hostSteamId, false);
            _bridge = new RelayBridge(_relay, _manager.LocalPort);
            OverSteam = true;
            BeginJoin(new Friend(hostSteamId).Name);
            _manager.Connect(_bridge.EndPointOf(hostSteamId), ConnectData());
            return true;
        }

        /// <summary>Ends the session; a host tells its guests <paramref name="reason"/>.</summary>
        public void Stop(string reason)
        {
            if (_manager == null) return;
            _log.LogInfo("[Net] Session ended" + (string.IsNullOrEmpty(reason) ? "" : ": " + reason));
            var writer = new NetDataWriter();
            writer.Put(reason ?? "");
            _manager.DisconnectAll(writer.Data, 0, writer.Length);
            _manager.Stop(true);
            _manager = null;
            if (_relay != null)
            {
                if (Role == Role.Host) SteamFriends.ClearRichPresence();
                SteamNetworking.OnP2PSessionRequest -= OnSessionRequest;
                _bridge.Dispose();
                foreach (ulong peer in _relay.CloseAll()) SteamNetworking.CloseP2PSessionWithUser(peer);
                _relay = null;
                _bridge = null;
            }
            _members.Clear();
            _hostPeer = null;
            Role = Role.None;
            State = LinkState.Idle;
            MyNetId = 0;
            OverSteam = false;
            HostModFeatures = ModFeatures.None;
            RosterRaw = null;
            RaiseRosterChanged();
        }

        /// <summary>Moves the session on: relayed datagrams, network events and the LAN beacon.</summary>
        public void Poll(float now)
        {
            _bridge?.Pump();
            _manager?.PollEvents();
            if (_stopAfterPoll)
            {
                _stopAfterPoll = false;
                Stop("");
            }
            _beacon?.Poll(now);
        }

        /// <summary>Starts or stops answering and asking the LAN beacon.</summary>
        public void SearchLan(bool on, float now)
        {
            if (on && _beacon == null)
            {
                _beacon = new LanBeacon(_cfg.LanBeaconAddress.Value, _cfg.Port.Value, _log);
                _beacon.Start(now);
            }
            else if (!on && _beacon != null)
            {
                _beacon.Dispose();
                _beacon = null;
            }
        }

        /// <summary>Host: to every ready guest. Client: to the host.</summary>
        public void Broadcast(INetMessage msg, DeliveryMethod method) => SendMod(msg, ModFeatures.None, method);

        /// <summary>Host: to every ready guest but one.</summary>
        public void RelayExcept(INetMessage msg, NetPeer except, DeliveryMethod method)
        {
            if (Role == Role.Host) SendMod(msg, ModFeatures.None, method, except);
        }

        /// <summary>Host: to the ready guests that have <paramref name="feature"/>, but one. Client: to the host.</summary>
        public void SendMod(INetMessage msg, ModFeatures feature, DeliveryMethod method, NetPeer except = null)
        {
            if (Role == Role.Client)
            {
                _hostPeer?.Send(msg, method);
                return;
            }
            if (Role != Role.Host) return;
            NetDataWriter writer = null;
            foreach (var pair in _members)
            {
                if (pair.Key == except || pair.Value.State != MemberJoinState.Ready) continue;
                if ((pair.Value.Features & feature) != feature) continue;
                writer = writer ?? Protocol.WriteShared(msg);
                pair.Key.SendWritten(writer, method);
            }
        }

        /// <summary>To one member: a host reaches any guest, a guest only the host.</summary>
        public void SendToPlayer(uint netId, INetMessage msg, DeliveryMethod method)
        {
            NetPeer peer = PeerOf(netId);
            if (peer != null) peer.Send(msg, method);
        }

        /// <summary>
        /// Host: a voice frame to the ready guests that <paramref name="hears"/> lets through, but
        /// not back to the speaker's own connection.
        /// </summary>
        public void RelayVoiceToNearbyPeers(VoiceDataMsg msg, NetPeer from, Func<uint, bool> hears)
        {
            if (Role != Role.Host) return;
            NetDataWriter writer = null;
            foreach (var pair in _members)
            {
                if (pair.Key == from || pair.Value.State != MemberJoinState.Ready || !hears(pair.Value.NetId)) continue;
                writer = writer ?? Protocol.WriteShared(msg);
                pair.Key.SendWritten(writer, DeliveryMethod.Unreliable);
            }
        }

        /// <summary>The features of the game at the other end of <paramref name="peer"/>.</summary>
        public ModFeatures FeaturesOf(NetPeer peer)
        {
            if (peer == null) return ModFeatures.None;
            if (peer == _hostPeer) return HostModFeatures;
            return _members.TryGetValue(peer, out Member member) ? member.Features : ModFeatures.None;
        }

        /// <summary>Whether someone at the other end has <paramref name="feature"/>.</summary>
        public bool HasModPeer(ModFeatures feature)
        {
            if (Role == Role.Client) return (HostModFeatures & feature) == feature;
            foreach (Member member in _members.Values)
                if (member.State == MemberJoinState.Ready && (member.Features & feature) == feature) return true;
            return false;
        }

        /// <summary>Host: the ids of the ready guests that have <paramref name="feature"/>.</summary>
        public uint[] ReadyClientIds(ModFeatures feature)
        {
            var ids = new List<uint>();
            foreach (Member member in _members.Values)
                if (member.State == MemberJoinState.Ready && (member.Features & feature) == feature) ids.Add(member.NetId);
            return ids.ToArray();
        }

        /// <summary>A world is played here (loaded, not loading) and the link to the session is up.</summary>
        public bool WorldConnected => GameState.playing && !GameState.currentlyLoading && State == LinkState.Connected;

        /// <summary>This game hosts the world being played: its state is everyone's.</summary>
        public bool HostingWorld => Role == Role.Host && WorldConnected;

        /// <summary>This game plays a ready copy of the host's world.</summary>
        public bool GuestInWorld => Role == Role.Client && WorldConnected && IsMemberReady(MyNetId);

        public bool IsMemberReady(uint netId)
        {
            SessionMemberInfo[] roster = RosterRaw;
            if (roster == null) return false;
            foreach (SessionMemberInfo member in roster)
                if (member.NetId == netId) return member.State == MemberJoinState.Ready;
            return false;
        }

        /// <summary>The member id behind a connection, or 0.</summary>
        public uint PlayerNetIdForPeer(NetPeer peer)
        {
            if (peer == null) return 0;
            if (peer == _hostPeer) return HostNetId;
            return _members.TryGetValue(peer, out Member member) ? member.NetId : 0;
        }

        public bool IsHostPeer(NetPeer peer) => peer != null && peer == _hostPeer;

        private NetPeer PeerOf(uint netId)
        {
            if (Role == Role.Client) return netId == HostNetId ? _hostPeer : null;
            foreach (var pair in _members)
                if (pair.Value.NetId == netId) return pair.Key;
            return null;
        }

        private NetManager NewManager() => new NetManager(this)
        {
            ChannelsCount = PeerExt.ChannelCount,
            AutoRecycle = false,
            UnconnectedMessagesEnabled = true,
            BroadcastReceiveEnabled = true,
        };

        private void ResetSession()
        {
            JoinFailure = "";
            LastDisconnectReason = "";
            LastError = "";
            Rejected = false;
            // A restarted host numbers its rosters from 1 again.
            _rosterRevision = 0;
            Clock.Restart();
            Registry.Reset();
        }

        private void BeginJoin(string label)
        {
            Role = Role.Client;
            State = LinkState.Connecting;
            HostLabel = label;
            _log.LogInfo("[Net] Joining " + label);
        }

        private bool Fail(string why)
        {
            _log.LogWarning("[Net] " + why);
            _manager?.Stop();
            _manager = null;
            Role = Role.None;
            State = LinkState.Idle;
            JoinFailure = why;
            return false;
        }

        private NetDataWriter ConnectData()
        {
            var writer = new NetDataWriter();
            writer.Put(Protocol.Version);
            writer.Put(LocalName());
            writer.Put(ModVersions.Clean(Plugin.Version));
            writer.Put((uint)ModFeatures);
            writer.Put(SteamClient.IsValid ? SteamClient.SteamId.Value : 0UL);
            return writer;
        }

        private string LocalName() => CoopSettingsLogic.SanitizePlayerName(_cfg.PlayerName.Value);

        private static string LocalAddress()
        {
            try
            {
                foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
                    if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address)) return address.ToString();
            }
            catch (SocketException) { }
            return "127.0.0.1";
        }

        private void OnSessionRequest(SteamId user)
        {
            if (_relay == null) return;
            // A stranger to a friends-only session is let in to be refused with the reason, as
            // OnConnectionRequest refuses a locked or full session.
            if (_relay.IsBlocked(user))
            {
                _log.LogInfo("[Net] Refused a Steam session from " + user + " (blocked)");
                return;
            }
            _relay.Admit(user);
            SteamNetworking.AcceptP2PSessionWithUser(user);
        }

        void INetEventListener.OnConnectionRequest(ConnectionRequest request)
        {
            string reason = null;
            var member = new Member();
            try
            {
                int version = request.Data.GetInt();
                if (version != Protocol.Version)
                    reason = "Wrong protocol version: the host has " + Protocol.Version + ", you have " + version;
                member.Name = CoopSettingsLogic.SanitizePlayerName(request.Data.GetString(64));
                member.ModVersion = request.Data.GetString(32);
                member.Features = (ModFeatures)request.Data.GetUInt();
                member.SteamId = request.Data.GetULong();
            }
            catch (Exception)
            {
                reason = reason ?? "Wrong protocol version: the host has " + Protocol.Version;
            }
            if (reason == null && Role != Role.Host) reason = "Not hosting";
            // Friends only: the Steam user the guest names is a friend, and its packets came through that user's relay.
            else if (reason == null && _relay != null && _relay.FriendsOnly &&
                !(new Friend(member.SteamId).IsFriend && request.RemoteEndPoint.Equals(_bridge.EndPointOf(member.SteamId))))
                reason = "The session is for the host's Steam friends only";
            else if (reason == null && !AcceptingClients) reason = "The session is locked";
            else if (reason == null && _members.Count >= _cfg.MaxClients.Value) reason = "The session is full";
            if (reason != null)
            {
                _log.LogInfo("[Net] Refused " + request.RemoteEndPoint + ": " + reason);
                var writer = new NetDataWriter();
                writer.Put(reason);
                request.Reject(writer);
                return;
            }
            member.NetId = ++_lastNetId;
            member.State = MemberJoinState.Loading;
            _members[request.Accept()] = member;
        }

        void INetEventListener.OnPeerConnected(NetPeer peer)
        {
            if (Role == Role.Client)
            {
                _hostPeer = peer;
                State = LinkState.Connected;
                _log.LogInfo("[Net] Connected to " + HostLabel);
                return;
            }
            if (!_members.TryGetValue(peer, out Member member)) return;
            _log.LogInfo("[Net] " + member.Name + " joined as #" + member.NetId);
            peer.Send(new WelcomeMsg { NetId = member.NetId, HostFeatures = ModFeatures, HostTimeMs = Clock.ServerTick }, DeliveryMethod.ReliableOrdered);
            PublishRoster();
            try
            {
                OnPeerJoined?.Invoke(peer);
            }
            catch (Exception e)
            {
                _log.ReportError("[Net] Welcoming " + member.Name + " failed", e, ref _handlerFaults);
            }
        }

        void INetEventListener.OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
        {
            string reason = "";
            if (info.AdditionalData != null && info.AdditionalData.AvailableBytes > 0)
            {
                try { reason = info.AdditionalData.GetString(256); }
                catch (Exception) { reason = ""; }
            }
            if (Role == Role.Host)
            {
                if (_members.TryGetValue(peer, out Member member))
                {
                    _members.Remove(peer);
                    if (member.SteamId != 0) _bridge?.Remove(member.SteamId);
                    _log.LogInfo("[Net] " + member.Name + " left (" + info.Reason + ")");
                    PublishRoster();
                }
                return;
            }
            if (Role != Role.Client) return;
            LastDisconnectReason = reason;
            LastError = info.Reason.ToString();
            Rejected = info.Reason == DisconnectReason.ConnectionRejected;
            if (State == LinkState.Connecting)
            {
                JoinFailure = reason.Length > 0 ? reason : JoinFailureText(info.Reason);
                _log.LogInfo("[Net] Could not join " + HostLabel + ": " + JoinFailure);
            }
            else
            {
                _log.LogInfo("[Net] Disconnected from " + HostLabel + ": " + (reason.Length > 0 ? reason : LastError));
            }
            // LiteNetLib is inside PollEvents here, so the manager is stopped after it returns.
            _stopAfterPoll = true;
        }

        private string JoinFailureText(DisconnectReason reason)
        {
            switch (reason)
            {
                case DisconnectReason.ConnectionFailed:
                case DisconnectReason.Timeout:
                    return OverSteam ? "Connection over Steam timed out" : "Connection failed: no answer from the host";
                case DisconnectReason.HostUnreachable:
                case DisconnectReason.NetworkUnreachable:
                case DisconnectReason.UnknownHost:
                    return "Connection failed: the host could not be reached";
                default:
                    return "Connection failed (" + reason + ")";
            }
        }

        void INetEventListener.OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
        {
            INetMessage message;
            try
            {
                if (reader.AvailableBytes == 0) return;
                NetTrafficStats.RecordRecv((MsgType)reader.PeekByte(), reader.AvailableBytes);
                message = Protocol.Read(reader);
            }
            catch (Exception e)
            {
                _log.ReportError("[Net] Dropped a message that did not decode", e, ref _decodeFaults);
                return;
            }
            finally
            {
                reader.Recycle();
            }
            // A guest hears only the host, and a host only its members.
            if (Role == Role.Client ? peer != _hostPeer : !_members.ContainsKey(peer)) return;
            if (!_handlers.TryGetValue(message.Type, out var handler)) return;
            try
            {
                handler(message, peer);
            }
            catch (Exception e)
            {
                _log.ReportError("[Net] Handling " + message.Type + " failed", e, ref _handlerFaults);
            }
        }

        /// <summary>A LAN host answers the beacon with what its join list shows.</summary>
        void INetEventListener.OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType)
        {
            bool asked = LanBeacon.IsQuery(reader);
            reader.Recycle();
            if (!asked || Role != Role.Host || OverSteam) return;
            var answer = new LanHost
            {
                SessionId = _sessionId,
                ProtocolVersion = Protocol.Version,
                ModVersion = Plugin.Version,
                HostName = LocalName(),
                Players = _members.Count + 1,
                MaxPlayers = _cfg.MaxClients.Value + 1,
                Accepting = AcceptingClients,
                Port = _cfg.Port.Value,
            };
            var writer = new NetDataWriter();
            answer.Write(writer);
            _manager.SendUnconnectedMessage(writer, remoteEndPoint);
        }

        void INetEventListener.OnNetworkError(IPEndPoint endPoint, SocketError socketError)
        {
            _log.LogWarning("[Net] Socket error " + socketError + " with " + endPoint);
        }

        void INetEventListener.OnNetworkLatencyUpdate(NetPeer peer, int latency) { }
        void INetEventListener.OnMessageDelivered(NetPeer peer, object userData) { }
        void INetEventListener.OnNtpResponse(NtpPacket packet) { }
        void INetEventListener.OnPeerAddressChanged(NetPeer peer, IPEndPoint previousAddress) { }

        private void OnWelcome(WelcomeMsg msg, NetPeer peer)
        {
            MyNetId = msg.NetId;
            HostModFeatures = msg.HostFeatures;
            Clock.Sync(msg.HostTimeMs, peer.Ping);
            _log.LogInfo("[Net] Joined " + HostLabel + " as #" + MyNetId);
        }

        private void OnRoster(SessionRosterMsg msg, NetPeer peer)
        {
            if (Role != Role.Client || msg.Revision < _rosterRevision) return;
            _rosterRevision = msg.Revision;
            _accepting = msg.AcceptingClients;
            RosterRaw = msg.Members;
            RaiseRosterChanged();
        }

        /// <summary>Host: a guest finished loading the world and is ready to play.</summary>
        private void OnClientWorldLoaded(ClientWorldLoadedMsg msg, NetPeer peer)
        {
            if (Role != Role.Host || !msg.Ok || !_members.TryGetValue(peer, out Member member)) return;
            member.State = MemberJoinState.Ready;
            PublishRoster();
        }

        /// <summary>Host: rebuilds the roster and sends it to every guest.</summary>
        private void PublishRoster()
        {
            var roster = new List<SessionMemberInfo>
            {
                Info(HostNetId, LocalName(), true, MemberJoinState.Ready, 0, Plugin.Version, SteamClient.IsValid ? SteamClient.SteamId.Value : 0UL),
            };
            foreach (var pair in _members)
                roster.Add(Info(pair.Value.NetId, pair.Value.Name, false, pair.Value.State, pair.Key.Ping, pair.Value.ModVersion, pair.Value.SteamId));
            RosterRaw = roster.ToArray();
            var msg = new SessionRosterMsg { Revision = ++_rosterRevision, AcceptingClients = AcceptingClients, Members = RosterRaw };
            NetDataWriter writer = Protocol.WriteShared(msg);
            foreach (NetPeer peer in _members.Keys)
                peer.SendWritten(writer, DeliveryMethod.ReliableOrdered);
            RaiseRosterChanged();
        }

        private static SessionMemberInfo Info(uint netId, string name, bool isHost, MemberJoinState state, int ping, string modVersion, ulong steamId) =>
            new SessionMemberInfo
            {
                NetId = netId,
                Name = name,
                IsHost = isHost,
                State = state,
                PingMs = ping,
                BoatIndex = -1,
                ModVersion = modVersion,
                VoiceKey = VoiceKeyUtil.Derive(steamId != 0 ? steamId.ToString() : "", netId),
            };

        private void RaiseRosterChanged()
        {
            try
            {
                OnRosterChanged?.Invoke();
            }
            catch (Exception e)
            {
                _log.ReportError("[Net] A roster listener failed", e, ref _handlerFaults);
            }
        }
    }
}
