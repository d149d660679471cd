using LiteNetLib;
using SailwindCoop.Net;
using UnityEngine;

namespace SailwindCoop.Sync
{
    internal sealed partial class ItemSync
    {
        /// <summary>
        /// How long a guest keeps an item it hung on a clothesline where its own line put it,
        /// before the host's poses show it again, in seconds.
        /// </summary>
        private const float ClotheslineHangWait = 2f;

        /// <summary>
        /// Guest: the item goes on a clothesline here and the hang is asked of the host. Until the
        /// host's poses of it on its line come in, the host's older poses (where the hand let it
        /// go) do not pull it off the local line.
        /// </summary>
        internal void PrepareGuestClotheslineHang(int instanceId)
        {
            if (!IsClientSession || FindByInstanceId(instanceId) == null) return;
            if (!_playback.TryGetValue(instanceId, out Playback play)) _playback[instanceId] = play = new Playback();
            play.OwnUntil = Time.unscaledTime + ClotheslineHangWait;
        }

        /// <summary>Host: a guest's item hangs on the host's line now; everyone gets its state at once.</summary>
        internal void CompleteHostClotheslineHang(int instanceId)
        {
            _remoteHolders.Remove(instanceId);
            BroadcastCurrentState(instanceId);
        }

        /// <summary>
        /// Host: a guest's hang was refused (its line or item is gone). That guest gets the item's
        /// state as the host has it, so its copy leaves the line it was put on.
        /// </summary>
        internal void RejectHostClotheslineHang(int instanceId, uint actor)
        {
            if (!IsHostSession) return;
            ShipItem item = FindByInstanceId(instanceId);
            if (item == null) return;
            var state = new ItemStateMsg();
            Capture(item, instanceId, state);
            _net.SendToPlayer(actor, state, DeliveryMethod.ReliableOrdered);
        }
    }
}
