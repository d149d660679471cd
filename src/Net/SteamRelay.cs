using System.Collections.Generic;
using Steamworks;
using Steamworks.Data;

namespace SailwindCoop.Net
{
    // Carries the protocol over Steam's P2P layer. SteamIds stand in for
    // endpoints.
    internal sealed class SteamRelay : IDatagramRelay
    {
        /// <summary>
        /// Send and receive both use this channel, so both ends must agree on it.
        /// </summary>
        const int Channel = 4703;
        public readonly ulong HostId;

        // Volatile so a toggle from another thread is seen by the reader.
        public volatile bool FriendsOnly;

        // Acceptance lists are changed from one thread and read from another.
        // lock(_admitted) guards both sets so each check-then-act is atomic.
        // A blocked peer is removed from the admitted set and recorded in
        // _blocked.
        readonly HashSet<ulong> _admitted = new HashSet<ulong>();
        readonly HashSet<ulong> _blocked = new HashSet<ulong>();

        public SteamRelay(ulong hostId, bool friendsOnly)
        {
            HostId = hostId;
            FriendsOnly = friendsOnly;
            // The host is admitted from the start so its packets pass the receive filter; a zero
            // id is never added.
            if (hostId != 0) _admitted.Add(hostId);
        }

        public void Admit(ulong peer) { lock (_admitted) { _admitted.Add(peer); } }
        public void Revoke(ulong peer) { lock (_admitted) { _admitted.Remove(peer); } }
        /// <summary>
        /// Nothing here removes a peer from _blocked, and Admit does not consult it, so callers
        /// check IsBlocked before admitting.
        /// </summary>
        public void Block(ulong peer) { lock (_admitted) { _admitted.Remove(peer); _blocked.Add(peer); } }
        public bool IsBlocked(ulong peer) { lock (_admitted) { return _blocked.Contains(peer); } }

        // Returns and clears the admitted set in one atomic step, so the caller
        // can close each peer's P2P session after the lock is released.
        public ulong[] CloseAll()
        {
            lock (_admitted)
            {
                var copy = new ulong[_admitted.Count];
                _admitted.CopyTo(copy);
                _admitted.Clear();
                return copy;
            }
        }

        /// <summary>
        /// Unreliable: packets can be lost or reordered, and the result is Steam's send result
        /// only.
        /// </summary>
        public bool Send(ulong peer, byte[] data, int length)
            => SteamNetworking.SendP2PPacket(peer, data, length, Channel, P2PSend.Unreliable);

        public bool TryReceive(byte[] buffer, out ulong peer, out int length)
        {
            peer = 0;
            length = 0;
            // Skips dropped packets and returns the first accepted one; false once the queue is
            // empty.
            while (SteamNetworking.IsP2PPacketAvailable(Channel))
            {
                uint size = 0;
                SteamId id = default;
                // A failed read stops this poll; later packets stay queued for the next call.
                if (!SteamNetworking.ReadP2PPacket(buffer, ref size, ref id, Channel)) return false;
                ulong value = id;
                bool admitted;
                lock (_admitted) { admitted = _admitted.Contains(value); }
                // Drop packets from peers that were not admitted, and empty or oversized ones.
                if (!admitted || size == 0 || size > buffer.Length) continue;
                peer = value;
                length = (int)size;
                return true;
            }
            return false;
        }

        public void Close(ulong peer)
        {
            // Revoked first, so packets still arriving while the session closes are dropped.
            Revoke(peer);
            SteamNetworking.CloseP2PSessionWithUser(peer);
        }
    }
}
