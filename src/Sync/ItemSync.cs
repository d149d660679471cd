using System.Collections.Generic;
using LiteNetLib;
using SailwindCoop.Net;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The shared items. The host owns their state: it watches its items and sends a state whenever
    /// one changes enough (ItemSemanticState), and a new ready guest gets every item's state once;
    /// a guest puts each received state on its copy of the item. An item is known on both sides by
    /// its SaveablePrefab.instanceId, which the guest's copy keeps because it loads the host's save.
    /// </summary>
    internal sealed partial class ItemSync
    {
        /// <summary>How often the host compares its items with the states it sent, in seconds.</summary>
        private const float ScanInterval = 0.2f;

        internal static ItemSync Instance { get; private set; }

        private readonly CoopNet _net;
        /// <summary>Host: the last state sent for each item, by instance id.</summary>
        private readonly Dictionary<int, ItemStateMsg> _sent = new Dictionary<int, ItemStateMsg>();
        /// <summary>The items of the world by instance id, rebuilt when a lookup misses.</summary>
        private readonly Dictionary<int, ShipItem> _byId = new Dictionary<int, ShipItem>();
        /// <summary>Host: the ready guests that have had every item's state.</summary>
        private readonly HashSet<uint> _greeted = new HashSet<uint>();
        /// <summary>Who holds each held item, by instance id, as the host's states say.</summary>
        private readonly Dictionary<int, uint> _holders = new Dictionary<int, uint>();
        private readonly System.Predicate<ShipItem> _notLoose;
        /// <summary>
        /// Guest: the items made here (a good bought, a mission's goods) that go by their author id
        /// until the host records them under its own id (AwaitHostId), and the items an item
        /// operation changes into another (a sealed fish crate) until the host's result settles
        /// it. Until then no one else takes them.
        /// </summary>
        private readonly HashSet<ShipItem> _pendingChopOutputs = new HashSet<ShipItem>();
        private readonly HashSet<ShipItem> _pendingConversionTargets = new HashSet<ShipItem>();
        /// <summary>
        /// Host: the items the guests have, by id and prefab: those of the session's first scan, and
        /// each one made since, which goes out to them as the scan finds it.
        /// </summary>
        private readonly ItemSaveIdentity _shared = new ItemSaveIdentity();
        /// <summary>Host: the ids of the items found destroyed since the last scan, whose removal goes out with it.</summary>
        private readonly List<int> _destroyed = new List<int>();
        /// <summary>Guest: retires each item the host removed, exactly the object this world has under its id.</summary>
        private readonly ItemMembership<ShipItem> _retired = new ItemMembership<ShipItem>();
        /// <summary>Guest: the ids of the items the host removed that this player still holds; each goes as it is let go.</summary>
        private readonly List<int> _retiring = new List<int>();
        private readonly System.Predicate<int> _retiredNow;
        /// <summary>The player's pointer, found again once it is gone.</summary>
        private GoPointer _pointer;
        private readonly List<ShipItem> _items = new List<ShipItem>();
        private readonly List<int> _gone = new List<int>();
        /// <summary>Filled by each comparison; becomes the sent state when it goes out.</summary>
        private ItemStateMsg _scratch = new ItemStateMsg();
        private float _nextScan;
        private int _indexedFrame = -1;
        private bool _rosterChanged = true;
        /// <summary>Host: the session's first scan took the items the guests have.</summary>
        private bool _scanned;

        internal ItemSync(CoopNet net)
        {
            _net = net;
            // Guests become ready, and leave, with the roster.
            _net.OnRosterChanged += () => _rosterChanged = true;
            _notLoose = item => !IsLoose(item);
            _retiredNow = id => Retire(id) != ItemApplyStatus.Pending;
            Instance = this;
        }

        /// <summary>A shared world is played here and the link to the session is up.</summary>
        private bool SessionActive => GameState.playing && !GameState.currentlyLoading && _net.State == LinkState.Connected;

        /// <summary>This game hosts the shared world, and its item states are the ones that count.</summary>
        internal bool IsHostSession => _net.Role == Role.Host && SessionActive;

        /// <summary>This game plays a copy of a host's world; its items follow the host's states.</summary>
        internal bool IsClientSession => _net.Role == Role.Client && SessionActive;

        /// <summary>The item this player holds: the one in its pointer's hand, or null.</summary>
        internal ShipItem LocalHeldItem
        {
            get
            {
                if (_pointer == null) _pointer = Object.FindObjectOfType<GoPointer>();
                return _pointer != null ? _pointer.GetHeldItem() as ShipItem : null;
            }
        }

        /// <summary>
        /// This player has something in hand: any pickupable in its pointer's hand (not only a
        /// ShipItem), or in either VR hand.
        /// </summary>
        internal bool HasLocalHeldPickupable
        {
            get
            {
                if (_pointer == null) _pointer = Object.FindObjectOfType<GoPointer>();
                return (_pointer != null && _pointer.GetHeldItem() != null) || HelmVRCompat.HoldingPointer() != null;
            }
        }

        /// <summary>The item is the output of a chop here that waits for the host's result.</summary>
        internal bool IsPendingChopOutput(ShipItem item) => item != null && _pendingChopOutputs.Contains(item);

        /// <summary>The item is being turned into another by an operation that waits for the host's result.</summary>
        internal bool IsPendingConversionTarget(ShipItem item) => item != null && _pendingConversionTargets.Contains(item);

        /// <summary>
        /// Fills <paramref name="into"/> (cleared first) with the world's loose items: active, in
        /// nobody's hand, not nailed down, and not stowed in a stove, a box or an inventory slot.
        /// </summary>
        internal void CollectLoose(List<ShipItem> into)
        {
            ShipItemRegistry.Snapshot(into);
            into.RemoveAll(_notLoose);
        }

        /// <summary>
        /// Another player holds the item (the player <paramref name="actor"/>, unless it is 0), as
        /// the host's states say.
        /// </summary>
        internal bool HeldByRemotePlayer(ShipItem item, uint actor = 0)
        {
            if (item == null || !_holders.TryGetValue(IdOf(item), out uint holder)) return false;
            return holder != _net.MyNetId && (actor == 0 || holder == actor);
        }

        /// <summary>The item the player <paramref name="netId"/> holds, as the host's states say, or null.</summary>
        internal ShipItem HeldItemOf(uint netId)
        {
            if (netId == 0) return null;
            foreach (KeyValuePair<int, uint> pair in _holders)
                if (pair.Value == netId) return FindByInstanceId(pair.Key);
            return null;
        }

        /// <summary>The item of this world with that instance id, or null.</summary>
        internal ShipItem FindByInstanceId(int instanceId)
        {
            if (instanceId == 0) return null;
            if (_byId.TryGetValue(instanceId, out ShipItem item) && item != null && IdOf(item) == instanceId) return item;
            // A miss rebuilds the index at most once a frame, so unknown ids cost one scan.
            if (_indexedFrame == Time.frameCount) return null;
            Reindex();
            return _byId.TryGetValue(instanceId, out item) ? item : null;
        }

        /// <summary>
        /// Game code changed an item's state. The host sends it at once, unless it is exactly what
        /// was sent last. On a guest this does nothing: a guest's item changes go to the host as
        /// requests, and its items change when the host's state comes back.
        /// </summary>
        internal void NotifyItemStateChanged(ShipItem item, string reason)
        {
            if (item == null || !IsHostSession) return;
            int id = IdOf(item);
            if (id == 0) return;
            Capture(item, id, _scratch);
            if (_sent.TryGetValue(id, out ItemStateMsg sent) && ItemSemanticState.Equal(sent, _scratch)) return;
            Send(id);
        }

        /// <summary>Host: sends the item's state as it is now, changed or not (the answer to a guest's request).</summary>
        internal void BroadcastCurrentState(int instanceId)
        {
            if (!IsHostSession) return;
            ShipItem item = FindByInstanceId(instanceId);
            if (item == null) return;
            Capture(item, instanceId, _scratch);
            Send(instanceId);
        }

        /// <summary>Guest: puts the host's state on this world's copy of the item.</summary>
        internal void Receive(ItemStateMsg msg, NetPeer peer)
        {
            if (ReceiveGuestHammock(msg, peer)) return;
            if (_net.Role != Role.Client || !_net.IsHostPeer(peer)) return;
            if (HoldForOperation(msg, peer)) return;
            ShipItem item = FindByInstanceId(msg.InstanceId);
            // An item this world lacks, or another kind under the same id, is left alone; the
            // host's made and removed items come on their own (ReceiveMade, ReceiveOperationResult).
            if (item == null || PrefabOf(item) != msg.PrefabIndex) return;
            if (IsClientAuthored(item)) return;
            RecordHolder(msg.InstanceId, msg.HolderNetId);
            TakeValues(item, msg);
            ApplyExtras(item, msg.Extras);
            ApplyHammock(item, msg);
            // A Sailor's Keepsakes lamp post stands as high as its amount now says.
            SailorsKeepsakesCompat.OnScalarStateApplied(item);
        }

        /// <summary>Each frame: the host sends the items that changed and greets new ready guests.</summary>
        internal void Tick()
        {
            TickOperations();
            TickTrades();
            if (SessionActive) HangingHammocksCompat.RetryPending(this);
            if (!IsHostSession)
            {
                // A guest keeps the holders from the host's states while its session lasts.
                if (_sent.Count > 0 || _greeted.Count > 0 || ((_holders.Count > 0 || _playback.Count > 0) && !IsClientSession)) Clear();
                if (!IsClientSession) return;
                _retiring.RemoveAll(_retiredNow);
                TickMotion();
                return;
            }
            TickMotion();
            float now = Time.unscaledTime;
            if (now < _nextScan) return;
            _nextScan = now + ScanInterval;
            Scan();
            if (_rosterChanged)
            {
                _rosterChanged = false;
                Greet();
            }
        }

        /// <summary>Forgets what was sent and to whom, as a session or a world ends.</summary>
        internal void Clear()
        {
            _sent.Clear();
            _greeted.Clear();
            _holders.Clear();
            _pendingChopOutputs.Clear();
            _pendingConversionTargets.Clear();
            _shared.Clear();
            _destroyed.Clear();
            _retired.Clear();
            _retiring.Clear();
            _scanned = false;
            ClearClientAuthored();
            _byId.Clear();
            _indexedFrame = -1;
            _rosterChanged = true;
            ClearMotion();
            ClearOperations();
            _tombstones.Clear();
        }

        /// <summary>
        /// Host: the items destroyed since go from the guests' worlds, those made since are made
        /// there, and every item is compared with its last sent state and sent when it moved on.
        /// </summary>
        private void Scan()
        {
            Reindex();
            if (_destroyed.Count > 0)
            {
                _net.Broadcast(new ItemOperationResultMsg { Consumed = _destroyed.ToArray() }, DeliveryMethod.ReliableOrdered);
                // The game may give a removed item's id to the next one it makes, a new item.
                foreach (int id in _destroyed) _shared.Remove(id);
                _destroyed.Clear();
            }
            foreach (KeyValuePair<int, ShipItem> pair in _byId)
            {
                Capture(pair.Value, pair.Key, _scratch);
                if (!_shared.Contains(pair.Key, _scratch.PrefabIndex))
                {
                    _shared.Add(pair.Key, _scratch.PrefabIndex);
                    if (_scanned) _net.Broadcast(Made(pair.Value, pair.Key), DeliveryMethod.ReliableOrdered);
                }
                // Settled allows for values that drift as time passes (heat, spoiling, lamp oil).
                if (_sent.TryGetValue(pair.Key, out ItemStateMsg sent) && ItemSemanticState.Settled(sent, _scratch)) continue;
                Send(pair.Key);
            }
            _gone.Clear();
            foreach (int id in _sent.Keys)
                if (!_byId.ContainsKey(id)) _gone.Add(id);
            foreach (int id in _gone) _sent.Remove(id);
            Tombstone(_gone);
            _scanned = true;
        }

        /// <summary>
        /// Host: a guest that has just become ready loaded the world as it was saved for it; every
        /// item's state brings it up to date with what changed since.
        /// </summary>
        private void Greet()
        {
            uint[] ready = _net.ReadyClientIds(ModFeatures.None);
            _greeted.IntersectWith(ready);
            foreach (uint netId in ready)
            {
                if (!_greeted.Add(netId)) continue;
                foreach (ItemStateMsg state in _sent.Values)
                    _net.SendToPlayer(netId, state, DeliveryMethod.ReliableOrdered);
            }
        }

        /// <summary>Sends the scratch state of the item to the ready guests and keeps it as the item's sent state.</summary>
        private void Send(int instanceId)
        {
            _net.Broadcast(_scratch, DeliveryMethod.ReliableOrdered);
            RecordHolder(instanceId, _scratch.HolderNetId);
            _sent.TryGetValue(instanceId, out ItemStateMsg previous);
            _sent[instanceId] = _scratch;
            _scratch = previous ?? new ItemStateMsg();
        }

        private void Reindex()
        {
            _indexedFrame = Time.frameCount;
            // An indexed item now equal to null was destroyed (an inactive one, stowed, is not).
            if (IsHostSession)
                foreach (KeyValuePair<int, ShipItem> pair in _byId)
                    if (pair.Value == null) _destroyed.Add(pair.Key);
            _byId.Clear();
            ShipItemRegistry.Snapshot(_items);
            foreach (ShipItem item in _items)
            {
                int id = IdOf(item);
                if (id != 0) _byId[id] = item;
            }
            _items.Clear();
        }

        /// <summary>The state's amount, health, sold and nailed put on the item.</summary>
        private static void TakeValues(ShipItem item, ItemStateMsg state)
        {
            item.amount = state.Amount;
            item.health = state.Health;
            item.sold = state.Sold;
            item.nailed = state.Nailed;
        }

        /// <summary>
        /// The item's state as the message carries it. Its holder is this player when it is in this
        /// player's hand, else the guest whose pick up reached the host. The world's items have no
        /// slot, light, crate or details state yet, so those stay at their defaults.
        /// </summary>
        private void Capture(ShipItem item, int instanceId, ItemStateMsg state)
        {
            state.InstanceId = instanceId;
            state.PrefabIndex = PrefabOf(item);
            state.HolderNetId = item == LocalHeldItem ? _net.MyNetId : RemoteHolderOf(instanceId);
            state.Amount = item.amount;
            state.Health = item.health;
            state.Sold = item.sold;
            state.Nailed = item.nailed;
            state.Extras = CaptureExtras(item);
            CaptureHammock(item, state);
        }

        private void RecordHolder(int instanceId, uint holder)
        {
            if (holder != 0) _holders[instanceId] = holder;
            else _holders.Remove(instanceId);
        }

        /// <summary>Loose: in nobody's hand, not nailed down, not in a stove, a box or an inventory slot.</summary>
        private bool IsLoose(ShipItem item)
        {
            if (item == null || item.held != null || item.nailed || HeldByRemotePlayer(item)) return false;
            ItemRigidbody body = item.itemRigidbodyC;
            return body == null || (!body.inStove && body.GetCurrentBox() == null && body.GetCurrentInventorySlot() == null);
        }

        private static int IdOf(ShipItem item)
        {
            SaveablePrefab saveable = item.GetComponent<SaveablePrefab>();
            return saveable != null ? saveable.instanceId : 0;
        }

        private static int PrefabOf(ShipItem item)
        {
            SaveablePrefab saveable = item.GetComponent<SaveablePrefab>();
            return saveable != null ? saveable.prefabIndex : -1;
        }
    }
}
