using System;
using HarmonyLib;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The player's own pointer input. A prefix on the desktop pointer's per-frame input
    /// (GoPointer.Update) hands the pointer to the knockdown, which drops what a knocked-down player
    /// holds and takes the frame's input, and else to the mid-air catch. ReleaseClick lets go of the buttons a pointer still
    /// presses, so that no click stays down while its input does not run.
    /// </summary>
    internal static class InputScopePatches
    {
        private static readonly AccessTools.FieldRef<GoPointer, GoPointerButton> Clicked =
            AccessTools.FieldRefAccess<GoPointer, GoPointerButton>("clickedButton");
        private static readonly AccessTools.FieldRef<GoPointer, GoPointerButton> Sticky =
            AccessTools.FieldRefAccess<GoPointer, GoPointerButton>("stickyClickedButton");

        internal static void Apply(Harmony harmony)
        {
            var hooks = new PatchHookCatalog();
            hooks.Install(typeof(GoPointer), "Update", Type.EmptyTypes, target => harmony.Patch(target,
                new HarmonyMethod(typeof(InputScopePatches), nameof(BeforePointerInput))));
            PatchHealth.Report("Pointer input", hooks);
        }

        /// <summary>
        /// The pointer lets go of the button it clicked and of the one it keeps pressed: each is
        /// told so, as the game's release does, then forgotten.
        /// </summary>
        internal static void ReleaseClick(GoPointer pointer)
        {
            if (pointer == null) return;
            Release(pointer, Clicked);
            Release(pointer, Sticky);
        }

        private static void Release(GoPointer pointer, AccessTools.FieldRef<GoPointer, GoPointerButton> field)
        {
            GoPointerButton button = field(pointer);
            if (button == null) return;
            button.OnUnactivate();
            button.OnUnactivate(pointer);
            button.Unclick();
            button.UnStickyClick();
            field(pointer) = null;
        }

        /// <summary>
        /// While the player is knocked down, the pointer's input is skipped; so it is in the frame
        /// the pointer catches a thrown item, which is then in its hand.
        /// </summary>
        private static bool BeforePointerInput(GoPointer __instance) =>
            PatchGuard.Prefix(() => !(CoopBehaviour.Instance?.Knockdown?.HandlePointer(__instance) ?? false)
                && !(CoopBehaviour.Instance?.ItemCatch?.HandlePointer(__instance) ?? false), Report);

        private static void Report(Exception error)
        {
            try { Plugin.Logger?.LogWarning("[InputScope] " + error.Message); } catch { }
        }
    }
}
