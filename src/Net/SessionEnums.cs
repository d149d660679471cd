using System;

namespace SailwindCoop.Net
{
    /// <summary>How far a member is in joining; one byte in the roster.</summary>
    public enum MemberJoinState : byte
    {
        /// <summary>Connected, handshake and mod check under way.</summary>
        Connecting = 0,
        /// <summary>Receiving and loading the host's world.</summary>
        Loading = 1,
        /// <summary>In the world; gets the session's traffic.</summary>
        Ready = 2,
    }

    /// <summary>What a gameplay notice tells the player; one byte on the wire.</summary>
    public enum GameplayNoticeKind : byte
    {
        /// <summary>The host refused an action; Detail says why.</summary>
        ActionUnavailable = 0,
    }

    /// <summary>What a guest asks the host to send again; one byte on the wire.</summary>
    public enum ResyncDomain : byte
    {
        /// <summary>The world's state that a guest gets once it has loaded the world.</summary>
        World = 0,
    }

    /// <summary>
    /// Why the shared world is paused. One byte on the wire (PauseStateMsg), so at most eight
    /// reasons; several may hold at once.
    /// </summary>
    [Flags]
    public enum WorldPauseReason : byte
    {
        None = 0,
        /// <summary>A player paused on purpose.</summary>
        Manual = 1 << 0,
        /// <summary>A joiner is loading the world.</summary>
        Loading = 1 << 1,
        /// <summary>A joiner has loaded and the world is settling before play goes on.</summary>
        Settling = 1 << 2,
    }
}
