// Stand-in for the Steam client's P2P layer (Facepunch.Steamworks): packets between two GameHost
// processes travel as UDP datagrams on 127.0.0.1, each user listening on a port derived from its
// SteamId. A packet from a user whose session is not accepted is held and raises a session
// request; accepting releases it, and sending to a user accepts that user's session.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Steamworks
{
    public enum P2PSend
    {
        Unreliable = 0,
        UnreliableNoDelay = 1,
        Reliable = 2,
        ReliableWithBuffering = 3,
    }

    public static class SteamNetworking
    {
        private const int HeaderBytes = 12;
        private static readonly object Gate = new object();
        private static readonly Dictionary<int, Queue<(ulong From, byte[] Data)>> Channels = new Dictionary<int, Queue<(ulong, byte[])>>();
        private static readonly Dictionary<ulong, List<(int Channel, byte[] Data)>> Held = new Dictionary<ulong, List<(int, byte[])>>();
        private static readonly HashSet<ulong> Accepted = new HashSet<ulong>();
        private static readonly List<ulong> Requests = new List<ulong>();
        private static Socket _socket;
        private static ulong _self;

        public static event Action<SteamId> OnP2PSessionRequest;

        /// <summary>The UDP port a user's P2P traffic arrives on.</summary>
        public static int PortOf(ulong steamId) => 40000 + (int)(steamId % 20000);

        internal static void Open(ulong self)
        {
            _self = self;
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.Bind(new IPEndPoint(IPAddress.Loopback, PortOf(self)));
            new Thread(Receive) { IsBackground = true, Name = "Steam P2P" }.Start();
        }

        internal static void Shut()
        {
            _socket?.Close();
            _socket = null;
        }

        /// <summary>
        /// sendType is ignored and each packet is one loopback UDP datagram, so nothing is resent
        /// or kept in order and a packet above about 64 KiB fails, while Steam's reliable send
        /// retries, keeps order and takes up to 1 MB.
        /// </summary>
        public static bool SendP2PPacket(SteamId steamid, byte[] data, int length = -1, int nChannel = 0, P2PSend sendType = P2PSend.Reliable)
        {
            Socket socket = _socket;
            if (socket == null || !steamid.IsValid) return false;
            if (length <= 0) length = data.Length;
            var packet = new byte[HeaderBytes + length];
            BitConverter.GetBytes(_self).CopyTo(packet, 0);
            BitConverter.GetBytes(nChannel).CopyTo(packet, 8);
            Buffer.BlockCopy(data, 0, packet, HeaderBytes, length);
            lock (Gate) Accept(steamid.Value);
            try
            {
                socket.SendTo(packet, new IPEndPoint(IPAddress.Loopback, PortOf(steamid.Value)));
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static bool IsP2PPacketAvailable(int channel = 0)
        {
            lock (Gate) return Channels.TryGetValue(channel, out var queue) && queue.Count > 0;
        }

        public static bool ReadP2PPacket(byte[] buffer, ref uint size, ref SteamId steamid, int channel = 0)
        {
            lock (Gate)
            {
                if (!Channels.TryGetValue(channel, out var queue) || queue.Count == 0) return false;
                var (from, data) = queue.Dequeue();
                size = (uint)data.Length;
                steamid = from;
                Buffer.BlockCopy(data, 0, buffer, 0, Math.Min(data.Length, buffer.Length));
                return true;
            }
        }

        public static bool AcceptP2PSessionWithUser(SteamId user)
        {
            lock (Gate) Accept(user.Value);
            return true;
        }

        public static bool CloseP2PSessionWithUser(SteamId user)
        {
            lock (Gate)
            {
                Accepted.Remove(user.Value);
                Held.Remove(user.Value);
                foreach (var queue in Channels.Values)
                {
                    var kept = new Queue<(ulong, byte[])>();
                    foreach (var packet in queue)
                        if (packet.From != user.Value) kept.Enqueue(packet);
                    queue.Clear();
                    foreach (var packet in kept) queue.Enqueue(packet);
                }
            }
            return true;
        }

        internal static void RaiseSessionRequests()
        {
            ulong[] requests;
            lock (Gate)
            {
                requests = Requests.ToArray();
                Requests.Clear();
            }
            foreach (ulong user in requests) OnP2PSessionRequest?.Invoke(user);
        }

        private static void Accept(ulong user)
        {
            if (!Accepted.Add(user) || !Held.TryGetValue(user, out var held)) return;
            Held.Remove(user);
            foreach (var (channel, data) in held) Enqueue(channel, user, data);
        }

        private static void Enqueue(int channel, ulong from, byte[] data)
        {
            if (!Channels.TryGetValue(channel, out var queue)) Channels[channel] = queue = new Queue<(ulong, byte[])>();
            queue.Enqueue((from, data));
        }

        private static void Receive()
        {
            var buffer = new byte[65536];
            EndPoint any = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                int length;
                try
                {
                    Socket socket = _socket;
                    if (socket == null) return;
                    length = socket.ReceiveFrom(buffer, ref any);
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                if (length < HeaderBytes) continue;
                ulong from = BitConverter.ToUInt64(buffer, 0);
                int channel = BitConverter.ToInt32(buffer, 8);
                var data = new byte[length - HeaderBytes];
                Buffer.BlockCopy(buffer, HeaderBytes, data, 0, data.Length);
                lock (Gate)
                {
                    if (Accepted.Contains(from))
                    {
                        Enqueue(channel, from, data);
                        continue;
                    }
                    if (!Held.TryGetValue(from, out var held))
                    {
                        Held[from] = held = new List<(int, byte[])>();
                        Requests.Add(from);
                    }
                    if (held.Count < 64) held.Add((channel, data));
                }
            }
        }
    }
}
