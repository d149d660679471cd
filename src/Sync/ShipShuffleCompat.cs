using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Reads the Ship Shuffle plugin's enabled setting from its BepInEx config. It also remembers the value
    /// that was in force when a world was loaded or started.
    /// </summary>
    internal static class ShipShuffleCompat
    {
        internal const string SaveKey = "ShipShuffle";
        internal const string Section = "General";
        internal const string Key = "Enabled";
        private static SaveLoadManager _world;
        private static bool? _enabledAtLoad;
        internal static bool? Enabled
        {
            get
            {
                BepInEx.PluginInfo info;
                // A missing plugin reads as false (off). null means the plugin is loaded but has
                // no such config entry.
                if (!Chainloader.PluginInfos.TryGetValue("com.skeptic043.sailwind.shipshuffle", out info) || info?.Instance == null) return false;
                ConfigEntry<bool> entry;
                return info.Instance.Config.TryGetEntry(new ConfigDefinition(Section, Key), out entry) ? entry.Value : (bool?)null;
            }
        }
        /// <summary>The setting recorded when the current world was loaded or started. Otherwise it is the
        /// current setting.</summary>
        internal static bool? HostEnabled
        {
            // The recorded value is used only while the same SaveLoadManager instance is alive. A
            // new instance means a different world, so the current setting is read instead.
            get { return _world != null && _world == SaveLoadManager.instance ? _enabledAtLoad : Enabled; }
        }
        internal static void Apply(Harmony harmony)
        {
            // Without the plugin no hooks are installed, and HostEnabled always falls back to
            // Enabled, which reads false.
            if (!Chainloader.PluginInfos.ContainsKey("com.skeptic043.sailwind.shipshuffle")) return;
            var hooks = new Runtime.PatchHookCatalog();
            HarmonyMethod prefix = new HarmonyMethod(typeof(ShipShuffleCompat), "RecordWorldSetting");
            // As prefixes, these record the setting before the world is loaded or started.
            hooks.Install(typeof(SaveLoadManager), "LoadModData", Type.EmptyTypes, m => harmony.Patch(m, prefix: prefix));
            hooks.Install(typeof(StartMenu), "StartNewGame", Type.EmptyTypes, m => harmony.Patch(m, prefix: prefix));
            Runtime.PatchHealth.Report("Ship Shuffle", hooks);
        }
        private static void RecordWorldSetting()
        {
            try { _world = SaveLoadManager.instance; _enabledAtLoad = Enabled; }
            catch (Exception ex) { Plugin.Logger.LogWarning("[Ship Shuffle] RecordWorldSetting failed: " + ex.Message); }
        }
    }
}
