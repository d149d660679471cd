using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace SailwindCoop.Avatar
{
    /// <summary>
    /// What the local player can look like, and what they chose: the selected avatar key (kept with
    /// the player's settings), the avatar bundles in the plug-in's folder, the world NPCs captured
    /// so far, and the saved outfits.
    /// </summary>
    public static class AvatarCatalog
    {
        /// <summary>
        /// A slider drag sets a new key every frame; it reaches the settings file at most this often,
        /// and for good when the drag ends in an immediate set or the studio closes.
        /// </summary>
        private const float DebounceSeconds = 0.5f;

        private const string BundlePattern = "*.bundle";
        private const string OutfitsFileName = Plugin.Guid + ".outfits.txt";

        /// <summary>The selection when no settings are bound (outside the game).</summary>
        private static string _unboundSelection = NpcAppearance.AutoKey;
        /// <summary>A selection set but not yet written to the settings; null when none waits.</summary>
        private static string _pending;
        private static float _pendingSince;

        private static readonly List<Entry> _entries = new List<Entry>();

        /// <summary>One avatar to choose: a bundle file, or a captured world NPC.</summary>
        public sealed class Entry
        {
            /// <summary>The selection key: the bundle's file name, or the NPC's <c>npc:</c> key.</summary>
            public readonly string FileName;
            public readonly string DisplayName;
            /// <summary>False for a selected bundle whose file is gone.</summary>
            public readonly bool Exists;
            public readonly bool IsNpc;

            public Entry(string fileName, string displayName, bool exists, bool isNpc)
            {
                FileName = fileName;
                DisplayName = displayName;
                Exists = exists;
                IsNpc = isNpc;
            }
        }

        /// <summary>The bundles and NPCs of the last <see cref="Scan"/>: bundles first, each group in name order.</summary>
        public static IReadOnlyList<Entry> Entries => _entries;

        public static AvatarOutfitStore Outfits { get; } = new AvatarOutfitStore();

        /// <summary>The local player's avatar key, a pending one included; the auto sailor when none is set.</summary>
        public static string CurrentSelection
        {
            get
            {
                if (_pending != null) return _pending;
                string stored = NpcAppearance.SanitizeSelection(Plugin.Cfg != null ? Plugin.Cfg.AvatarSelection.Value : _unboundSelection);
                return stored.Length > 0 ? stored : NpcAppearance.AutoKey;
            }
        }

        /// <summary>
        /// Selects <paramref name="key"/>. Immediate writes it to the settings now; otherwise it waits
        /// until it has been pending for <see cref="DebounceSeconds"/> at a later set, an immediate set
        /// or <see cref="FlushPending"/>. <see cref="CurrentSelection"/> shows it at once either way.
        /// </summary>
        public static void SetSelection(string key, bool immediate, float now)
        {
            string clean = NpcAppearance.SanitizeSelection(key);
            if (clean.Length == 0) clean = NpcAppearance.AutoKey;
            if (_pending == null) _pendingSince = now;
            _pending = clean;
            if (immediate || now - _pendingSince >= DebounceSeconds) FlushPending();
        }

        /// <summary>Writes a pending selection to the settings.</summary>
        public static void FlushPending()
        {
            if (_pending == null) return;
            string key = _pending;
            _pending = null;
            if (Plugin.Cfg != null) Plugin.Cfg.AvatarSelection.Value = key;
            else _unboundSelection = key;
        }

        /// <summary>A short name for a selection: the saved outfit's name, else what kind of look it is.</summary>
        public static string DisplayNameFor(string selection)
        {
            string sel = NpcAppearance.SanitizeSelection(selection);
            if (sel.Length == 0) return "Auto Sailor";
            string outfit = Outfits.FindNameForKey(sel);
            if (outfit != null) return outfit;
            if (NpcAppearance.IsAutoKey(sel, out _, out bool explicitSeed)) return explicitSeed ? "Auto Sailor (seeded)" : "Auto Sailor";
            if (NpcAppearance.IsCustomKey(sel)) return "Custom Sailor";
            if (NpcAppearance.IsNpcKey(sel)) return NpcSkinLibrary.NameOfCaptured(sel) ?? NpcNameFromKey(sel);
            return Path.GetFileNameWithoutExtension(sel);
        }

        /// <summary>NPC keys are always available; a bundle is when its file is in the plug-in's folder.</summary>
        public static bool IsAvailable(string selection)
        {
            string sel = NpcAppearance.SanitizeSelection(selection);
            if (sel.Length == 0 || NpcAppearance.IsNpcKey(sel)) return true;
            string path = BundlePath(sel);
            return path != null && File.Exists(path);
        }

        /// <summary>
        /// Lists the avatar bundles in the plug-in's folder and captures the world NPCs (the NPC
        /// template with them). A selected bundle that is gone is listed as missing.
        /// </summary>
        public static void Scan()
        {
            NpcSkinLibrary.Scan();
            _entries.Clear();

            var bundles = new List<string>();
            string folder = PluginFolder;
            if (folder != null && Directory.Exists(folder))
            {
                try
                {
                    foreach (string path in Directory.GetFiles(folder, BundlePattern))
                        bundles.Add(Path.GetFileName(path));
                }
                catch (Exception e)
                {
                    Plugin.Logger?.LogWarning("[Avatar] Could not list the avatar bundles: " + e.Message);
                }
            }
            bundles.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string file in bundles)
                _entries.Add(new Entry(file, Path.GetFileNameWithoutExtension(file), true, false));

            string current = CurrentSelection;
            if (!NpcAppearance.IsNpcKey(current) && !bundles.Exists(b => string.Equals(b, current, StringComparison.OrdinalIgnoreCase)))
                _entries.Add(new Entry(current, Path.GetFileNameWithoutExtension(current), false, false));

            foreach (KeyValuePair<string, string> npc in NpcSkinLibrary.CapturedNpcs)
                _entries.Add(new Entry(npc.Key, npc.Value, true, true));
        }

        /// <summary>Reads the outfits file again; an unreadable file sets <c>Outfits.LoadFailed</c>.</summary>
        public static void ReloadOutfits() => Outfits.Load(OutfitsPath, Warn);

        /// <summary>Writes the outfits file; false when it could not be written.</summary>
        public static bool SaveOutfits() => Outfits.Save(OutfitsPath, Warn);

        /// <summary>Beside the plug-in's settings file in BepInEx/config.</summary>
        private static string OutfitsPath => Path.Combine(Paths.ConfigPath, OutfitsFileName);

        private static string PluginFolder
        {
            get
            {
                string location = Plugin.Instance != null ? Plugin.Instance.Info.Location : null;
                return string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(location);
            }
        }

        /// <summary>The bundle's path in the plug-in's folder; null for a key that is not a plain file name.</summary>
        private static string BundlePath(string fileName)
        {
            string folder = PluginFolder;
            if (folder == null || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || fileName.IndexOf('/') >= 0 || fileName.IndexOf('\\') >= 0 || fileName == "." || fileName == "..")
                return null;
            return Path.Combine(folder, fileName);
        }

        /// <summary>"npc:Dockhand Aru" gives "Dockhand Aru"; a key with nothing after the prefix gives "NPC".</summary>
        private static string NpcNameFromKey(string key)
        {
            string name = key.Substring(NpcAppearance.KeyPrefix.Length).Trim();
            return name.Length > 0 ? name : "NPC";
        }

        private static void Warn(string message) => Plugin.Logger?.LogWarning(message);
    }
}
