namespace SailwindCoop.Net
{
    /// <summary>
    /// An unreliable datagram pipe between this player and peers named by a 64-bit id (a SteamId
    /// on Steam). A pump moves its datagrams to and from LiteNetLib, which adds reliability on top.
    /// </summary>
    public interface IDatagramRelay
    {
        /// <summary>Sends the first length bytes of data; false when the pipe refused them.</summary>
        bool Send(ulong peer, byte[] data, int length);

        /// <summary>
        /// Takes the next waiting datagram into buffer; false when none is waiting. Datagrams from
        /// peers the relay does not accept are dropped here.
        /// </summary>
        bool TryReceive(byte[] buffer, out ulong peer, out int length);

        /// <summary>Stops accepting the peer and ends its session.</summary>
        void Close(ulong peer);
    }
}
