// Stand-in for the Steam client (Facepunch.Steamworks): the local user and the friend list come
// from the GameHost's options; callbacks run when the GameHost calls RunCallbacks each frame.
// Rich presence, which Steam's servers pass to friends, is kept in one file a user in a folder
// that every game on this machine shares.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Steamworks
{
    public struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;

        public bool IsValid => Value != 0;
        public bool Equals(SteamId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is SteamId other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public static class SteamClient
    {
        internal static readonly HashSet<ulong> FriendIds = new HashSet<ulong>();

        public static bool IsValid { get; private set; }
        public static SteamId SteamId { get; private set; }
        public static string Name { get; private set; } = "";

        /// <summary>GameHost: Steam is running with this user signed in.</summary>
        public static void Init(uint appid, ulong steamId, string name, IEnumerable<ulong> friends)
        {
            // The appid is ignored and the call cannot fail, while Facepunch's Init hands the
            // appid to the Steam API and throws when Steam cannot start.
            SteamId = steamId;
            Name = name;
            FriendIds.Clear();
            FriendIds.UnionWith(friends);
            SteamNetworking.Open(steamId);
            IsValid = true;
        }

        /// <summary>Raises the callbacks that arrived since the last call, on the caller's thread.</summary>
        public static void RunCallbacks() => SteamNetworking.RaiseSessionRequests();

        public static void Shutdown()
        {
            IsValid = false;
            SteamNetworking.Shut();
        }
    }

    public struct Friend
    {
        public Friend(SteamId id) { Id = id; }

        public SteamId Id;
        public bool IsFriend => SteamClient.FriendIds.Contains(Id.Value);
        /// <summary>
        /// The name comes from the id's last four decimal digits, so 76561198000001234 gives
        /// "Player 1234", while in Facepunch it is the friend's Steam persona name.
        /// </summary>
        public string Name => "Player " + (Id.Value % 10000).ToString("D4", CultureInfo.InvariantCulture);

        public string GetRichPresence(string key) =>
            SteamFriends.ReadPresence(Id.Value).TryGetValue(key, out string value) ? value : null;
    }

    public static class SteamFriends
    {
        private static readonly string PresenceFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "steam-standin-presence");

        public static IEnumerable<Friend> GetFriends()
        {
            foreach (ulong id in SteamClient.FriendIds) yield return new Friend(id);
        }

        public static bool SetRichPresence(string key, string value)
        {
            if (!SteamClient.IsValid) return false;
            Dictionary<string, string> presence = ReadPresence(SteamClient.SteamId.Value);
            if (value == null) presence.Remove(key);
            else presence[key] = value;
            WritePresence(presence);
            return true;
        }

        public static void ClearRichPresence()
        {
            if (SteamClient.IsValid) WritePresence(new Dictionary<string, string>());
        }

        internal static Dictionary<string, string> ReadPresence(ulong user)
        {
            var presence = new Dictionary<string, string>();
            string path = PathOf(user);
            if (!System.IO.File.Exists(path)) return presence;
            foreach (string line in System.IO.File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) presence[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return presence;
        }

        private static void WritePresence(Dictionary<string, string> presence)
        {
            System.IO.Directory.CreateDirectory(PresenceFolder);
            var lines = new List<string>();
            foreach (var pair in presence) lines.Add(pair.Key + "=" + pair.Value);
            System.IO.File.WriteAllLines(PathOf(SteamClient.SteamId.Value), lines);
        }

        private static string PathOf(ulong user) =>
            System.IO.Path.Combine(PresenceFolder, user.ToString(CultureInfo.InvariantCulture) + ".txt");
    }
}
