using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Carries Shipyard Expansion's per-boat sail data. The data is kept in the save's mod data under
    /// "SEboatSails.&lt;sceneIndex&gt;". It is reached by reflection through the plugin's SailDataManager.
    /// </summary>
    internal static class ShipyardExpansionRig
    {
        private const string Guid = "com.nandbrew.shipyardexpansion";
        private const string KeyPrefix = "SEboatSails.";
        internal const int MaxChars = 16384;

        private static bool _resolved;
        private static MethodInfo _save, _load;
        // Limits how often the same fault is reported.
        private static Runtime.CoopLog.Repeat _faults;

        /// <summary>Whether Expansion's sail data methods were found.</summary>
        internal static bool Present { get { return Resolve(); } }

        /// <summary>Looks up SailDataManager's save and load methods once, through the loaded plugin's
        /// assembly.</summary>
        private static bool Resolve()
        {
            // The lookup runs once and its result, including failure, is cached. A plugin that
            // loads later is not seen.
            if (_resolved) return _save != null && _load != null;
            _resolved = true;
            try
            {
                BepInEx.PluginInfo guid;
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out guid) || guid?.Instance == null)
                    return false;
                Type manager = guid.Instance.GetType().Assembly.GetType("ShipyardExpansion.SailDataManager");
                Type[] key = new[] { typeof(BoatRefs) };
                _save = manager?.GetMethod("SaveSailConfig", BindingFlags.Public | BindingFlags.Static, null, key, null);
                _load = manager?.GetMethod("LoadSailConfig", BindingFlags.Public | BindingFlags.Static, null, key, null);
                if (_save == null || _load == null)
                    Plugin.Logger.LogWarning("[Shipyard] Shipyard Expansion is loaded but SailDataManager.SaveSailConfig/LoadSailConfig were not found; sail angle, flip and texture will not follow refits");
                else
                    Plugin.Logger.LogInfo("[Shipyard] Shipyard Expansion found: its sail data follows refits");
            }
            catch (Exception ex)
            { _save = null; _load = null; Plugin.Logger.LogWarning("[Shipyard] Shipyard Expansion lookup failed: " + ex.Message); }
            return _save != null && _load != null;
        }
        private static bool Parts(SaveableBoatCustomization custom, out BoatRefs refs, out string key)
        {
            refs = null; key = null;
            // Without mod data there is nowhere to store or read the record.
            if (custom == null || GameState.modData == null) return false;
            refs = custom.GetComponent<BoatRefs>();
            SaveableObject saveable = custom.GetComponent<SaveableObject>();
            if (refs == null || saveable == null) return false;
            // Scene index 42 gives the key "SEboatSails.42".
            key = KeyPrefix + saveable.sceneIndex;
            return true;
        }

        /// <summary>Whether the two rigs differ in their number of sails or in the flip flag of any
        /// sail.</summary>
        internal static bool FlipsDiffer(string current, string wanted)
        {
            // If either rig is empty, they are reported as not differing.
            if (string.IsNullOrEmpty(current) || string.IsNullOrEmpty(wanted)) return false;
            List<bool> a = Flips(current), b = Flips(wanted);
            if (a.Count != b.Count) return true;
            for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return true;
            return false;
        }
        private static List<bool> Flips(string rig)
        {
            var result = new List<bool>();
            int at = rig.IndexOf('|');
            // Only the text before the first '|' is read. Each sail ends with ']', and its figures
            // follow the last '('.
            foreach (string piece in (at >= 0 ? rig.Substring(0, at) : rig).Split(']'))
            {
                // With no '(' LastIndexOf gives -1, so the whole piece is split.
                string[] figures = piece.Substring(piece.LastIndexOf('(') + 1).Split(',');
                // Pieces with fewer than 4 figures, such as the empty tail after the last ']', are
                // skipped. A sail with exactly 4 figures counts as not flipped.
                if (figures.Length >= 4)
                    result.Add(figures.Length >= 5 && string.Equals(figures[4].Trim(), "true", StringComparison.OrdinalIgnoreCase));
            }
            return result;
        }

        /// <summary>The boat's sail data as freshly written by Expansion, or empty. If nothing usable was
        /// written, the previous record is put back.</summary>
        internal static string Capture(SaveableBoatCustomization custom)
        {
            BoatRefs refs; string key;
            if (!Resolve() || !Parts(custom, out refs, out key)) return "";
            string previous;
            GameState.modData.TryGetValue(key, out previous);
            // The key is removed first, so any value found after the save call was written by that
            // call and is not left over.
            GameState.modData.Remove(key);
            string stored;
            try { _save.Invoke(null, new object[] { refs }); }
            catch (Exception ex) { Fault("capture", ex); }
            // An empty record, or one longer than MaxChars (16384), is rejected.
            if (GameState.modData.TryGetValue(key, out stored) && !string.IsNullOrEmpty(stored) && stored.Length <= MaxChars)
                return stored;
            // When nothing usable was written, the earlier record is put back, or the key stays
            // absent if there was none.
            if (previous != null) GameState.modData[key] = previous;
            else GameState.modData.Remove(key);
            return "";
        }
        /// <summary>Writes the host's sail data for the boat and has Expansion load it. When there is no
        /// data, the boat's own record is captured again instead.</summary>
        internal static void Apply(SaveableBoatCustomization custom, string rig)
        {
            BoatRefs refs; string key;
            if (!Resolve() || !Parts(custom, out refs, out key)) return;
            // An empty rig re-captures the boat's own record rather than clearing it.
            if (string.IsNullOrEmpty(rig)) { Capture(custom); return; }
            // The record is written before the load call is made.
            GameState.modData[key] = rig;
            try { _load.Invoke(null, new object[] { refs }); }
            catch (Exception ex) { Fault("apply", ex); }
        }
        /// <summary>Writes the host's sail data into the boat's record without having Expansion load it.</summary>
        internal static void Restore(SaveableBoatCustomization custom, string rig)
        {
            BoatRefs refs; string key;
            // An empty rig leaves the existing record unchanged.
            if (string.IsNullOrEmpty(rig) || !Resolve() || !Parts(custom, out refs, out key)) return;
            GameState.modData[key] = rig;
        }
        private static void Fault(string stage, Exception e)
        {
            // Report the invoked method's own exception rather than the reflection wrapper.
            Exception cause = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            Plugin.Logger?.ReportError("[Shipyard] Shipyard Expansion " + stage, cause.Message, ref _faults);
        }
    }
}
