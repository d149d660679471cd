/*
 * Hooks an optional Scrambled Seas plugin through reflection and Harmony so that a co-op client
 * loading the host's world neither exports coordinates nor writes an external save, and so that
 * the plugin's static world caches are reset whenever a new SaveLoadManager appears. Apply
 * resolves every member up front and throws on the first mismatch. Only after that does it install
 * the patches and set Ready. The load prefix saves the current settings into an ExportSettings
 * state and turns both off, and the finalizer puts them back. The Move/Scramble prefix resets the
 * plugin's caches once per manager and stores a SHA-256 fingerprint of the region definitions for
 * that manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync
{
    // Coordinates optional Scrambled Seas worlds. Every reflection target and the
    // Move/Scramble effect must resolve at startup; otherwise no patch is installed.

    internal static class ScrambledSeasCompat
    {
        internal const string SaveKey = "ScrambledSeas";

        private static ConfigFile _config;
        /// <summary>
        /// The plugin's own ExternalSave entry, switched off while a host world loads and restored
        /// afterward.
        /// </summary>
        private static ConfigEntry<bool> _external;
        private static ConfigEntry<bool> _exportJson;

        /// <summary>
        /// Static fields on the scrambler that RefreshWorld empties or resets; each type is matched
        /// exactly in Apply.
        /// </summary>
        private static FieldInfo _setupRan;
        private static FieldInfo _regions;
        private static FieldInfo _marketVisited;
        private static FieldInfo _boats;
        private static FieldInfo _recoveryPorts;

        private static MethodInfo _readDefinitions;
        private static MethodInfo _defaultDefinitions;
        private static PropertyInfo _regionIndex;
        private static PropertyInfo _regionName;
        private static PropertyInfo _bottomPlane;
        private static PropertyInfo _regionIslands;
        private static string _regionPath;
        private static string _worldRegionFingerprint;
        /// <summary>
        /// The SaveLoadManager instance for which the caches were last reset and the fingerprint
        /// computed.
        /// </summary>
        private static SaveLoadManager _world;

        /// <summary>
        /// Becomes true only after every patch call in Apply has returned; it gates fingerprinting,
        /// the host-load check and RefreshWorld.
        /// </summary>
        internal static bool Ready { get; private set; }

        internal static string WorldRegionFingerprint
        {
            // Yields null once SaveLoadManager.instance has changed since the last refresh, so an
            // earlier world's fingerprint is never reported; it is also null when reading the
            // definitions failed.
            get { return _world == SaveLoadManager.instance ? _worldRegionFingerprint : null; }
        }

        internal static void Apply(Harmony harmony)
        {
            PluginInfo plugin;
            // A missing or uninstantiated plugin returns quietly and leaves Ready false.
            if (!Chainloader.PluginInfos.TryGetValue("com.nandbrew.scrambledseas", out plugin)
                || plugin?.Instance == null)
            {
                return;
            }

            Assembly assembly = plugin.Instance.GetType().Assembly;
            // Passing true makes GetType throw when a type is absent, and the exception reaches
            // Apply's caller.
            Type scrambler = assembly.GetType("ScrambledSeas.WorldScrambler", true);
            Type saveHelper = assembly.GetType("ScrambledSeas.SaveFileHelper", true);
            MethodInfo load = StaticMethod(assembly.GetType("ScrambledSeas.Patches+LoadGamePatch", true),
                "Postfix", Type.EmptyTypes);
            MethodInfo export = StaticMethod(saveHelper, "SaveCoordsToJSON", new[] { typeof(string) });
            MethodInfo move = StaticMethod(scrambler, "Move", Type.EmptyTypes);
            MethodInfo scramble = StaticMethod(scrambler, "Scramble", Type.EmptyTypes);
            _setupRan = StaticField<bool>(scrambler, "setupRan");
            _regions = StaticField<Dictionary<int, Region>>(scrambler, "regions");
            _marketVisited = StaticField<Dictionary<int, bool>>(scrambler, "marketVisited");
            _boats = StaticField<List<PurchasableBoat>>(scrambler, "boatArray");
            _recoveryPorts = StaticField<List<RecoveryPort>>(scrambler, "recoveryArray");
            Type definition = assembly.GetType("ScrambledSeas.RegionDefinition", true);
            _regionIndex = RegionProperty<int>(definition, "index");
            _regionName = RegionProperty<string>(definition, "objectName");
            _bottomPlane = RegionProperty<string>(definition, "bottomPlane");
            _regionIslands = RegionProperty<List<int>>(definition, "islands");
            // These loaders return values, so they skip StaticMethod's void check and are
            // null-checked here instead.
            _readDefinitions = AccessTools.DeclaredMethod(scrambler, "ReadRegionDefs",
                new[] { typeof(string) });
            _defaultDefinitions = AccessTools.DeclaredMethod(scrambler, "GenerateDefs", Type.EmptyTypes);
            if (_readDefinitions == null || _defaultDefinitions == null)
            {
                throw new MissingMethodException(scrambler.FullName, "region definition loaders");
            }
            // When this file exists next to the plugin assembly, ReadRegionDefs parses it;
            // otherwise GenerateDefs supplies the defaults.
            _regionPath = Path.Combine(Path.GetDirectoryName(plugin.Location), "regions.json");

            _config = plugin.Instance.Config;
            ConfigDefinition externalDefinition = new ConfigDefinition("Settings", "ExternalSave");
            ConfigDefinition jsonDefinition = new ConfigDefinition("Settings", "saveCoordsToJSON");
            // TryGetEntry finds only entries the plugin has already bound, so both settings must
            // exist before any patch is installed.
            if (!_config.TryGetEntry(externalDefinition, out _external)
                || !_config.TryGetEntry(jsonDefinition, out _exportJson))
            {
                throw new InvalidOperationException("Scrambled Seas export settings were not found");
            }

            // A finalizer runs even when the plugin's Postfix throws, so the settings switched off
            // in BeforeLoad are always handed back; Harmony passes BeforeLoad's out state to it.
            harmony.Patch(load, prefix: Callback("BeforeLoad"), finalizer: Callback("AfterLoad"));
            harmony.Patch(export, prefix: Callback("AllowExport"));
            // Move and Scramble share one refresh, and the reference check inside makes the second
            // call for the same world a no-op.
            harmony.Patch(move, prefix: Callback("RefreshWorld"));
            harmony.Patch(scramble, prefix: Callback("RefreshWorld"));
            Ready = true;
            PatchHealth.Report("Scrambled Seas", 4, 4);
        }

        private static HarmonyMethod Callback(string name)
        {
            return new HarmonyMethod(typeof(ScrambledSeasCompat), name);
        }

        private static MethodInfo StaticMethod(Type type, string name, Type[] parameters)
        {
            MethodInfo method = AccessTools.DeclaredMethod(type, name, parameters);
            // Requires a static method returning void; otherwise it throws MissingMethodException
            // naming the type and the method.
            if (method == null || !method.IsStatic || method.ReturnType != typeof(void))
            {
                throw new MissingMethodException(type.FullName, name);
            }
            return method;
        }

        private static FieldInfo StaticField<T>(Type type, string name)
        {
            FieldInfo field = AccessTools.DeclaredField(type, name);
            // The field type must equal T exactly; a derived or assignable type is rejected.
            if (field == null || !field.IsStatic || field.FieldType != typeof(T))
            {
                throw new MissingFieldException(type.FullName, name);
            }
            return field;
        }

        private static PropertyInfo RegionProperty<T>(Type type, string name)
        {
            PropertyInfo property = AccessTools.DeclaredProperty(type, name);
            // A missing property gives null, which differs from typeof(T), so absence and a wrong
            // type both throw.
            if (property?.PropertyType != typeof(T)) throw new MissingMemberException(type.FullName, name);
            return property;
        }

        internal static string ReadRegionFingerprint()
        {
            if (!Ready) return null;
            try
            {
                // The file check runs on every call, so adding or removing regions.json changes
                // which definitions are hashed.
                IEnumerable regions = (IEnumerable)(File.Exists(_regionPath)
                    ? _readDefinitions.Invoke(null, new object[] { _regionPath })
                    : _defaultDefinitions.Invoke(null, null));
                using (MemoryStream stream = new MemoryStream())
                using (BinaryWriter writer = new BinaryWriter(stream))
                using (SHA256 hash = SHA256.Create())
                {
                    // Enumeration order feeds the hash, so the same regions in a different order
                    // give a different fingerprint.
                    foreach (object region in regions)
                    {
                        writer.Write((int)_regionIndex.GetValue(region));
                        writer.Write((string)_regionName.GetValue(region));
                        writer.Write((string)_bottomPlane.GetValue(region));
                        List<int> islands = (List<int>)_regionIslands.GetValue(region);
                        // The island count is written before the islands so that one region's list
                        // cannot run into the next. For example, islands [1, 2] write 2, then 1,
                        // then 2.
                        writer.Write(islands.Count);
                        foreach (int island in islands) writer.Write(island);
                    }
                    writer.Flush();
                    // The stream is rewound so that ComputeHash reads the bytes from the start
                    // rather than from the end.
                    stream.Position = 0;
                    // The result is 64 uppercase hex characters with the dashes removed.
                    return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
                }
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogWarning("[Scrambled Seas] Could not read region definitions: "
                    + exception.Message);
                return null;
            }
        }

        private static bool LoadingHostWorld
        {
            // Comparing with true turns a missing behaviour or transfer into false.
            get { return Ready && CoopBehaviour.Instance?.Transfer?.LoadingHostWorld == true; }
        }

        private static void BeforeLoad(out ExportSettings __state)
        {
            // The default state has Active false, so AfterLoad restores nothing when this prefix
            // exits early.
            __state = default(ExportSettings);
            try
            {
                if (!LoadingHostWorld) return;
                __state = new ExportSettings
                {
                    Active = true,
                    SaveOnSet = _config.SaveOnConfigSet,
                    External = _external.Value,
                    Json = _exportJson.Value
                };
                // Auto-save is turned off first, so the two assignments below do not write the
                // plugin's config file.
                _config.SaveOnConfigSet = false;
                _external.Value = false;
                _exportJson.Value = false;
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogWarning("[Scrambled Seas] BeforeLoad failed: " + exception.Message);
                __state = default(ExportSettings);
            }
        }

        private static void AfterLoad(ExportSettings __state)
        {
            if (!__state.Active) return;
            try
            {
                // The nested finally restores Json even when restoring External throws.
                try
                {
                    _external.Value = __state.External;
                }
                finally
                {
                    _exportJson.Value = __state.Json;
                }
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError("[Scrambled Seas] Could not restore export settings: " + exception);
            }
            finally
            {
                // Auto-save is restored last, after both values are back.
                _config.SaveOnConfigSet = __state.SaveOnSet;
            }
        }

        private static bool AllowExport()
        {
            // Returning false makes Harmony skip SaveCoordsToJSON while a host world is loading.
            return !LoadingHostWorld;
        }

        private static void RefreshWorld()
        {
            try
            {
                if (!Ready) return;
                SaveLoadManager manager = SaveLoadManager.instance;
                // Runs once per manager instance; later calls for the same world return here.
                if (manager == null || ReferenceEquals(_world, manager)) return;

                List<PurchasableBoat> boats =
                    (List<PurchasableBoat>)_boats.GetValue(null);
                // Unity's overloaded equality treats destroyed objects as null, so entries left
                // over from a previous scene are dropped here.
                boats.RemoveAll(boat => boat == null);
                List<RecoveryPort> ports =
                    (List<RecoveryPort>)_recoveryPorts.GetValue(null);
                ports.RemoveAll(port => port == null);
                ((Dictionary<int, Region>)_regions.GetValue(null)).Clear();
                ((Dictionary<int, bool>)_marketVisited.GetValue(null)).Clear();
                // Cleared so that the plugin's own setup flag reads as not yet run.
                _setupRan.SetValue(null, false);
                _worldRegionFingerprint = ReadRegionFingerprint();
                // Assigned last, so an exception earlier in this block leaves _world unchanged and
                // the next Move or Scramble tries again.
                _world = manager;
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogWarning("[Scrambled Seas] RefreshWorld failed: "
                    + exception.Message);
            }
        }

        /// <summary>
        /// Carries the pre-load settings from BeforeLoad to AfterLoad through Harmony's __state.
        /// </summary>
        private struct ExportSettings
        {
            internal bool Active;
            internal bool SaveOnSet;
            internal bool External;
            internal bool Json;
        }
    }
}
