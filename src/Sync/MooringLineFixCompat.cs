using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Mooring Line Fix repairs and moves mooring lines on its own. On a connected co-op client
    /// those repairs are blocked so the host's state of the ship stands.
    /// This patch changes no repair but the gate.
    /// </summary>
    internal static class MooringLineFixCompat
    {
        internal const string Guid = "DogEggz.Moorlinefix";

        private static bool _ready;

        // All four members are resolved by signature; a missing one throws and leaves the
        // guard off.
        internal static void Install(Harmony harmony)
        {
            // Cleared first, so an install that throws partway leaves the guard off, not half on.
            _ready = false;
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null) return;

            var lines = info.Instance.GetType().Assembly.GetType("MooringLineFix.Lines");
            // All four lookups run before the first Patch, so a member missing in this mod version
            // throws before anything is patched.
            var keep = Resolve(lines, "KeepLength", typeof(void), typeof(PickupableBoatMooringRope));
            var rejoin = Resolve(lines, "Rejoin", typeof(void));
            var loaded = Resolve(lines, "Loaded", typeof(void), typeof(PickupableBoatMooringRope));
            var tie = Resolve(lines, "TieWaiting", typeof(int));
            var guard = typeof(MooringLineFixCompat);
            harmony.Patch(keep, prefix: new HarmonyMethod(guard, nameof(AllowWorldMutation)));
            harmony.Patch(rejoin, prefix: new HarmonyMethod(guard, nameof(AllowWorldMutation)));
            harmony.Patch(loaded, prefix: new HarmonyMethod(guard, nameof(AllowWorldMutation)));
            harmony.Patch(tie, prefix: new HarmonyMethod(guard, nameof(BeforeTieWaiting)));
            _ready = true;
        }

        private static MethodInfo Resolve(Type type, string name, Type result, params Type[] args)
        {
            var method = type?.GetMethod(
                name,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                args,
                null);
            // The return type is checked too, so a same-named method with a different result is
            // refused rather than patched.
            if (method == null || method.ReturnType != result)
                throw new MissingMethodException("MooringLineFix.Lines", name);
            return method;
        }

        /// <summary>
        /// Harmony runs the original only when this returns true. It returns false only for a
        /// Client whose link is Connected; with no net object, repair runs.
        /// </summary>
        private static bool AllowWorldMutation()
        {
            var net = CoopBehaviour.Instance?.Net;
            return !_ready       // assembly or member absent: repair is unconditional again
                || net?.Role != Role.Client
                || net.State != LinkState.Connected;
        }

        private static bool BeforeTieWaiting(ref int __result)
        {
            if (AllowWorldMutation()) return true;
            // With the original skipped, its caller gets 0 as the result.
            __result = 0;

            return false;
        }
    }
}
