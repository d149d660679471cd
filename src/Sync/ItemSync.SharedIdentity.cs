using System;
using System.Collections.Generic;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The items' names. The host's world gives the ids: an item the host makes is made in every
    /// guest's world under its id, and one it removes goes from them (Scan); an item a guest makes
    /// (a good bought, a mission's goods) goes by its author id until the host has made it too and
    /// recorded its own id, which the guest's item then takes, so that one id names one item in
    /// every world.
    /// </summary>
    internal sealed partial class ItemSync
    {
        /// <summary>Host: the ids of items this session's world had and lost (used up, sold, destroyed).</summary>
        private readonly HashSet<int> _tombstones = new HashSet<int>();

        /// <summary>
        /// The item's name on every side: its instance id and prefab index. False, with id 0,
        /// for an item without a saved identity, which no other game can find.
        /// </summary>
        internal bool TrySharedIdentity(ShipItem item, out int id, out int prefab)
        {
            id = item != null ? IdOf(item) : 0;
            prefab = item != null ? PrefabOf(item) : -1;
            return id != 0;
        }

        /// <summary>The item of this world with that shared identity, or null when the id is another kind here.</summary>
        internal ShipItem FindSharedItem(int id, int prefab)
        {
            ShipItem item = FindByInstanceId(id);
            return item != null && PrefabOf(item) == prefab ? item : null;
        }

        /// <summary>
        /// The item is the host's too: it has a shared identity and is not one this guest made
        /// that waits for the host to take it in, so the host simulates it and can act on it.
        /// </summary>
        internal bool IsRemoteSimulationItem(ShipItem item) =>
            item != null && IdOf(item) != 0 && !IsClientAuthored(item)
            && !IsPendingChopOutput(item) && !IsPendingConversionTarget(item);

        /// <summary>Host: the item with that id was in the world and is gone, so a request for it is final.</summary>
        internal bool IsTombstoned(int instanceId) => instanceId != 0 && _tombstones.Contains(instanceId);

        /// <summary>Host: the items a scan found gone are remembered as gone.</summary>
        private void Tombstone(List<int> gone) => _tombstones.UnionWith(gone);

        /// <summary>
        /// Guest: an item this player made in the shared world (a mission's good) goes to the host,
        /// which makes it too, under its own id.
        /// </summary>
        internal void ShareMade(ShipItem item)
        {
            if (IsClientSession && item != null) _net.Broadcast(Made(item, AwaitHostId(item, Guid.NewGuid())), DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// A new item, made by another game. Host: a guest made it; it is made here under this
        /// world's next id, which the guest's item takes from the result, and the next scan makes it
        /// in every guest's world. Guest: the host made it; it is made here under the host's id,
        /// unless this world has it already (one this player made, which goes by that id now).
        /// </summary>
        internal void ReceiveMade(FishCatchMsg msg, NetPeer peer)
        {
            ItemStateMsg state = msg.State;
            if (_net.Role == Role.Host)
            {
                if (!IsHostSession || _net.PlayerNetIdForPeer(peer) == 0) return;
                var created = new CreatedItemState { LocalId = state.InstanceId };
                if (TryCaptureShared(Make(msg, NewHostId()), created.State))
                    peer.Send(new ItemOperationResultMsg { Created = new[] { created } }, DeliveryMethod.ReliableOrdered);
                return;
            }
            if (!IsClientSession || !_net.IsHostPeer(peer)) return;
            if (FindSharedItem(state.InstanceId, state.PrefabIndex) == null)
            {
                // Made here only as the host's item of that slot: the same item here as there.
                JoinWorldManifest host = CoopBehaviour.Instance?.Transfer?.HostItems;
                string problem = host != null ? SharedPrefabRegistry.LiveItemProblem(host, state.PrefabIndex, Prefab(state.PrefabIndex)) : null;
                if (problem != null || Make(msg, state.InstanceId) == null)
                {
                    Plugin.Logger.LogWarning("[Items] The host's new item " + state.InstanceId + " is not made here: " + (problem ?? "no item " + state.PrefabIndex));
                    return;
                }
            }
            Receive(state, peer);
        }

        /// <summary>
        /// Guest: an item this player made is the host's to name. Until the host records it under
        /// its own id, it goes by its author id: a number below 0, taken from the author's Guid,
        /// which no item of the host has. Returns that id.
        /// </summary>
        private int AwaitHostId(ShipItem item, Guid author)
        {
            int id = BitConverter.ToInt32(author.ToByteArray(), 0) | int.MinValue;
            Rename(item, id);
            _pendingChopOutputs.RemoveWhere(IsGone);
            _pendingChopOutputs.Add(item);
            return id;
        }

        /// <summary>
        /// Guest: the item goes by <paramref name="id"/> now, indexed under it at once, as the
        /// host's state of it or its made item may come in the same frame.
        /// </summary>
        private void Rename(ShipItem item, int id)
        {
            item.GetComponent<SaveablePrefab>().instanceId = id;
            _byId[id] = item;
        }

        /// <summary>The item as new in the world: its state under the id <paramref name="id"/>, and where it is.</summary>
        private FishCatchMsg Made(ShipItem item, int id)
        {
            var made = new FishCatchMsg { RealPos = CoordSpace.LocalToReal(item.transform.position), Rot = item.transform.rotation };
            Capture(item, id, made.State);
            return made;
        }

        /// <summary>The new item, with its state, under the id <paramref name="id"/> where it is; null when this game has no such prefab.</summary>
        private ShipItem Make(FishCatchMsg made, int id)
        {
            ItemStateMsg state = made.State;
            ShipItem item = Spawn(state.PrefabIndex, id, null, CoordSpace.RealToLocal(made.RealPos), made.Rot);
            if (item != null) TakeValues(item, state);
            return item;
        }

        /// <summary>Host: an id no item of this world has, for one made here for a guest: one past the highest, as the game gives.</summary>
        private int NewHostId()
        {
            Reindex();
            int highest = 0;
            foreach (int id in _byId.Keys) highest = Math.Max(highest, id);
            return highest + 1;
        }
    }
}
