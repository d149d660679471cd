using System;
using HarmonyLib;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The bilge pump's input: each frame the player cranks a pump, the crank's input goes to the
    /// pump sync (<see cref="BilgePumpSync.Record"/>), which carries it to the others.
    /// </summary>
    internal static class BilgePumpPatches
    {
        private static CoopLog.Repeat _faults;

        internal static void Apply(Harmony harmony)
        {
            var hooks = new PatchHookCatalog();
            hooks.Install(typeof(BilgePump), "Crank", new[] { typeof(float) },
                target => harmony.Patch(target, prefix: new HarmonyMethod(typeof(BilgePumpPatches), nameof(BeforeCrank))));
            PatchHealth.Report("Bilge pump", hooks);
        }

        /// <summary>
        /// Before the game turns the handle, so the stroke is weighed against the water the pump
        /// lifts this frame, not what is left after it.
        /// </summary>
        private static void BeforeCrank(BilgePump __instance, float input) =>
            PatchGuard.Run(() => CoopBehaviour.Instance?.BilgePumps?.Record(__instance, input), Report);

        private static void Report(Exception error) =>
            Plugin.Logger.ReportError("[BilgePump] A pump stroke was not carried", error, ref _faults);
    }
}
