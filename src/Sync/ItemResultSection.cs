namespace SailwindCoop.Sync
{
    /// <summary>
    /// The sections of an item operation's result, in the order the result carries them
    /// (ItemOperationBody): the items made, the items used up, the damage done.
    /// </summary>
    internal enum ItemResultSection
    {
        Created,
        Consumed,
        Damage,
    }
}
