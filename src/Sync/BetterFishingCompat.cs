/*
 * Hooks a separately loaded fishing plugin into co-op item sync through reflection, so that its
 * crate sealing and fish movement follow session rules. Init finds the plugin by Guid, then
 * resolves and type-checks every private member it needs. After that it patches two methods with
 * prefixes and sets Ready. While a session is active, the seal prefix replaces the plugin's
 * sealing with a sync request, and the movement prefix lets a fish update only when its rod's
 * simulation is not suppressed. Outside a session, or before Ready, both prefixes let the original
 * code run.
 */
namespace SailwindCoop.Sync;

using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using SailwindCoop.Runtime;
using UnityEngine;

internal static class BetterFishingCompat
{
    internal const string Guid = "com.modauthor.betterfishing";
    private static FieldInfo _sealingNails;
    private static FieldInfo _hammer;
    private static MethodInfo _findFish;
    private static PropertyInfo _fishCrateIndex;
    private static PropertyInfo _movementFish;
    internal static bool Ready { get; private set; }

    internal static void Init(Harmony harmony)
    {
        // Cleared first, so a skipped or failed init leaves both prefixes passing straight through
        // to the original methods.
        Ready = false;
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out var plugin) || plugin.Instance == null)
            return;
        try
        {
            var assembly = plugin.Instance.GetType().Assembly;
            // Passing true makes GetType throw on a missing type, which lands in the same catch as
            // any other missing member.
            var sealerType = assembly.GetType("BetterFishing.HammerCrateSealer", true);
            var fishType = assembly.GetType("BetterFishing.FishData", true);
            var movementType = assembly.GetType("BetterFishing.FishMovement", true);
            var seal = AccessTools.DeclaredMethod(sealerType, "SealCrate", new[] { typeof(ShipItemCrate) });
            var movement = AccessTools.DeclaredMethod(movementType, "Update", Type.EmptyTypes);
            _sealingNails = AccessTools.DeclaredField(sealerType, "closestNailsInRange");
            _hammer = AccessTools.DeclaredField(sealerType, "hammer");
            _findFish = AccessTools.DeclaredMethod(fishType, "TryGetByItemIndex", new[] { typeof(int), fishType.MakeByRefType() });
            _fishCrateIndex = AccessTools.DeclaredProperty(fishType, "CrateIndex");
            _movementFish = AccessTools.DeclaredProperty(movementType, "Fish");
            // Field, return and property types are checked before anything is patched, because the
            // prefixes cast these values directly; any mismatch throws and Ready stays false.
            if (seal == null || movement == null || _sealingNails == null
                || !typeof(ShipItem).IsAssignableFrom(_sealingNails.FieldType)
                || _hammer?.FieldType != typeof(ShipItemHammer) || _findFish?.ReturnType != typeof(bool) || !_findFish.IsStatic
                || _fishCrateIndex?.PropertyType != typeof(int) || _movementFish?.PropertyType != typeof(FishingRodFish))
                throw new MissingMemberException("Better Fishing crate sealing or fish movement");
            harmony.Patch(seal, prefix: new HarmonyMethod(typeof(BetterFishingCompat), nameof(PreSealCrate)));
            harmony.Patch(movement, prefix: new HarmonyMethod(typeof(BetterFishingCompat), nameof(PreFishMovement)));
            Ready = true;
            Plugin.Logger.LogInfo("[BetterFishingCompat] Ready for Better Fishing " + plugin.Metadata.Version);
        }
        catch (Exception error)
        {
            PatchGuard.Fail(Report, error);
        }
    }

    private static bool PreSealCrate(Component __instance, ShipItemCrate __0)
    {
        var sync = ItemSync.Instance;
        // Returning true runs the plugin's own sealing. Inside a session this prefix always
        // returns false, so a crate is sealed only through the sync request.
        if (!Ready || sync?.IsSessionActive != true)
            return true;
        if (InteractionContext.Suppressed || __0 == null || __instance == null)
            return false;
        try
        {
            var hammer = (ShipItemHammer)_hammer.GetValue(__instance);
            if (hammer?.held == null || hammer.held.GetHeldItem() != hammer)
                return false;
            var inventory = __0.GetComponent<CrateInventory>();
            var contents = inventory == null ? null : inventory.containedItems;
            var nails = (ShipItem)_sealingNails.GetValue(__instance);
            if (contents == null || contents.Count == 0 || contents[0] == null || nails == null)
                return false;
            // The second slot is filled by the lookup's out parameter through the reflected
            // Invoke, so fish[1] holds the found fish data afterwards.
            object[] fish = { contents[0].GetPrefabIndex(), null };
            // The sound plays only when the lookup succeeds and the sync layer accepts the seal
            // request.
            if ((bool)_findFish.Invoke(null, fish) && fish[1] != null
                && sync.RequestSealFishCrate(__0, contents, nails, (int)_fishCrateIndex.GetValue(fish[1])))
                UISoundPlayer.instance?.PlaySmallItemDropSound();
        }
        catch (Exception error)
        {
            PatchGuard.Fail(Report, error);
        }
        return false;
    }

    private static bool PreFishMovement(Component __instance)
    {
        var sync = ItemSync.Instance;
        if (!Ready || sync?.IsSessionActive != true)
            return true;
        try
        {
            var fish = (FishingRodFish)_movementFish.GetValue(__instance);
            var rod = fish == null ? null : ItemComponents.Read<ShipItemFishingRod>(fish, "rod");
            // The plugin's Update runs only when a rod is found and its instrument simulation is
            // not suppressed for this session.
            return rod != null && !sync.SuppressInstrumentSimulation(rod);
        }
        catch (Exception error)
        {
            PatchGuard.Fail(Report, error);
            // On any reflection error the original Update is skipped for this frame.
            return false;
        }
    }

    private static void Report(Exception error)
    {
        Plugin.Logger.LogWarning("[BetterFishingCompat] " + error);
    }
}
