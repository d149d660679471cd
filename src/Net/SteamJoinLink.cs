using System;
using System.Globalization;

namespace SailwindCoop.Net
{
    /// <summary>The launch argument carrying the Host's Steam ID when a game is started
    /// from a friend's invite.</summary>
    public static class SteamJoinLink
    {
        public const string Token = "+sailwind_coop_join";

        /// <summary>
        /// The token, a space, then the ID in invariant digits. This is the form Parse splits back
        /// apart.
        /// </summary>
        public static string Format(ulong hostSteamId)
            => Token + " " + hostSteamId.ToString(CultureInfo.InvariantCulture);

        /// <summary>The Host's Steam ID from a raw LaunchOptions.GetConnect() string, or 0.</summary>
        public static ulong Parse(string connect)
        {
            if (string.IsNullOrEmpty(connect)) return 0;
            return Parse(connect.Split(new[] { ' ', '\t' },
                StringSplitOptions.RemoveEmptyEntries));
        }

        public static ulong Parse(string[] args)
        {
            if (args == null) return 0;
            // The i + 1 bound ensures a value follows the token. A token given as the last
            // argument yields 0.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                // The match is case-insensitive. The first match decides: a bad ID after it
                // returns 0 without scanning further.
                if (!string.Equals(args[i], Token, StringComparison.OrdinalIgnoreCase))
                    continue;
                var id = args[i + 1];
                // Only 17-digit IDs are accepted. NumberStyles.None rejects signs, whitespace and
                // separators.
                if (id == null || id.Length != 17) return 0;
                if (!ulong.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture,
                    out ulong steamId)) return 0;
                return steamId;
            }
            return 0;
        }
    }
}
