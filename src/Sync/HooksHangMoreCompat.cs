/*
 * Mirrors item-on-hook attachments from a separately loaded hook plugin across co-op peers. Init
 * finds the plugin through the chainloader and resolves its members by reflection. ApplyPatches
 * then turns local AttachItem and DetachItem calls into HookAttachmentMsg packets.
 * OnRemoteAttachment applies incoming detaches at once. It applies incoming attaches when the item
 * and hook are present and free, and otherwise queues them in _pending for Tick to retry. The host
 * relays what it receives and replays every live attachment to a joining peer. The _applying flag
 * silences the patches while this class calls into the plugin itself, so remote changes are not
 * echoed back out.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SailwindCoop.Sync
{
    public static class HooksHangMoreCompat
    {
        public const string Guid = "com.hookauthor.hookshangmore";
        const string AssemblyName = "HooksHangMore";
        /// <summary>
        /// Seconds of unscaled time between retries of queued attaches.
        /// </summary>
        const float PendingPollInterval = 0.25f;
        /// <summary>
        /// Unscaled seconds after which a queued attach is dropped with a warning.
        /// </summary>
        const float PendingTimeout = 15f;

        static Type _holderType, _attachableType;
        static MethodInfo _attachItem, _detachItem;
        static PropertyInfo _attachedItem, _holder, _attachedItems;
        /// <summary>
        /// True while this class itself is invoking the plugin's attach or detach, so its own
        /// patches ignore those calls.
        /// </summary>
        static bool _applying;
        // A delayed hang from one host is outdated as soon as that host sends a newer
        // connection state for the same hook.
        static readonly Dictionary<string, PendingAttach> _pending =
            new Dictionary<string, PendingAttach>();
        /// <summary>
        /// Keys to remove after iterating _pending, since the dictionary cannot be changed while it
        /// is being enumerated.
        /// </summary>
        static readonly List<string> _pendingScratch = new List<string>();
        static float _nextPendingPoll;

        public static bool IsInstalled { get; private set; }
        public static bool SyncEnabled { get; private set; }

        static CoopNet Net { get { return CoopBehaviour.Instance?.Net; } }
        static bool Host { get { return Net?.Role == Role.Host; } }
        /// <summary>
        /// Sync runs only in co-op with members resolved, and on a client only when the host
        /// advertises the HooksHangMore feature.
        /// </summary>
        static bool Active
        {
            get
            {
                return SyncEnabled && (CoopBehaviour.Instance?.PlayingCoop ?? false) &&
                    (Host || (Net.HostModFeatures & ModFeatures.HooksHangMore) != 0);
            }
        }

        /// <summary>
        /// Clears both flags first, so a later call with the plugin absent or changed leaves sync
        /// off.
        /// </summary>
        public static void Init()
        {
            IsInstalled = false;
            SyncEnabled = false;
            try
            {
                PluginInfo info;
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out info) || info == null)
                {
                    Plugin.Logger.LogInfo("[HHMCompat] HooksHangMore not installed.");
                    return;
                }
                IsInstalled = true;
                string version = info.Metadata.Version.ToString();
                // Without a plugin instance, falls back to the first loaded assembly with the
                // plugin's assembly name.
                Assembly assembly = info.Instance != null ? info.Instance.GetType().Assembly
                    : AppDomain.CurrentDomain.GetAssemblies()
                        .FirstOrDefault(a => a.GetName().Name == AssemblyName);
                _holderType = assembly?.GetType("HooksHangMore.AttachableItemHolder");
                _attachableType = assembly?.GetType("HooksHangMore.AttachableItem");
                Type plugin = assembly?.GetType("HooksHangMore.HHM_Plugin");
                _attachItem = _holderType != null ? AccessTools.Method(_holderType,
                    "AttachItem", new[] { typeof(PickupableItem) }) : null;
                _detachItem = _holderType != null ? AccessTools.Method(_holderType,
                    "DetachItem") : null;
                _attachedItem = _holderType != null ? AccessTools.Property(_holderType,
                    "AttachedItem") : null;
                _holder = _attachableType != null ? AccessTools.Property(_attachableType,
                    "Holder") : null;
                _attachedItems = plugin != null ? AccessTools.Property(plugin,
                    "AttachedItems") : null;
                // Sync needs all five members. Any one missing disables it with a warning rather
                // than running half-bound.
                SyncEnabled = _attachItem != null && _detachItem != null && _attachedItem != null
                    && _holder != null && _attachedItems != null;
                if (SyncEnabled)
                {
                    Plugin.Logger.LogInfo("[HHMCompat] HooksHangMore v" + version +
                        " detected; hook sync enabled.");
                }
                else
                {
                    Plugin.Logger.LogWarning("[HHMCompat] HooksHangMore v" + version +
                        " detected, but its members did not resolve. Hook sync disabled, so items " +
                        "on its hooks will not show for crewmates. Check for a Sailwind Co-op update.");
                }
            }
            catch (Exception error)
            {
                SyncEnabled = false;
                Plugin.Logger.LogWarning("[HHMCompat] Detection threw. Hook sync disabled. " +
                    error);
            }
        }

        /// <summary>
        /// Patching happens only after Init enabled sync. If a patch throws, sync is turned off,
        /// and any patch already applied then does nothing because Active is false.
        /// </summary>
        public static void ApplyPatches(Harmony harmony)
        {
            if (!SyncEnabled) return;
            try
            {
                harmony.Patch(_attachItem, postfix: new HarmonyMethod(typeof(HooksHangMoreCompat),
                    "AttachPostfix"));
                harmony.Patch(_detachItem, prefix: new HarmonyMethod(typeof(HooksHangMoreCompat),
                    "DetachPrefix"));
            }
            catch (Exception error)
            {
                SyncEnabled = false;
                Plugin.Logger.LogWarning("[HHMCompat] Patching threw. Hook sync disabled. " +
                    error);
            }
        }
        /// <summary>
        /// Drops queued attaches and clears the applying flag, for example between sessions.
        /// </summary>
        public static void Reset() { _pending.Clear(); _applying = false; }

        static void AttachPostfix(Component __instance, PickupableItem item)
        {
            // Checked here to skip the guarded call entirely when sync is off. The core method
            // checks again, along with _applying.
            if (!Active)
                return;
            PatchGuard.Run(() => AttachPostfixCore(__instance, item), Report);
        }

        static void AttachPostfixCore(Component __instance, PickupableItem item)
        {
            if (!Active || _applying)
                return;
            // Only an attach of an item whose held field is set is broadcast.
            if (item == null || item.held == null) return;
            Send(__instance, item, true);
        }

        static void DetachPrefix(Component __instance)
        {
            if (!Active)
                return;
            PatchGuard.Run(() => DetachPrefixCore(__instance), Report);
        }

        static void DetachPrefixCore(Component __instance)
        {
            if (!Active || _applying)
                return;
            // Running as a prefix reads AttachedItem as it is before DetachItem executes.
            var item = _attachedItem.GetValue(__instance, null) as PickupableItem;
            if (item == null) return;
            var hanging = __instance.GetComponent<ShipItem>();
            // Sent only when either the hung item or the hook's own ShipItem has its held field
            // set.
            if (item.held == null && (hanging == null || hanging.held == null)) return;
            Send(__instance, item, false);
        }

        static void Send(Component holder, PickupableItem item, bool attached)
        {
            HookAttachmentMsg packet;
            if (!TryDescribe(holder, item, attached, out packet))
                return;
            // A local change outranks any queued remote attach for the same item or hook, so that
            // queued attach is dropped before sending.
            SupersedePending(packet);
            Send(packet);
        }

        // Identify either end of the connection without changing game behavior.
        // Unsynchronized items are deliberately left outside this table.
        static bool TryDescribe(Component holder, PickupableItem item, bool attached,
            out HookAttachmentMsg packet)
        {
            // The hook must be a ShipItem with a shared identity. An anchor is named by the boat
            // it belongs to through AnchorSync. Any other item must be a ShipItem with a shared
            // identity, and anything else yields false and sends nothing.
            packet = new HookAttachmentMsg { Attached = attached };
            var items = ItemSync.Instance;
            var hook = holder != null ? holder.GetComponent<ShipItem>() : null;
            if (items == null || hook == null || !items.TrySharedIdentity(
                    hook, out packet.HookId, out packet.HookPrefab)) return false;
            var anchor = item as Anchor;
            if (anchor != null)
            {
                packet.Kind = HookAttachmentKind.Anchor;
                return AnchorSync.Instance.TryGetAttachmentBoat(anchor, out packet.BoatIndex);
            }
            var hung = item as ShipItem;
            return hung != null && items.TrySharedIdentity(hung, out packet.ItemId,
                out packet.ItemPrefab);
        }

        /// <summary>
        /// The host passes the original sender as except when relaying, so a packet is not echoed
        /// back to its source.
        /// </summary>
        static void Send(HookAttachmentMsg packet, LiteNetLib.NetPeer except = null)
        {
            Net.SendMod(packet, ModFeatures.HooksHangMore, DeliveryMethod.ReliableOrdered,
                except);
        }

        /// <summary>
        /// Host-only, and only to peers advertising the feature. ClearAll goes first so the peer
        /// drops whatever it had, then one attach per entry of the plugin's table (keys are items,
        /// values are holders). Entries that cannot be described are skipped.
        /// </summary>
        public static void ResyncTo(LiteNetLib.NetPeer peer)
        {
            if (!Active || !Host || (Net.FeaturesOf(peer) & ModFeatures.HooksHangMore) == 0)
                return;
            peer.Send(new HookAttachmentMsg { Kind = HookAttachmentKind.ClearAll },
                DeliveryMethod.ReliableOrdered);
            // Only live spatial state is true here. Undiscovered, boxed, or carried
            // attachments remain in their independent item/anchor lifecycles.
            IDictionary attached = AttachedDictionary();
            if (attached == null) return;
            foreach (DictionaryEntry entry in attached)
            {
                HookAttachmentMsg packet;
                if (TryDescribe(entry.Value as Component, entry.Key as PickupableItem,
                        true, out packet))
                    peer.Send(packet, DeliveryMethod.ReliableOrdered);
            }
        }

        public static void OnRemoteAttachment(HookAttachmentMsg packet, LiteNetLib.NetPeer sender)
        {
            if (!Active) return;
            // The host ignores packets from peers that do not advertise the feature.
            if (Host && (Net.FeaturesOf(sender) & ModFeatures.HooksHangMore) == 0) return;
            if (packet.Kind == HookAttachmentKind.ClearAll)
            {
                // Only clients obey ClearAll; the host's table is authoritative.
                if (Host) return;
                _pending.Clear();
                DetachEverything();
                return;
            }
            string key = PendingKey(packet);
            SupersedePending(packet);
            if (!packet.Attached)
            {
                var item = Resolve(packet);
                var hook = ItemSync.Instance?.FindSharedItem(packet.HookId, packet.HookPrefab);
                var holder = hook != null ? hook.GetComponent(_holderType) : null;
                var attachedItems = AttachedDictionary();
                // Never evict a different hook's attachment because of a stale or
                // forged packet for the item's last known hook.
                if (item != null && holder != null && attachedItems != null &&
                    attachedItems[item] == holder) DetachLocally(item);
                if (Host) Send(packet, sender);
                return;
            }
            // Once applied, the host relays the packet to every other peer. If it is not
            // applicable yet, it is queued below.
            if (TryApply(packet))
            {
                if (Host) Send(packet, sender);
                return;
            }
            // Keyed by item or anchor, so a newer attach for the same item replaces an older
            // queued one.
            _pending[key] = new PendingAttach
            {
                Packet = packet,
                Sender = sender,
                Time = Time.unscaledTime
            };
        }

        /// <summary>
        /// Runs at most every PendingPollInterval seconds. With a poll at 10.0, the next runs at or
        /// after 10.25. An entry queued at 100 is dropped after 115, and each entry that applies in
        /// time is relayed by the host and removed.
        /// </summary>
        public static void Tick()
        {
            if (!Active) return;
            if (_pending.Count == 0 || Time.unscaledTime < _nextPendingPoll) return;
            _nextPendingPoll = Time.unscaledTime + PendingPollInterval;
            _pendingScratch.Clear();
            foreach (var entry in _pending)
            {
                if (Time.unscaledTime - entry.Value.Time > PendingTimeout)
                {
                    Plugin.Logger.LogWarning("[HHMCompat] Gave up hanging " + entry.Key +
                        " on hook " + entry.Value.Packet.HookId);
                    _pendingScratch.Add(entry.Key);
                }
                else if (TryApply(entry.Value.Packet))
                {
                    if (Host) Send(entry.Value.Packet, entry.Value.Sender);
                    _pendingScratch.Add(entry.Key);
                }
            }
            foreach (string key in _pendingScratch) _pending.Remove(key);
            _pendingScratch.Clear();
        }

        /// <summary>
        /// Refuses while the item is carried or held, while an anchor is carried, or when a remote
        /// player holds the ship item. It also refuses when the hook, the attachable component or
        /// the plugin table is missing. Already being on this holder counts as success, so retries
        /// and relays stay idempotent.
        /// </summary>
        static bool TryApply(HookAttachmentMsg packet)
        {
            var item = Resolve(packet);
            if (item == null) return false;
            var anchor = item as Anchor;
            if (anchor != null)
            {
                if (AnchorSync.Instance.IsCarried(anchor)) return false;
            }
            else
            {
                var hanging = item as ShipItem;
                if (hanging != null && ItemSync.Instance?.HeldByRemotePlayer(hanging) == true)
                    return false;
            }
            if (item.held != null) return false;
            var hook = ItemSync.Instance?.FindSharedItem(packet.HookId, packet.HookPrefab);
            var holder = hook != null ? hook.GetComponent(_holderType) : null;
            var attachable = item.GetComponent(_attachableType);
            if (holder == null || attachable == null) return false;
            var attachedItems = AttachedDictionary();
            if (attachedItems == null) return false;
            if (attachedItems[item] == holder) return true;
            // Set before invoking the plugin so the attach and detach patches this triggers do not
            // send packets of their own.
            _applying = true;
            try
            {
                // The item leaves any previous hook first, then any other item occupying the
                // target holder is taken off. Only after that is AttachItem called and the
                // attachable's Holder set to match.
                DetachLocally(item);
                var other = _attachedItem.GetValue(holder, null) as PickupableItem;
                // A db/game state mismatch must not leak a ghost to another hook.
                if (other != null) DetachLocally(other);
                _attachItem.Invoke(holder, new object[] { item });
                _holder.SetValue(attachable, holder, null);
            }
            catch (Exception error)
            {
                Plugin.Logger.LogWarning("[HHMCompat] Could not hang " + item.name +
                    " on hook " + packet.HookId + ": " + error.Message);
                // The finally block still clears _applying after this return.
                return false;
            }
            finally { _applying = false; }
            return true;
        }

        /// <summary>
        /// Saves and restores the previous _applying value instead of clearing it, because TryApply
        /// calls this while already applying and must stay silenced afterwards. Items with no
        /// holder in the table are ignored, and a plugin exception is logged.
        /// </summary>
        static void DetachLocally(PickupableItem item)
        {
            var attachedItems = AttachedDictionary();
            var holder = attachedItems != null ? attachedItems[item] : null;
            if (holder == null) return;
            var prior = _applying;
            _applying = true;
            try { _detachItem.Invoke(holder, null); }
            catch (Exception error)
            {
                Plugin.Logger.LogWarning("[HHMCompat] Could not take " + item.name +
                    " off its hook: " + error.Message);
            }
            finally { _applying = prior; }
        }

        static void DetachEverything()
        {
            IDictionary attached = AttachedDictionary();
            if (attached == null) return;
            // Keys are copied to a list first so the detaches can change the table without
            // breaking the loop.
            foreach (PickupableItem item in attached.Keys.Cast<PickupableItem>().ToList())
                if (item != null) DetachLocally(item);
        }

        /// <summary>
        /// Anchors are found by boat index, other items by shared id and prefab. Either lookup
        /// yields null when the manager or the object is missing.
        /// </summary>
        static PickupableItem Resolve(HookAttachmentMsg packet)
        {
            return packet.Kind == HookAttachmentKind.Anchor ?
                (PickupableItem)AnchorSync.Instance?.GetAttachmentAnchor(packet.BoatIndex) :
                ItemSync.Instance?.FindSharedItem(packet.ItemId, packet.ItemPrefab);
        }

        /// <summary>
        /// False outside active sync and on any reflection failure.
        /// </summary>
        internal static bool IsAttached(PickupableItem item)
        {
            if (!Active || item == null) return false;
            try
            {
                var attached = AttachedDictionary();
                return attached != null && attached.Contains(item);
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Report, error);
                return false;
            }
        }

        static void Report(Exception error)
        {
            Plugin.Logger.LogWarning("[HHMCompat] " + error.Message);
        }

        /// <summary>
        /// AttachedItems is a static property. The cast throws if it does not return an
        /// IDictionary, and callers above catch or propagate that.
        /// </summary>
        static IDictionary AttachedDictionary()
        {
            return (IDictionary)_attachedItems.GetValue(null, null);
        }

        // Structural hook details supersede one another; nothing here looks up or
        // serializes a hung item by its human-readable name.
        static string PendingKey(HookAttachmentMsg packet)
        {
            // One key per attached object, such as "item 42" or "anchor of 3", so queued attaches
            // for the same object replace one another.
            return packet.Kind == HookAttachmentKind.Anchor
                ? ("anchor of " + packet.BoatIndex) : ("item " + packet.ItemId);
        }

        /// <summary>
        /// An attach removes any queued entry for the same item and every queued entry aimed at the
        /// same hook, since a hook holds one item. A detach removes the item's queued entry only
        /// when that entry targets the same hook.
        /// </summary>
        static void SupersedePending(HookAttachmentMsg packet)
        {
            var key = PendingKey(packet);
            if (packet.Attached)
            {
                _pending.Remove(key);
                foreach (var other in _pending
                    .Where(e => SameHook(e.Value.Packet, packet)).Select(e => e.Key).ToArray())
                    _pending.Remove(other);
            }
            else
            {
                PendingAttach pending;
                if (_pending.TryGetValue(key, out pending) &&
                    SameHook(pending.Packet, packet)) _pending.Remove(key);
            }
        }

        /// <summary>
        /// Hooks match only when both shared id and prefab are equal.
        /// </summary>
        static bool SameHook(HookAttachmentMsg a, HookAttachmentMsg b)
        {
            return a.HookId == b.HookId && a.HookPrefab == b.HookPrefab;
        }

        /// <summary>
        /// A queued remote attach: Sender lets the host skip the originator when relaying, and Time
        /// (unscaled) drives the timeout.
        /// </summary>
        class PendingAttach
        {
            public HookAttachmentMsg Packet;
            public LiteNetLib.NetPeer Sender;
            public float Time;
        }
    }
}
