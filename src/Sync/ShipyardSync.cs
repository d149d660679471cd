using LiteNetLib;
using SailwindCoop.Net;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Boats in the shipyard. While the player has a shipyard open, the yard holds the boat the
    /// player came in out of the water for its refit; the co-op parts that move a hull or its
    /// gear (deck pushes, pumps) leave a boat so held alone until it is back.
    /// A refit is shared when the player leaves the yard with the boat changed: its part options
    /// and Shipyard Expansion's rig of its sails go from the host to the guests (RefitStateMsg),
    /// and from a guest to the host (RefitRequestMsg), which refits its boat the same way and
    /// passes the refit on to the other guests. A guest that joins later has the refit in the
    /// host's save, which carries the boat's customization and Expansion's record.
    /// </summary>
    internal sealed class ShipyardSync
    {
        private readonly CoopNet _net;

        /// <summary>The boat in this game's open shipyard, and its options and rig as the yard took it; null while no yard is open.</summary>
        private SaveableBoatCustomization _yardBoat;
        private int[] _optionsBefore;
        private string _rigBefore;

        internal ShipyardSync(CoopNet net)
        {
            _net = net;
        }

        /// <summary>The boat with that index is held in the shipyard this game has open.</summary>
        internal static bool Suspended(ushort boat)
        {
            if (GameState.currentShipyard == null || boat == BoatLocator.None) return false;
            // The boat the player is aboard may be named by a part of it; its boat is the nearest
            // parent that is one.
            return BoatLocator.BoatOf(GameState.currentBoat, BoatLocator.FindBoats(), out ushort index) != null && index == boat;
        }

        /// <summary>Each frame: notes the boat as a shipyard opens, and shares its refit as the shipyard closes.</summary>
        internal void Tick()
        {
            // Only a shared world's refits are shared; a yard left open as the session starts is
            // taken from the next frame on.
            if (!_net.HostingWorld && !_net.GuestInWorld)
            {
                Clear();
                return;
            }
            bool open = GameState.currentShipyard != null;
            if (open && _yardBoat == null)
            {
                Transform boat = BoatLocator.BoatOf(GameState.currentBoat, BoatLocator.FindBoats(), out _);
                _yardBoat = boat != null ? boat.GetComponent<SaveableBoatCustomization>() : null;
                if (_yardBoat == null) return;
                _optionsBefore = _yardBoat.GetData().partActiveOptions;
                _rigBefore = ShipyardExpansionRig.Capture(_yardBoat);
            }
            else if (!open && _optionsBefore != null)
            {
                SaveableBoatCustomization custom = _yardBoat;
                int[] before = _optionsBefore;
                string rigBefore = _rigBefore;
                Clear();
                // A boat gone with the yard (a new world loaded) has no refit to share.
                if (custom == null) return;
                int[] options = custom.GetData().partActiveOptions;
                string rig = ShipyardExpansionRig.Capture(custom);
                if (SameOptions(options, before) && rig == rigBefore) return;
                ushort index = BoatLocator.IndexOf(custom.transform);
                if (index == BoatLocator.None) return;
                // The host's refit is everyone's; a guest's is asked of the host, which has it done for all.
                RefitBody refit = _net.Role == Role.Host ? new RefitStateMsg() : new RefitRequestMsg();
                refit.Boat = index;
                refit.Options = options ?? new int[0];
                refit.Rig = rig;
                _net.Broadcast(refit, DeliveryMethod.ReliableOrdered);
            }
        }

        /// <summary>Host: a guest refitted a boat; this world's boat is refitted the same way, and the other guests' too.</summary>
        internal void Receive(RefitRequestMsg msg, NetPeer peer)
        {
            if (!_net.HostingWorld || !_net.IsMemberReady(_net.PlayerNetIdForPeer(peer))) return;
            if (!Refit(msg)) return;
            _net.RelayExcept(new RefitStateMsg { Boat = msg.Boat, Options = msg.Options, Rig = msg.Rig }, peer, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Guest: the host's refit of a boat, done to this world's boat.</summary>
        internal void Receive(RefitStateMsg msg, NetPeer peer)
        {
            if (!_net.GuestInWorld || !_net.IsHostPeer(peer)) return;
            Refit(msg);
        }

        /// <summary>Session end: no yard is followed any longer.</summary>
        internal void Clear()
        {
            _yardBoat = null;
            _optionsBefore = null;
            _rigBefore = null;
        }

        /// <summary>Refits the boat as another player did: its part options, then Expansion's rig of its sails.</summary>
        private static bool Refit(RefitBody refit)
        {
            Transform boat = BoatLocator.FindByIndex(refit.Boat);
            SaveableBoatCustomization custom = boat != null ? boat.GetComponent<SaveableBoatCustomization>() : null;
            if (custom == null) return false;
            string current = ShipyardExpansionRig.Capture(custom);
            // Other options for the parts, or sails flipped or more or fewer of them, are another
            // hull, which the game rigs again; sails that were only turned keep theirs.
            bool rebuild = !SameOptions(custom.GetData().partActiveOptions, refit.Options) || ShipyardExpansionRig.FlipsDiffer(current, refit.Rig);
            if (rebuild) custom.LoadData(new SaveBoatCustomizationData { partActiveOptions = refit.Options });
            ShipyardExpansionRig.Apply(custom, refit.Rig);
            // The rebuilt hull's new sails read back without their paint for a moment; Sail
            // Customization keeps the paint it has for them meanwhile.
            if (rebuild) SailCustomizationCompat.OnRemoteHullRebuild();
            return true;
        }

        private static bool SameOptions(int[] a, int[] b)
        {
            if (a == null || b == null) return a == b;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
