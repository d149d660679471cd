/*
 * Connects the Hanging Hammocks plugin's hanger component to co-op item sync. Install finds the
 * plugin in the BepInEx chainloader, resolves its members by reflection and patches five of them
 * with Harmony. A bed's hung state is a string in GameState.modData, keyed by a prefix plus the
 * bed's saveable instance id. Capture reads that string, Apply queues a received state in Pending,
 * and RetryPending writes queued states back once the bed can take them. Postfixes on save and
 * unhang publish local changes to ItemSync, and prefixes hold back Update and support checks for
 * items simulated by the other side.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync
{
    internal static class HangingHammocksCompat
    {
        /// <summary>
        /// Key looked up in Chainloader.PluginInfos; when the plugin or its instance is absent,
        /// Install returns and Ready stays false.
        /// </summary>
        internal const string Guid = "hammockmaker.sailwind.hanginghammock";
        private static Type _hanger;
        private static PropertyInfo _hung;
        private static FieldInfo _item;
        private static FieldInfo _supportDeadline;
        private static MethodInfo _ensureTwin;
        private static MethodInfo _restore;
        private static MethodInfo _unhang;
        /// <summary>
        /// Read from a const field's raw value, then joined with a save instance id in SaveKey.
        /// </summary>
        private static string _keyPrefix;
        /// <summary>
        /// Becomes true only after every member resolves and all five patches are applied; every
        /// entry point and patch checks it first.
        /// </summary>
        internal static bool Ready { get; private set; }
        /// <summary>
        /// Latest received state per bed, overwritten by each Apply, removed once applied, and
        /// dropped by Publish when the local side changes that bed.
        /// </summary>
        private static readonly Dictionary<ShipItem, string> Pending = new Dictionary<ShipItem, string>();
        /// <summary>
        /// Scratch copy of Pending's keys, so RetryPending can remove entries while it iterates.
        /// </summary>
        private static readonly List<ShipItem> PendingItems = new List<ShipItem>();
        private static CoopLog.Repeat _faults;

        internal static void Install(Harmony harmony)
        {
            // Reset first, so a throw further down leaves the compat inactive.
            Ready = false;
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null)
                return;
            var assembly = info.Instance.GetType().Assembly;
            // The true argument makes a missing type throw here instead of returning null.
            _hanger = assembly.GetType("HangingHammock.HammockHanger", true);
            _hung = AccessTools.DeclaredProperty(_hanger, "IsHung");
            _item = AccessTools.DeclaredField(_hanger, "item");
            _supportDeadline = AccessTools.DeclaredField(_hanger, "poleWaitUntil");
            _keyPrefix = AccessTools.DeclaredField(_hanger, "KeyPrefix")?.GetRawConstantValue() as string;
            _ensureTwin = AccessTools.DeclaredMethod(_hanger, "EnsureTwin", Type.EmptyTypes);
            _restore = AccessTools.DeclaredMethod(_hanger, "TryRestore", Type.EmptyTypes);
            _unhang = AccessTools.DeclaredMethod(_hanger, "Unhang", Type.EmptyTypes);
            var save = AccessTools.DeclaredMethod(_hanger, "Save", Type.EmptyTypes);
            var update = AccessTools.DeclaredMethod(_hanger, "Update", Type.EmptyTypes);
            var polesHold = AccessTools.DeclaredMethod(_hanger, "PoleHolds", Type.EmptyTypes);
            var freePolesHold = AccessTools.DeclaredMethod(_hanger, "FreePolesHold", Type.EmptyTypes);
            // Every member must exist with the expected type before anything is patched, so a
            // mismatch throws with no patch applied.
            if (_hung?.PropertyType != typeof(bool) || _item == null || !typeof(ShipItem).IsAssignableFrom(_item.FieldType)
                || _supportDeadline?.FieldType != typeof(float) || string.IsNullOrEmpty(_keyPrefix)
                || _ensureTwin?.ReturnType != typeof(bool) || _restore == null || _unhang == null || save == null || update == null
                || polesHold?.ReturnType != typeof(bool) || freePolesHold?.ReturnType != typeof(bool))
                throw new MissingMemberException("Hanging Hammocks item geometry and support");
            // Save reports the bed as hung and Unhang reports it unhung; both support checks share
            // one prefix.
            harmony.Patch(save, postfix: Patch(nameof(PostSave)));
            harmony.Patch(_unhang, postfix: Patch(nameof(PostUnhang)));
            harmony.Patch(update, prefix: Patch(nameof(PreUpdate)));
            harmony.Patch(polesHold, prefix: Patch(nameof(PreCheckSupport)));
            harmony.Patch(freePolesHold, prefix: Patch(nameof(PreCheckSupport)));
            Ready = true;
            Plugin.Logger.LogInfo("[HangingHammocksCompat] Ready for Hanging Hammocks " + info.Metadata.Version);
        }

        private static HarmonyMethod Patch(string method) => new HarmonyMethod(typeof(HangingHammocksCompat), method);

        /// <summary>
        /// Returns false for non-beds, before Install succeeds, and on any reflection error.
        /// </summary>
        internal static bool IsHung(ShipItem item)
        {
            if (!Ready || !(item is ShipItemBed))
                return false;
            try
            {
                var hanger = item.GetComponent(_hanger);
                return hanger != null && (bool)_hung.GetValue(hanger);
            }
            catch { return false; }
        }

        /// <summary>
        /// Null means the state can't be captured: not ready, no hanger, no instance id, no
        /// modData, or a value over 512 characters. An empty string means not hung, whether from a
        /// missing or empty entry. A queued remote state is returned ahead of modData, so a bed
        /// still waiting to apply reports the state it is heading to.
        /// </summary>
        internal static string Capture(ShipItem item)
        {
            if (!Ready || !(item is ShipItemBed) || item.GetComponent(_hanger) == null)
                return null;
            if (Pending.TryGetValue(item, out var pending))
                return pending;
            var key = SaveKey(item);
            if (key == null || GameState.modData == null)
                return null;
            if (!GameState.modData.TryGetValue(key, out var value) || !(value?.Length > 0))
                return "";
            return value.Length > 512 ? null : value;
        }

        /// <summary>
        /// A null state is ignored, while an empty string is queued and later unhangs the bed.
        /// </summary>
        internal static void Apply(ShipItem item, string state)
        {
            if (!Ready || state == null || !(item is ShipItemBed) || item.GetComponent(_hanger) == null)
                return;
            Pending[item] = state;
        }

        /// <summary>
        /// Entries are removed when their bed has been destroyed or TryApply reports done; the rest
        /// wait for the next call.
        /// </summary>
        internal static void RetryPending(ItemSync items)
        {
            if (Pending.Count == 0)
                return;
            PendingItems.AddRange(Pending.Keys);
            try
            {
                foreach (var item in PendingItems)
                    if (item == null || TryApply(item, Pending[item], items))
                        Pending.Remove(item);
            }
            finally { PendingItems.Clear(); }
        }

        internal static void Clear() => Pending.Clear();

        /// <summary>
        /// Returns true when the entry can be dropped and false to retry later, including while the
        /// game is loading.
        /// </summary>
        private static bool TryApply(ShipItem item, string state, ItemSync items)
        {
            if (GameState.currentlyLoading)
                return false;
            try
            {
                var hanger = item.GetComponent(_hanger);
                var key = SaveKey(item);
                if (hanger == null || key == null)
                    return false;
                var wasHung = (bool)_hung.GetValue(hanger);
                // Empty state: unhang if needed, delete the modData entry, and finish.
                if (state.Length == 0)
                {
                    if (wasHung)
                        using (InteractionContext.Begin(InteractionSource.RemoteApply))
                            _unhang.Invoke(hanger, null);
                    GameState.modData?.Remove(key);
                    return true;
                }
                // Already hung with the same stored string, so there is nothing to redo.
                if (wasHung && GameState.modData != null && GameState.modData.TryGetValue(key, out var current) && current == state)
                    return true;
                // The bed must be unheld, nailed, posed by ItemSync, have a rigidbody, and
                // EnsureTwin must return true; otherwise the state stays queued.
                if (item.held != null || !item.nailed || !items.HammockPoseReady(item) || item.GetItemRigidbody() == null
                    || !(bool)_ensureTwin.Invoke(hanger, null))
                    return false;
                // The hammock is unhung first, then the state is stored in modData, created if
                // missing, before TryRestore runs, all under a RemoteApply context.
                using (InteractionContext.Begin(InteractionSource.RemoteApply))
                {
                    if (wasHung)
                        _unhang.Invoke(hanger, null);
                    (GameState.modData ?? (GameState.modData = new Dictionary<string, string>()))[key] = state;
                    _restore.Invoke(hanger, null);
                }
                // Done only if the hanger reports hung afterwards, so a failed restore is retried.
                return (bool)_hung.GetValue(hanger);
            }
            catch (Exception error) { Warn(error); return false; }
        }

        /// <summary>
        /// A missing SaveablePrefab or id 0 yields null; id 42 yields the prefix followed by "42".
        /// </summary>
        private static string SaveKey(ShipItem item)
        {
            var id = item.GetComponent<SaveablePrefab>()?.instanceId ?? 0;
            return id > 0 ? _keyPrefix + id : null;
        }

        private static void PostSave(Component __instance) => Publish(__instance, true);
        private static void PostUnhang(Component __instance) => Publish(__instance, false);

        /// <summary>
        /// Skipped when not ready, when InteractionContext is suppressed, without an active
        /// session, or during loading. The item must also be sold and not held remotely.
        /// </summary>
        private static void Publish(Component hanger, bool hung)
        {
            var sync = ItemSync.Instance;
            if (!Ready || InteractionContext.Suppressed || sync?.IsSessionActive != true || GameState.currentlyLoading)
                return;
            try
            {
                var item = _item.GetValue(hanger) as ShipItem;
                if (item == null || !item.sold || sync.IsRemoteHeld(item))
                    return;
                // The local change replaces any queued remote state for this bed.
                Pending.Remove(item);
                sync.NotifyHammockChanged(item, hung);
            }
            catch (Exception error) { Warn(error); }
        }

        /// <summary>
        /// Returning false skips the hanger's Update while the other side holds the item; on errors
        /// the original still runs.
        /// </summary>
        private static bool PreUpdate(Component __instance)
        {
            var sync = ItemSync.Instance;
            if (!Ready || sync?.IsSessionActive != true)
                return true;
            try { return !sync.IsRemoteHeld(_item.GetValue(__instance) as ShipItem); }
            catch (Exception error) { Warn(error); return true; }
        }

        /// <summary>
        /// Only in client sessions, for items ItemSync reports as remotely simulated: once
        /// Time.time reaches the stored deadline, the check returns true without running. Before
        /// the deadline the original check runs.
        /// </summary>
        private static bool PreCheckSupport(Component __instance, ref bool __result)
        {
            var sync = ItemSync.Instance;
            if (!Ready || sync?.IsClientSession != true)
                return true;
            try
            {
                var item = _item.GetValue(__instance) as ShipItem;
                if (!sync.IsRemoteSimulationItem(item)
                    || Time.time < (float)_supportDeadline.GetValue(__instance))
                    return true;
                __result = true;
                return false;
            }
            catch (Exception error) { Warn(error); return true; }
        }

        /// <summary>
        /// Reflection Invoke wraps thrown exceptions, so the inner exception is reported when
        /// present.
        /// </summary>
        private static void Warn(Exception error) => Plugin.Logger.ReportError("[HangingHammocks] Sync failed", error.InnerException ?? error, ref _faults);
    }
}
