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

        private const string Answer = "sailwind-coop!";

        /// <summary>A host's answer to the LAN beacon; the address is the one it came from.</summary>
        internal void Write(NetDataWriter w)
        {
            w.Put(Answer);
            w.Put(SessionId);
            w.Put(ProtocolVersion);
            w.Put(ModVersion ?? "");
            w.Put(HostName ?? "");
            w.Put(Players);
            w.Put(MaxPlayers);
            w.Put(Accepting);
            w.Put(Port);
        }

        /// <summary>The answer in <paramref name="r"/>, or null for anything else.</summary>
        internal static LanHost Read(NetDataReader r)
        {
            try
            {
                if (r.GetString(32) != Answer) return null;
                return new LanHost
                {
                    SessionId = r.GetULong(),
                    ProtocolVersion = r.GetInt(),
                    ModVersion = r.GetString(32),
                    HostName = r.GetString(64),
                    Players = r.GetInt(),
                    MaxPlayers = r.GetInt(),
                    Accepting = r.GetBool(),
                    Port = r.GetInt(),
                };
            }
            catch (System.InvalidOperationException)
            {
                return null;
            }
        }
    }
}
