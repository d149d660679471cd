namespace SailwindCoop.Sync
{
    // Retires only the exact current present object after its snapshot is
    // complete; no fixed number of frames or scene passes is assumed.
    internal sealed class ItemMembership<T> where T : class
    {
        readonly System.Collections.Generic.HashSet<T> unfinished =
            new System.Collections.Generic.HashSet<T>();

        internal ItemApplyStatus Apply(
            T item,
            System.Func<bool> complete,
            System.Func<bool> ready,
            System.Action apply,
            System.Action<System.Exception> fault)
        {
            try
            {
                // An item left unfinished by an earlier attempt must be applied again, even if
                // complete() now reports true.
                if (!unfinished.Contains(item) && complete()) return ItemApplyStatus.Applied;
                if (!ready()) return ItemApplyStatus.Pending; // retries the same object
                // Marked before apply(), so an exception or an incomplete result keeps the item
                // marked for the next attempt.
                unfinished.Add(item);
                apply();
                if (!complete()) return ItemApplyStatus.Pending;
                unfinished.Remove(item);
                return ItemApplyStatus.Applied;
            }
            catch (System.Exception e)
            {
                // The item stays in the unfinished set after a fault.
                fault(e);
                return ItemApplyStatus.Fault;
            }
        }

        internal void Clear()
        {
            unfinished.Clear();
        }
    }
}
