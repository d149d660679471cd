/*
 * Connects a food plugin to co-op play by finding its types and members through reflection and
 * patching them with Harmony. On a connected guest, prefixes catch interactions on shared items
 * and send them to the host as numbered action messages instead of running them locally.
 * Transition patches let the native step run locally first and report it only if a tracked state
 * disappeared. The host drops repeated requests and queues actions whose items are not yet
 * resolvable, retrying them from Tick. It then replays each action with the _replaying flag set.
 * Per-item plugin state travels as a bit mask plus serialized record fields: CaptureState writes
 * it on the host and ApplyState reads it on guests, and every entry point stays inert until
 * Install sets Ready.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using LiteNetLib;
using UnityEngine;
using SailwindCoop.Net;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync {
// The host resolves canonical co-op ids and never trusts a client-supplied
// ShipItem or network actor.
internal static class VittlesCompat
{
    /// <summary>
    /// Plugin types resolved by name in Install and BindState; they serve as GetComponent filters
    /// and as parameter types when binding the plugin's methods.
    /// </summary>
    private static Type _coop, _mill, _cask, _bowl, _jar, _sack, _skillet;
    /// <summary>
    /// Bound plugin and game methods, all called through reflection; if any lookup fails, Method
    /// throws and Install stops before Ready is set.
    /// </summary>
    private static MethodInfo _soupClick, _bottleClick, _feed, _egg, _grind, _millTick, _soakBeforePickUp;
    private static MethodInfo _nail, _crateClick, _sealable, _pointedAt, _takeBaked, _cut, _tip, _emptyCold;
    private static MethodInfo _foodKind, _hensOf, _hensLive, _isDoughPot, _doughBalls, _riceDoughPot;
    private static MethodInfo _dryBeforePickUp;
    private static MethodInfo _soakPlaces, _standSoak, _protoOfSealed, _plural, _cratesKindIn, _cratesFit;
    private static MethodInfo _mindClear, _mindScaleDrinks, _mindClearDrinks, _jarsForget, _jarRefresh, _bowlReset;
    private static FieldInfo _millNext, _eggFrame, _vittlesKey, _pointedAtButton;
    private static FieldInfo _nativeVersion, _panTrigger;
    private static FieldInfo _bakeProgress, _bakeKinds, _jarSealed, _flockEggs, _sealedFood;
    /// <summary>
    /// Records that the interaction hooks query directly; each is also an entry of _records,
    /// assigned inline while BindState builds that array.
    /// </summary>
    private static StateRecord _bakeRecord, _jarRecord, _flourRecord, _flockRecord, _sealedRecord, _brineRecord;
    /// <summary>
    /// Host-side ledger of (actor, request) pairs already started or refused; TryBegin marks a pair
    /// once, and TryGet lets OnAction drop a repeated message so it never runs twice.
    /// </summary>
    private static readonly OperationLedger<object> Requests = new OperationLedger<object>();
    /// <summary>
    /// Host-side queue of requests whose items can't be resolved yet, keyed by the actor in the
    /// high 32 bits and the request number in the low 32 bits.
    /// </summary>
    private static readonly Dictionary<ulong, WaitingAction> _waiting = new Dictionary<ulong, WaitingAction>();
    /// <summary>
    /// Reused snapshot list for Tick, so that entries can be removed from _waiting while the pass
    /// walks the snapshot.
    /// </summary>
    private static readonly List<WaitingAction> _waitingScratch = new List<WaitingAction>();
    /// <summary>
    /// Guest-side counter that Forward pre-increments, so the first request after Reset is numbered
    /// 1.
    /// </summary>
    private static uint _nextRequest;
    /// <summary>
    /// True only while TryExecuteAction replays an action on the host; BeforePointedAt,
    /// BeforeHandOver and the dry and soak pickup prefixes change behaviour on it.
    /// </summary>
    private static bool _replaying;
    /// <summary>
    /// Repeat tracker passed by reference to the logger in Warn; Reset restores its default.
    /// </summary>
    private static CoopLog.Repeat _faults;

    /// <summary>
    /// One queued host request: the sender's player id, the first message received for that key,
    /// and the game-running seconds it has waited.
    /// </summary>
    private sealed class WaitingAction
    {
        internal uint Actor;
        internal VittlesActionMsg Message;
        internal float Waited;
    }
    /// <summary>
    /// Null when no co-op behaviour or network exists, which makes Guest false and lets every
    /// native path run.
    /// </summary>
    private static CoopNet Net => CoopBehaviour.Instance?.Net;
    /// <summary>
    /// True only for a client whose link is connected; a host or an offline game never forwards
    /// anything.
    /// </summary>
    private static bool Guest => Net?.Role == Role.Client && Net.State == LinkState.Connected;
    /// <summary>
    /// Set only as the last step of Install, so if any lookup throws, every hook and public entry
    /// point stays inert.
    /// </summary>
    internal static bool Ready { get; private set; }

    /// <summary>
    /// Binds in a fixed order. First the types, then BindState, which needs the bowl and jar types
    /// and fills _flockRecord. Next come methods whose parameter types depend on those records,
    /// such as Hens.Live, and last the Harmony patches. A missing or disabled plugin returns early
    /// and leaves Ready false.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        // Cleared first, so Ready stays false if any later lookup in this method throws.
        Ready = false;
        var info = Chainloader.PluginInfos.TryGetValue("com.alsatra.sailwind.vittles", out var p)
            ? p
            : null;
        // Without a live, enabled plugin instance nothing is bound or patched.
        if (info?.Instance == null || !info.Instance.enabled) return;
        Assembly asm = info.Instance.GetType().Assembly;
        // throwOnError is true, so an absent type throws out of Install instead of yielding a null
        // that would fail later.
        Type TypeOf(string name) => asm.GetType("Vittles." + name, true);
        _coop = TypeOf("CoopItem");
        _mill = TypeOf("MillButton");
        _cask = TypeOf("CaskItem");
        _bowl = TypeOf("BowlItem");
        _jar = TypeOf("JarItem");
        _sack = TypeOf("SackItem");
        // Must follow the _bowl and _jar assignments, because BindState binds Refresh and Reset on
        // those types. It must also precede _hensLive, whose parameter type is
        // _flockRecord.RecordType.
        BindState(asm);
        _soupClick = Method(typeof(ShipItemSoup), nameof(ShipItemSoup.OnItemClick), typeof(PickupableItem));
        _bottleClick = Method(typeof(ShipItemBottle), nameof(ShipItemBottle.OnItemClick), typeof(PickupableItem));
        Type hens = TypeOf("Hens");
        _feed = Method(hens, "FeedThrough", _coop, typeof(PickupableItem));
        // Patches the plugin's own click hook, so a guest's feeding click on a coop is caught
        // before the plugin acts on it.
        PatchPrefix(harmony, Method(hens, "BeforeClick", typeof(ShipItem), typeof(PickupableItem), typeof(bool).MakeByRefType()), nameof(BeforeFeedClick));
        _egg = Method(hens, "TakeEgg", _coop, typeof(GoPointer));
        _eggFrame = Field(hens, "_eggFrame");
        _hensOf = Method(hens, "Of", typeof(Component));
        _hensLive = Method(hens, "Live", _flockRecord.RecordType);
        _vittlesKey = Field(TypeOf("VittlesPlugin"), "VittlesKey");
        _pointedAtButton = Field(typeof(GoPointer), "pointedAtButton");
        Type mill = TypeOf("Mill");
        _grind = Method(mill, "Grind", _mill, typeof(ShipItem));
        _millTick = Method(mill, "Tick");
        _millNext = Field(mill, "_next");
        Type saltMeat = TypeOf("SaltMeat");
        _nail = Method(saltMeat, "BeforeNailItem", typeof(ShipItemHammer), typeof(ShipItem));
        _crateClick = Method(saltMeat, "BeforeItemClick", typeof(ShipItem), typeof(PickupableItem), typeof(bool).MakeByRefType());
        _sealable = Method(saltMeat, "SealableCrate", typeof(ShipItemCrate), typeof(List<ShipItemFood>).MakeByRefType(), typeof(string).MakeByRefType());
        _soakBeforePickUp = Method(saltMeat, "BeforePickUp", typeof(GoPointer), typeof(PickupableItem), typeof(bool));
        Type patches = TypeOf("Patches");
        _pointedAt = Method(patches, "PointedAt", typeof(GoPointer), typeof(PickupableItem));
        Type dry = TypeOf("Dry");
        _isDoughPot = Method(dry, "IsDoughPot", typeof(ShipItemSoup));
        _doughBalls = Method(dry, "Balls", typeof(ShipItemSoup));
        _riceDoughPot = Method(dry, "RiceDoughPot", typeof(ShipItemSoup));
        _dryBeforePickUp = Method(dry, "BeforePickUp", typeof(GoPointer), typeof(PickupableItem), typeof(bool));
        _skillet = TypeOf("SkilletItem");
        _takeBaked = Method(TypeOf("Bake"), "TakePiece", _skillet, typeof(Vector3));
        _tip = Method(_skillet, "TipOut");
        _cut = Method(typeof(ShipItemKnife), "CutFood", typeof(FoodState));
        _emptyCold = Method(TypeOf("ColdPot"), "Empty", typeof(ShipItemSoup));
        // Looked up in a second namespace of the same assembly; UsesGrog compares the int it
        // returns against fixed codes.
        _foodKind = Method(asm.GetType("SailwindProvisions.Provisions", true), "FoodKindOf", typeof(GameObject));
        // During a replay this forces PointedAt to report true, because the host replays the
        // pickups with a null pointer.
        PatchPrefix(harmony, _pointedAt, nameof(BeforePointedAt));
        PatchPrefix(harmony, Method(hens, "AfterMainButtonDown", typeof(GoPointer), typeof(bool).MakeByRefType()), nameof(BeforeMainButtonEgg));
        PatchPrefix(harmony, _dryBeforePickUp, nameof(BeforeDryPickup));
        PatchPrefix(harmony, _soakBeforePickUp, nameof(BeforeSoakPickup));
        PatchPrefix(harmony, _cut, nameof(BeforeCut));
        PatchPrefix(harmony, _tip, nameof(BeforeTip));
        PatchPrefix(harmony, _emptyCold, nameof(BeforeEmptyCold));
        PatchPrefix(harmony, Method(patches, "BakePickUp", typeof(GoPointer), typeof(PickupableItem), typeof(bool)), nameof(BeforeBakePickup));
        PatchPrefix(harmony, _soupClick, nameof(BeforeSoupClick));
        PatchPrefix(harmony, _bottleClick, nameof(BeforeBottleClick));
        PatchPrefix(harmony, _feed, nameof(BeforeFeed));
        PatchPrefix(harmony, _egg, nameof(BeforeEgg));
        PatchPrefix(harmony, _grind, nameof(BeforeGrind));
        PatchPrefix(harmony, _nail, nameof(BeforeNail));
        PatchPrefix(harmony, _crateClick, nameof(BeforeCrateClick));
        PatchPrefix(harmony, Method(saltMeat, "BeforeHammerAlt", typeof(ShipItemHammer)), nameof(BeforeHammerAlt));
        // Transition patches let native code run on the guest. The prefix records a state before
        // the call, and the postfix forwards an action only if that state was gone afterwards.
        PatchTransition(harmony, Method(TypeOf("Jars"), "BeforeDrink", typeof(ShipItemBottle)), nameof(BeforeOpenJar), nameof(AfterOpenJar));
        PatchTransition(harmony, Method(dry, "OnAlt", typeof(ShipItemSoup)), nameof(BeforeDoughAlt), nameof(AfterDoughAlt));
        PatchTransition(harmony, Method(dry, "NotDoughSpill", typeof(ShipItemSoup), typeof(bool)), nameof(BeforeDoughSpill), nameof(AfterDoughSpill));
        PatchTransition(harmony, Method(saltMeat, "PotAlt", typeof(ShipItemSoup)), nameof(BeforeBrineAlt), nameof(AfterBrineAlt));
        PatchPrefix(harmony, Method(TypeOf("VittlesPlugin"), "HandOver", typeof(GoPointer), typeof(ShipItem)), nameof(BeforeHandOver));
        // Patches the game's own soup cooking rather than a plugin method, so the guest's
        // countdown can stop for host-simulated items.
        PatchPrefix(harmony, Method(typeof(CookableFoodSoup), nameof(CookableFoodSoup.Cook), typeof(float), typeof(bool)), nameof(BeforeCook));
        // Both world ticks share BeforeWorldTick, so a connected guest skips each of them.
        PatchPrefix(harmony, Method(TypeOf("Hens"), "Tick"), nameof(BeforeWorldTick));
        PatchPrefix(harmony, Method(TypeOf("SaltMeat"), "Tick"), nameof(BeforeWorldTick));
        Ready = true;
    }

    private static void PatchPrefix(Harmony harmony, MethodInfo target, string callback)
    {
        // Priority 900 orders these prefixes ahead of prefixes with lower priority values,
        // including Harmony's default of 400.
        var prefix = new HarmonyMethod(typeof(VittlesCompat), callback) { priority = 900 };
        harmony.Patch(target, prefix: prefix);
    }
    private static void PatchTransition(Harmony harmony, MethodInfo target, string prefix, string postfix)
    {
        harmony.Patch(target,
            prefix: new HarmonyMethod(typeof(VittlesCompat), prefix),
            postfix: new HarmonyMethod(typeof(VittlesCompat), postfix));
    }
    /// <summary>
    /// Throws instead of returning null, so a renamed member or changed signature aborts Install
    /// before Ready is set.
    /// </summary>
    private static MethodInfo Method(Type type, string name, params Type[] args)
        => AccessTools.Method(type, name, args) ?? throw new MissingMethodException(type.FullName, name);
    private static FieldInfo Field(Type type, string name)
        => AccessTools.Field(type, name) ?? throw new MissingFieldException(type.FullName, name);
    /// <summary>
    /// Clears session state for both roles: request numbering, the ledger, the waiting queue, the
    /// retry clock and the replay flag. Bound reflection members and Ready are kept.
    /// </summary>
    internal static void Reset()
    {
        _nextRequest = 0;
        Requests.Clear();
        _waiting.Clear();
        _waitingScratch.Clear();
        _nextRetry = 0;
        _replaying = false;
        _faults = default;
    }
    /// <summary>
    /// Drops every queued request from one player; actor 0 is never queued, so it returns at once.
    /// </summary>
    internal static void ForgetActor(uint actor)
    {
        if (actor == 0 || _waiting.Count == 0) return;
        ItemOperationWaiting.RemoveActor(_waiting, actor);
    }
    // Prefix form returns whether native code should continue.
    private static bool BeforeSoupClick(ShipItemSoup __instance, PickupableItem __0)
        => Forward(VittlesAction.Soup, __instance, __0 as ShipItem);
    /// <summary>
    /// Forwards only when a plugin feature is involved: a soup as the ingredient, a bowl, jar or
    /// sack on either side, or a UsesGrog match. Because &amp;&amp; binds tighter than ||, Forward
    /// runs only when the plain-bottle test is false. A plain pour therefore returns true and runs
    /// natively.
    /// </summary>
    private static bool BeforeBottleClick(ShipItemBottle __instance, PickupableItem __0)
    {
        if (!Ready || !Guest || __0 is not ShipItem ingredient) return true;
        return PatchGuard.Prefix(
            () => !(__0 is ShipItemSoup) && !VittlesVessel(__instance) && !VittlesVessel(ingredient)
                && !UsesGrog(__instance, ingredient)
                || Forward(VittlesAction.Bottle, __instance, ingredient),
            error => Warn(error));
    }
    /// <summary>
    /// True when either item passes IsRum, or when the ingredient is food whose FoodKindOf code is
    /// 2 or 6. A non-food ingredient returns before the reflection call.
    /// </summary>
    private static bool UsesGrog(ShipItemBottle target, ShipItem ingredient)
    {
        if (IsRum(target) || IsRum(ingredient)) return true;
        if (ingredient is not ShipItemFood) return false;
        int kind = (int)_foodKind.Invoke(null, new object[] { ingredient.gameObject });
        return kind == 2 || kind == 6;
    }
    /// <summary>
    /// Only a bottle with health above zero qualifies. Its amount is rounded before the comparison,
    /// so 13.6 becomes 14 and matches, while 13.4 becomes 13 and does not.
    /// </summary>
    private static bool IsRum(ShipItem item)
    {
        if (item is not ShipItemBottle || item.health <= 0f) return false;
        var type = Mathf.RoundToInt(item.amount);
        return type is 2 or 14 or 15;
    }
    /// <summary>
    /// The food goes as the target and the knife as the ingredient; the Cut case in
    /// TryExecuteAction expects that order.
    /// </summary>
    private static bool BeforeCut(ShipItemKnife __instance, FoodState __0)
    {
        if (!Ready || !Guest || __0 == null) return true;
        return Forward(VittlesAction.Cut, __0.GetComponent<ShipItem>(), __instance);
    }
    /// <summary>
    /// A null __instance gives a null target, so Forward returns true and the native tip goes
    /// ahead.
    /// </summary>
    private static bool BeforeTip(Component __instance)
        => Forward(VittlesAction.Tip, __instance?.GetComponent<ShipItem>(), null);
    private static bool BeforeEmptyCold(ShipItemSoup __0)
        => Forward(VittlesAction.EmptyCold, __0, null);
    private static bool VittlesVessel(ShipItem item) => item != null
        && (item.GetComponent(_bowl) != null || item.GetComponent(_jar) != null
         || item.GetComponent(_sack) != null);
    /// <summary>
    /// A missing config entry or KeyCode.None counts as not held.
    /// </summary>
    private static bool VittlesKeyHeld()
    {
        var key = _vittlesKey?.GetValue(null) as BepInEx.Configuration.ConfigEntry<KeyCode>;
        return key != null && key.Value != KeyCode.None && Input.GetKey(key.Value);
    }
    /// <summary>
    /// Outside a replay the native test runs. During one, the native test is skipped and the result
    /// is forced to true.
    /// </summary>
    private static bool BeforePointedAt(ref bool __result)
    {
        if (!_replaying) return true;
        __result = true;
        return false;
    }
    /// <summary>
    /// Catches a guest's empty-handed press on a sold coop while the plugin key is up. Hens.Live
    /// runs on the flock before its eggs value is read. At 0.7 eggs the native press runs; at 1 or
    /// more the press is forwarded. When forwarded, __1 is cleared and the original is skipped, so
    /// the caller's by-ref flag reads false.
    /// </summary>
    private static bool BeforeMainButtonEgg(GoPointer __0, ref bool __1)
    {
        if (!Ready || !Guest || !__1 || __0 == null || __0.GetHeldItem() != null || VittlesKeyHeld()) return true;
        try {
            var ptr = _pointedAtButton.GetValue(__0) as GoPointerButton;
            var coop = ptr != null ? ptr.GetComponent(_coop) : null;
            var shipItem = coop != null ? coop.GetComponent<ShipItem>() : null;
            if (shipItem == null || !shipItem.sold) return true;
            var flock = _hensOf.Invoke(null, new object[] { coop });
            _hensLive.Invoke(null, new object[] { flock });
            const float layingReady = 1f;
            if ((float)_flockEggs.GetValue(flock) < layingReady) return true;
            if (Forward(VittlesAction.Egg, shipItem, null)) return true;
            __1 = false;
            return false;
        } catch (Exception e) { Warn(e); return true; }
    }
    /// <summary>
    /// Handles only a guest's pickup of a sold, unheld, non-skillet pot the pointer is on. It
    /// forwards when the pot is a dough pot with at least one ball, or a rice dough pot not on a
    /// cook trigger. Setting __result false with the original skipped makes the pickup return false
    /// locally.
    /// </summary>
    private static bool BeforeDryPickup(GoPointer __0, PickupableItem __1, bool __2, ref bool __result)
    {
        if (!Ready || !Guest || _replaying || !__2 || __1 is not ShipItemSoup pot
            || !pot.sold || pot.held != null || pot.GetComponent(_skillet) != null) return true;
        try {
            if (!(bool)_pointedAt.Invoke(null, new object[] { __0, pot })) return true;
            bool doughAlt = (bool)_isDoughPot.Invoke(null, new object[] { pot })
                && (int)_doughBalls.Invoke(null, new object[] { pot }) >= 1;
            bool riceDoughAlt = !doughAlt
                && (bool)_riceDoughPot.Invoke(null, new object[] { pot })
                && pot.GetComponent<CookableFood>()?.GetCurrentCookTrigger() == null;
            if (!doughAlt && !riceDoughAlt) return true;
            if (Forward(VittlesAction.TakeDryBall, pot, null)) return true;
            __result = false;
            return false;
        }
        catch (Exception error) { Warn(error); return true; }
    }
    /// <summary>
    /// Same pattern as the dry pickup, but it forwards only when a soak slot of the pot holds food.
    /// </summary>
    private static bool BeforeSoakPickup(GoPointer __0, PickupableItem __1, bool __2, ref bool __result)
    {
        if (!Ready || !Guest || _replaying || !__2
            || __1 is not ShipItemSoup pot || !pot.sold || pot.held != null) return true;
        try {
            if (!(bool)_pointedAt.Invoke(null, new object[] { __0, pot })
                || !HasSoakingMeat(pot)) return true;
            if (Forward(VittlesAction.TakeSoakedMeat, pot, null)) return true;
            __result = false;
            return false;
        }
        catch (Exception error) { Warn(error); return true; }
    }
    /// <summary>
    /// Queries SoakPlaces with false and stops at the first slot whose current item carries
    /// ShipItemFood; a non-list result counts as no soaking meat.
    /// </summary>
    private static bool HasSoakingMeat(ShipItemSoup pot)
    {
        if (_soakPlaces.Invoke(null, new object[] { pot, false }) is not IList places) return false;
        foreach (var place in places) {
            if (place is StoveCookTrigger trigger && trigger.currentFood != null
                && trigger.currentFood.GetComponent<ShipItemFood>() != null) return true;
        }
        return false;
    }
    /// <summary>
    /// Checks run cheapest first, with the reflective PointedAt call last. There is no _replaying
    /// test here; the host's Baked replay calls TakePiece directly.
    /// </summary>
    private static bool BeforeBakePickup(GoPointer __0, PickupableItem __1, bool __2, ref bool __result)
    {
        if (!Ready || !Guest || !__2 || __1 is not ShipItemSoup pot) return true;
        try {
            if (pot.held != null) return true;
            if (pot.GetComponent<CookableFood>()?.GetCurrentCookTrigger() != null) return true;
            if (!BakedPieceAvailable(pot)) return true;
            if (!(bool)_pointedAt.Invoke(null, new object[] { __0, pot })) return true;
            if (Forward(VittlesAction.Baked, pot, null)) return true;
            __result = false;
            return false;
        }
        catch (Exception error) { Warn(error); return true; }
    }
    /// <summary>
    /// The plugin hook receives any clicked item; only items with a coop component are forwarded,
    /// with the clicked-with item as the ingredient.
    /// </summary>
    private static bool BeforeFeedClick(ShipItem __0, PickupableItem __1)
    {
        if (!Ready || !Guest || __0 == null || __0.GetComponent(_coop) == null) return true;
        return Forward(VittlesAction.Feed, __0, __1 as ShipItem);
    }

    private static bool BeforeFeed(Component __0, PickupableItem __1)
        => Forward(VittlesAction.Feed, __0?.GetComponent<ShipItem>(), __1 as ShipItem);
    private static bool BeforeEgg(Component __0)
        => Forward(VittlesAction.Egg, __0?.GetComponent<ShipItem>(), null);
    /// <summary>
    /// Sends the mill's world position converted to real space, since mills are matched by position
    /// on the host. The ground item is the target and there is no ingredient. Without CoordSpace
    /// the grind runs natively.
    /// </summary>
    private static bool BeforeGrind(Component __0, ShipItem __1)
    {
        if (!Ready || !Guest || __0 == null || !CoordSpace.Ready) return true;
        return Forward(VittlesAction.Grind, __1, null, CoordSpace.LocalToReal(__0.transform.position));
    }
    private static bool BeforeNail(ShipItemHammer __0, ShipItem __1)
    {
        if (!Ready || !Guest || __1 is not ShipItemCrate || !HasVittlesCask(__1)) return true;
        return Forward(VittlesAction.Nail, __1, __0);
    }
    /// <summary>
    /// Native handling is kept for a crate without a cask that already has contents or that
    /// SealableCrate rejects. The two by-ref outputs stay null in the argument array. Every other
    /// case, including every cask crate, is forwarded.
    /// </summary>
    private static bool BeforeCrateClick(ShipItem __0, PickupableItem __1)
    {
        if (!Ready || !Guest || __0 is not ShipItemCrate crate || __1 is not ShipItemHammer hammer) return true;
        return PatchGuard.Prefix(
            () => !HasVittlesCask(crate)
                && (crate.amount > 0f || !(bool)_sealable.Invoke(null, new object[] { crate, null, null }))
                || Forward(VittlesAction.Crate, crate, hammer),
            error => Warn(error));
    }
    /// <summary>
    /// Alt use of a held hammer goes through BeforeCrateClick only for a pointed-at crate without a
    /// cask; a cask crate falls through to native code here.
    /// </summary>
    private static bool BeforeHammerAlt(ShipItemHammer __0)
    {
        if (!Ready || !Guest || __0 == null || __0.held == null) return true;
        if (__0.held.GetPointedAtItem() is not ShipItemCrate crate || HasVittlesCask(crate)) return true;
        return BeforeCrateClick(crate, __0);
    }

    /// <summary>
    /// Records whether the jar was sealed before drinking. For a non-guest, __state stays false, so
    /// the postfix does nothing.
    /// </summary>
    private static void BeforeOpenJar(ShipItemBottle __0, out bool __state)
    {
        __state = false;
        if (!Ready || !Guest || __0 == null) return;
        try { __state = JarSealed(__0); } catch (Exception e) { Warn(e); }
    }
    /// <summary>
    /// Forwards OpenJar only when the native call turned a sealed jar into an unsealed one locally.
    /// </summary>
    private static void AfterOpenJar(ShipItemBottle __0, bool __state)
    {
        if (!__state) return;
        try { if (!JarSealed(__0)) Forward(VittlesAction.OpenJar, __0, null); }
        catch (Exception e) { Warn(e); }
    }
    /// <summary>
    /// Records whether the pot had a flour entry; AfterDoughAlt forwards DiscardDough only if the
    /// native alt removed it.
    /// </summary>
    private static void BeforeDoughAlt(ShipItemSoup __0, out bool __state)
    {
        __state = false;
        if (!Ready || !Guest || __0 == null) return;
        try { __state = _flourRecord.Store.Contains(Id(__0)); } catch (Exception e) { Warn(e); }
    }
    private static void AfterDoughAlt(ShipItemSoup __0, bool __state)
    {
        if (!__state) return;
        try { if (!_flourRecord.Store.Contains(Id(__0))) Forward(VittlesAction.DiscardDough, __0, null); }
        catch (Exception e) { Warn(e); }
    }
    /// <summary>
    /// Encodes what to report after the spill. 0 means nothing, 1 means the pot had a flour entry,
    /// and 2 means it is a rice dough pot. A value is set only when the spill flag is true and the
    /// pot is sold.
    /// </summary>
    private static void BeforeDoughSpill(ShipItemSoup __0, bool __1, out byte __state)
    {
        __state = 0;
        if (!Ready || !Guest || !__1 || __0 == null || !__0.sold) return;
        try {
            if (_flourRecord.Store.Contains(Id(__0))) __state = 1;
            else if ((bool)_riceDoughPot.Invoke(null, new object[] { __0 })) __state = 2;
        }
        catch (Exception e) { Warn(e); }
    }

    /// <summary>
    /// State 1 forwards DiscardDough once the flour entry is gone. State 2 forwards EmptyCold once
    /// water is at or below 0.001.
    /// </summary>
    private static void AfterDoughSpill(ShipItemSoup __0, byte __state)
    {
        if (__state == 0 || __0 == null) return;
        try {
            if (__state == 1 && !_flourRecord.Store.Contains(Id(__0)))
                Forward(VittlesAction.DiscardDough, __0, null);
            else if (__state == 2 && __0.currentWater <= 0.001f)
                Forward(VittlesAction.EmptyCold, __0, null);
        }
        catch (Exception e) { Warn(e); }
    }
    /// <summary>
    /// Records whether brine existed; AfterBrineAlt forwards DiscardBrine only when the native alt
    /// cleared it.
    /// </summary>
    private static void BeforeBrineAlt(ShipItemSoup __0, out bool __state)
    {
        __state = false;
        if (!Ready || !Guest || __0 == null) return;
        try { __state = HasBrine(__0); } catch (Exception e) { Warn(e); }
    }
    private static void AfterBrineAlt(ShipItemSoup __0, bool __state)
    {
        if (!__state || __0 == null) return;
        try { if (!HasBrine(__0)) Forward(VittlesAction.DiscardBrine, __0, null); }
        catch (Exception e) { Warn(e); }
    }
    /// <summary>
    /// Id 0 has no record. A flag-shaped brine record checks set membership; a dictionary-shaped
    /// one needs an entry whose value is true.
    /// </summary>
    private static bool HasBrine(ShipItem pot)
    {
        int id = Id(pot);
        if (id == 0) return false;
        return _brineRecord.Flags != null
            ? _brineRecord.Flags.Contains(id)
            : _brineRecord.Store != null && _brineRecord.Store.Contains(id) && (bool)_brineRecord.Store[id];
    }
    private static bool HasVittlesCask(ShipItem item) => item.GetComponent(_cask) != null;
    /// <summary>
    /// The plugin's hand-over is suppressed while the host replays an action.
    /// </summary>
    private static bool BeforeHandOver() => !_replaying;
    // Hens and salt-meat ticks are host-authoritative: a connected guest
    // skips both outright.
    private static bool BeforeWorldTick() => !Ready || !Guest;
    /// <summary>
    /// An exception while checking lets the native cook step run.
    /// </summary>
    private static bool BeforeCook(CookableFoodSoup __instance)
    {
        if (!Ready || !Guest) return true;
        // Stop the local countdown only for the exact shared item.
        try { return ItemSync.Instance?.IsRemoteSimulationItem(__instance.GetComponent<ShipItem>()) != true; }
        catch (Exception error) { Warn(error); return true; }
    }

    /// <summary>
    /// Returns true to let native code run and false to block it. It lets native code run on failed
    /// role or sold checks, or for a Soup, Bottle or Feed without an ingredient. A non-special
    /// action on two unshared items runs natively. Any other case with an unshared item shows a
    /// notice and blocks, so localSpecial actions never run locally on a guest. An exception also
    /// blocks.
    /// </summary>
    private static bool Forward(VittlesAction action, ShipItem target, ShipItem ingredient, Vector3 mill = default)
    {
        if (!Ready || !Guest || InteractionContext.Suppressed || target == null
            || !target.sold || (ingredient != null && !ingredient.sold)) return true;
        if (action is VittlesAction.Soup or VittlesAction.Bottle or VittlesAction.Feed)
            if (ingredient == null) return true;
        try {
            var items = ItemSync.Instance;
            if (items == null) return true;
            bool targetShared = items.IsRemoteSimulationItem(target);
            bool ingredientShared = ingredient != null && items.IsRemoteSimulationItem(ingredient);
            bool localSpecial = action == VittlesAction.Grind || action == VittlesAction.Egg
                || action == VittlesAction.Baked
                || action == VittlesAction.Tip || action == VittlesAction.Cut
                || action == VittlesAction.TakeDryBall;
            if (!targetShared && !ingredientShared && !localSpecial) return true;
            if (!targetShared || (ingredient != null && !ingredientShared)) {
                CoopBehaviour.Notice("Wait until the Vittles items are shared with the host.");
                return false;
            }
            items.PrepareHostItemAction(target, ingredient);
            // ReliableOrdered delivery keeps one guest's requests in send order. The feature flag
            // is the same bit OnAction checks on the sending peer.
            Net.SendMod(new VittlesActionMsg { Action = action, Request = ++_nextRequest,
                Target = Id(target), Ingredient = Id(ingredient), Mill = mill },
                ModFeatures.VittlesSoup, DeliveryMethod.ReliableOrdered);
            return false;
        } catch (Exception e) { Warn(e); return false; }
    }

    /// <summary>
    /// Host entry for a guest's action. It needs a hosting, playing session and a peer that
    /// advertises the feature. Request ids already in the ledger are dropped. A request that runs
    /// is dequeued, one with a reason is refused, and a temporary miss is queued up to MaxWaiting.
    /// </summary>
    internal static void OnAction(VittlesActionMsg msg, LiteNetLib.NetPeer peer)
    {
        if (!Ready || Net?.Role != Role.Host || CoopBehaviour.Instance?.PlayingCoop != true
            || (Net.FeaturesOf(peer) & ModFeatures.VittlesSoup) == 0) return;
        var actor = Net.PlayerNetIdForPeer(peer);
        if (actor == 0
            || Requests.TryGet(actor, msg.Request, out _)) return;
        // Example: actor 3 with request 5 gives key 0x0000000300000005, so request numbers from
        // different players never collide.
        ulong key = ((ulong)actor << 32) | msg.Request;
        // A resent copy reuses the first queued message, so the queued contents don't change
        // between retries.
        if (_waiting.TryGetValue(key, out var waitingAction)) msg = waitingAction.Message;
        if (TryExecuteAction(actor, key, msg, out var unavailableReason)) {
            _waiting.Remove(key);
            return;
        }
        if (unavailableReason != null)
        {
            FinishUnavailable(actor, key, msg, unavailableReason);
            return;
        }
        // Only a temporary live-scene miss is queued. Unknown, stale, or
        // mismatched ids are immediately refused; the bound is per host.
        if (!_waiting.ContainsKey(key) && _waiting.Count >= MaxWaiting)
        {
            FinishUnavailable(actor, key, msg,
                "Too many Vittles actions are waiting on the host.");
            return;
        }
        // A key already queued keeps its entry and its accumulated Waited time.
        if (!_waiting.ContainsKey(key)) _waiting[key] = new WaitingAction { Actor = actor, Message = msg };
    }
    /// <summary>
    /// Refuses a request once. TryBegin records it so that later copies are dropped, and if the
    /// ledger already held it nothing is sent. The host's state for the target and any ingredient
    /// is rebroadcast, then a non-empty reason goes to that actor as an ActionUnavailable notice.
    /// </summary>
    private static void FinishUnavailable(uint actor, ulong key, VittlesActionMsg msg, string reason)
    {
        _waiting.Remove(key);
        if (!Requests.TryBegin(actor, msg.Request, null, out _)) return;
        ItemSync.Instance?.BroadcastCurrentState(msg.Target);
        if (msg.Ingredient != 0) ItemSync.Instance?.BroadcastCurrentState(msg.Ingredient);
        if (!string.IsNullOrEmpty(reason))
            Net?.SendToPlayer(actor, new GameplayNoticeMsg {
                Kind = GameplayNoticeKind.ActionUnavailable, ActorNetId = actor, Detail = reason },
                DeliveryMethod.ReliableOrdered);
    }
    /// <summary>
    /// Host retry pump. Waiting time grows only while the game runs, but retries are paced by
    /// unscaled time, so queued actions still retry while paused. They can time out only during
    /// running frames.
    /// </summary>
    internal static void Tick(float dt)
    {
        if (!Ready || Net?.Role != Role.Host || CoopBehaviour.Instance?.PlayingCoop != true || _waiting.Count == 0) return;
        bool running = Time.timeScale > 0f && !GameState.currentlyLoading;
        if (running && dt > 0f)
            foreach (var request in _waiting.Values)
                if (request != null) request.Waited += dt;
        float now = Time.unscaledTime;
        // Example: a pass at unscaled time 10.00 sets the next retry to 10.10, so calls at 10.05
        // only add waiting time.
        if (now < _nextRetry) return;
        _nextRetry = now + RetryInterval;
        _waitingScratch.Clear();
        // Iterates a snapshot, because TryExecuteAction and FinishUnavailable remove keys from
        // _waiting during the pass.
        _waitingScratch.AddRange(_waiting.Values);
        try
        {
            for (int i = 0; i < _waitingScratch.Count; i++)
            {
                var request = _waitingScratch[i];
                if (request?.Message == null) continue;
                ulong key = ((ulong)request.Actor << 32) | request.Message.Request;
                // An earlier entry in this pass may already have removed this key.
                if (!_waiting.ContainsKey(key)) continue;
                if (TryExecuteAction(request.Actor, key, request.Message, out string unavailableReason))
                    _waiting.Remove(key);
                else if (unavailableReason != null)
                    FinishUnavailable(request.Actor, key, request.Message, unavailableReason);
                else if (running && request.Waited >= WaitingTimeoutSeconds)
                    FinishUnavailable(request.Actor, key, request.Message,
                        request.Message.Action == VittlesAction.Grind
                            ? "The mill is not loaded on the host yet."
                            : "That Vittles item is not loaded on the host yet.");
            }
        }
        finally { _waitingScratch.Clear(); }
    }

    private static float _nextRetry;
    private const int MaxWaiting = 64;
    private const float RetryInterval = 0.1f;
    // Waiting time only advances while the game is running.
    private const float WaitingTimeoutSeconds = 5f;

    /// <summary>
    /// Three outcomes. True means done: the action was executed, or the ledger already had it.
    /// False with a reason means refuse. False with no reason means a temporary miss that the
    /// caller queues or keeps queued. Items are resolved from host ids only, never from client
    /// objects.
    /// </summary>
    private static bool TryExecuteAction(uint actor, ulong key, VittlesActionMsg msg,
        out string unavailableReason)
    {
        unavailableReason = null;
        try
        {
            var items = ItemSync.Instance;
            if (items == null) return false;
            // A tombstoned id is permanent, so it is refused instead of queued; id 0 for a missing
            // ingredient is checked the same way.
            if (items.IsTombstoned(msg.Target) || items.IsTombstoned(msg.Ingredient)) {
                unavailableReason = "That Vittles item was already used or removed.";
                return false;
            }
            var target = items.ResolveHostItem(msg.Target);
            var ingredient = items.ResolveHostItem(msg.Ingredient);
            // An unresolved target or ingredient is treated as not yet loaded and retried; a
            // missing mill is treated the same way.
            if (target == null || (msg.Ingredient != 0 && ingredient == null)) return false;
            Component coop = null, mill = null;
            if (msg.Action == VittlesAction.Egg || msg.Action == VittlesAction.Feed) {
                coop = target.GetComponent(_coop);
                if (coop == null) {
                    unavailableReason = "That chicken coop is unavailable on the host.";
                    return false;
                }
            }
            if (msg.Action == VittlesAction.Grind) {
                mill = FindMill(msg.Mill);
                if (mill == null)
                    return false;
            }
            bool specialAction = msg.Action == VittlesAction.Egg || msg.Action == VittlesAction.Grind
                || msg.Action == VittlesAction.Nail || msg.Action == VittlesAction.Crate
                || msg.Action == VittlesAction.Baked || msg.Action == VittlesAction.Cut
                || msg.Action == VittlesAction.Tip
                || msg.Action == VittlesAction.TakeDryBall;
            // For actions that consume the target, the capture gets a null target and its last
            // flag is false.
            bool targetDestroyed = msg.Action == VittlesAction.Grind || msg.Action == VittlesAction.Crate
                || msg.Action == VittlesAction.Nail || msg.Action == VittlesAction.Tip
                || msg.Action == VittlesAction.TakeSoakedMeat;
            using var capture = ItemOperationCapture.Begin(
                "Vittles " + msg.Action,
                specialAction,
                true,
                targetDestroyed ? null : target,
                ingredient,
                !targetDestroyed);
            // If the capture lacks a before-snapshot of either item, the action is retried later
            // instead of applied unrecorded.
            if (capture == null || !capture.Before.ContainsKey(target)
                || (ingredient != null && !capture.Before.ContainsKey(ingredient)))
                return false;
            // Marked in the ledger only now, so a retried request isn't recorded until it can
            // actually run. A pair already there counts as done.
            if (!Requests.TryBegin(actor, msg.Request, null, out _)) return true;
            _waiting.Remove(key);
            using var interaction = InteractionContext.Begin(InteractionSource.RemoteApply);
            // Cleared in the finally block, so a throwing replay doesn't leave PointedAt forced to
            // true.
            _replaying = true;
            try
            {
                switch (msg.Action)
                {
                    case VittlesAction.Soup when target is ShipItemSoup pot:
                    {
                        // The ingredient is released only when the native click reports true,
                        // meaning it was used.
                        var result = _soupClick.Invoke(target, new object[] { ingredient });
                        if (result is true && ingredient != null) items.ReleaseVittlesIngredient(ingredient);
                        break;
                    }
                    case VittlesAction.Bottle when target is ShipItemBottle:
                    {
                        var result = _bottleClick.Invoke(target, new object[] { ingredient });
                        if (result is true && ingredient != null) items.ReleaseVittlesIngredient(ingredient);
                        break;
                    }
                    case VittlesAction.Feed:
                        _feed.Invoke(null, new object[] { coop, ingredient });
                        break;
                    case VittlesAction.Egg:
                        _eggFrame.SetValue(null, -1);
                        // Passes whatever GoPointer the scene holds; FindObjectOfType returns null
                        // if there is none.
                        _egg.Invoke(null, new object[] { coop, UnityEngine.Object.FindObjectOfType<GoPointer>() });
                        break;
                    case VittlesAction.TakeDryBall when target is ShipItemSoup dryPot:
                        // The null pointer works because BeforePointedAt reports true while
                        // _replaying, and the guest-only prefixes on this method pass through on
                        // the host.
                        _dryBeforePickUp.Invoke(null, new object[] { null, target, true });
                        break;
                    case VittlesAction.TakeSoakedMeat when target is ShipItemSoup soakedPot:
                        _soakBeforePickUp.Invoke(null, new object[] { null, target, true });
                        break;
                    case VittlesAction.Grind:
                        _grind.Invoke(null, new object[] { mill, target });
                        break;
                    case VittlesAction.Cut:
                        if (ingredient is ShipItemKnife knifeItem
                            && target.GetComponent<FoodState>() is FoodState state && state != null)
                            _cut.Invoke(knifeItem, new object[] { state });
                        break;
                    case VittlesAction.Tip:
                        // The skillet component type is taken from the pan field's declaring type,
                        // not from _skillet.
                        var pan = target.GetComponent(_panTrigger.DeclaringType);
                        if (pan != null) _tip.Invoke(pan, null);
                        break;
                    case VittlesAction.OpenJar when target is ShipItemBottle && JarSealed(target):
                        // Clears sealedJar on the jar record object in place, then refreshes the
                        // look text.
                        _jarSealed.SetValue(_jarRecord.Read(target, Id(target)), false);
                        target.UpdateLookText();
                        break;
                    case VittlesAction.DiscardDough when target is ShipItemSoup dough && _flourRecord.Store.Contains(Id(target)):
                        _flourRecord.Store.Remove(Id(target));
                        dough.currentWater = 0f; target.UpdateLookText();
                        // A NullReferenceException from the mass update is ignored, so the discard
                        // still counts as done.
                        try { target.itemRigidbodyC?.UpdateMass(); }
                        catch (NullReferenceException) { }
                        break;
                    // Removes the id from whichever brine shape is bound, then empties the pot the
                    // same way DiscardDough does.
                    case VittlesAction.DiscardBrine when target is ShipItemSoup brinePot && HasBrine(target):
                        _brineRecord.Flags?.Remove(Id(target));
                        _brineRecord.Store?.Remove(Id(target));
                        brinePot.currentWater = 0f; target.UpdateLookText();
                        try { target.itemRigidbodyC?.UpdateMass(); }
                        catch (NullReferenceException) { }
                        break;
                    case VittlesAction.EmptyCold when target is ShipItemSoup:
                        _emptyCold.Invoke(null, new object[] { target });
                        break;
                    case VittlesAction.Baked:
                        var bakePan = target.GetComponent(_panTrigger.DeclaringType);
                        if (bakePan != null) _takeBaked.Invoke(null, new object[] { bakePan, Vector3.zero });
                        break;
                    case VittlesAction.Nail when ingredient is ShipItemHammer:
                        _nail.Invoke(null, new object[] { ingredient, target });
                        break;
                    case VittlesAction.Crate when ingredient is ShipItemHammer:
                        _crateClick.Invoke(null, new object[] { target, ingredient, false });
                        break;
                }
            }
            finally { _replaying = false; }
            // Also reached when no case matched or a when-guard failed; the request is still
            // recorded as done. An exception after TryBegin yields a reason, but FinishUnavailable
            // then finds the ledger entry and sends nothing.
            return true;
        }
        catch (Exception e) { Warn(e); unavailableReason = "Vittles action failed on the host."; return false; }
    }
    // Mill ids are only local save ids, almost always invalid in another world.
    // Translate the ready guest's real point into this scene's local mill.
    private static Component FindMill(Vector3 real)
    {
        // Without a coordinate space the point can't be converted, so null keeps the grind queued.
        if (!CoordSpace.Ready) return null;
        var position = CoordSpace.RealToLocal(real);
        var found = ScanMills(position);
        // The forced refresh and rescan happen only when both Tick members are bound.
        if (found != null || _millTick == null || _millNext == null) return found;
        // Force one immediate local Mill.Tick refresh before scanning again.
        try { _millNext.SetValue(null, 0f); _millTick.Invoke(null, null); }
        catch (Exception e) { Warn(e); }
        return ScanMills(position);
    }
    /// <summary>
    /// Picks the nearest active mill by squared horizontal distance below 9, so within 3 units, and
    /// within 30 units vertically. Example: offsets (2, 0, 2) give 8 and match; (2, 0, 2.5) give
    /// 10.25 and are skipped.
    /// </summary>
    private static Component ScanMills(Vector3 position)
    {
        Component best = null;
        float bestDist = 9f;
        foreach (UnityEngine.Object candidate in UnityEngine.Object.FindObjectsOfType(_mill))
        {
            if (candidate is not Component mill || !mill.gameObject.activeInHierarchy) continue;
            var delta = mill.transform.position - position;
            if (Mathf.Abs(delta.y) > 30f) continue;
            float distance = delta.x * delta.x + delta.z * delta.z;
            if (distance >= bestDist) continue;
            best = mill;
            bestDist = distance;
        }
        return best;
    }
    /// <summary>
    /// Items without a SaveablePrefab, and null items, map to 0, which every lookup treats as no
    /// record.
    /// </summary>
    private static int Id(ShipItem item)
        => item == null ? 0 : item.GetComponent<SaveablePrefab>()?.instanceId ?? 0;

    /// <summary>
    /// Reflection wraps thrown exceptions in TargetInvocationException, so the inner exception is
    /// logged when one exists.
    /// </summary>
    private static void Warn(Exception error) => Plugin.Logger.ReportError(
        "[Vittles] synchronization failed", error.InnerException ?? error, ref _faults);

    /// <summary>
    /// Builds _records, whose array position is each record's bit in the state mask. Host and guest
    /// must therefore bind the same list in the same order. It also binds the skillet, bake, jar,
    /// salt-meat, crate and index members the sync paths call.
    /// </summary>
    private static void BindState(Assembly asm)
    {
        Type TypeOf(string name) => asm.GetType("Vittles." + name, true);
        // Component-shaped record: the state lives on a component of the item, and the listed
        // fields are copied.
        StateRecord StateFields(string type, params string[] fields)
        {
            var component = TypeOf(type);
            return new StateRecord
            {
                Component = component,
                Fields = fields.Select(name => Field(component, name)).ToArray(),
            };
        }
        // Reads a static table once and keeps that instance. A HashSet<int> becomes a flag record.
        // Anything else is cast to a dictionary keyed by instance id, whose listed fields are
        // bound on the value type. With no fields listed, the whole value is serialized.
        StateRecord StateMap(string type, string name, params string[] fields)
        {
            var owner = Field(TypeOf(type), name);
            object store = owner.GetValue(null);
            if (store is HashSet<int> flags) return new StateRecord { Flags = flags };
            // Generic argument 1 is the dictionary's value type; argument 0 is the key.
            Type recordType = owner.FieldType.GetGenericArguments()[1];
            return new StateRecord
            {
                Store = (IDictionary)store,
                RecordType = recordType,
                Fields = fields.Select(key => Field(recordType, key)).ToArray(),
            };
        }
        _skillet = TypeOf("SkilletItem");
        _panTrigger = Field(_skillet, "pan");
        _nativeVersion = Field(TypeOf("MindVittles"), "Version");
        var bakeLoad = asm.GetType("Vittles.Bake+Load", true);
        _bakeProgress = Field(bakeLoad, "progress");
        _bakeKinds = Field(bakeLoad, "kinds");
        _jarSealed = Field(asm.GetType("Vittles.Jars+Content", true), "sealedJar");
        var saltMeatType = TypeOf("SaltMeat");
        _soakPlaces = Method(saltMeatType, "SoakPlaces", typeof(ShipItemSoup), typeof(bool));
        _standSoak = Method(saltMeatType, "Stand", typeof(StoveCookTrigger), typeof(ShipItemFood), typeof(ShipItemSoup));
        _plural = Method(saltMeatType, "Plural", typeof(string));
        var cratesType = TypeOf("Crates");
        _cratesKindIn = Method(cratesType, "KindIn", typeof(ShipItem));
        _cratesFit = Method(cratesType, "Fit", typeof(GameObject), typeof(int), typeof(int));
        var indexType = TypeOf("MindVittles");
        _mindClear = Method(indexType, "Clear", typeof(Component));
        _mindScaleDrinks = Method(indexType, "ScaleDrinks", typeof(Component), typeof(float));
        _mindClearDrinks = Method(indexType, "ClearDrinks", typeof(Component));
        _jarsForget = Method(TypeOf("Jars"), "Forget", typeof(Component));
        _jarRefresh = Method(_jar, "Refresh");
        _bowlReset = Method(_bowl, "Reset");
        // Nineteen records, so mask bits 0 through 18. Groups 0, 1 and 2 are the component records
        // that CaptureState and ApplyState treat specially by index.
        _records = new[] {StateFields("SkilletItem", "overcook", "kind0", "kind1", "kind2", "_kindE"),
            StateFields("BowlItem", "foodPerUnit", "vitPerUnit", "protPerUnit", "saltPerUnit",
                "heat", "spoil", "look", "k0", "k1", "k2", "cold", "pie"),
            StateFields("SoupMug", "foodPerUnit", "vitPerUnit", "protPerUnit", "heat", "spoil"),
            StateMap("MindVittles", "_mix"), StateMap("MindVittles", "_drinks"),
            StateMap("MindVittles", "_heated"), StateMap("MindVittles", "_baked"),
            StateMap("MindVittles", "_fresh"), StateMap("MindVittles", "_pieFull"),
            StateMap("MindVittles", "_cure"), _flourRecord = StateMap("Dry", "_flour"),
            StateMap("Dry", "_onlyRice"), _bakeRecord = StateMap("Bake", "_loads",
                "kinds", "salted", "progress"), _jarRecord = StateMap("Jars", "_c",
                "food", "vit", "prot", "salt", "spoil", "hours", "heat", "soup",
                "sealedJar", "method"), _flockRecord = StateMap("Hens", "_flocks",
                "portions", "eggs", "lastDay", "fedUntil"), StateMap("SaltMeat", "_casks",
                "closed", "openDays"),
            _sealedRecord = StateMap("SaltMeat", "_sealed",
                "day", "spoil", "dried", "how", "kind", "food"), StateMap("SaltMeat", "_clocks",
                "state", "hours", "packedDay"),
            _brineRecord = StateMap("SaltMeat", "_brine")};
        // Bound after _records, since they need record types that exist only once the maps are
        // read.
        _flockEggs = Field(_flockRecord.RecordType, "eggs");
        _sealedFood = Field(_sealedRecord.RecordType, "food");
        _protoOfSealed = Method(saltMeatType, "ProtoOf", _sealedRecord.RecordType);
    }
    /// <summary>
    /// A jar with no record counts as unsealed.
    /// </summary>
    private static bool JarSealed(ShipItem item)
    {
        object content = _jarRecord.Read(item, Id(item));
        return content != null && (bool)_jarSealed.GetValue(content);
    }

    /// <summary>
    /// A piece is available only when the load's progress has reached 1 and it still lists at least
    /// one kind.
    /// </summary>
    private static bool BakedPieceAvailable(ShipItem item)
    {
        object load = _bakeRecord.Read(item, Id(item));
        return load != null && (float)_bakeProgress.GetValue(load) >= 1f
            && ((IList)_bakeKinds.GetValue(load)).Count > 0;
    }

    /// <summary>
    /// Maps a stoveless cook trigger to its skillet's instance id. This works only when the trigger
    /// is exactly the skillet's pan field; any other trigger gives 0.
    /// </summary>
    internal static int PanId(StoveCookTrigger trigger)
    {
        if (!Ready || trigger == null || trigger.stove != null) return 0;
        var pan = trigger.GetComponentInParent(_panTrigger.DeclaringType);
        if (pan == null || (StoveCookTrigger)_panTrigger.GetValue(pan) != trigger) return 0;
        return pan.GetComponent<SaveablePrefab>()?.instanceId ?? 0;
    }

    /// <summary>
    /// Inverse of PanId: resolves the skillet by instance id and returns its pan trigger, or null.
    /// </summary>
    internal static StoveCookTrigger FindPan(int id)
    {
        if (!Ready || id == 0) return null;
        var pan = ItemSync.Instance?.FindByInstanceId(id)?.GetComponent(_panTrigger.DeclaringType);
        return pan == null ? null : (StoveCookTrigger)_panTrigger.GetValue(pan);
    }
    /// <summary>
    /// Identifies a stoveless trigger inside a pot by the pot's id and the trigger's index in
    /// SoakPlaces(pot, false). Failure leaves 0 and -1.
    /// </summary>
    internal static bool TryGetSoakSlot(StoveCookTrigger trigger, out int potId, out int slotIndex)
    {
        potId = 0; slotIndex = -1;
        if (!Ready || trigger == null || trigger.stove != null) return false;
        var pot = trigger.GetComponentInParent<ShipItemSoup>();
        int ownerId = Id(pot);
        if (pot == null || ownerId == 0) return false;
        try
        {
            if (_soakPlaces.Invoke(null, new object[] { pot, false }) is not IList trays) return false;
            int slot = trays.IndexOf(trigger);
            if (slot < 0) return false;
            potId = ownerId; slotIndex = slot;
            return true;
        }
        catch (Exception e) { Warn(e); return false; }
    }
    /// <summary>
    /// Queries SoakPlaces with true instead of false. It accepts indices 0 through 7 and returns
    /// null past the end of the list.
    /// </summary>
    internal static StoveCookTrigger FindSoakSlot(int potId, int slotIndex)
    {
        if (!Ready || potId == 0 || slotIndex < 0 || slotIndex >= 8) return null;
        if (ItemSync.Instance?.FindByInstanceId(potId) is not ShipItemSoup pot) return null;
        try
        {
            if (_soakPlaces.Invoke(null, new object[] { pot, true }) is not IList trays) return null;
            return slotIndex < trays.Count ? trays[slotIndex] as StoveCookTrigger : null;
        }
        catch (Exception e) { Warn(e); return null; }
    }
    /// <summary>
    /// Places a food item in a soak slot through the plugin's Stand, using the pot resolved by id.
    /// </summary>
    internal static void StandInSoakSlot(StoveCookTrigger trigger, ShipItem item, int potId)
    {
        if (!Ready || trigger == null || item is not ShipItemFood food
            || ItemSync.Instance?.FindByInstanceId(potId) is not ShipItemSoup pot) return;
        try { _standSoak.Invoke(null, new object[] { trigger, food, pot }); }
        catch (Exception e) { Warn(e); }
    }
    /// <summary>
    /// Keeps plugin records in step after a host-side change. For a drunk soup, drink records are
    /// scaled by the remaining fraction, and both index tables are cleared once the pot is empty. A
    /// spent bottle forgets and refreshes its jar data, or resets its bowl.
    /// </summary>
    internal static void SyncHostOperationChange(ShipItem item, float previousWater,
        ItemOperationChange change)
    {
        if (!Ready || item == null || change == null) return;
        try
        {
            if (item is ShipItemSoup pot && change.Has(ItemOperationFields.SoupDrink))
            {
                // Example: water going from 2 to 0.5 scales drinks by 0.25. If the previous water
                // was near zero, the fraction is 0.
                float fraction = previousWater > 0.0001f
                    ? Mathf.Clamp01(pot.currentWater / previousWater) : 0f;
                _mindScaleDrinks.Invoke(null, new object[] { pot, fraction });
                // The pot counts as empty only when water is at most 0.001 and cooked plus
                // uncooked energy is at most 0.01.
                if (pot.currentWater <= 0.001f && pot.currentEnergy + pot.currentUncookedEnergy <= 0.01f)
                {
                    _mindClear.Invoke(null, new object[] { pot });
                    _mindClearDrinks.Invoke(null, new object[] { pot });
                }
                pot.UpdateLookText();
            }
            else if (item is ShipItemBottle bottle
                && change.Has(ItemOperationFields.Amount | ItemOperationFields.Health)
                && bottle.health <= 0.001f)
            {
                // Only refresh the matching container.
                var jar = bottle.GetComponent(_jar);
                if (jar != null)
                {
                    _jarsForget.Invoke(null, new object[] { bottle });
                    _jarRefresh.Invoke(jar, null);
                    bottle.UpdateLookText();
                }
                else if (bottle.GetComponent(_bowl) is Component bowl)
                {
                    _bowlReset.Invoke(bowl, null);
                    bottle.UpdateLookText();
                }
            }
        }
        catch (Exception error) { Warn(error); }
    }

    /// <summary>
    /// A sealed record wins. It sets the contained prefab, clears smokedFood, names the crate with
    /// the plural food name and reprices it. Otherwise a crate kind found by KindIn is refitted.
    /// </summary>
    private static void SyncCrateAppearance(ShipItemCrate crate, int id)
    {
        object content = _sealedRecord.Read(crate, id);
        if (content != null)
        {
            var prefab = _protoOfSealed.Invoke(null, new object[] { content }) as GameObject;
            if (prefab != null) ItemComponents.Set(crate, "containedPrefab", prefab);
            crate.smokedFood = false;
            string food = _sealedFood.GetValue(content) as string ?? "";
            if (food.Length > 0) crate.name = "crate of " + (string)_plural.Invoke(null, new object[] { food });
            var proto = prefab != null ? prefab.GetComponent<ShipItem>() : null;
            if (proto != null)
                crate.value = Mathf.Max(1, Mathf.Max(1, proto.value)
                    * Mathf.Max(1, Mathf.RoundToInt(crate.amount)));
            return;
        }
        int kind = (int)_cratesKindIn.Invoke(null, new object[] { crate });
        if (kind >= 0)
        {
            float amount = crate.amount, health = crate.health;
            _cratesFit.Invoke(null, new object[] { crate.gameObject, kind, Mathf.RoundToInt(amount) });
            // Amount and health are saved before Fit and written back after, so the refit changes
            // only the crate's look.
            crate.amount = amount; crate.health = health;
        }
    }

    /// <summary>
    /// A record takes one of three shapes. Component set means state on the item. Flags set means
    /// membership in a static set. Otherwise it is a static dictionary keyed by instance id with
    /// RecordType values.
    /// </summary>
    private sealed class StateRecord
    {
        internal Type Component;
        internal IDictionary Store;
        internal HashSet<int> Flags;
        internal Type RecordType;
        internal FieldInfo[] Fields;
        /// <summary>
        /// Returns the component, a boxed true for a flag member, or the dictionary value; null
        /// means no record for this item.
        /// </summary>
        internal object Read(ShipItem item, int id)
        {
            if (Component != null) return item.GetComponent(Component);
            if (Flags != null) return Flags.Contains(id) ? (object)true : null;
            return Store.Contains(id) ? Store[id] : null;
        }
    }
    private static StateRecord[] _records;

    /// <summary>
    /// Serializes to a 4-byte mask followed by the fields of each present non-flag record, in
    /// _records order. Example: an item present only in the brine flag set gives mask 1 &lt;&lt; 18
    /// and a 4-byte payload. It returns null when nothing is present or on any error.
    /// </summary>
    internal static byte[] CaptureState(ShipItem item)
    {
        if (!Ready) return null;
        var saveable = item.GetComponent<SaveablePrefab>();
        if (saveable == null || saveable.instanceId == 0) return null;
        try
        {
            int mask = 0;
            // Only live records allocate a body.
            MemoryStream body = null;
            try
            {
                for (int group = 0; group < _records.Length; group++)
                {
                    var state = _records[group];
                    // Group 0 is read only for soups, and groups 1 and 2 only for bottles.
                    if (group == 0 && !(item is ShipItemSoup)) continue;
                    if ((group == 1 || group == 2) && !(item is ShipItemBottle)) continue;
                    object col = state.Read(item, saveable.instanceId);
                    if (col == null) continue;
                    // Group 2 is sent only for a bottle with positive health and an amount of
                    // exactly 16.
                    if (group == 2 && (item.health <= 0f || item.amount != 16f)) continue;
                    mask |= 1 << group;
                    // A flag record is fully described by its mask bit and adds no body bytes.
                    if (state.Flags != null) continue;
                    // Position 4 reserves room for the mask, which is written last at offset 0.
                    if (body == null) { body = new MemoryStream(); body.Position = 4; }
                    using var writer = new BinaryWriter(body, Encoding.UTF8, true);
                    if (state.Fields.Length == 0) WriteValue(writer, col);
                    else foreach (var field in state.Fields) WriteValue(writer, field.GetValue(col));
                }
                if (mask == 0) return null;
                // With only flag records present, a fresh stream holds just the 4-byte mask.
                if (body == null) body = new MemoryStream();
                body.Position = 0;
                using (var header = new BinaryWriter(body, Encoding.UTF8, true))
                    header.Write(mask);
                const int MaxStateBytes = 8192;
                // The limit covers the whole payload, mask included; an oversized item is logged
                // and null is returned.
                if (body.Length > MaxStateBytes) throw new InvalidDataException("Vittles item exceeds the state limit.");
                return body.ToArray();
            }
            finally { body?.Dispose(); }
        }
        catch (Exception e) { Warn(e); return null; }
    }

    /// <summary>
    /// Guest-only inverse of CaptureState. It decodes every present group before changing anything,
    /// so a malformed payload throws before any record is touched. A null payload acts as mask 0
    /// and removes this item's records.
    /// </summary>
    internal static void ApplyState(ShipItem item, byte[] payload)
    {
        if (!Ready || !Guest) return;
        var saveable = item.GetComponent<SaveablePrefab>();
        if (saveable == null || saveable.instanceId == 0) return;
        try
        {
            int id = saveable.instanceId;
            if (item is ShipItemBottle) BetterStovesCompat.ClearPending(id);
            using var parsed = new MemoryStream(payload ?? Array.Empty<byte>(), false);
            using var reader = new BinaryReader(parsed);
            int mask = payload != null ? reader.ReadInt32() : 0;
            bool changed = payload != null;
            object[] decoded = payload != null ? new object[_records.Length] : null;
            // With 19 records, any mask of 1 << 19 or more is rejected; a negative mask becomes a
            // large unsigned value and fails the same test.
            if ((uint)mask >= 1u << _records.Length)
                throw new InvalidDataException("Unknown Vittles state bits.");
            for (int group = 0; group < _records.Length; group++)
            {
                var state = _records[group];
                if ((mask & 1 << group) == 0 || state.Flags != null) continue;
                decoded[group] = state.Fields.Length == 0
                    ? ReadValue(reader, state.RecordType)
                    : state.Fields.Select(field => ReadValue(reader, field.FieldType)).ToArray();
            }
            // Leftover bytes mean the two sides disagree on the record layout, so the payload is
            // rejected.
            if (parsed.Position != parsed.Length)
                throw new InvalidDataException("Unconsumed Vittles state.");
            for (int group = 0; group < _records.Length; group++)
            {
                var state = _records[group];
                bool present = (mask & 1 << group) != 0;
                // Add and Remove report whether membership changed, which feeds the version bump.
                if (state.Flags != null) changed |= present ? state.Flags.Add(id) : state.Flags.Remove(id);
                else if (!present)
                {
                    // An absent record removes the dictionary entry. For a bottle, an absent group
                    // 2 also destroys its component. Absent group 0 or 1 components are left in
                    // place.
                    if (state.Store != null && state.Store.Contains(id)) { state.Store.Remove(id); changed = true; }
                    else if (group == 2 && item is ShipItemBottle)
                    {
                        if (item.GetComponent(state.Component) is Component legacy && legacy != null)
                            UnityEngine.Object.Destroy(legacy);
                    }
                }
                else
                if (state.Fields.Length == 0) state.Store[id] = decoded[group];
                else
                {
                    object col;
                    if (state.Component != null)
                    {
                        var consumable = item.GetComponent(state.Component);
                        // Only group 2 adds its component when missing; other component groups
                        // skip an item that lacks it.
                        if (consumable == null && group == 2)
                            consumable = item.gameObject.AddComponent(state.Component);
                        if (consumable == null) continue;
                        col = consumable;
                    }
                    else
                    {
                        // Reuses the existing record object so references held elsewhere stay
                        // valid; otherwise it creates one, allowing a non-public constructor.
                        col = state.Read(item, id) ?? Activator.CreateInstance(state.RecordType, true);
                        state.Store[id] = col;
                    }
                    var values = (object[])decoded[group];
                    for (int i = 0; i < values.Length; i++)
                        SetField(state.Fields[i], col, values[i]);
                }
            }
            // Bumped whenever a payload was applied or a flag changed, so the plugin's version
            // counter shows that its tables changed.
            if (changed) _nativeVersion.SetValue(null, (int)_nativeVersion.GetValue(null) + 1);
            // Crate name, value and look derive from the records just applied, so they are
            // refreshed last.
            if (item is ShipItemCrate crate) SyncCrateAppearance(crate, id);
        }
        catch (Exception e) { Warn(e); }
    }

    // Some Vittles tables are readonly even though we must clear and refill
    // their entries. Preserve the instance rather than replacing the owner.
    private static void SetField(FieldInfo field, object target, object value)
    {
        // Only a readonly field holding a dictionary, given a dictionary value, is refilled in
        // place; all other fields are assigned directly.
        if (field.IsInitOnly && field.GetValue(target) is IDictionary original
            && value is IDictionary replacement)
        { original.Clear(); foreach (DictionaryEntry entry in replacement) original.Add(entry.Key, entry.Value); }
        else field.SetValue(target, value);
    }

    /// <summary>
    /// Writes the encoding that ReadValue mirrors: floats, ints, bools, strings, Vector2 and enums
    /// (as Int32). Lists and dictionaries get a UInt16 count and their elements. A null is written
    /// as an empty string, and any other type throws.
    /// </summary>
    private static void WriteValue(BinaryWriter w, object value)
    {
        switch (value)
        {
            case float f: w.Write(f); break;
            case int i: w.Write(i); break;
            case bool b: w.Write(b); break;
            case string s: w.Write(s); break;
            case null: w.Write(""); break;
            case Vector2 v:
                w.Write(v.x); w.Write(v.y);
                break;
            case Enum e: w.Write(Convert.ToInt32(e)); break;
            case IList list:
                // checked makes a list over 65535 entries throw instead of wrapping the count.
                w.Write(checked((ushort)list.Count));
                foreach (var element in list) WriteValue(w, element);
                break;
            case IDictionary dictionary:
                w.Write(checked((ushort)dictionary.Count));
                var keys = dictionary.Keys.Cast<object>().ToArray();
                // Keys are sorted so equal dictionaries give the same bytes. String-keyed float
                // maps use ordinal order; other maps use the default comparer.
                if (dictionary is Dictionary<string, float>) Array.Sort(keys, (a, b) => string.CompareOrdinal((string)a, (string)b));
                else Array.Sort(keys);
                foreach (var key in keys) { WriteValue(w, key); WriteValue(w, dictionary[key]); }
                break;
            default: throw new InvalidDataException("Unrecognized Vittles field type " + value.GetType().Name);
        }
    }

    /// <summary>
    /// Reads by declared field type. Collections start with a UInt16 count. Float arrays are built
    /// directly, other types are created and filled as lists when they implement IList, and as
    /// dictionaries otherwise.
    /// </summary>
    private static object ReadValue(BinaryReader r, Type type)
    {
        if (type == typeof(float)) return r.ReadSingle();
        if (type == typeof(bool)) return r.ReadBoolean();
        if (type == typeof(int)) return r.ReadInt32();
        if (type == typeof(string)) return r.ReadString();
        if (type == typeof(Vector2)) return new Vector2(r.ReadSingle(), r.ReadSingle());
        if (type.IsEnum) return Enum.ToObject(type, r.ReadInt32());
        int count = r.ReadUInt16();
        // Each element takes at least one byte, so a count above the remaining bytes must be
        // truncated. Example: count 3 with 2 bytes left throws.
        if (count > r.BaseStream.Length - r.BaseStream.Position)
            throw new InvalidDataException("Truncated Vittles collection.");
        // Arrays have no parameterless constructor, so float[] is built with its count before the
        // generic path.
        if (type == typeof(float[]))
        {
            var floats = new float[count];
            for (int i = 0; i < count; i++) floats[i] = r.ReadSingle();
            return floats;
        }
        var generic = type.GetGenericArguments();
        if (Activator.CreateInstance(type) is IList list)
        {
            for (int i = 0; i < count; i++) list.Add(ReadValue(r, generic[0]));
            return list;
        }
        var dictionary = (IDictionary)Activator.CreateInstance(type);
        for (int i = 0; i < count; i++) dictionary.Add(ReadValue(r, generic[0]), ReadValue(r, generic[1]));
        return dictionary;
    }
}
}
