/*
 * Pump makes three passes each frame. Datagrams from the relay go out from the remote's loopback
 * socket to the manager's port; datagrams the manager sent to any of those sockets go back to the
 * relay for that remote; and delayed deliveries that are due are sent. A socket is made on first
 * use for a remote and kept until Remove or Dispose, which also close the relay session. Every
 * forward goes through Forward, so the link simulation counts, drops or delays it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SailwindCoop.Net
{
    /// <summary>
    /// Carries LiteNetLib's datagrams over an <see cref="IDatagramRelay"/>. Each remote user gets
    /// a UDP socket on 127.0.0.1 that stands for it, so the local NetManager talks to that socket
    /// as if it were the remote end. Pumped from the main thread each frame; LinkSimulation's
    /// loss and delay apply to every datagram relayed either way.
    /// </summary>
    internal sealed class RelayBridge : IDisposable
    {
        private struct Delayed
        {
            public long Due;
            public Action Deliver;
        }

        private readonly IDatagramRelay _relay;
        private readonly IPEndPoint _manager;
        private readonly Dictionary<ulong, Socket> _sockets = new Dictionary<ulong, Socket>();
        private readonly List<Delayed> _delayed = new List<Delayed>();
        /// <summary>
        /// This buffer is shared by both directions. Each datagram is copied out before forwarding,
        /// because a delayed delivery runs after later datagrams have overwritten the buffer.
        /// </summary>
        private readonly byte[] _buffer = new byte[2048];
        private readonly Random _random = new Random();
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        public RelayBridge(IDatagramRelay relay, int managerPort)
        {
            _relay = relay;
            _manager = new IPEndPoint(IPAddress.Loopback, managerPort);
        }

        /// <summary>The local endpoint that stands for <paramref name="remote"/>.</summary>
        public IPEndPoint EndPointOf(ulong remote) => (IPEndPoint)SocketOf(remote).LocalEndPoint;

        public void Pump()
        {
            // A new remote gets its socket here on its first datagram, so the manager first sees
            // that remote as a new loopback endpoint.
            while (_relay.TryReceive(_buffer, out ulong remote, out int length))
            {
                Socket socket = SocketOf(remote);
                byte[] data = Copy(length);
                Forward(() => socket.SendTo(data, _manager));
            }
            foreach (var pair in _sockets)
            {
                ulong remote = pair.Key;
                while (pair.Value.Available > 0)
                {
                    int length;
                    try
                    {
                        length = pair.Value.Receive(_buffer);
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    byte[] data = Copy(length);
                    Forward(() => _relay.Send(remote, data, data.Length));
                }
            }
            long now = _clock.ElapsedMilliseconds;
            // RemoveAt with i-- keeps the index on the entry that moved down. Entries leave only
            // when due, so with 100 ms delay and 20 ms jitter, a datagram forwarded later can
            // still be delivered first.
            for (int i = 0; i < _delayed.Count; i++)
            {
                if (_delayed[i].Due > now) continue;
                Send(_delayed[i].Deliver);
                _delayed.RemoveAt(i--);
            }
        }

        /// <summary>Forgets a remote user and closes its P2P session.</summary>
        public void Remove(ulong remote)
        {
            if (!_sockets.TryGetValue(remote, out Socket socket)) return;
            _sockets.Remove(remote);
            socket.Close();
            _relay.Close(remote);
        }

        public void Dispose()
        {
            // The keys are copied because Remove changes the dictionary, which cannot be changed
            // while it is being enumerated.
            foreach (ulong remote in new List<ulong>(_sockets.Keys)) Remove(remote);
            _delayed.Clear();
        }

        private Socket SocketOf(ulong remote)
        {
            if (_sockets.TryGetValue(remote, out Socket socket)) return socket;
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { Blocking = false };
            // Port 0 lets the system pick a free port, which EndPointOf then reports.
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            _sockets[remote] = socket;
            return socket;
        }

        private byte[] Copy(int length)
        {
            var data = new byte[length];
            Buffer.BlockCopy(_buffer, 0, data, 0, length);
            return data;
        }

        private void Forward(Action deliver)
        {
            if (!LinkSimulation.Enabled)
            {
                Send(deliver);
                return;
            }
            // Next(100) gives 0 to 99, so a LossPercent of 25 drops about one datagram in four,
            // and 0 drops none.
            if (_random.Next(100) < LinkSimulation.LossPercent)
            {
                LinkSimulation.CountDropped();
                return;
            }
            // Next(JitterMs + 1) can return JitterMs itself, so a 50 ms delay with 10 ms jitter
            // waits 50 to 60 ms.
            int delay = LinkSimulation.DelayMs + (LinkSimulation.JitterMs > 0 ? _random.Next(LinkSimulation.JitterMs + 1) : 0);
            if (delay <= 0) Send(deliver);
            else _delayed.Add(new Delayed { Due = _clock.ElapsedMilliseconds + delay, Deliver = deliver });
        }

        private static void Send(Action deliver)
        {
            try
            {
                deliver();
                LinkSimulation.CountForwarded();
            }
            catch (SocketException)
            {
                LinkSimulation.CountDropped();
            }
        }
    }
}
