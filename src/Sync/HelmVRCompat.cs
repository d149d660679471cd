/*
 * Lets a separately loaded VR hand plugin work under co-op rules, binding to its types by
 * reflection after looking it up through the BepInEx chainloader. Install resolves the plugin's
 * rig, hand and rotary members and throws if any are missing. It then wraps the hand interactor's
 * Update in a prefix and finalizer, and puts early-running prefixes on item pickup and crate or
 * inventory withdrawal. Each gate reads the current left and right GoPointer through TryGetHands.
 * Nothing acts until _ready is set as the last step of Install. Errors inside patches are logged,
 * and the game's own path then runs.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    internal static class HelmVRCompat
    {
        /// <summary>
        /// Chainloader key; Install returns quietly when no plugin is registered under it or its
        /// instance is null.
        /// </summary>
        internal const string Guid = "com.modauthor.sailwind.helmvr";
        /// <summary>
        /// The dictionary object referenced by the rotary controller's static ActiveByControl field
        /// when Install ran; IsGrabbed looks buttons up among its keys.
        /// </summary>
        static IDictionary _rotaryGrabs;
        static PropertyInfo _rigInstance, _vrActive, _interactor;
        static FieldInfo _left, _right, _pointer;
        /// <summary>
        /// Set only after every member resolved and every patch call returned, so all entry points
        /// stay inert after a failed or skipped Install.
        /// </summary>
        static bool _ready;

        internal static void Install(Harmony harmony)
        {
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out info) || info.Instance == null) return;
            Assembly asm = info.Instance.GetType().Assembly;
            // throwOnError is true, so a missing type escapes Install as an exception instead of
            // leaving a null that would surface later.
            Type controller = asm.GetType("HelmVR.VrRigController", true),
                interactor = asm.GetType("HelmVR.VrHandInteractor", true),
                slot = asm.GetType("HelmVR.VrHandSlot", true),
                rotary = asm.GetType("HelmVR.VrRotaryController", true);
            _rigInstance = AccessTools.DeclaredProperty(controller, "Instance");
            _vrActive = AccessTools.DeclaredProperty(controller, "IsVrActive");
            _interactor = AccessTools.DeclaredProperty(controller, "HandInteractor");
            _left = AccessTools.DeclaredField(interactor, "Left");
            _right = AccessTools.DeclaredField(interactor, "Right");
            _pointer = AccessTools.DeclaredField(slot, "Pointer");
            _rotaryGrabs = AccessTools.DeclaredField(rotary, "ActiveByControl")?.GetValue(null) as IDictionary;
            MethodInfo update = AccessTools.DeclaredMethod(interactor, "Update", Type.EmptyTypes);
            // Checks every reflected member before anything is patched, including that IsVrActive
            // is a bool and the hand slot's Pointer is a GoPointer. A mismatch throws, so no patch
            // is applied and _ready stays false.
            if (_rigInstance == null || _vrActive?.PropertyType != typeof(bool) || _interactor == null ||
                _left == null || _right == null || _pointer?.FieldType != typeof(GoPointer) ||
                _rotaryGrabs == null || update == null)
                throw new MissingMemberException("HelmVR 0.11.0 hand and control members");
            Type[] args = { typeof(GoPointer) };
            // BeginHandInput is the prefix and EndHandInput the finalizer. Harmony hands the
            // prefix's __state to the finalizer and runs the finalizer even when Update throws, so
            // the scope opened in the prefix is always disposed.
            harmony.Patch(update, Callback(nameof(BeginHandInput)), null, null,
                Callback(nameof(EndHandInput)));
            // Priority 800 runs these prefixes ahead of normal-priority (400) prefixes from other
            // patches on the same methods.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(GoPointer), nameof(GoPointer.PickUpItem), new[] { typeof(PickupableItem) }),
                Callback(nameof(AllowPickup), 800));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(CrateInventoryButton), "OnActivate", args),
                Callback(nameof(AllowCrateWithdrawal), 800));
            // WithdrawItem and the inventory slot's OnActivate are patched only when they resolve;
            // otherwise Install carries on without them.
            MethodInfo withdraw = AccessTools.Method(typeof(CargoCarrier), nameof(CargoCarrier.WithdrawItem),
                new[] { typeof(GoPointer), typeof(int) });
            if (withdraw != null) harmony.Patch(withdraw, Callback(nameof(AllowCrateWithdrawal), 800));
            MethodInfo inventory = AccessTools.Method(typeof(GPButtonInventorySlot), "OnActivate", args);
            if (inventory != null) harmony.Patch(inventory, Callback(nameof(AllowCrateWithdrawal), 800));
            _ready = true;
        }

        /// <summary>
        /// The default 400 equals Harmony's normal priority.
        /// </summary>
        static HarmonyMethod Callback(string name, int priority = 400)
        {
            return new HarmonyMethod(typeof(HelmVRCompat), name) { priority = priority };
        }

        internal static bool IsGrabbed(GoPointerButton button)
        {
            // True only when the button is currently a key in the plugin's rotary dictionary.
            return _ready && button != null && _rotaryGrabs.Contains(button);
        }
        /// <summary>
        /// Prefers the right hand: right if it holds an item, otherwise left if it does, otherwise
        /// null. Null also comes back when VR is inactive or reading the plugin throws.
        /// </summary>
        internal static GoPointer HoldingPointer()
        {
            try
            {
                GoPointer left, right;
                if (!TryGetHands(out left, out right)) return null;
                if (right != null && right.GetHeldItem() != null) return right;
                return left != null && left.GetHeldItem() != null ? left : null;
            }
            catch (Exception error) { Report(error); return null; }
        }
        /// <summary>
        /// Returns true once the rig exists, VR is active and the interactor is present, even if
        /// one or both pointers come out null. Callers must therefore null-check each hand.
        /// </summary>
        internal static bool TryGetHands(out GoPointer left, out GoPointer right)
        {
            left = right = null;
            if (!_ready) return false;
            object rig = _rigInstance.GetValue(null, null);
            // Unity's implicit bool conversion is false both for null and for a destroyed rig
            // object.
            if (!(rig as UnityEngine.Object)) return false;
            object active = _vrActive.GetValue(rig, null);
            // The reflected value is boxed, so it is type-tested before unboxing.
            if (!(active is bool) || !(bool)active) return false;
            object interactor = _interactor.GetValue(rig, null);
            if (interactor == null) return false;
            object lh = _left.GetValue(interactor), rh = _right.GetValue(interactor);
            if (lh != null) left = _pointer.GetValue(lh) as GoPointer;
            if (rh != null) right = _pointer.GetValue(rh) as GoPointer;
            return true;
        }

        /// <summary>
        /// Returning false skips the plugin's Update. Outside co-op, Update runs with no scope.
        /// While the world is paused, both hands release their clicks and Update is skipped. When
        /// the player is not knocked down, item catching gets the first chance (right hand before
        /// left, stopping at the first that handles it), and Update is skipped only if one does.
        /// When knocked down, both hands go to the knockdown handler and Update is skipped.
        /// </summary>
        static bool BeginHandInput(out InteractionContext.Scope __state)
        {
            __state = default(InteractionContext.Scope);
            CoopBehaviour coop = CoopBehaviour.Instance;
            if (!_ready || coop?.PlayingCoop != true) return true;
            try
            {
                // The scope is opened before branching, so every path, including the ones that
                // skip Update, marks this as local input until the finalizer disposes it.
                __state = InteractionContext.Begin(InteractionSource.LocalInput);
                if (coop.WorldGameplayPaused)
                {
                    GoPointer left, right;
                    if (TryGetHands(out left, out right))
                    {
                        if (left != null) InputScopePatches.ReleaseClick(left);
                        if (right != null) InputScopePatches.ReleaseClick(right);
                    }
                    return false;
                }
                // A missing Knockdown counts as not knocked down.
                if (coop.Knockdown?.Down != true)
                {
                    GoPointer catchLeft, catchRight;
                    if (coop.ItemCatch != null && TryGetHands(out catchLeft, out catchRight) &&
                        (catchRight != null && coop.ItemCatch.HandlePointer(catchRight) ||
                         catchLeft != null && coop.ItemCatch.HandlePointer(catchLeft)))
                        return false;
                    return true;
                }
                GoPointer lh, rh;
                if (TryGetHands(out lh, out rh))
                {
                    if (lh != null) coop.Knockdown.HandlePointer(lh);
                    if (rh != null) coop.Knockdown.HandlePointer(rh);
                }
                return false;
            }
            catch (Exception error) { Report(error); return true; }
        }

        /// <summary>
        /// A void finalizer leaves any exception thrown by Update as it was. Only a failure in
        /// Dispose itself is caught and logged here.
        /// </summary>
        static void EndHandInput(ref InteractionContext.Scope __state)
        {
            try { __state.Dispose(); }
            catch (Exception error) { Report(error); }
        }

        /// <summary>
        /// __0 is the item being picked up, bound by argument position.
        /// </summary>
        static bool AllowPickup(GoPointer __instance, PickupableItem __0)
        {
            return AllowNewHeldItem(__instance, __0);
        }

        /// <summary>
        /// Allowed outright for a null pointer or one already holding something. Only an empty hand
        /// is checked against the one-item rule, and an error falls back to allowing the action.
        /// </summary>
        static bool AllowCrateWithdrawal(GoPointer __0)
        {
            try
            {
                return __0 == null || __0.GetHeldItem() != null || AllowNewHeldItem(__0, null);
            }
            catch (Exception error) { Report(error); return true; }
        }

        /// <summary>
        /// Keeps one held item across both VR hands. A hand may take an item only while the other
        /// hand is empty. For example, with the left hand holding an item, a right-hand pickup
        /// returns false. A pointer that is neither hand is allowed when neither hand holds
        /// anything or the held item (left checked first) is the same item. Outside co-op, under
        /// suppressed interaction, or with VR inactive, everything is allowed.
        /// </summary>
        static bool AllowNewHeldItem(GoPointer pointer, PickupableItem item)
        {
            if (!_ready || CoopBehaviour.Instance?.PlayingCoop != true ||
                InteractionContext.Suppressed || pointer == null) return true;
            try
            {
                GoPointer left, right;
                if (!TryGetHands(out left, out right)) return true;
                if (pointer == left) return right == null || right.GetHeldItem() == null;
                if (pointer == right) return left == null || left.GetHeldItem() == null;
                PickupableItem held = left != null ? left.GetHeldItem() : null;
                if (held == null && right != null) held = right.GetHeldItem();
                return held == null || held == item;
            }
            catch (Exception error) { Report(error); return true; }
        }

        static void Report(Exception error)
        {
            // The inner catch keeps a logging failure from escaping into a Harmony patch.
            try { Plugin.Logger?.LogWarning("[HelmVR] " + error.Message); } catch { }
        }
    }
}
