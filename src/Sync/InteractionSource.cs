namespace SailwindCoop.Sync
{
    /// <summary>What set off the item interaction that runs now.</summary>
    internal enum InteractionSource
    {
        /// <summary>No interaction runs.</summary>
        None = 0,
        /// <summary>The local player's own click or key.</summary>
        LocalInput,
        /// <summary>The local player holds an action down across frames.</summary>
        ActiveHold,
        /// <summary>A change from another player being applied here.</summary>
        RemoteApply,
        /// <summary>A state being set up from a saved or received baseline.</summary>
        Baseline,
    }
}
