using System;
using System.Linq;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Actions of other mods that the host runs on shared items for a guest (a soup pour, a
    /// Vittles action), and the state those mods keep on items (an oven door, Vittles' records),
    /// carried in the item states' Extras.
    /// </summary>
    internal sealed partial class ItemSync
    {
        /// <summary>An oven door's entry in an item state's Extras, followed by its state (1 shut, 2 open).</summary>
        private const string OvenDoorExtra = "oven door ";
        /// <summary>Vittles' records of an item in an item state's Extras, followed by them in Base64 (VittlesCompat.CaptureState).</summary>
        private const string VittlesExtra = "vittles ";

        /// <summary>Host: the item a guest's request names by its instance id, or null while this world lacks it.</summary>
        internal ShipItem ResolveHostItem(int instanceId) => IsHostSession ? FindByInstanceId(instanceId) : null;

        /// <summary>
        /// Guest: before a request for the host to act on these items, what this player did to them
        /// reaches the host first: a drop still waiting for the physics goes out now.
        /// </summary>
        internal void PrepareHostItemAction(ShipItem target, ShipItem other)
        {
            if (_releasing != null && (_releasing == target || _releasing == other)) FinishRelease();
        }

        /// <summary>
        /// Host: a Vittles action used up the ingredient a guest held, so that guest holds it no
        /// more; its state goes out as it is now.
        /// </summary>
        internal void ReleaseVittlesIngredient(ShipItem item)
        {
            int id = SharedIdOf(item);
            if (id == 0 || !_remoteHolders.Remove(id)) return;
            Rigidbody body = BodyOf(item);
            if (item.held == null && body != null) body.isKinematic = false;
            NotifyItemStateChanged(item, "used by a Vittles action");
        }

        /// <summary>The item's mod state for its item state: its oven door's and its Vittles records, if it has them.</summary>
        private static string[] CaptureExtras(ShipItem item)
        {
            byte door = BetterStovesDoorCompat.Capture(item);
            string[] extras = door == 0 ? Array.Empty<string>() : new[] { OvenDoorExtra + door };
            byte[] vittles = VittlesCompat.CaptureState(item);
            return vittles == null ? extras : extras.Append(VittlesExtra + Convert.ToBase64String(vittles)).ToArray();
        }

        /// <summary>Guest: puts the mod state of the host's item state on this world's copy of the item.</summary>
        private static void ApplyExtras(ShipItem item, string[] extras)
        {
            foreach (string extra in extras)
                if (extra.StartsWith(OvenDoorExtra, StringComparison.Ordinal) && byte.TryParse(extra.Substring(OvenDoorExtra.Length), out byte door))
                    BetterStovesDoorCompat.Apply(item, door);
            // Without the entry the host's item has no Vittles records, and this copy drops its own.
            string vittles = Array.Find(extras, extra => extra.StartsWith(VittlesExtra, StringComparison.Ordinal));
            VittlesCompat.ApplyState(item, vittles != null ? Convert.FromBase64String(vittles.Substring(VittlesExtra.Length)) : null);
        }
    }
}
