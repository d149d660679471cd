using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace SailwindCoop.Runtime
{
    /// <summary>Where a join goes: a LAN address and port, or a host's Steam ID as the address.</summary>
    internal sealed class JoinTarget
    {
        public JoinTarget(JoinTransport transport, string address, int port, string playerName, string hostName)
        {
            Transport = transport;
            Address = (address ?? "").Trim();
            Port = port;
            PlayerName = playerName ?? "";
            HostName = hostName ?? "";
        }

        public JoinTransport Transport { get; }
        public string Address { get; }
        public int Port { get; }
        public string PlayerName { get; }
        public string HostName { get; }

        /// <summary>The host as the player knows it: its name, else its endpoint.</summary>
        public string Label => HostName.Length > 0
            ? HostName
            : Transport == JoinTransport.Steam ? "Steam " + Address : JoinPreferences.FormatEndpoint(Address, Port);
    }

    /// <summary>How join addresses are written and read back.</summary>
    internal static class JoinPreferences
    {
        /// <summary>"address:port", with an IPv6 address in brackets.</summary>
        public static string FormatEndpoint(string address, int port)
        {
            string host = (address ?? "").Trim();
            if (IPAddress.TryParse(host, out IPAddress ip) && ip.AddressFamily == AddressFamily.InterNetworkV6)
                host = "[" + host + "]";
            return host + ":" + port.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads what the player typed to join: a 17-digit Steam ID, or an address with an
        /// optional ":port" (IPv6 in brackets) that falls back to <paramref name="defaultPort"/>.
        /// </summary>
        public static JoinTarget Parse(string typed, int defaultPort, string playerName)
        {
            string text = (typed ?? "").Trim();
            if (text.Length == 0) return null;
            if (text.Length == 17 && ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                return new JoinTarget(JoinTransport.Steam, text, 0, playerName, "");
            string host = text;
            int port = defaultPort;
            int colon = text.LastIndexOf(':');
            bool bracketed = text.StartsWith("[", StringComparison.Ordinal);
            if (colon > 0 && (bracketed ? text[colon - 1] == ']' : text.IndexOf(':') == colon))
            {
                if (!int.TryParse(text.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port)
                    || port < 1 || port > 65535)
                    return null;
                host = text.Substring(0, colon);
            }
            if (bracketed) host = host.Trim('[', ']');
            return host.Length == 0 ? null : new JoinTarget(JoinTransport.Lan, host, port, playerName, "");
        }
    }

    /// <summary>A Steam friend as the join list shows it.</summary>
    internal sealed class SteamFriendInfo
    {
        public ulong SteamId;
        public string Name = "";
        /// <summary>The friend is hosting a co-op session.</summary>
        public bool Hosting;
        /// <summary>The friend's session speaks this game's protocol.</summary>
        public bool SameVersion;
    }
}
