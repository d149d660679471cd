/*
 * Detects the BetterTables plugin, finds its AutoLevel type's LateUpdate method and three fields
 * by reflection, and patches a prefix onto LateUpdate only when all four resolve. Init must run
 * before ApplyPatches, since patching is skipped while SyncEnabled is false. The prefix asks the
 * item sync whether another player holds the table's ship item and writes the locked and locking
 * fields to match. It keeps each instance it touched in a shared set so it can release that
 * instance later. Reset empties that set without writing any fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync;

public static class BetterTablesCompat
{
    public const string Guid = "com.nandbrew.bettertables";
    private const string AssemblyName = "BetterTables";

    /// <summary>
    /// AutoLevel instances the prefix has set to locking for a remote holder; an instance leaves
    /// the set when it is released, so the release happens once.
    /// </summary>
    private readonly static HashSet<object> _remoteUnlocked = new HashSet<object>();

    private static MethodInfo _lateUpdate;
    private static FieldInfo _shipItem;
    private static FieldInfo _locked;
    private static FieldInfo _locking;

    public static bool IsInstalled { get; private set; }
    public static bool SyncEnabled { get; private set; }

    public static void Init()
    {
        // All earlier state is cleared first, so a repeated call never keeps members or tracked
        // instances from a previous detection.
        IsInstalled = false;
        SyncEnabled = false;
        _lateUpdate = null;
        _locking = _locked = _shipItem = null;
        _remoteUnlocked.Clear();
        try
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info == null)
                return;
            IsInstalled = true;
            // Uses the plugin instance's assembly when there is one, and otherwise searches the
            // loaded assemblies by name.
            var asm = info.Instance != null ? info.Instance.GetType().Assembly : null;
            asm ??= AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == AssemblyName);
            var t = asm?.GetType("BetterTables.AutoLevel");
            _lateUpdate = t != null ? AccessTools.Method(t, "LateUpdate") : null;
            _shipItem = t != null ? AccessTools.Field(t, "shipItem") : null;
            _locked = t != null ? AccessTools.Field(t, "locked") : null;
            _locking = t != null ? AccessTools.Field(t, "locking") : null;
            // Sync needs all four members; with any of them missing, the plugin counts as
            // installed but nothing is patched.
            SyncEnabled = _lateUpdate != null && _shipItem != null && _locked != null && _locking != null;
            if (SyncEnabled) Plugin.Logger.LogInfo("[BetterTablesCompat] BetterTables detected; remote AutoLevel unlock enabled.");
            else Plugin.Logger.LogWarning("[BetterTablesCompat] BetterTables detected, but AutoLevel members did not resolve.");
        }
        catch (Exception e) { SyncEnabled = false; Plugin.Logger.LogWarning("[BetterTablesCompat] Detection threw: " + e.Message); }
    }

    public static void ApplyPatches(Harmony harmony)
    {
        // A Patch failure turns SyncEnabled off, so callers can check it afterwards.
        if (!SyncEnabled || _lateUpdate == null)
            return;
        try
        {
            harmony.Patch(
                _lateUpdate,
                prefix: new HarmonyMethod(typeof(BetterTablesCompat), nameof(PreLateUpdate))
            );
        }
        catch (Exception e) { SyncEnabled = false; Plugin.Logger.LogWarning("[BetterTablesCompat] Patching threw: " + e.Message); }
    }

    public static void Reset() => _remoteUnlocked.Clear();

    /// <summary>
    /// Runs before AutoLevel.LateUpdate. While another player holds the item, the table is kept
    /// unlocked and locking, so it may lock at rest in that player's avatar's hand. Tracked
    /// instances are let go once when that ends, unlocked and no longer locking, so the table goes
    /// on from where its holder set it down rather than back to that hand. Errors are swallowed so
    /// the table's own update still runs.
    /// </summary>
    static void PreLateUpdate(object __instance)
    {
        try
        {
            if (__instance == null)
                return;
            var sync = ItemSync.Instance;
            if (sync == null || CoopBehaviour.Instance?.PlayingCoop != true)
            {
                // Outside a coop session, a still-tracked instance has only locking cleared, once;
                // locked keeps whatever value it has.
                if (_remoteUnlocked.Remove(__instance))
                    _locking.SetValue(__instance, false);
                return;
            }
            // The separate != null test after the type pattern also applies ShipItem's own
            // equality, so an item that compares equal to null is treated as not held.
            if (_shipItem.GetValue(__instance) is ShipItem shipItem && shipItem != null && sync.IsRemoteHeld(shipItem))
            {
                _locked.SetValue(__instance, false);
                _locking.SetValue(__instance, true);
                _remoteUnlocked.Add(__instance);
            }
            else if (_remoteUnlocked.Remove(__instance))
            {
                _locked.SetValue(__instance, false);
                _locking.SetValue(__instance, false);
            }
        }
        catch { }
    }
}
