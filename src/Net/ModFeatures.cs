using System;

namespace SailwindCoop.Net
{
    /// <summary>
    /// The co-op features of other mods that a peer has. Sent as a uint (ModSyncResultMsg), so
    /// each bit is the wire format and must not move; a new feature takes the next free bit.
    /// </summary>
    [Flags]
    public enum ModFeatures : uint
    {
        None = 0,
        AlarmClock = 1u << 0,
        BetterPorts = 1u << 1,
        BetterStoves = 1u << 2,
        Climate = 1u << 3,
        Clothesline = 1u << 4,
        CrystalGaff = 1u << 5,
        EconomicEvents = 1u << 6,
        EconomyOverhaul = 1u << 7,
        HooksHangMore = 1u << 8,
        MissionRework = 1u << 9,
        SailCustomization = 1u << 10,
        SailorsKeepsakes = 1u << 11,
        SeaLife = 1u << 12,
        SharedMarkets = 1u << 13,
        ThrowingHooks = 1u << 14,
        VirtualCrewTrade = 1u << 15,
        VittlesSoup = 1u << 16,
    }

    /// <summary>The host's verdict after comparing a joiner's mods with its own; one byte on the wire.</summary>
    public enum ModSyncDecision : byte
    {
        /// <summary>The mod lists agree.</summary>
        Match = 0,
        /// <summary>They differ; the joiner may still choose to join.</summary>
        Mismatch = 1,
        /// <summary>They differ in a way the host does not accept; the join ends.</summary>
        Refused = 2,
    }

    public static class ModVersions
    {
        /// <summary>The roster reader takes at most this many characters and reads a longer one as "".</summary>
        const int MaxChars = 32;

        /// <summary>
        /// A version string fit for the roster: trimmed, null as "", and cut to 32 characters so
        /// it is never dropped on read.
        /// </summary>
        public static string Clean(string version)
        {
            if (version == null) return "";
            string clean = version.Trim();
            if (clean.Length <= MaxChars) return clean;
            // Cutting between the halves of a surrogate pair would leave a broken character.
            int length = char.IsHighSurrogate(clean[MaxChars - 1]) ? MaxChars - 1 : MaxChars;
            return clean.Substring(0, length);
        }
    }
}
