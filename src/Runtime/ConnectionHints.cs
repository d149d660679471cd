/*
 * Turns a join or disconnect failure into a short hint for the player, or into an empty hint when
 * none applies. Explain lowercases the failure text and the last disconnect reason together. It
 * returns nothing for messages that already state the cause, and otherwise branches by transport:
 * Steam failures are matched on keywords, while LAN hints depend only on the kind of address
 * dialed, as sorted by ClassifyAddress. SuggestSteam can be true only for LAN hints other than
 * loopback, and then only when Steam is available.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace SailwindCoop.Runtime
{
    // Maps a join/disconnect failure plus the target address into a short, actionable hint.
    internal static class ConnectionHints
    {
        public static ConnectionHint Explain(
            JoinTransport transport,
            string address,
            int port,
            string joinFailure,
            string lastDisconnectReason,
            bool steamAvailable)
        {
            // Null parts become empty so both texts can be matched with one lowercase Contains
            // test; e.g. a null failure with the reason "Server FULL" gives " server full".
            string lowered = ((joinFailure ?? "") + " " + (lastDisconnectReason ?? "")).ToLowerInvariant();

            // This check runs before the transport branch, so a version or capacity message
            // suppresses any hint on either transport.
            if (IsSelfExplanatory(lowered))
                return new ConnectionHint();

            if (transport == JoinTransport.Steam)
                return ExplainSteam(lowered);

            return ExplainLan(address, port, steamAvailable);
        }

        private static bool IsSelfExplanatory(string msg)
        {
            return msg.Contains("protocol") ||
                   msg.Contains("version") ||
                   msg.Contains("game build") ||
                   msg.Contains("full") ||
                   msg.Contains("locked") ||
                   msg.Contains("removed by the host") ||
                   msg.Contains("removed by host") ||
                   msg.Contains("session stopped") ||
                   msg.Contains("different world");
        }

        private static ConnectionHint ExplainSteam(string msg)
        {
            // Keywords are tried in this order, so a message that mentions both a friend
            // restriction and a timeout gets the friends-only hint.
            if (msg.Contains("friend"))
                return new ConnectionHint
                {
                    Text = "The host enabled 'Friends only' on Steam. Make sure you are Steam friends or ask the host to turn it off.",
                    SuggestSteam = false,
                };
            if (msg.Contains("not running") || msg.Contains("unavailable") || msg.Contains("init"))
                return new ConnectionHint
                {
                    Text = "Make sure the Steam client is running on both PCs, or switch to the LAN tab.",
                    SuggestSteam = false,
                };
            if (msg.Contains("timeout") || msg.Contains("timed out") || msg.Contains("failed") || msg.Contains("lost"))
                return new ConnectionHint
                {
                    Text = "Could not reach the host over Steam. Confirm the host is in Sailwind and has started hosting.",
                    SuggestSteam = false,
                };
            // Unmatched Steam failures get an empty hint rather than the LAN address advice.
            return new ConnectionHint();
        }

        private static ConnectionHint ExplainLan(string address, int port, bool steamAvailable)
        {
            // Invariant culture keeps the port digits independent of the player's locale.
            string portText = port.ToString(CultureInfo.InvariantCulture);
            AddressKind kind = ClassifyAddress(address);

            switch (kind)
            {
                case AddressKind.Loopback:
                    return new ConnectionHint
                    {
                        Text = "Check that another copy of Sailwind on this PC is hosting on UDP port " + portText + ".",
                        SuggestSteam = false,
                    };
                case AddressKind.VpnOrCgnat:
                    return new ConnectionHint
                    {
                        Text = "This looks like a VPN or virtual tunnel address. Verify both PCs are in the same VPN network and UDP port " + portText + " is allowed through the firewall.",
                        SuggestSteam = steamAvailable,
                    };
                case AddressKind.PrivateLan:
                    return new ConnectionHint
                    {
                        Text = "Check that both PCs are on the same local network, UDP port " + portText + " is allowed in Windows Firewall, and the host started hosting.",
                        SuggestSteam = steamAvailable,
                    };
                default:
                    return new ConnectionHint
                    {
                        Text = "Direct internet joins require UDP port " + portText + " forwarded on the host's router (NAT). Steam P2P works without port forwarding.",
                        SuggestSteam = steamAvailable,
                    };
            }
        }

        private enum AddressKind { Loopback, VpnOrCgnat, PrivateLan, PublicOrDns }

        private static AddressKind ClassifyAddress(string address)
        {
            // Null becomes empty, which fails to parse below and is classed as PublicOrDns; "[]"
            // is too short to unwrap and stays as it is.
            string trimmed = (address ?? "").Trim();
            // IPv6 literals are passed around bracketed.
            if (trimmed.StartsWith("[", StringComparison.Ordinal) &&
                trimmed.EndsWith("]", StringComparison.Ordinal) &&
                trimmed.Length > 2)
                trimmed = trimmed.Substring(1, trimmed.Length - 2).Trim();

            // Tested before parsing so that the host name localhost, which is not an IP literal,
            // still counts as loopback; any text starting with 127. qualifies even if it is not a
            // valid address.
            if (string.Equals(trimmed, "localhost", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "::1", StringComparison.Ordinal) ||
                trimmed.StartsWith("127.", StringComparison.Ordinal))
                return AddressKind.Loopback;

            IPAddress ip;
            if (!IPAddress.TryParse(trimmed, out ip))
                return AddressKind.PublicOrDns;

            if (IPAddress.IsLoopback(ip))
                return AddressKind.Loopback;

            // Only IPv4 is range-checked, so IPv6 addresses other than loopback fall through to
            // PublicOrDns.
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                byte[] b = ip.GetAddressBytes();
                // 172.18.x is treated as a virtual tunnel rather than the same LAN.
                if (b[0] == 172 && b[1] == 18)
                    return AddressKind.VpnOrCgnat;
                // CGNAT / carrier / VPN ranges
                if (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                    return AddressKind.VpnOrCgnat;
                // RFC1918
                if (b[0] == 10)
                    return AddressKind.PrivateLan;
                if (b[0] == 192 && b[1] == 168)
                    return AddressKind.PrivateLan;
                if (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                    return AddressKind.PrivateLan;
            }

            return AddressKind.PublicOrDns;
        }
    }
}
