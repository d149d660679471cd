using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace SailwindCoop.Runtime
{
    internal enum PatchHealthState
    {
        Unknown,
        Ok,
        Partial,
        Failed,
    }

    /// <summary>
    /// Installs a group of hooks one at a time and keeps what became of each: a hook whose target
    /// method is missing or whose patch throws is recorded, and the rest still go in.
    /// </summary>
    internal sealed class PatchHookCatalog
    {
        private readonly List<string> _problems = new List<string>();

        public int Installed { get; private set; }
        public int Total { get; private set; }

        /// <summary>What went wrong, one hook after another, or "all N hooks installed".</summary>
        public string Detail => _problems.Count == 0
            ? "all " + Total + " hooks installed"
            : string.Join("; ", _problems);

        public bool Install(Type type, string method, Type[] args, Action<MethodInfo> patch)
        {
            Total++;
            MethodInfo target = type == null ? null : AccessTools.DeclaredMethod(type, method, args);
            if (target == null)
            {
                _problems.Add("missing " + Signature(type?.Name ?? "?", method, args));
                return false;
            }
            try
            {
                patch(target);
            }
            catch (Exception e)
            {
                _problems.Add("failed " + Signature(type.Name, method, args) + ": " + (e.InnerException ?? e).Message);
                return false;
            }
            Installed++;
            return true;
        }

        /// <summary>
        /// Counts a hook that is looked up, not installed: its method, declared on the type with
        /// parameters of those type names (none when null), is there, and nothing it needs is
        /// unhealthy (<paramref name="requirement"/> says what is, or is null).
        /// </summary>
        public void InspectNames(Type type, string typeName, string method, string[] parameters, string requirement)
        {
            Total++;
            string[] names = parameters ?? new string[0];
            string signature = Signature(typeName, method, names);
            if (type == null || !Array.Exists(type.GetMethods(AccessTools.allDeclared), m => m.Name == method && ParameterNames(m).SequenceEqual(names)))
                _problems.Add("missing " + signature);
            else if (requirement != null)
                _problems.Add(signature + ": " + requirement);
            else
                Installed++;
        }

        private static IEnumerable<string> ParameterNames(MethodInfo method) =>
            method.GetParameters().Select(p => p.ParameterType.Name);

        public static string Signature(string type, string method, Type[] args) =>
            Signature(type, method, (args ?? Type.EmptyTypes).Select(arg => arg.Name));

        private static string Signature(string type, string method, IEnumerable<string> parameters) =>
            type + "." + method + "(" + string.Join(", ", parameters) + ")";
    }

    /// <summary>
    /// How the game hooks of each co-op part went in. A failed part that co-op cannot run
    /// without is the <see cref="Blocker"/>: hosting and joining stay off and the menus say why.
    /// </summary>
    internal static class PatchHealth
    {
        /// <summary>The parts without which a session would desync or leave the player stuck.</summary>
        private static readonly HashSet<string> Required = new HashSet<string> { "Game menu" };

        private static readonly Dictionary<string, (PatchHealthState State, string Message)> Parts =
            new Dictionary<string, (PatchHealthState, string)>();

        /// <summary>Why co-op is unavailable, or null when it is.</summary>
        public static string Blocker
        {
            get
            {
                foreach (var part in Parts)
                    if (Required.Contains(part.Key) && part.Value.State != PatchHealthState.Ok)
                        return part.Key + " hooks failed (" + part.Value.Message + ")";
                return null;
            }
        }

        public static PatchHealthState StateOf(string domain) =>
            Parts.TryGetValue(domain, out var part) ? part.State : PatchHealthState.Unknown;

        public static void Report(string domain, PatchHookCatalog catalog) =>
            Report(domain, catalog.Installed, catalog.Total, catalog.Detail);

        public static void Report(string domain, int ok, int total, string detail = null)
        {
            PatchHealthState state = ok >= total ? PatchHealthState.Ok : ok > 0 ? PatchHealthState.Partial : PatchHealthState.Failed;
            Set(domain, state, detail ?? ok + "/" + total + " hooks");
        }

        public static void Set(string domain, PatchHealthState state, string message)
        {
            Parts[domain] = (state, message ?? "");
            if (state == PatchHealthState.Ok) Plugin.Logger?.LogInfo("[Patches] " + domain + ": " + message);
            else Plugin.Logger?.LogWarning("[Patches] " + domain + " " + state + ": " + message);
        }
    }
}
