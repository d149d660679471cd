/*
 * Recognises a fixed set of optional plugins that change shared world content and fingerprints
 * them. Features turns the active ones into flags. BuildSignature returns, for a single plugin, a
 * slash-joined chain of file hashes covering its asset bundles and one required dependency plugin.
 * It throws InvalidDataException whenever an expected file, object or dependency is absent, and
 * plugins outside the handled set get a null signature.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using SailwindCoop.Net;
using UnityEngine;

namespace SailwindCoop.Sync
{
    // Optional world gear admitted by identity.
    internal static class WorldContentCompat
    {
        internal const string GaffPackGuid = "com.TheOriginOfAllEvil.S_Topsail1";
        internal const string BetterPortsGuid = "com.winter.betterports";
        private const string CustomIslandApiGuid = "com.winter.customislandapi";
        private const string ShipyardExpansionGuid = "com.nandbrew.shipyardexpansion";
        private const string GuardedVittlesGuid = "com.dixiecapt.sailwind.vittles";
        private const string BetterStovesGuid = "com.dixiecapt.sailwind.betterstoves";

        // Its mod is the only creator of sail 135, so the slot doubles as the install proof.
        private const int GaffSlot = 135;

        internal static ModFeatures Features
        {
            get
            {
                // Each flag is set only when that plugin has a live, enabled instance; the dock
                // flag additionally needs BetterPortsDockSync.Ready.
                return
                    (Loaded(GaffPackGuid) ? ModFeatures.CrystalGaff : 0) |
                    ((BetterPortsDockSync.Ready && Loaded(BetterPortsGuid)) ? ModFeatures.BetterPorts : 0);
            }
        }

        private static bool Loaded(string guid)
        {
            PluginInfo info;
            // An unknown id, or a registered plugin without a live instance, counts as not loaded.
            if (Chainloader.PluginInfos.TryGetValue(guid, out info) && info?.Instance != null)
                return info.Instance.enabled;
            return false;
        }

        // Names every present signer that shapes the shared world. Missing, unreadable or changed
        // content throws instead of yielding a signature.
        internal static string BuildSignature(PluginInfo plugin)
        {
            switch (plugin.Metadata.GUID)
            {
                case GaffPackGuid:
                    GameObject[] sails = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.sails : null;
                    // The patch type is looked up by name in the plugin's own assembly, and the
                    // sail slot must hold exactly the object in its TopGaffMid field; a missing
                    // directory, a short array or a different object all throw.
                    Type patches = plugin.Instance.GetType().Assembly.GetType("S_Topsail1_Patcher.GaffPatches+Patches");
                    GameObject gaff = patches == null ? null : AccessTools.Field(patches, "TopGaffMid")?.GetValue(null) as GameObject;
                    if (gaff == null || sails == null || sails.Length <= GaffSlot || sails[GaffSlot] != gaff)
                        throw new InvalidDataException("Crystal Isles' gaff is missing or overwritten in sail slot " + GaffSlot);
                    return AssetHash("Crystal Isles Sail Pack", "s_topsail_gaff_135") + "/" + DependencyHash(ShipyardExpansionGuid);
                case BetterPortsGuid:
                    // Both asset bundles plus the Island API dependency.
                    return AssetHash("Better Ports", "betterports") + "/" +
                        AssetHash("Better Ports", "betterportsscenery") + "/" + DependencyHash(CustomIslandApiGuid);
                case GuardedVittlesGuid:
                    // Unlike the other cases, this bundle is read from the plugin DLL's own folder
                    // rather than from a named folder under the plugins path.
                    string bundlePath = Path.Combine(Path.GetDirectoryName(plugin.Location), "vittles");
                    if (!File.Exists(bundlePath)) throw new InvalidDataException("Missing Vittles asset bundle next to Vittles.dll");
                    return HexHash(bundlePath) + "/" + DependencyHash(BetterStovesGuid);
            }
            // Any other plugin yields null rather than an exception.
            return null;
        }

        private static string AssetHash(string folder, string file)
        {
            string path = Path.Combine(Paths.PluginPath, folder, file);
            if (!File.Exists(path)) throw new InvalidDataException("Missing asset bundle BepInEx/plugins/" + folder + "/" + file);
            return HexHash(path);
        }

        // Hard dependencies are code-bearing trees, so their whole loaded file is part of the
        // content fingerprint.
        private static string DependencyHash(string guid)
        {
            PluginInfo plugin;
            // Loaded is checked first, so a dependency that is present but disabled throws the
            // same error as a missing one.
            if (!Loaded(guid) || !Chainloader.PluginInfos.TryGetValue(guid, out plugin))
                throw new InvalidDataException("Required plugin " + guid + " is not active");
            return HexHash(plugin.Location);
        }

        private static string HexHash(string path)
        {
            // Hash bytes become uppercase hex without separators; e.g. bytes 0A 1F give 0A1F.
            return BitConverter.ToString(ModCatalog.HashFile(path)).Replace("-", "");
        }
    }
}
