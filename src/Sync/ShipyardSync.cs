using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Boats in the shipyard. While the player has a shipyard open, the yard holds the boat the
    /// player came in out of the water for its refit; the co-op parts that move a hull or its
    /// gear (deck pushes, pumps) leave a boat so held alone until it is back.
    /// </summary>
    internal static class ShipyardSync
    {
        /// <summary>The boat with that index is held in the shipyard this game has open.</summary>
        internal static bool Suspended(ushort boat)
        {
            if (GameState.currentShipyard == null || boat == BoatLocator.None) return false;
            // The boat the player is aboard may be named by a part of it; its boat is the nearest
            // parent that is one.
            return BoatLocator.BoatOf(GameState.currentBoat, BoatLocator.FindBoats(), out ushort index) != null && index == boat;
        }
    }
}
