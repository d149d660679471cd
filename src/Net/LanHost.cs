using System.Net.Sockets;
using BepInEx.Logging;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>A co-op host answering the LAN beacon.</summary>
    public sealed class LanHost
    {
        public ulong SessionId;
        public int ProtocolVersion;
        /// <summary>
        /// The strings start empty rather than null, so a host record is usable before every reply
        /// field is filled.
        /// </summary>
        public string ModVersion = "";
        public string HostName = "";
        public int Players;
        public int MaxPlayers;
        public bool Accepting;
        public int Port;
        public string Address = "";
        public float SeenAt;
        /// <summary>Time of the last reply that carried a fresh source address.</summary>
        internal float AddressSeenAt;
    }
}
