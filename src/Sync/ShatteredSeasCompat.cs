/*
 * Host and joiner agree on Shattered Seas boats through the manifest's Boats map, keyed by scene
 * index. On the host, CaptureWorldBoats adds a version and bundle hash for each boat whose plugin
 * is loaded and whose boat has registered in the scene. On the joiner, WorldBoatProblem checks
 * that map against the installed plugins, the bundle files and the save, and returns the first
 * problem or null. ReadBundle and BundlePath locate and hash the bundle files for both sides.
 * Apply rewrites the plugin's ShipSetup so its bundle load goes through LoadBundle, which fills
 * the Bundles cache; ReadBundle's loaded-bundle check can only fail once that cache holds the
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Records the host's Shattered Seas boat packages in the join manifest. For each one it stores the
    /// plugin version and the bundle hash. It checks a joiner's installed packages, bundles and save
    /// references against the manifest. It also patches the plugin's ship setup so that a bundle which is
    /// already loaded is reused.
    /// </summary>
    internal static class ShatteredSeasCompat
    {
        /// <summary>
        /// Written only by LoadBundle and read by LoadBundle and ReadBundle. Keys are full paths
        /// compared without regard to case, so two spellings of one file share an entry.
        /// </summary>
        private static readonly Dictionary<string, LoadedBundle> Bundles = new Dictionary<string, LoadedBundle>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Hash stays null when fingerprinting failed after a successful load, and ReadBundle then
        /// treats the entry as a mismatch.
        /// </summary>
        private sealed class LoadedBundle { internal AssetBundle Asset; internal byte[] Hash; }
        private const int ShbaIndex = 160;
        private const int SloopIndex = 163;
        /// <summary>
        /// Sh'ba and Sloop share one plugin GUID and are told apart only by scene index and scene
        /// object name.
        /// </summary>
        private static readonly BoatPackage[] BoatPackages =
        {
            new BoatPackage(153, "Veil Piercer", "com.TheOriginOfAllEvil.ShatteredSeas", "BOAT Shroud Large(Clone)"),
            new BoatPackage(ShbaIndex, "Sh'ba", "com.TheOriginOfAllEvil.riverSloop", "BOAT Shroud Small (160)(Clone)"),
            new BoatPackage(SloopIndex, "Sloop", "com.TheOriginOfAllEvil.riverSloop", "BOAT Shroud Small (163)(Clone)")
        };

        internal static void CaptureWorldBoats(JoinWorldManifest manifest)
        {
            for (int i = 0; i < BoatPackages.Length; i++)
            {
                BoatPackage boat = BoatPackages[i];
                BepInEx.PluginInfo info;
                // Boats that are not installed or not registered are skipped, so the host requires
                // only boats present in its own scene.
                if (!Chainloader.PluginInfos.TryGetValue(boat.Guid, out info) || info?.Instance == null || !Registered(boat)) continue;
                byte[] hash; string error = ReadBundle(boat, out hash);
                // A registered boat whose bundle cannot be read or located stops the capture
                // instead of being left out of the manifest.
                if (error != null) throw new InvalidDataException(error + " on the host");
                manifest.Boats.Add(boat.SceneIndex, new JoinWorldManifest.BoatRequirement(info.Metadata.Version.ToString(), hash));
            }
        }
        /// <summary>
        /// First pass: each host requirement must match an installed plugin of the same version
        /// with a registered boat. Second pass: the save may not reference an unverified boat, and
        /// each verified bundle must hash the same. waiting is set true only when the plugin and
        /// bundle are in place but the boat has not registered yet, so the caller can check again
        /// later.
        /// </summary>
        internal static string WorldBoatProblem(JoinWorldManifest manifest, SaveContainer world, out bool waiting)
        {
            waiting = false;
            foreach (var requirement in manifest.Boats)
            {
                // Array.Find returns a default BoatPackage when nothing matches, and its scene
                // index of 0 marks the index as unknown.
                var boat = Array.Find(BoatPackages, candidate => candidate.SceneIndex == requirement.Key);
                if (boat.SceneIndex == 0) return "the host requires an unknown shared boat at scene index " + requirement.Key;
                BepInEx.PluginInfo info;
                if (!Chainloader.PluginInfos.TryGetValue(boat.Guid, out info) || info?.Instance == null)
                    return "the host's world requires Shattered Seas with " + boat.Name + ". Install the host's package and restart";
                if (!string.Equals(info.Metadata.Version.ToString(), requirement.Value.Version, StringComparison.Ordinal))
                    return "the host's world requires " + boat.Name + " (Shattered Seas plugin " + requirement.Value.Version + "). Install the host's package and restart";
                if (!Registered(boat))
                {
                    // A bundle error is returned before the waiting case, so a missing file is
                    // never reported as something to wait for.
                    string bundleError = BundlePath(boat, out _);
                    if (bundleError != null) return bundleError;
                    waiting = true;
                    return boat.Name + " is installed but its boat has not registered in the scene";
                }
            }
            foreach (BoatPackage boat in BoatPackages)
            {
                // Example: the manifest lacks 153 but a saved object has sceneIndex 153, so the
                // save depends on an unverified boat. An object at 163 that IsShbaMooring accepts
                // is not counted against the Sloop.
                if (!manifest.Boats.ContainsKey(boat.SceneIndex) &&
                    ((world.savedObjects?.Exists(saved => saved != null && saved.sceneIndex == boat.SceneIndex && !IsShbaMooring(manifest, saved)) ?? false) ||
                     (world.savedPrefabs?.Exists(item => item != null && item.itemParentObject == boat.SceneIndex) ?? false)))
                    return "the save refers to boat scene index " + boat.SceneIndex + " (" + boat.Name + "), but the host did not verify its registered package. Save the world again with the correct boat installed";
                JoinWorldManifest.BoatRequirement requirement;
                if (manifest.Boats.TryGetValue(boat.SceneIndex, out requirement))
                {
                    // ReadBundle also fails here if the joiner's file differs from a bundle
                    // already loaded this session.
                    byte[] hash; string problem = ReadBundle(boat, out hash);
                    if (problem != null) return problem;
                    if (!ModCatalog.Equal(requirement.Hash, hash))
                        return "the " + boat.Name + " bundle differs from the host's bundle. Install the same package and restart";
                }
            }
            return null;
        }
        private static bool Registered(BoatPackage boat)
        {
            var manager = SaveLoadManager.instance;
            // The object at the scene index must also carry the expected name, so a different
            // object holding that index does not count.
            SaveableObject source = manager != null ? manager.GetObject(boat.SceneIndex) : null;
            // BoatLocator numbers boats by their place in its list, not by scene index.
            return source != null && source.name == boat.SceneObject && BoatLocator.IndexOf(source.transform) != BoatLocator.None;
        }
        /// <summary>
        /// Example: a saved object at 163 with no customization, with 160 in the manifest and the
        /// scene object at 163 named mooring_rope_back_right, counts as part of Sh'ba rather than
        /// as a Sloop.
        /// </summary>
        private static bool IsShbaMooring(JoinWorldManifest manifest, SaveObjectData saved)
        {
            if (saved.sceneIndex != SloopIndex || saved.customization != null || !manifest.Boats.ContainsKey(ShbaIndex)) return false;
            var manager = SaveLoadManager.instance;
            SaveableObject source = manager != null ? manager.GetObject(SloopIndex) : null;
            return source != null && source.name == "mooring_rope_back_right";
        }
        /// <summary>
        /// Returns an error message or null; hash is set only once the file has been hashed.
        /// </summary>
        private static string ReadBundle(BoatPackage boat, out byte[] hash)
        {
            hash = null;
            string path, error = BundlePath(boat, out path);
            if (error != null) return error;
            try
            {
                hash = ModCatalog.HashFile(path);
                LoadedBundle loaded;
                // This check runs only when LoadBundle has cached this path; a cached null hash
                // counts as a mismatch.
                if (Bundles.TryGetValue(CanonicalPath(path), out loaded) && loaded.Asset != null &&
                    (loaded.Hash == null || !ModCatalog.Equal(loaded.Hash, hash)))
                    return "the " + boat.Name + " bundle at its install path does not match the loaded bundle. Restart the game";
                return null;
            }
            catch (Exception ex) { Plugin.Logger.LogWarning("[ShatteredSeas] Cannot read " + path + ": " + ex.Message); return "could not read the " + boat.Name + " bundle"; }
        }
        /// <summary>
        /// path is filled in once the package is known, even if the file check then fails. The
        /// result is null only for an existing, non-empty file.
        /// </summary>
        private static string BundlePath(BoatPackage boat, out string path)
        {
            path = null;
            string root = Paths.PluginPath;
            // This applies only to the Veil Piercer package, and only when ClipperSaveCleaner.dll
            // sits directly in the plugin root.
            if (boat.Guid == "com.TheOriginOfAllEvil.ShatteredSeas" &&
                File.Exists(Path.Combine(root, "ClipperSaveCleaner.dll")))
                return "ClipperSaveCleaner.dll prevents " + boat.Name + " from spawning. Remove it and restart";
            string bundleGuid, bundleFile;
            if (!ModCatalog.TryBoatPackage(boat.Guid, out bundleGuid, out bundleFile))
                return "unknown Shattered Seas package for " + boat.Name;
            path = Path.Combine(root, bundleGuid, bundleFile);
            try
            {
                FileInfo info = new FileInfo(path);
                return info.Exists && info.Length > 0 ? null : "missing " + boat.Name + " bundle at " + bundleGuid + "/" + bundleFile;
            }
            catch (Exception ex) { Plugin.Logger.LogWarning("[ShatteredSeas] Cannot read " + path + ": " + ex.Message); return "could not read the " + boat.Name + " bundle at " + bundleGuid + "/" + bundleFile; }
        }
        /// <summary>
        /// Returns quietly when the plugin is not loaded. It throws if ShipSetup is not found as a
        /// parameterless static void method, so a changed plugin fails loudly instead of running
        /// unpatched.
        /// </summary>
        internal static void Apply(Harmony harmony, string domain, string guid, string patchType)
        {
            BepInEx.PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(guid, out info) || info?.Instance == null) return;
            Type type = info.Instance.GetType().Assembly.GetType(patchType);
            MethodInfo target = type == null ? null : AccessTools.DeclaredMethod(type, "ShipSetup", Type.EmptyTypes);
            if (target == null || !target.IsStatic || target.ReturnType != typeof(void)) throw new MissingMethodException(patchType, "ShipSetup");
            harmony.Patch(target, transpiler: new HarmonyMethod(typeof(ShatteredSeasCompat), "ReuseBundle"));
            Runtime.PatchHealth.Report(domain, 1, 1);
        }
        /// <summary>
        /// Exactly one call to AssetBundle.LoadFromFile(string) must be present. Its operand is
        /// pointed at LoadBundle, which takes the same string and returns an AssetBundle, so the
        /// stack around the call is unchanged. Zero or several calls throw, and the patch fails.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReuseBundle(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo original = AccessTools.DeclaredMethod(typeof(AssetBundle), "LoadFromFile", new[] { typeof(string) });
            if (original == null) throw new MissingMethodException(typeof(AssetBundle).FullName, "LoadFromFile");
            CodeInstruction[] loads = code.Where(instruction => instruction.Calls(original)).ToArray();
            if (loads.Length != 1) throw new InvalidOperationException("Shattered Seas bundle load call was not found exactly once");
            loads[0].operand = AccessTools.DeclaredMethod(typeof(ShatteredSeasCompat), "LoadBundle");
            return code;
        }
        /// <summary>
        /// Returns the cached bundle while it is still alive, otherwise loads the file. A null load
        /// is not cached, so the next call tries again. A hashing failure still caches the bundle,
        /// with a null hash.
        /// </summary>
        private static AssetBundle LoadBundle(string path)
        {
            string canonical = CanonicalPath(path);
            LoadedBundle loaded;
            if (Bundles.TryGetValue(canonical, out loaded) && loaded.Asset != null) return loaded.Asset;
            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle != null)
            {
                byte[] hash = null;
                try { hash = ModCatalog.HashFile(path); }
                catch (Exception ex) { Plugin.Logger.LogWarning("[ShatteredSeas] Cannot fingerprint " + path + ": " + ex.Message); }
                Bundles[canonical] = new LoadedBundle { Asset = bundle, Hash = hash };
            }
            return bundle;
        }
        private static string CanonicalPath(string path)
        {
            // Null and empty paths share the key "", and a path GetFullPath rejects is used as
            // given.
            if (string.IsNullOrEmpty(path)) return "";
            try { return Path.GetFullPath(path); } catch { return path; }
        }
        /// <summary>
        /// Its default value has SceneIndex 0, which WorldBoatProblem uses to detect a failed
        /// lookup.
        /// </summary>
        private readonly struct BoatPackage
        {
            internal readonly int SceneIndex;
            internal readonly string Name;
            internal readonly string Guid;
            internal readonly string SceneObject;
            internal BoatPackage(int sceneIndex, string name, string guid, string sceneObject)
            {
                SceneIndex = sceneIndex;
                Name = name;
                Guid = guid;
                SceneObject = sceneObject;
            }
        }
    }
}
