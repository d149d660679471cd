/*
 * Blocks the listed NANDCommand console commands for a connected co-op client, since they change
 * the shared world, and tells the player to run them on the host. Install runs only when that
 * plugin is loaded with a live instance. It finds each command's OnRun(List<string>) by type name
 * in the plugin's assembly, adds BeforeSharedCommand as a Harmony prefix and reports how many
 * commands it resolved.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync
{
    internal static class NandCommandCompat
    {
        internal const string Guid = "com.nandbrew.nandcommand";

        /// <summary>
        /// Each name becomes the type NANDCommand.Commands.&lt;name&gt;Command, and the length of
        /// this list is the expected total in the health report.
        /// </summary>
        private static readonly string[] SharedCommands = {
            "AddMoney", "BringToMe", "BringToPort", "BringToShipyard", "CheatSpeed",
            "CleanBoat", "CookFood", "MoveBoat", "SetDamage", "SetLevel",
            "SetOwned", "SetTimescale", "SetWater", "SetWeather", "SetWindKnots",
            "SmallItems", "SmokeFood", "SpawnItem", "ToggleDamage"
        };

        internal static void Install(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var plugin) || plugin.Instance == null)
                return;
            var assembly = plugin.Instance.GetType().Assembly;
            var before = new HarmonyMethod(typeof(NandCommandCompat), nameof(BeforeSharedCommand));
            var failures = new List<string>();
            foreach (var name in SharedCommands)
            {
                var method = assembly.GetType("NANDCommand.Commands." + name + "Command")?.GetMethod("OnRun",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly,
                    null, new[] { typeof(List<string>) }, null);
                // A missing type, a missing declared public OnRun, or an OnRun that does not
                // return void is counted as a failure and left unpatched.
                if (method == null || method.ReturnType != typeof(void)) { failures.Add(name); continue; }
                harmony.Patch(method, prefix: before);
            }
            PatchHealth.Report("NANDCommand", SharedCommands.Length - failures.Count, SharedCommands.Length,
                failures.Count == 0 ? null : "Unresolved commands: " + string.Join(", ", failures));
        }

        private static bool BeforeSharedCommand()
        {
            var net = CoopBehaviour.Instance?.Net;
            // Returning true lets the original command run, which covers hosts, solo play and
            // clients that are not yet connected.
            if (net?.Role != Role.Client || net.State != LinkState.Connected)
                return true;
            CoopBehaviour.Notice("This NANDCommand action changes the shared world. Run it on the host.");
            return false;
        }
    }
}
