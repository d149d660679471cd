/*
 * Turns local player actions into networked sound notifications by patching game methods and
 * reporting each detected action to PlayerActionSoundSync.Instance.NotifyLocal with a
 * PlayerSoundKind and, for some kinds, extra arguments. Apply installs every hook through a shared
 * PatchHookCatalog. Most detections pair a prefix that records a value before the game method runs
 * with a postfix that compares it afterwards, passing the value between them as Harmony's __state.
 * A few sounds use static state instead: the eating-loop keepalive, the broom and oar throttles,
 * and flags that one hook sets and another hook's finalizer reads or clears. Every handler catches
 * its own exceptions, so a failure only logs a warning and never escapes into the game's method,
 * and Reset returns the static state to its starting values.
 */
using System;
using System.Reflection;
using HarmonyLib;
using SailwindCoop.Runtime;
using UnityEngine;
using SailwindCoop.Net;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// All hooks share the static fields below, so the throttles and flags are global across every
    /// patched object rather than kept per instance.
    /// </summary>
    public static class PlayerSoundPatches
    {
        /// <summary>
        /// Interval between repeated EatLoop start notifications while the eating audio keeps
        /// playing.
        /// </summary>
        private const float LoopKeepaliveSec = 3.5f;
        /// <summary>
        /// Calls to PaintObject closer together than this are dropped rather than each producing a
        /// BroomSweep.
        /// </summary>
        private const float BroomSweepMinIntervalSec = 0.35f;

        /// <summary>
        /// _wasEating records whether the last mouth update saw eating audio playing and drives the
        /// start and stop edges. _nextEatKeepaliveAt is the unscaled time when the next keepalive
        /// is due, and it is 0 while not eating.
        /// </summary>
        private static bool _wasEating;
        private static float _nextEatKeepaliveAt;
        /// <summary>
        /// Limits the per-frame mouth update to one warning until the next Reset.
        /// </summary>
        private static bool _mouthUpdateWarned;

        /// <summary>
        /// Set by the ChopItem prefix and cleared either by its finalizer or by the first
        /// DestroyItem finalizer that sees it, so an item destroyed during a local chop yields
        /// exactly one AxeBreak.
        /// </summary>
        private static bool _inLocalChop;
        /// <summary>
        /// True while MissionListUI.RefreshList is executing; CanSendLocalUiAudio refuses to send
        /// while it is set.
        /// </summary>
        private static bool _inMissionRefresh;

        /// <summary>
        /// The value -1 marks "no event yet" for both timestamps. The oar fields remember which oar
        /// and which progress value the last row check saw.
        /// </summary>
        private static float _lastBroomSweepAt = -1f;
        private static float _lastOarRowAt = -1f;
        private static float _lastOarRowProgress;
        private static ShipItemOar _lastOarInstance;

        /// <summary>
        /// Compiled accessors for private game fields. InitSoundFieldRef yields null when a field
        /// can't be bound, and each reader then falls back to the matching FieldInfo below.
        /// </summary>
        private static readonly AccessTools.FieldRef<MouthCol, AudioSource> EatAudioRef = InitSoundFieldRef<MouthCol, AudioSource>("eatAudio");
        private static readonly AccessTools.FieldRef<StoveFuelTrigger, int> StoveCurrentFuelRef = InitSoundFieldRef<StoveFuelTrigger, int>("currentFuel");
        private static readonly AccessTools.FieldRef<MissionListUI, bool> MissionListActiveRef = InitSoundFieldRef<MissionListUI, bool>("UIActive");
        private static readonly AccessTools.FieldRef<MissionListUI, PortDude> MissionPortDudeRef = InitSoundFieldRef<MissionListUI, PortDude>("currentPortDude");
        private static readonly AccessTools.FieldRef<EconomyUI, bool> EconomyUiActiveRef = InitSoundFieldRef<EconomyUI, bool>("uiActive");
        private static readonly AccessTools.FieldRef<ShipItemOar, bool> OarIsRowingRef = InitSoundFieldRef<ShipItemOar, bool>("isRowing");
        private static readonly AccessTools.FieldRef<ShipItemOar, float> OarRowProgressRef = InitSoundFieldRef<ShipItemOar, float>("rowProgress");
        private static readonly AccessTools.FieldRef<ShipItemHammer, bool> HammerSwingingBackRef = InitSoundFieldRef<ShipItemHammer, bool>("swingingBack");
        /// <summary>
        /// Reflection fallbacks for the same fields. Any of them may be null, and readers check
        /// both paths before use.
        /// </summary>
        private static readonly FieldInfo EatAudioField = AccessTools.Field(typeof(MouthCol), "eatAudio");
        /// <summary>
        /// The axe type is looked up by name in the game assembly rather than referenced directly.
        /// When it is null, the axe hooks are not installed and the axe getter stays null.
        /// </summary>
        private static readonly Type AxeType = typeof(ShipItem).Assembly.GetType("ShipItemAxe");
        private static readonly FieldInfo AxeSwingingBackField = AxeType != null ? AccessTools.Field(AxeType, "swingingBack") : null;
        /// <summary>
        /// Static initializers run in textual order, so this line must stay below AxeType and
        /// AxeSwingingBackField. If it were moved above them, it would see nulls and always yield a
        /// null getter.
        /// </summary>
        private static readonly Func<ShipItem, bool> AxeSwingingBackGetter = InitAxeSwingingBackGetter();
        private static readonly FieldInfo StoveCurrentFuelField = AccessTools.Field(typeof(StoveFuelTrigger), "currentFuel");
        private static readonly FieldInfo MissionListActiveField = AccessTools.Field(typeof(MissionListUI), "UIActive");
        private static readonly FieldInfo MissionPortDudeField = AccessTools.Field(typeof(MissionListUI), "currentPortDude");
        private static readonly FieldInfo EconomyUiActiveField = AccessTools.Field(typeof(EconomyUI), "uiActive");
        private static readonly FieldInfo OarIsRowingField = AccessTools.Field(typeof(ShipItemOar), "isRowing");
        private static readonly FieldInfo OarRowProgressField = AccessTools.Field(typeof(ShipItemOar), "rowProgress");
        private static readonly FieldInfo HammerSwingingBackField = AccessTools.Field(typeof(ShipItemHammer), "swingingBack");

        /// <summary>
        /// Wraps FieldRefAccess so that a renamed or retyped field leaves a null accessor. Without
        /// this, the static initializer would throw and the whole class would fail its type
        /// initialization.
        /// </summary>
        private static AccessTools.FieldRef<T, TField> InitSoundFieldRef<T, TField>(string name)
        {
            try
            {
                return AccessTools.FieldRefAccess<T, TField>(name);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a delegate equivalent to ((AxeType)item).swingingBack and compiles it once, so
        /// each per-frame axe check avoids FieldInfo.GetValue. The cast throws for a non-axe item;
        /// callers pass only instances of the patched axe type. Returns null when the type or field
        /// is missing or compilation fails.
        /// </summary>
        private static Func<ShipItem, bool> InitAxeSwingingBackGetter()
        {
            if (AxeType == null || AxeSwingingBackField == null)
            {
                return null;
            }

            try
            {
                System.Linq.Expressions.ParameterExpression item = System.Linq.Expressions.Expression.Parameter(typeof(ShipItem), "item");
                System.Linq.Expressions.Expression body = System.Linq.Expressions.Expression.Field(System.Linq.Expressions.Expression.Convert(item, AxeType), AxeSwingingBackField);
                return System.Linq.Expressions.Expression.Lambda<Func<ShipItem, bool>>(body, item).Compile();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Installs each hook independently, and TryPatch's result is ignored, so a missing game
        /// method only loses that one sound while the rest still install. After the argument types,
        /// positional names are prefix, postfix and finalizer in that order, so a null in the
        /// middle means no postfix.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            PatchHookCatalog hooks = new PatchHookCatalog();
            TryPatch(harmony, hooks, typeof(MouthCol), "PlayDrinkSound", Type.EmptyTypes, postfixName: nameof(PostDrinkSound));
            TryPatch(harmony, hooks, typeof(MouthCol), "Update", Type.EmptyTypes, postfixName: nameof(PostMouthUpdate));
            TryPatch(harmony, hooks, typeof(PipeExhaleEffect), "Exhale", new Type[] { typeof(float) }, postfixName: nameof(PostPipeExhale));
            TryPatch(harmony, hooks, typeof(ShipItemElixir), "OnAltActivate", Type.EmptyTypes, nameof(PreElixirAltActivate), nameof(PostElixirAltActivate));
            TryPatch(harmony, hooks, typeof(ShipItemRandomElixir), "OnAltActivate", Type.EmptyTypes, nameof(PreElixirAltActivate), nameof(PostElixirAltActivate));
            TryPatch(harmony, hooks, typeof(UISoundPlayer), "PlayLiquidPourSound", Type.EmptyTypes, postfixName: nameof(PostLiquidPour));
            // Axe hooks depend on the type resolved at runtime and are skipped entirely when it
            // was not found.
            if (AxeType != null)
            {
                TryPatch(harmony, hooks, AxeType, "OnAltHeld", Type.EmptyTypes, nameof(PreAxeAltHeld), nameof(PostAxeAltHeld));
                // Uses a prefix plus a finalizer, and the finalizer runs even if ChopItem throws,
                // so _inLocalChop cannot stay set after the call.
                TryPatch(harmony, hooks, AxeType, "ChopItem", new[] { typeof(ShipItem) }, nameof(PreAxeChop), null, nameof(FinalAxeChop));
            }

            // A finalizer instead of a postfix, so the AxeBreak check still happens when
            // DestroyItem throws.
            TryPatch(harmony, hooks, typeof(ShipItem), "DestroyItem", Type.EmptyTypes, finalizerName: nameof(FinalItemDestroy));
            TryPatch(harmony, hooks, typeof(ShipItemKnife), "CutFood", new[] { typeof(FoodState) }, postfixName: nameof(PostCutFood));
            TryPatch(harmony, hooks, typeof(ShipItemTobaccoPack), "CutPack", Type.EmptyTypes, postfixName: nameof(PostCutPack));
            TryPatch(harmony, hooks, typeof(ShipItemLight), "OnAltActivate", Type.EmptyTypes, nameof(PreLightAltActivate), nameof(PostLightAltActivate));
            TryPatch(harmony, hooks, typeof(StoveFuelTrigger), "InsertFuel", new[] { typeof(ShipItem) }, nameof(PreInsertFuel), nameof(PostInsertFuel));
            TryPatch(harmony, hooks, typeof(ShipItemScroll), "OnPickup", Type.EmptyTypes, postfixName: nameof(PostScrollOpen));
            TryPatch(harmony, hooks, typeof(ShipItemScroll), "OnDrop", Type.EmptyTypes, postfixName: nameof(PostScrollClose));
            TryPatch(harmony, hooks, typeof(ShipItemScroll), "FlipPage", new[] { typeof(int) }, postfixName: nameof(PostScrollRustle));
            TryPatch(harmony, hooks, typeof(ShipItemFoldable), "OnAltActivate", Type.EmptyTypes, nameof(PreFoldableSound), nameof(PostFoldableSound));
            // The prefix and finalizer bracket the whole of RefreshList with _inMissionRefresh.
            TryPatch(harmony, hooks, typeof(MissionListUI), "RefreshList", Type.EmptyTypes, nameof(PreMissionRefresh), null, nameof(FinalMissionRefresh));
            // DisplayMissions, HideUI and DisablePortMissionUI share the conditional open and
            // close postfixes, and each prefix supplies whether the UI was already open.
            TryPatch(harmony, hooks, typeof(MissionListUI), "DisplayMissions", new[] { typeof(Mission[]) }, nameof(PreMissionWasOpen), nameof(PostConditionalOpen));
            TryPatch(harmony, hooks, typeof(MissionListUI), "HideUI", Type.EmptyTypes, nameof(PreMissionWasOpen), nameof(PostConditionalClose));
            TryPatch(harmony, hooks, typeof(MissionListUI), "DisablePortMissionUI", Type.EmptyTypes, nameof(PrePortMissionWasOpen), nameof(PostConditionalClose));
            TryPatch(harmony, hooks, typeof(MissionListUI), "ChangePage", new[] { typeof(int) }, postfixName: nameof(PostParchmentRustle));
            TryPatch(harmony, hooks, typeof(MissionListUI), "ResetPage", Type.EmptyTypes, postfixName: nameof(PostParchmentRustle));
            TryPatch(harmony, hooks, typeof(MissionDetailsUI), "ClickMap", Type.EmptyTypes, postfixName: nameof(PostParchmentRustle));
            TryPatch(harmony, hooks, typeof(MissionDetailsUI), "InsertMissionData", new[] { typeof(Mission) }, postfixName: nameof(PostParchmentRustle));
            TryPatch(harmony, hooks, typeof(EconomyUI), "OpenUI", new[] { typeof(IslandMarket) }, nameof(PreEconomyWasOpen), nameof(PostConditionalOpen));
            TryPatch(harmony, hooks, typeof(EconomyUI), "CloseUI", Type.EmptyTypes, nameof(PreEconomyWasOpen), nameof(PostConditionalClose));
            TryPatch(harmony, hooks, typeof(EconomyUI), "ChangeListPage", new[] { typeof(int) }, postfixName: nameof(PostParchmentRustle));
            TryPatch(harmony, hooks, typeof(MasterPainter), "PaintObject", new[] { typeof(CleanableObject), typeof(Vector2), typeof(Texture) }, postfixName: nameof(PostPaintObject));
            TryPatch(harmony, hooks, typeof(GPButtonRopeWinch), "OnActivate", new[] { typeof(GoPointer) }, postfixName: nameof(PostGearGrab));
            TryPatch(harmony, hooks, typeof(GPButtonSteeringWheel), "OnActivate", new[] { typeof(GoPointer) }, postfixName: nameof(PostGearGrab));
            TryPatch(harmony, hooks, typeof(BilgePump), "OnActivate", new[] { typeof(GoPointer) }, postfixName: nameof(PostGearGrab));
            TryPatch(harmony, hooks, typeof(ShipItemOar), "OnAltHeld", Type.EmptyTypes, postfixName: nameof(PostOarAltHeld));
            TryPatch(harmony, hooks, typeof(ShipItemHammer), "OnAltHeld", Type.EmptyTypes, nameof(PreHammerAltHeld), nameof(PostHammerAltHeld));
            TryPatch(harmony, hooks, typeof(ShipItemHammer), "NailItem", new[] { typeof(ShipItem) }, nameof(PreHammerNailItem), nameof(PostHammerNailItem));
            TryPatch(harmony, hooks, typeof(ShipItemHammer), "OnAltActivate", Type.EmptyTypes, nameof(PreHammerAltActivate), nameof(PostHammerAltActivate));
            TryPatch(harmony, hooks, typeof(HullDamageButton), "OnItemClick", new[] { typeof(PickupableItem) }, nameof(PreHullOakum), nameof(PostHullOakum));
            TryPatch(harmony, hooks, typeof(ShipItemOakum), "OnAltActivate", Type.EmptyTypes, nameof(PreOakumActivate), nameof(PostOakumActivate));
            TryPatch(harmony, hooks, typeof(GPButtonRatlines), "OnActivateHit", new[] { typeof(RaycastHit) }, nameof(PreRatlinesActivate), nameof(PostRatlinesActivate));
            TryPatch(harmony, hooks, typeof(BoatLadder), "OnActivate", Type.EmptyTypes, nameof(PreBoatLadderActivate), nameof(PostBoatLadderActivate));
            TryPatch(harmony, hooks, typeof(MapTableCamera), "EnableMapCam", new[] { typeof(ShipItem), typeof(PickupableItem), typeof(int) }, postfixName: nameof(PostMapCamEnable));
            TryPatch(harmony, hooks, typeof(MapTableCamera), "DisableMapCam", Type.EmptyTypes, nameof(PreMapCamDisable), nameof(PostMapCamDisable));
            PatchHealth.Report("Player sounds", hooks);
            Plugin.Logger.LogInfo("[PlayerSoundPatches] " + hooks.Detail);
        }

        /// <summary>
        /// Restores every static field to its initializer value: timestamps go back to the -1
        /// sentinel, and the flags, oar progress and oar reference are cleared.
        /// </summary>
        internal static void Reset()
        {
            _wasEating = false;
            _nextEatKeepaliveAt = 0f;
            _mouthUpdateWarned = false;
            _inLocalChop = false;
            _inMissionRefresh = false;
            _lastBroomSweepAt = -1f;
            _lastOarRowAt = -1f;
            _lastOarRowProgress = 0f;
            _lastOarInstance = null;
        }

        /// <summary>
        /// The lambda is handed to the catalog, which runs it against the resolved target, and
        /// handler names are resolved only inside it. When installation fails, a warning logs the
        /// method signature together with the catalog's detail.
        /// </summary>
        private static bool TryPatch(Harmony harmony, PatchHookCatalog hooks, Type type, string method, Type[] args, string prefixName = null, string postfixName = null, string finalizerName = null)
        {
            bool installed = hooks.Install(type, method, args, target =>
            {
                HarmonyMethod prefix = prefixName == null ? null : Callback(prefixName);
                HarmonyMethod postfix = postfixName == null ? null : Callback(postfixName);
                HarmonyMethod finalizer = finalizerName == null ? null : Callback(finalizerName);
                harmony.Patch(target, prefix, postfix, finalizer: finalizer);
            });
            if (!installed)
            {
                WarnPatch("[PlayerSoundPatches] role=initializing required hook " + PatchHookCatalog.Signature(type.Name, method, args) + " missing/failed; " + hooks.Detail);
            }
            return installed;
        }

        /// <summary>
        /// Looks up only private static methods on this class. Throwing for an unknown name keeps a
        /// typo from silently passing null to Patch, which would install the hook without that
        /// handler.
        /// </summary>
        private static HarmonyMethod Callback(string name)
        {
            MethodInfo method = typeof(PlayerSoundPatches).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
            if (method == null)
            {
                throw new MissingMethodException(typeof(PlayerSoundPatches).Name, name);
            }
            return new HarmonyMethod(method);
        }

        /// <summary>
        /// Guards against both a null logger and a logger that throws, so a warning raised by a
        /// handler cannot itself escape into game code.
        /// </summary>
        private static void WarnPatch(string message)
        {
            try { Plugin.Logger?.LogWarning(message); } catch { }
        }

        // ---- Notification helpers (drink, pipe) ----

        private static void PostDrinkSound()
        {
            // Drink is reported on every PlayDrinkSound call, with no coop or input check here.
            try { PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.Drink); }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostDrinkSound: " + e.Message); }
        }

        /// <summary>
        /// Runs every frame. Turns the eating AudioSource's play state into EatLoop notifications:
        /// argument 1 on start and every LoopKeepaliveSec while playing, then 0 once on stop.
        /// Example: audio starts at t=10, so 1 is sent and the next is due at 13.5; still playing
        /// at 13.5, 1 is sent again and due at 17.0; stops at 15, so 0 is sent and _wasEating is
        /// cleared.
        /// </summary>
        private static void PostMouthUpdate(MouthCol __instance)
        {
            try
            {
                // Outside coop the flag is cleared without notifying, so leaving coop in the
                // middle of eating sends no stop.
                if (__instance == null || CoopBehaviour.Instance?.PlayingCoop != true)
                {
                    _wasEating = false;
                    return;
                }

                // When neither accessor is bound there is nothing to read, and eating goes
                // undetected.
                if (EatAudioRef == null && EatAudioField == null)
                {
                    return;
                }

                // Prefers the compiled accessor. The FieldInfo path uses as, so a value that isn't
                // an AudioSource reads as null and counts as not playing.
                AudioSource audio = EatAudioRef != null ? EatAudioRef(__instance)
                    : EatAudioField.GetValue(__instance) as AudioSource;
                bool playing = audio != null && audio.isPlaying;
                float now = Time.unscaledTime;

                // Zeroed so that the next start sends immediately.
                if (!playing)
                {
                    _nextEatKeepaliveAt = 0f;
                    if (!_wasEating)
                    {
                        return;
                    }
                    _wasEating = false;
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.EatLoop, 0);
                    return;
                }

                // Sends on the first playing frame, then again whenever the keepalive time is
                // reached, rescheduling LoopKeepaliveSec ahead each time.
                if (!_wasEating || now >= _nextEatKeepaliveAt)
                {
                    _wasEating = true;
                    _nextEatKeepaliveAt = now + LoopKeepaliveSec;
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.EatLoop, 1);
                }
            }
            catch (Exception e)
            {
                // Only the first exception is logged, because this handler would otherwise warn
                // every frame.
                if (!_mouthUpdateWarned)
                {
                    _mouthUpdateWarned = true;
                    WarnPatch("[PlayerSoundPatches] PostMouthUpdate: " + e.Message);
                }
            }
        }

        private static void PostPipeExhale(float __0)
        {
            try
            {
                // Scales the exhale argument by 25, rounds it, and clamps it to 1..255 so it fits
                // a byte and is never 0. Examples: 2.0 gives 50; 0.01 rounds to 0 and becomes 1;
                // 20 gives 500 and becomes 255; NaN or infinity becomes 0 and then 1.
                byte volume = (byte)Mathf.Clamp(Mathf.RoundToInt(float.IsNaN(__0) || float.IsInfinity(__0) ? 0f : __0 * 25f), 1, 255);
                PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.PipeExhale, 0, volume);
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostPipeExhale: " + e.Message); }
        }

        /// <summary>
        /// Evaluated before OnAltActivate runs, so the check sees the item as it was when
        /// activated, and the postfix only acts on this saved result. Shared by both elixir types.
        /// </summary>
        private static void PreElixirAltActivate(ShipItem __instance, out bool __state)
        {
            __state = false;
            try { __state = __instance != null && __instance.sold && !InteractionContext.Suppressed; }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PreElixirAltActivate: " + e.Message); }
        }

        private static void PostElixirAltActivate(bool __state)
        {
            try { if (__state) PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.Elixir); }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostElixirAltActivate: " + e.Message); }
        }

        /// <summary>
        /// Only counts pours while the locally held item is a bottle; other calls to
        /// PlayLiquidPourSound send nothing.
        /// </summary>
        private static void PostLiquidPour()
        {
            try
            {
                if (CoopBehaviour.Instance?.PlayingCoop == true
                    && !InteractionContext.Suppressed
                    && ItemSync.Instance?.LocalHeldItem is ShipItemBottle)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.Pour);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostLiquidPour: " + e.Message); }
        }

        // ---- Tool and food notifications ----

        private static void PreAxeAltHeld(ShipItem __instance, out bool __state)
        {
            // Records swingingBack before OnAltHeld so the postfix can detect it turning on,
            // preferring the compiled getter over FieldInfo.
            __state = false;
            try
            {
                if (__instance != null)
                {
                    if (AxeSwingingBackGetter != null)
                    {
                        __state = AxeSwingingBackGetter(__instance);
                    }
                    else if (AxeSwingingBackField != null)
                    {
                        __state = (bool)AxeSwingingBackField.GetValue(__instance);
                    }
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PreAxeAltHeld: " + e.Message); }
        }

        /// <summary>
        /// Sends AxeSwing only on the false-to-true edge of swingingBack across this call. If it
        /// was false before and true after, one AxeSwing is sent; if it was true both times while
        /// the swing continues, nothing is sent. Requires a sold, held axe and live, unsuppressed
        /// input.
        /// </summary>
        private static void PostAxeAltHeld(ShipItem __instance, bool __state)
        {
            try
            {
                if (__instance == null || !__instance.sold || __instance.held == null || (AxeSwingingBackGetter == null && AxeSwingingBackField == null) || InteractionContext.Suppressed || !InteractionContext.HasInput)
                {
                    return;
                }

                // Read after the original ran, so together with __state it forms the
                // before-and-after pair.
                bool backSwingStarted = AxeSwingingBackGetter != null ? AxeSwingingBackGetter(__instance) : (bool)AxeSwingingBackField.GetValue(__instance);
                if (backSwingStarted && !__state)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.AxeSwing);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostAxeAltHeld: " + e.Message); }
        }

        /// <summary>
        /// Marks a chop as local only when input is live and unsuppressed and coop is on; if
        /// anything here throws, the chop is treated as not local.
        /// </summary>
        private static void PreAxeChop()
        {
            try { _inLocalChop = !InteractionContext.Suppressed && InteractionContext.HasInput && CoopBehaviour.Instance?.PlayingCoop == true; }
            catch { _inLocalChop = false; }
        }

        /// <summary>
        /// Returning __exception unchanged leaves any exception from ChopItem as it was, and only
        /// the flag is cleared.
        /// </summary>
        private static Exception FinalAxeChop(Exception __exception)
        {
            _inLocalChop = false;
            return __exception;
        }

        /// <summary>
        /// Runs for any ShipItem destroyed, but only sends while _inLocalChop is set. Clearing the
        /// flag first caps a chop at one AxeBreak even if several items are destroyed during it.
        /// </summary>
        private static Exception FinalItemDestroy(Exception __exception)
        {
            try
            {
                if (_inLocalChop)
                {
                    _inLocalChop = false;
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.AxeBreak);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] FinalItemDestroy: " + e.Message); }
            return __exception;
        }

        /// <summary>
        /// __0 is the FoodState passed to CutFood; a slicePrefabIndex of 0 sends nothing.
        /// </summary>
        private static void PostCutFood(FoodState __0)
        {
            try
            {
                if (__0 != null && __0.slicePrefabIndex != 0 && !InteractionContext.Suppressed && InteractionContext.HasInput)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.KnifeCut);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostCutFood: " + e.Message); }
        }

        /// <summary>
        /// Cutting a tobacco pack reuses the knife sound and requires a sold pack and live input.
        /// </summary>
        private static void PostCutPack(ShipItem __instance)
        {
            try
            {
                if (__instance != null && __instance.sold && !InteractionContext.Suppressed && InteractionContext.HasInput)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.KnifeCut);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostCutPack: " + e.Message); }
        }

        /// <summary>
        /// Carries both the eligibility check and the previous lit state from prefix to postfix,
        /// because __state holds a single value.
        /// </summary>
        private struct LightToggleState
        {
            public bool Active;
            public bool WasOn;
        }

        /// <summary>
        /// Lit is read as amount &gt;= 1. Active stays false unless the item is sold and input is
        /// live and unsuppressed.
        /// </summary>
        private static void PreLightAltActivate(ShipItem __instance, out LightToggleState __state)
        {
            __state = default(LightToggleState);
            try
            {
                if (__instance != null)
                {
                    __state.Active = __instance.sold && !InteractionContext.Suppressed && InteractionContext.HasInput;
                    __state.WasOn = __instance.amount >= 1f;
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PreLightAltActivate: " + e.Message); }
        }

        /// <summary>
        /// Sends only when the lit state actually flips, with third argument 1 for lit and 0 for
        /// unlit. Example: amount going from 0 to 1 sends 1, while 1 to 1 sends nothing.
        /// </summary>
        private static void PostLightAltActivate(ShipItem __instance, LightToggleState __state)
        {
            try
            {
                if (!__state.Active || __instance == null)
                {
                    return;
                }
                bool on = __instance.amount >= 1f;
                if (on != __state.WasOn)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.LightSpark, 0, on ? (byte)1 : (byte)0);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostLightAltActivate: " + e.Message); }
        }

        /// <summary>
        /// -1 means the fuel count couldn't be read, and the postfix then stays silent.
        /// </summary>
        private static void PreInsertFuel(StoveFuelTrigger __instance, out int __state)
        {
            __state = -1;
            try
            {
                if (__instance != null)
                {
                    __state = StoveCurrentFuelRef != null ? StoveCurrentFuelRef(__instance)
                        : StoveCurrentFuelField != null ? (int)StoveCurrentFuelField.GetValue(__instance)
                        : -1;
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PreInsertFuel: " + e.Message); }
        }

        /// <summary>
        /// Counts an ignition when currentFuel rose during InsertFuel; for example, 2 before and 3
        /// after sends LightSpark with third argument 2. The inserted item __0 must have been held
        /// locally within the last 5 seconds. Nothing is sent just after start or outside coop.
        /// </summary>
        private static void PostInsertFuel(StoveFuelTrigger __instance, ShipItem __0, int __state)
        {
            try
            {
                if (__instance == null
                    || __state < 0
                    || (StoveCurrentFuelRef == null && StoveCurrentFuelField == null)
                    || CoopBehaviour.Instance?.PlayingCoop != true
                    || GameState.justStarted
                    || InteractionContext.Suppressed
                    || PlayerActionSoundSync.Instance?.WasRecentlyHeldLocally(__0, 5f) != true)
                {
                    return;
                }
                // Reads currentFuel again after the game method, choosing between accessors the
                // same way the prefix did.
                bool ignited = (StoveCurrentFuelRef != null ? StoveCurrentFuelRef(__instance)
                    : (int)StoveCurrentFuelField.GetValue(__instance)) > __state;
                if (ignited)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.LightSpark, 0, 2);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostInsertFuel: " + e.Message); }
        }

        // ---- UI, mission, and economy notifications ----

        private static bool CanSendLocalUiAudio()
        {
            // The gate shared by the UI parchment sounds requires all of the following: coop
            // active, not just started, not inside a fixed physics step, no mission refresh
            // running, input not suppressed, and neither the coop menu nor the world menu open.
            CoopBehaviour coop = CoopBehaviour.Instance;
            return coop != null
                && coop.PlayingCoop
                && !GameState.justStarted
                && !Time.inFixedTimeStep
                && !_inMissionRefresh
                && !InteractionContext.Suppressed
                && !coop.CoopMenuOpen
                && !(coop.GameMenu?.WorldMenuOpen == true);
        }

        /// <summary>
        /// Scroll open, close and page flip each require a sold scroll and live, unsuppressed
        /// input.
        /// </summary>
        private static void PostScrollOpen(ShipItemScroll __instance)
        {
            try
            {
                if (__instance != null && __instance.sold && !InteractionContext.Suppressed && InteractionContext.HasInput)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.ParchmentOpen);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostScrollOpen: " + e.Message); }
        }

        private static void PostScrollClose(ShipItemScroll __instance)
        {
            try
            {
                if (__instance != null && __instance.sold && !InteractionContext.Suppressed && InteractionContext.HasInput)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.ParchmentClose);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostScrollClose: " + e.Message); }
        }

        private static void PostScrollRustle(ShipItemScroll __instance)
        {
            try
            {
                if (__instance != null && __instance.sold && !InteractionContext.Suppressed && InteractionContext.HasInput)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.ParchmentRustle);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostScrollRustle: " + e.Message); }
        }

        /// <summary>
        /// Captures the mesh before activation, because folding is detected by the mesh changing
        /// rather than by a fold flag.
        /// </summary>
        private static void PreFoldableSound(ShipItemFoldable __instance, out Mesh __state)
        {
            __state = null;
            try
            {
                if (__instance != null)
                {
                    var mf = __instance.GetComponent<MeshFilter>();
                    __state = mf?.sharedMesh;
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PreFoldableSound: " + e.Message); }
        }

        /// <summary>
        /// ReferenceEquals compares identity only, so any swap of sharedMesh, including to or from
        /// null, counts as a fold and sends a rustle.
        /// </summary>
        private static void PostFoldableSound(ShipItemFoldable __instance, Mesh __state)
        {
            try
            {
                if (__instance == null || !__instance.sold || InteractionContext.Suppressed || !InteractionContext.HasInput)
                {
                    return;
                }
                var mf = __instance.GetComponent<MeshFilter>();
                Mesh postMesh = mf?.sharedMesh;
                if (!ReferenceEquals(__state, postMesh))
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.ParchmentRustle);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostFoldableSound: " + e.Message); }
        }

        /// <summary>
        /// __state is whether the mission list was active before the call, read via the compiled
        /// accessor or the FieldInfo fallback; it is false when neither is available.
        /// </summary>
        private static void PreMissionWasOpen(MissionListUI __instance, out bool __state)
        {
            __state = false;
            try { if (__instance != null) __state = MissionListActiveRef != null ? MissionListActiveRef(__instance) : MissionListActiveField != null && (bool)MissionListActiveField.GetValue(__instance); }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PreMissionWasOpen: " + e.Message); }
        }

        /// <summary>
        /// For DisablePortMissionUI, "was open" means a port dude was set beforehand.
        /// </summary>
        private static void PrePortMissionWasOpen(MissionListUI __instance, out bool __state)
        {
            __state = false;
            try { if (__instance != null) __state = MissionPortDudeRef != null ? MissionPortDudeRef(__instance) != null : MissionPortDudeField != null && MissionPortDudeField.GetValue(__instance) != null; }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PrePortMissionWasOpen: " + e.Message); }
        }

        /// <summary>
        /// Same pattern, applied to the economy UI's active flag.
        /// </summary>
        private static void PreEconomyWasOpen(EconomyUI __instance, out bool __state)
        {
            __state = false;
            try { if (__instance != null) __state = EconomyUiActiveRef != null ? EconomyUiActiveRef(__instance) : EconomyUiActiveField != null && (bool)EconomyUiActiveField.GetValue(__instance); }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PreEconomyWasOpen: " + e.Message); }
        }

        /// <summary>
        /// Paired with FinalMissionRefresh, which runs even when RefreshList throws, so the flag
        /// always clears.
        /// </summary>
        private static void PreMissionRefresh() { _inMissionRefresh = true; }

        private static Exception FinalMissionRefresh(Exception __exception)
        {
            _inMissionRefresh = false;
            return __exception;
        }

        /// <summary>
        /// Shared postfix for page changes and for map or details clicks in the mission and economy
        /// UIs.
        /// </summary>
        private static void PostParchmentRustle()
        {
            try
            {
                if (CanSendLocalUiAudio())
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.ParchmentRustle);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostParchmentRustle: " + e.Message); }
        }

        /// <summary>
        /// Sends ParchmentOpen only when the UI was closed before the call, so reopening an already
        /// open UI stays quiet.
        /// </summary>
        private static void PostConditionalOpen(bool __state)
        {
            try
            {
                if (!__state && CanSendLocalUiAudio())
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.ParchmentOpen);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostConditionalOpen: " + e.Message); }
        }

        /// <summary>
        /// Sends ParchmentClose only when the UI was open before the call, so closing an already
        /// closed UI stays quiet.
        /// </summary>
        private static void PostConditionalClose(bool __state)
        {
            try
            {
                if (__state && CanSendLocalUiAudio())
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.ParchmentClose);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostConditionalClose: " + e.Message); }
        }

        // ---- Auto-controlled effort notifications ----

        private static void PostPaintObject()
        {
            // Counts a PaintObject call as a sweep only while the local player holds a broom, and
            // throttles sweeps to one per BroomSweepMinIntervalSec. Example: calls at 1.00, 1.20
            // and 1.40 s send at 1.00 and 1.40, because 1.20 is only 0.20 after the last sent
            // sweep and the timestamp advances only on a send.
            try
            {
                if (CoopBehaviour.Instance?.PlayingCoop != true
                    || InteractionContext.Suppressed
                    || !InteractionContext.HasInput
                    || !(ItemSync.Instance?.LocalHeldItem is ShipItemBroom))
                {
                    return;
                }

                float now = Time.unscaledTime;
                if (_lastBroomSweepAt >= 0f && now - _lastBroomSweepAt < BroomSweepMinIntervalSec)
                {
                    return;
                }
                _lastBroomSweepAt = now;
                PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.BroomSweep);
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostPaintObject: " + e.Message); }
        }

        /// <summary>
        /// Shared by rope winch, steering wheel and bilge pump activation.
        /// </summary>
        private static void PostGearGrab()
        {
            try
            {
                if (!InteractionContext.Suppressed && InteractionContext.HasInput)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.GearGrab);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostGearGrab: " + e.Message); }
        }

        /// <summary>
        /// Caches the oar's clip on every call before any input check, so the clip is stored even
        /// for suppressed calls.
        /// </summary>
        private static void PostOarAltHeld(ShipItemOar __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                PlayerActionAudioCatalog.CacheOarClip(__instance);

                if (InteractionContext.Suppressed || !InteractionContext.HasInput)
                {
                    return;
                }

                bool rowing = OarIsRowingRef != null ? OarIsRowingRef(__instance) : OarIsRowingField != null && (bool)OarIsRowingField.GetValue(__instance);
                if (!rowing)
                {
                    return;
                }

                float progress = OarRowProgressRef != null ? OarRowProgressRef(__instance) : OarRowProgressField != null ? (float)OarRowProgressField.GetValue(__instance) : 0f;
                float now = Time.unscaledTime;
                // A stroke counts as new when any of these hold: the oar differs, progress dropped
                // by more than 0.05 (for example 0.90 to 0.10), no stroke has been sent yet, or
                // 0.75 s have passed. A small dip such as 0.50 to 0.48 is ignored. Progress is
                // stored on every rowing call, so the drop test compares consecutive calls.
                if (!ReferenceEquals(_lastOarInstance, __instance) || progress < _lastOarRowProgress - 0.05f || _lastOarRowAt < 0f || now - _lastOarRowAt >= 0.75f)
                {
                    _lastOarRowAt = now;
                    _lastOarInstance = __instance;
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.OarRow);
                }
                _lastOarRowProgress = progress;
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostOarAltHeld: " + e.Message); }
        }

        /// <summary>
        /// Uses ref rather than out. On any failure the state is false, which is treated as not
        /// already swinging.
        /// </summary>
        private static void PreHammerAltHeld(ShipItemHammer __instance, ref bool __state)
        {
            try { __state = __instance != null && (HammerSwingingBackRef != null ? HammerSwingingBackRef(__instance) : HammerSwingingBackField != null && (bool)HammerSwingingBackField.GetValue(__instance)); }
            catch (Exception) { __state = false; }
        }

        /// <summary>
        /// Unlike the axe handler, this returns early when the hammer was already swinging back,
        /// then sends HammerTap with no extra arguments once the swing starts.
        /// </summary>
        private static void PostHammerAltHeld(ShipItemHammer __instance, bool __state)
        {
            try
            {
                if (__state || __instance == null || InteractionContext.Suppressed || !InteractionContext.HasInput)
                {
                    return;
                }
                bool backSwingStarted = HammerSwingingBackRef != null ? HammerSwingingBackRef(__instance)
                    : HammerSwingingBackField != null && (bool)HammerSwingingBackField.GetValue(__instance);
                if (backSwingStarted)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.HammerTap);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostHammerAltHeld: " + e.Message); }
        }

        /// <summary>
        /// The parameter name binds to NailItem's own argument. True means there is nothing to
        /// report (no item, or already nailed), and failures also default to true.
        /// </summary>
        private static void PreHammerNailItem(ShipItem item, ref bool __state)
        {
            try { __state = item == null || item.nailed; }
            catch (Exception) { __state = true; }
        }

        /// <summary>
        /// Sends HammerTap with third argument 1 only on the transition from not nailed to nailed.
        /// </summary>
        private static void PostHammerNailItem(ShipItem item, bool __state)
        {
            try
            {
                if (!__state && item != null && item.nailed && !InteractionContext.Suppressed && InteractionContext.HasInput)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.HammerTap, 0, 1);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostHammerNailItem: " + e.Message); }
        }

        /// <summary>
        /// Captures the pointed item before AltActivate so the postfix checks that same object.
        /// Only a sold, nailable, currently nailed item qualifies; anything else leaves null.
        /// </summary>
        private static void PreHammerAltActivate(ShipItemHammer __instance, ref ShipItem __state)
        {
            __state = null;
            try
            {
                if (__instance == null || !__instance.sold || __instance.held == null || InteractionContext.Suppressed || !InteractionContext.HasInput)
                {
                    return;
                }

                ShipItem item = __instance.held.GetPointedAtItem();
                if (item != null && item.sold && ShipItemHammer.CanNail(item) && item.nailed)
                {
                    __state = item;
                }
            }
            catch (Exception) { __state = null; }
        }

        /// <summary>
        /// If the captured item is no longer nailed, it was released during the call, and HammerTap
        /// is sent with third argument 2.
        /// </summary>
        private static void PostHammerAltActivate(ShipItem __state)
        {
            try
            {
                if (__state != null && !__state.nailed && !InteractionContext.Suppressed && InteractionContext.HasInput)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.HammerTap, 0, 2);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostHammerAltActivate: " + e.Message); }
        }

        /// <summary>
        /// -1 when the held item isn't oakum; the postfix skips any negative state.
        /// </summary>
        private static void PreHullOakum(PickupableItem heldItem, ref float __state)
        {
            try { __state = heldItem is ShipItemOakum oakum ? oakum.amount : -1f; }
            catch (Exception) { __state = -1f; }
        }

        /// <summary>
        /// Caulking counts when the oakum amount fell by more than 0.001 during the click, for
        /// example from 1.0 to 0.9. The tolerance ignores tiny float changes.
        /// </summary>
        private static void PostHullOakum(PickupableItem heldItem, float __state)
        {
            try
            {
                if (__state >= 0f && heldItem is ShipItemOakum oakum && oakum.amount < __state - 0.001f
                    && !InteractionContext.Suppressed && InteractionContext.HasInput)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.OakumCaulk);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostHullOakum: " + e.Message); }
        }

        /// <summary>
        /// Applies the same amount comparison when oakum is activated directly.
        /// </summary>
        private static void PreOakumActivate(ShipItemOakum __instance, ref float __state)
        {
            try { __state = __instance != null ? __instance.amount : -1f; }
            catch (Exception) { __state = -1f; }
        }

        private static void PostOakumActivate(ShipItemOakum __instance, float __state)
        {
            try
            {
                if (__state >= 0f && __instance != null && __instance.amount < __state - 0.001f
                    && !InteractionContext.Suppressed && InteractionContext.HasInput)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.OakumCaulk);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostOakumActivate: " + e.Message); }
        }

        /// <summary>
        /// Valid separates a real capture from the default value, whose Position is also the zero
        /// vector.
        /// </summary>
        private struct MoveStartState
        {
            public bool Valid;
            public Vector3 Position;
        }

        /// <summary>
        /// Records the player controller's position before the ratlines activate; if there is no
        /// controller, Valid stays false.
        /// </summary>
        private static void PreRatlinesActivate(ref MoveStartState __state)
        {
            __state = default(MoveStartState);
            try
            {
                if (Refs.ovrController == null)
                {
                    return;
                }

                __state.Valid = true;
                __state.Position = Refs.ovrController.transform.position;
            }
            catch (Exception) { __state = default(MoveStartState); }
        }

        /// <summary>
        /// A climb counts if the controller moved more than 0.1 units during activation, that is, a
        /// squared distance above 0.01.
        /// </summary>
        private static void PostRatlinesActivate(MoveStartState __state)
        {
            try
            {
                if (__state.Valid && Refs.ovrController != null
                    && (Refs.ovrController.transform.position - __state.Position).sqrMagnitude > 0.01f
                    && !InteractionContext.Suppressed && InteractionContext.HasInput)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.RiggingClimb);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostRatlinesActivate: " + e.Message); }
        }

        /// <summary>
        /// Finds the controller by its tag on every call instead of using the reference the
        /// ratlines handlers use.
        /// </summary>
        private static void PreBoatLadderActivate(ref MoveStartState __state)
        {
            __state = default(MoveStartState);
            try
            {
                GameObject controller = GameObject.FindWithTag("PlayerController");
                if (controller == null)
                {
                    return;
                }

                __state.Valid = true;
                __state.Position = controller.transform.position;
            }
            catch (Exception) { __state = default(MoveStartState); }
        }

        /// <summary>
        /// Uses the same movement test as the ratlines, but sends RiggingClimb with third argument
        /// 1 for the ladder.
        /// </summary>
        private static void PostBoatLadderActivate(MoveStartState __state)
        {
            try
            {
                if (!__state.Valid || InteractionContext.Suppressed || !InteractionContext.HasInput)
                {
                    return;
                }
                GameObject controller = GameObject.FindWithTag("PlayerController");
                if (controller != null && (controller.transform.position - __state.Position).sqrMagnitude > 0.01f)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.RiggingClimb, 0, 1);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostBoatLadderActivate: " + e.Message); }
        }

        /// <summary>
        /// Open is sent only when a map is loaded after EnableMapCam; lookAtMap binds by name to
        /// the method's first parameter.
        /// </summary>
        private static void PostMapCamEnable(ShipItem lookAtMap)
        {
            try
            {
                if (lookAtMap != null && MapTableCamera.instance != null && MapTableCamera.instance.currentMap != null
                    && !InteractionContext.Suppressed)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.ParchmentOpen);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostMapCamEnable: " + e.Message); }
        }

        /// <summary>
        /// Records whether a map was showing before the camera is disabled.
        /// </summary>
        private static void PreMapCamDisable(ref bool __state)
        {
            try { __state = MapTableCamera.instance != null && MapTableCamera.instance.currentMap != null; }
            catch (Exception) { __state = false; }
        }

        /// <summary>
        /// Sends close only when a map was showing before and none is after, so disabling a camera
        /// with no map stays silent.
        /// </summary>
        private static void PostMapCamDisable(bool __state)
        {
            try
            {
                if (__state && MapTableCamera.instance != null && MapTableCamera.instance.currentMap == null
                    && !InteractionContext.Suppressed)
                {
                    PlayerActionSoundSync.Instance?.NotifyLocal(PlayerSoundKind.ParchmentClose);
                }
            }
            catch (Exception e) { WarnPatch("[PlayerSoundPatches] PostMapCamDisable: " + e.Message); }
        }
    }
}
