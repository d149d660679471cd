namespace SailwindCoop.Sync
{
    /// <summary>How a winch's crank column moved in one CrankState.Advance.</summary>
    internal enum CrankStep
    {
        /// <summary>It stayed where it was.</summary>
        Idle,
        /// <summary>It followed the hand on it.</summary>
        Followed,
        /// <summary>It turned with the rope's length.</summary>
        Moved,
    }
}
