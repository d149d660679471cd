namespace SailwindCoop.Sync
{
    internal static class ItemTargetReadiness
    {
        // A claimed container/crate holds its addressed target and slot until
        // the server authoritatively settles the item again.
        internal static bool Binding(bool required, bool component,
            bool addressed, bool target, bool slot)
        {
            // && binds tighter than ||. Not required always passes. Otherwise the component is
            // needed, plus target and slot when addressed.
            return !required || component && (!addressed || target && slot);
        }
    }
}
