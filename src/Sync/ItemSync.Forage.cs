using System.Collections.Generic;

namespace SailwindCoop.Sync
{
    internal sealed partial class ItemSync
    {
        /// <summary>
        /// Guest: the items this player made its own in its world (a forage spot's take), which the
        /// host's world does not have. Ids are given in each world, so a host item may come to
        /// share one of their ids; its states are not this item's.
        /// </summary>
        private readonly HashSet<ShipItem> _clientAuthored = new HashSet<ShipItem>();
        private static readonly System.Predicate<ShipItem> IsGone = item => item == null;

        /// <summary>
        /// The item was made by this player's own hand (a forage spot's take, a harpooned fish, a
        /// taken treasure) and joins the shared items. The host's is one of its items like any
        /// other: its state goes out at once. A guest's is its own: it alone says what the item
        /// is, and the host's states of that id are left off it.
        /// </summary>
        internal void NotifyClientAuthored(ShipItem item)
        {
            if (item == null) return;
            if (IsHostSession)
            {
                NotifyItemStateChanged(item, "authored");
                return;
            }
            if (!IsClientSession) return;
            _clientAuthored.RemoveWhere(IsGone);
            _clientAuthored.Add(item);
        }

        /// <summary>Guest: the item is this player's own making, not the host's item of its id.</summary>
        private bool IsClientAuthored(ShipItem item) => _clientAuthored.Contains(item);

        private void ClearClientAuthored() => _clientAuthored.Clear();
    }
}
