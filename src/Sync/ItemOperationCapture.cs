using System;
using System.Collections.Generic;
using SailwindCoop.Net;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// One item operation, from before it runs to after it: the states of the items it may change,
    /// taken as it begins, and what became of them as it ends (Dispose). On a guest the operation is
    /// the player's own use of shared items: it shows here at once, and its changes go to the host
    /// as a request, which the host's answer settles. On the host it is an operation run for a
    /// player: the items it changed, and those it made, go out to everyone as they are after it.
    /// </summary>
    internal sealed class ItemOperationCapture : IDisposable
    {
        /// <summary>
        /// The items' states before the operation, by item. An item that is not shared (it has no
        /// instance id) is not here, as nobody else could be told about it.
        /// </summary>
        internal readonly Dictionary<ShipItem, ItemStateMsg> Before = new Dictionary<ShipItem, ItemStateMsg>();

        private readonly ItemSync _items;
        private readonly string _label;
        private readonly bool _onHost;
        /// <summary>Host: the ids of the world's items before an operation that makes items; else null.</summary>
        private readonly HashSet<int> _existing;
        private readonly List<ShipItem> _scratch = new List<ShipItem>();
        private bool _ended;

        private ItemOperationCapture(ItemSync items, string label, bool onHost, bool makesItems)
        {
            _items = items;
            _label = label;
            _onHost = onHost;
            if (makesItems && onHost) _existing = new HashSet<int>();
        }

        /// <summary>
        /// Starts an operation on <paramref name="target"/> and <paramref name="other"/> (either may
        /// be null), or returns null when this game has no part in it: no shared world is played
        /// here, or this game is on the other side (<paramref name="onHost"/>: the host runs it for a
        /// player; else a guest's player does it), or a guest is applying what another did.
        /// </summary>
        /// <param name="label">What the operation is; the host's item states go out with it as their reason.</param>
        /// <param name="makesItems">
        /// The operation may make items: the host sends those it finds after it. A guest's made
        /// items stay its own.
        /// </param>
        /// <param name="onHost">The host runs the operation; false for a guest's own action.</param>
        /// <param name="namedOnly">
        /// Only the named items can change. Otherwise every shared item is captured, as the
        /// operation reaches items it does not name (one it uses up, say).
        /// </param>
        internal static ItemOperationCapture Begin(string label, bool makesItems, bool onHost, ShipItem target,
            ShipItem other, bool namedOnly)
        {
            ItemSync items = ItemSync.Instance;
            if (items == null) return null;
            if (onHost ? !items.IsHostSession : (!items.IsReadyClientSession || InteractionContext.Suppressed)) return null;
            var capture = new ItemOperationCapture(items, label, onHost, makesItems);
            if (namedOnly)
            {
                capture.Include(target);
                capture.Include(other);
            }
            else
            {
                ShipItemRegistry.Snapshot(capture._scratch);
                foreach (ShipItem item in capture._scratch) capture.Include(item);
                capture._scratch.Clear();
            }
            if (capture._existing != null)
            {
                ShipItemRegistry.Snapshot(capture._scratch);
                foreach (ShipItem item in capture._scratch)
                {
                    int id = items.SharedIdOf(item);
                    if (id != 0) capture._existing.Add(id);
                }
                capture._scratch.Clear();
            }
            return capture;
        }

        /// <summary>Adds the item's state as it is now, once; false when the item is not shared.</summary>
        internal bool Include(ShipItem item)
        {
            if (item == null) return false;
            if (Before.ContainsKey(item)) return true;
            var state = new ItemStateMsg();
            if (!_items.TryCaptureShared(item, state)) return false;
            Before.Add(item, state);
            return true;
        }

        /// <summary>The operation has run: a guest asks the host for its changes, the host sends them.</summary>
        public void Dispose()
        {
            if (_ended) return;
            _ended = true;
            if (_onHost) Publish();
            else Request();
        }

        private void Publish()
        {
            foreach (ShipItem item in Before.Keys)
                // An item the operation used up is gone; the host's scan lets go of it.
                if (item != null) _items.NotifyItemStateChanged(item, _label);
            if (_existing == null) return;
            ShipItemRegistry.Snapshot(_scratch);
            foreach (ShipItem item in _scratch)
            {
                int id = _items.SharedIdOf(item);
                if (id != 0 && !_existing.Contains(id)) _items.BroadcastCurrentState(id);
            }
            _scratch.Clear();
        }

        private void Request()
        {
            var changes = new List<ItemOperationChange>();
            var after = new ItemStateMsg();
            foreach (KeyValuePair<ShipItem, ItemStateMsg> pair in Before)
            {
                // An item used up here is not asked for: removing items is the host's to do.
                if (pair.Key == null || !_items.TryCaptureShared(pair.Key, after)) continue;
                ItemOperationChange change = ItemOperationChange.Between(pair.Value, after);
                if (change.Fields != 0) changes.Add(change);
            }
            if (changes.Count > 0) _items.RequestOperation(new ItemOperationRequestMsg { Changes = changes.ToArray() });
        }
    }
}
