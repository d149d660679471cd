using System;
using LiteNetLib;
using SailwindCoop.Net;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The hung hammocks of the Hanging Hammocks add-on (HangingHammocksCompat). A hammock's hung
    /// state rides in its item state as its one extra: "" when it is down, the add-on's save entry
    /// when it hangs, no extra when it is unknown. The host's states carry it to the guests; a
    /// guest's own hang or take-down goes to the host as its state of the hammock, whose hung state
    /// (and the nail it hangs by) the host takes and sends to everyone.
    /// </summary>
    internal sealed partial class ItemSync
    {
        /// <summary>A shared world is played here and the link to the session is up.</summary>
        internal bool IsSessionActive => SessionActive;

        /// <summary>
        /// The hammock is where the host has it: no host poses of it are still playing here, so it
        /// hangs where it came to rest, not on its way there.
        /// </summary>
        internal bool HammockPoseReady(ShipItem item) => item != null && !_playback.ContainsKey(IdOf(item));

        /// <summary>
        /// A player here hung the hammock or took it down. The host sends its state at once; a
        /// guest sends its state of it to the host.
        /// </summary>
        internal void NotifyHammockChanged(ShipItem item, bool hung)
        {
            int id = item != null ? IdOf(item) : 0;
            if (id == 0) return;
            if (IsHostSession)
            {
                NotifyItemStateChanged(item, hung ? "hammock hung" : "hammock taken down");
                return;
            }
            if (!IsReadyClientSession) return;
            var state = new ItemStateMsg();
            Capture(item, id, state);
            if (state.Extras.Length == 0) return;
            _net.Broadcast(state, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>The hammock's hung state as the item state's extra; other items keep theirs.</summary>
        private static void CaptureHammock(ShipItem item, ItemStateMsg state)
        {
            string hung = HangingHammocksCompat.Capture(item);
            if (hung != null) state.Extras = new[] { hung };
        }

        /// <summary>The hung state a received item state carries, queued for the hammock until it can take it.</summary>
        private static void ApplyHammock(ShipItem item, ItemStateMsg msg)
        {
            if (msg.Extras.Length > 0) HangingHammocksCompat.Apply(item, msg.Extras[0]);
        }

        /// <summary>
        /// Host: a ready guest's state of a hammock it hung or took down. The host takes its hung
        /// state and its nail, unless someone holds it; its next scan sends them to everyone.
        /// True when the state came from a guest, which is all a host takes from one.
        /// </summary>
        private bool ReceiveGuestHammock(ItemStateMsg msg, NetPeer peer)
        {
            if (_net.Role != Role.Host) return false;
            if (!IsHostSession || msg.Extras.Length == 0 || _net.PlayerNetIdForPeer(peer) == 0) return true;
            ShipItem item = FindByInstanceId(msg.InstanceId);
            if (!(item is ShipItemBed) || PrefabOf(item) != msg.PrefabIndex || item.held != null || HeldByRemotePlayer(item)) return true;
            item.nailed = msg.Nailed;
            ApplyHammock(item, msg);
            return true;
        }
    }
}
