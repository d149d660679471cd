using System.Collections.Generic;
using LiteNetLib;
using SailwindCoop.Net;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The item operations. A guest's own use of a shared item (a bite, a sip) shows at once on its
    /// copy and goes to the host as a request (ItemOperationCapture); the host puts the request's
    /// changes on its item, sends the item's new state to everyone and answers the guest with the
    /// operation's result. Until that answer the guest keeps its own values: the host's states for
    /// the item that come meanwhile wait, and the last of them is put on once the answer is in.
    /// </summary>
    internal sealed partial class ItemSync
    {
        /// <summary>Guest: how long an operation waits for the host's answer before its items follow the host's states again, in seconds.</summary>
        private const float OperationTimeout = 5f;

        /// <summary>Host: the result of each player's operations, so one asked again is answered alike, not applied twice.</summary>
        private readonly OperationLedger<ItemOperationResultMsg> _operationResults = new OperationLedger<ItemOperationResultMsg>();
        /// <summary>Host: each player's latest operation, so an older one that comes late is dropped.</summary>
        private ItemRequestOrder _operationOrder = new ItemRequestOrder();
        /// <summary>Guest: the operations sent and not answered yet, by operation id.</summary>
        private readonly Dictionary<uint, PendingOperation> _pendingOperations = new Dictionary<uint, PendingOperation>();
        /// <summary>Guest: how many unanswered operations changed each item, by instance id.</summary>
        private readonly Dictionary<int, int> _pendingItems = new Dictionary<int, int>();
        /// <summary>Guest: the last host state of each item that waits for an answer, by instance id.</summary>
        private readonly Dictionary<int, HeldState> _heldStates = new Dictionary<int, HeldState>();
        private readonly List<uint> _expired = new List<uint>();

        private sealed class PendingOperation
        {
            internal int[] Items;
            internal float Until;
        }

        private struct HeldState
        {
            internal ItemStateMsg State;
            internal NetPeer Peer;
        }

        /// <summary>This game plays a ready copy of the host's world; its player's uses of items go to the host.</summary>
        internal bool IsReadyClientSession => IsClientSession && _net.IsMemberReady(_net.MyNetId);

        /// <summary>The item's instance id, by which every game knows it; 0 when it is not shared.</summary>
        internal int SharedIdOf(ShipItem item) => item != null ? IdOf(item) : 0;

        /// <summary>Fills <paramref name="into"/> with the item's state as it is here; false when the item is not shared.</summary>
        internal bool TryCaptureShared(ShipItem item, ItemStateMsg into)
        {
            int id = SharedIdOf(item);
            if (id == 0) return false;
            Capture(item, id, into);
            return true;
        }

        /// <summary>
        /// Guest: sends the changes of the player's operation to the host, under a new operation
        /// id; the host's states for its items wait until the host answers.
        /// </summary>
        internal void RequestOperation(ItemOperationRequestMsg request)
        {
            request.OperationId = SessionCounters.NextRequest();
            var items = new int[request.Changes.Length];
            for (int i = 0; i < items.Length; i++)
            {
                int id = items[i] = request.Changes[i].Values.InstanceId;
                _pendingItems.TryGetValue(id, out int count);
                _pendingItems[id] = count + 1;
            }
            _pendingOperations[request.OperationId] = new PendingOperation { Items = items, Until = Time.unscaledTime + OperationTimeout };
            _net.Broadcast(request, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Host: a guest's operation. Its changes go on the items this world has of the same kind,
        /// the items' new states go to everyone, and then the guest gets the result, after the
        /// states, so its items take them as the answer settles its operation.
        /// </summary>
        internal void ReceiveOperation(ItemOperationRequestMsg msg, NetPeer peer)
        {
            if (!IsHostSession) return;
            uint actor = _net.PlayerNetIdForPeer(peer);
            if (actor == 0) return;
            if (_operationResults.TryGet(actor, msg.OperationId, out ItemOperationResultMsg answered))
            {
                if (answered != null) _net.SendToPlayer(actor, answered, DeliveryMethod.ReliableOrdered);
                return;
            }
            if (!_operationOrder.Accept(actor, msg.OperationId, false)) return;
            _operationResults.TryBegin(actor, msg.OperationId, null, out _);
            using (ItemOperationCapture capture = ItemOperationCapture.Begin("Operation of player " + actor, false, true, null, null, true))
            {
                var state = new ItemStateMsg();
                foreach (ItemOperationChange change in msg.Changes)
                {
                    ShipItem item = FindByInstanceId(change.Values.InstanceId);
                    // An item this world lacks, or knows as another kind, is left as it is; the
                    // guest's copy follows the host's states again once the answer is in.
                    if (item == null || PrefabOf(item) != change.Values.PrefabIndex || !capture.Include(item)) continue;
                    Capture(item, change.Values.InstanceId, state);
                    change.Merge(state);
                    float water = item is ShipItemSoup pot ? pot.currentWater : 0f;
                    TakeValues(item, state);
                    VittlesCompat.SyncHostOperationChange(item, water, change);
                }
                ReceiveSealFishCrate(msg, capture);
            }
            var result = new ItemOperationResultMsg { OperationId = msg.OperationId };
            _operationResults.Replace(actor, msg.OperationId, result);
            _net.SendToPlayer(actor, result, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Guest: the host's result. Its created items are this player's made ones, which go by the
        /// host's ids now; its consumed ids are the host's items that are gone, which go here too;
        /// and an operation it answers lets its items take the host's last states.
        /// </summary>
        internal void ReceiveOperationResult(ItemOperationResultMsg msg, NetPeer peer)
        {
            if (_net.Role != Role.Client || !_net.IsHostPeer(peer)) return;
            foreach (CreatedItemState created in msg.Created)
            {
                ShipItem item = FindByInstanceId(created.LocalId);
                if (item == null || !_pendingChopOutputs.Remove(item)) continue;
                Rename(item, created.State.InstanceId);
                Receive(created.State, peer);
                // Taken in hand before the host knew it, it is in this member's hand at the host too.
                if (item == LocalHeldItem) SendOwnPose(item, _net.MyNetId);
            }
            foreach (int id in msg.Consumed)
                if (Retire(id) == ItemApplyStatus.Pending) _retiring.Add(id);
            SettleOperation(msg.OperationId);
        }

        /// <summary>
        /// Guest: the host removed the item with that id: exactly the object this world has under
        /// it goes, once it is out of this player's hand (Pending until then).
        /// </summary>
        private ItemApplyStatus Retire(int id)
        {
            ShipItem item = FindByInstanceId(id);
            if (item == null) return ItemApplyStatus.Applied;
            return _retired.Apply(item, () => IdOf(item) != id, () => item.held == null, () =>
            {
                using (InteractionContext.Begin(InteractionSource.RemoteApply)) item.DestroyItem();
                // Destroyed only at the frame's end, it gives up the id at once: an item the host
                // makes under it before then is another.
                item.GetComponent<SaveablePrefab>().instanceId = 0;
            }, error => Plugin.Logger.LogWarning("[Items] Could not remove item " + id + " as the host did: " + error.Message));
        }

        /// <summary>Guest: keeps a host state for an item whose operation is unanswered; true when it was kept.</summary>
        private bool HoldForOperation(ItemStateMsg msg, NetPeer peer)
        {
            if (!_pendingItems.ContainsKey(msg.InstanceId)) return false;
            _heldStates[msg.InstanceId] = new HeldState { State = msg, Peer = peer };
            return true;
        }

        /// <summary>Guest: an operation the host never answered (a host that stopped playing) lets go of its items.</summary>
        private void TickOperations()
        {
            if (_pendingOperations.Count == 0) return;
            float now = Time.unscaledTime;
            foreach (KeyValuePair<uint, PendingOperation> pair in _pendingOperations)
                if (now >= pair.Value.Until) _expired.Add(pair.Key);
            foreach (uint id in _expired) SettleOperation(id);
            _expired.Clear();
        }

        private void SettleOperation(uint operationId)
        {
            if (!_pendingOperations.TryGetValue(operationId, out PendingOperation operation)) return;
            _pendingOperations.Remove(operationId);
            foreach (int id in operation.Items)
            {
                if (!_pendingItems.TryGetValue(id, out int count)) continue;
                if (count > 1)
                {
                    _pendingItems[id] = count - 1;
                    continue;
                }
                _pendingItems.Remove(id);
                if (!_heldStates.TryGetValue(id, out HeldState held)) continue;
                _heldStates.Remove(id);
                Receive(held.State, held.Peer);
            }
            _pendingConversionTargets.RemoveWhere(item => item == null || !_pendingItems.ContainsKey(IdOf(item)));
        }

        private void ClearOperations()
        {
            _operationResults.Clear();
            // Member ids start over with the next session, and so would their operations' order.
            _operationOrder = new ItemRequestOrder();
            _pendingOperations.Clear();
            _pendingItems.Clear();
            _heldStates.Clear();
        }
    }
}
