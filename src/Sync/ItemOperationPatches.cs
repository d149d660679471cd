using System;
using HarmonyLib;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The hooks that take a guest's own use of a held item (eating food, drinking from a bottle)
    /// as an item operation: the use runs here as the game has it, inside an ItemOperationCapture
    /// that sends what it changed to the host. The player's own needs that it feeds stay local.
    /// </summary>
    internal static class ItemOperationPatches
    {
        private static CoopLog.Repeat _faults;

        /// <summary>Installs the hooks on the uses of held items.</summary>
        internal static void Apply(Harmony harmony)
        {
            var hooks = new PatchHookCatalog();
            Hook(harmony, hooks, typeof(ShipItemFood));
            Hook(harmony, hooks, typeof(ShipItemBottle));
            PatchHealth.Report("Items", hooks);
        }

        private static void Hook(Harmony harmony, PatchHookCatalog hooks, Type type) =>
            hooks.Install(type, nameof(ShipItem.OnAltHeld), Type.EmptyTypes,
                target => harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(ItemOperationPatches), nameof(BeforeUse)),
                    postfix: new HarmonyMethod(typeof(ItemOperationPatches), nameof(AfterUse))));

        private static void BeforeUse(ShipItem __instance, out ItemOperationCapture __state)
        {
            ItemOperationCapture capture = null;
            PatchGuard.Run(() => capture = ItemOperationCapture.Begin("Use of " + __instance.name, false, false, __instance, null, true), Report);
            __state = capture;
        }

        private static void AfterUse(ItemOperationCapture __state)
        {
            if (__state != null) PatchGuard.Run(__state.Dispose, Report);
        }

        private static void Report(Exception error) =>
            Plugin.Logger.ReportError("[Items] A use of an item was not carried to the host", error, ref _faults);
    }
}
