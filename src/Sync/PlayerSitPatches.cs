using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync
{
    // Harmony patches that redirect the base game's crouch/sitting code so that the
    // player root stays at the seat after they sit down (see PlayerSit.cs).
    //
    // Installation results are reported into the patch-health registry.
    public static class PlayerSitPatches
    {
        // Field ref delegates for private members of game types, read and written by the
        // prefixes below without per-call reflection. InitSitFieldRef returns null when a
        // field cannot be bound, in which case the FieldInfo fallbacks below are used.
        private static readonly AccessTools.FieldRef<PlayerCrouching, bool> RefCrouching =
            InitSitFieldRef<PlayerCrouching, bool>("crouching");
        private static readonly AccessTools.FieldRef<PlayerCrouching, float> RefInitialHeight =
            InitSitFieldRef<PlayerCrouching, float>("initialHeight");
        private static readonly AccessTools.FieldRef<PlayerCrouching, float> RefCurrentHeadHeight =
            InitSitFieldRef<PlayerCrouching, float>("currentHeadHeight");
        private static readonly AccessTools.FieldRef<OVRPlayerController, Vector3> RefMoveThrottle =
            InitSitFieldRef<OVRPlayerController, Vector3>("MoveThrottle");
        // Reflection fallbacks, used if a field ref delegate cannot bind.
        private static readonly FieldInfo FieldCrouching =
            AccessTools.Field(typeof(PlayerCrouching), "crouching");
        private static readonly FieldInfo FieldInitialHeight =
            AccessTools.Field(typeof(PlayerCrouching), "initialHeight");
        private static readonly FieldInfo FieldCurrentHeadHeight =
            AccessTools.Field(typeof(PlayerCrouching), "currentHeadHeight");
        private static readonly FieldInfo FieldMoveThrottle =
            AccessTools.Field(typeof(OVRPlayerController), "MoveThrottle");
        // Boxed constants avoid allocating a fresh box for every reflection set call.
        private static readonly object BoxedFalse = false;
        private static readonly object BoxedZero = Vector3.zero;
        // Coalesces per-frame patch exceptions into a rate-limited log.
        private static CoopLog.Repeat _patchErrors;

        // Binds a FieldRef delegate for a private instance field, or returns null when the
        // field can no longer be found (game update).
        private static AccessTools.FieldRef<T, TField> InitSitFieldRef<T, TField>(string name)
        {
            try
            {
                return AccessTools.FieldRefAccess<T, TField>(name);
            }
            catch
            {
                // Any binding failure yields null, and callers then try the FieldInfo fallback.
                return null;
            }
        }

        public static void Apply(Harmony harmony)
        {
            try
            {
                // All three hooks are resolved and installed through one catalog so their
                // results are reported together.
                var hooks = new PatchHookCatalog();
                hooks.Install(typeof(PlayerCrouching), "Update", Type.EmptyTypes,
                    m => harmony.Patch(m, prefix: Callback("PreCrouchUpdate")));
                // Both trigger entry points share one parameterless prefix, so either path is
                // blocked while seated.
                hooks.Install(typeof(PlayerEmbarkerNew), "ObserverTriggerEnter", new[] { typeof(Collider) },
                    m => harmony.Patch(m, prefix: Callback("PreEmbarkerTriggerEnter")));
                hooks.Install(typeof(PlayerEmbarkerNew), "OnTriggerEnter", new[] { typeof(Collider) },
                    m => harmony.Patch(m, prefix: Callback("PreEmbarkerTriggerEnter")));
                PatchHealth.Report("Player sit", hooks);
                Plugin.Logger?.LogInfo("[PlayerSitPatches] role=initializing " + hooks.Detail);
            }
            catch (Exception ex)
            {
                // An exception anywhere in installation marks the whole group Failed, even if some
                // hooks were already patched.
                PatchHealth.Set("Player sit", PatchHealthState.Failed, ex.Message);
                Plugin.Logger?.LogWarning("[PlayerSitPatches] Apply failed: " + ex);
            }
        }

        internal static void ClearMoveThrottle()
        {
            try
            {
                // Nothing happens when the controller is absent or when neither accessor is bound.
                if (Refs.ovrController != null)
                {
                    if (RefMoveThrottle != null) RefMoveThrottle(Refs.ovrController) = Vector3.zero;
                    else if (FieldMoveThrottle != null) FieldMoveThrottle.SetValue(Refs.ovrController, BoxedZero);
                }
            }
            catch (Exception ex)
            {
                // This shares the _patchErrors counter with the prefixes, so all of their failures
                // are rate-limited together.
                Plugin.Logger?.ReportError("[PlayerSitPatches] ClearMoveThrottle failed", ex, ref _patchErrors);
            }
        }

        private static HarmonyMethod Callback(string name)
        {
            // The name must match a private static method of this class, because only NonPublic |
            // Static members are searched.
            return new HarmonyMethod(typeof(PlayerSitPatches).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));
        }

        private static bool PreEmbarkerTriggerEnter()
        {
            // Block the auto embark while seated, so entering the embark trigger does not
            // tear the seat down.
            try
            {
                // True lets the original embark handler run. It is false only while a PlayerSit
                // instance exists and reports Sitting.
                return PlayerSit.Instance == null || !PlayerSit.Instance.Sitting;
            }
            catch (Exception ex)
            {
                Plugin.Logger?.ReportError("[PlayerSitPatches] PreEmbarkerTriggerEnter failed", ex, ref _patchErrors);
                // Returning true on error lets the embark go ahead, the same as when nobody is
                // seated.
                return true;
            }
        }

        private static bool PreCrouchUpdate(PlayerCrouching __instance)
        {
            try
            {
                PlayerSit sit = PlayerSit.Instance;
                if (sit == null || __instance == null)
                {
                    return true;
                }

                if (!sit.Sitting)
                {
                    // Stand-up: on the frame marked by IgnoreCrouchFrame, force crouching false
                    // and skip the original for that frame. On all other frames while not
                    // seated the original runs unchanged.
                    if (Time.frameCount == sit.IgnoreCrouchFrame)
                    {
                        if (RefCrouching != null) RefCrouching(__instance) = false;
                        else if (FieldCrouching != null) FieldCrouching.SetValue(__instance, BoxedFalse);
                        return false;
                    }
                    return true;
                }

                // Cached delegates are used where bound; the reflection fallback covers the case
                // where AccessTools bound no delegate (e.g. a game rename).
                if ((RefCrouching == null && FieldCrouching == null)
                    || (RefInitialHeight == null && FieldInitialHeight == null)
                    || (RefCurrentHeadHeight == null && FieldCurrentHeadHeight == null))
                {
                    // If any one of the three fields cannot be reached, the original runs
                    // unchanged rather than a partial override that writes some fields and not
                    // others.
                    return true;
                }

                if (RefCrouching != null) RefCrouching(__instance) = false;
                else FieldCrouching.SetValue(__instance, BoxedFalse);
                float initialHeight = RefInitialHeight != null ? RefInitialHeight(__instance) : (float)FieldInitialHeight.GetValue(__instance);
                float current = __instance.GetCurrentHeadHeight();
                float target = sit.Leaning
                    ? SitGeometry.ComputeLeanHeadHeight(initialHeight, sit.Lean)
                    : SitGeometry.ComputeSeatedHeadHeight(initialHeight, sit.FeetOffset, sit.OnLedge);
                // Mathf.Lerp clamps t to 0..1, so this closes a frame-rate-scaled share of the
                // gap. At 60 fps t is about 0.167, so roughly a sixth of the remaining distance is
                // covered each frame. Any frame longer than 0.1 s gives t of 1 or more, which
                // snaps straight to the target.
                float next = Mathf.Lerp(current, target, Time.deltaTime * 10f);
                if (RefCurrentHeadHeight != null) RefCurrentHeadHeight(__instance) = next;
                else FieldCurrentHeadHeight.SetValue(__instance, next);
                // Skip the original entirely while seated.
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger?.ReportError("[PlayerSitPatches] PreCrouchUpdate failed", ex, ref _patchErrors);
                // On any exception the original Update runs, so a failing prefix falls back to the
                // game's own crouch handling instead of freezing the head height.
                return true;
            }
        }
    }
}
