using System.Collections.Generic;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The game's pickup collision checker of a held item, as HeldItemProbe drives it through the
    /// item's disabled rigid-body copy. The checker forgets a collider only on its trigger's exit,
    /// which a collider turned off or destroyed never sends, so the probe has the record pruned
    /// while it runs and cleared when it turns the copy's colliders off.
    /// </summary>
    internal sealed partial class ItemSync
    {
        private static readonly System.Predicate<Collider> Stale =
            collider => collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy;

        /// <summary>Drops the colliders gone or turned off from what the held item's checker says it touches.</summary>
        internal static void PruneCollisionChecker(ShipItem item) => TouchedBy(item)?.RemoveAll(Stale);

        /// <summary>The held item's checker touches nothing any more: the probe's colliders are off.</summary>
        internal static void ClearCollisionChecker(ShipItem item) => TouchedBy(item)?.Clear();

        private static List<Collider> TouchedBy(ShipItem item) => item.colChecker != null ? item.colChecker.touching : null;
    }
}
