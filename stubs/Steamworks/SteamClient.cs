// Stand-in for the Steam client (Facepunch.Steamworks): the local user and the friend list come
// from the GameHost's options; callbacks run when the GameHost calls RunCallbacks each frame.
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
        public string Name => "Player " + (Id.Value % 10000).ToString("D4", CultureInfo.InvariantCulture);
    }

    public static class SteamFriends
    {
        public static IEnumerable<Friend> GetFriends()
        {
            foreach (ulong id in SteamClient.FriendIds) yield return new Friend(id);
        }
    }
}
