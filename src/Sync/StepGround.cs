namespace SailwindCoop.Sync
{
    /// <summary>
    /// What a player's feet are on, as StepSignal packs it into three bits of the pose's hands
    /// byte: None is in the air, so 0 is also what a pose without a step carries.
    /// </summary>
    public enum StepGround : byte
    {
        None = 0,
        /// <summary>The planks of a boat.</summary>
        Deck = 1,
        /// <summary>Anything ashore.</summary>
        Land = 2,
    }
}
