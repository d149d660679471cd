// Stand-in for the Scrambled Seas mod (a BepInEx plug-in): each world's sea regions are moved from
// their places on the game's map. After a load (Patches.LoadGamePatch.Postfix) a new world is
// scrambled from a new seed kept in its save (WorldScrambler.Scramble), and a saved one is moved as
// its seed says (WorldScrambler.Move): each region defined in regions.json beside the mod (or, without
// that file, the default regions, GenerateDefs) gets its offset. The mod then keeps the seed in a file
// beside it (Settings/ExternalSave, scramble_<slot>.json) and writes the regions' coordinates to
// islandCoords.json (Settings/saveCoordsToJSON, SaveFileHelper.SaveCoordsToJSON). The stand-in world
// has no region objects, so the offsets only go to the export.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ScrambledSeas
{
    [BepInPlugin("com.nandbrew.scrambledseas", "Scrambled Seas", "1.0.0")]
    public class ScrambledSeasPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<bool> ExternalSave;
        internal static ConfigEntry<bool> SaveCoordsToJson;
        /// <summary>The mod's folder, where regions.json and its files are.</summary>
        internal static string Folder;

        private void Awake()
        {
            Config.Bind("World", "Eastwind Fix", true, "Turns the east wind of moved regions with them.");
            ExternalSave = Config.Bind("Settings", "ExternalSave", true, "Also keeps each world's scramble in a file beside the mod.");
            SaveCoordsToJson = Config.Bind("Settings", "saveCoordsToJSON", true, "Writes the regions' coordinates to islandCoords.json after a load.");
            Folder = Path.GetDirectoryName(Info.Location);
            new Harmony("com.nandbrew.scrambledseas").Patch(AccessTools.Method(typeof(SaveLoadManager), nameof(SaveLoadManager.LoadGame)),
                postfix: new HarmonyMethod(typeof(Patches.LoadGamePatch), nameof(Patches.LoadGamePatch.Postfix)));
        }
    }

    public class Patches
    {
        public class LoadGamePatch
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix()
            {
                if (GameState.modData.TryGetValue(WorldScrambler.SeedKey, out string kept)
                    && int.TryParse(kept, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seed))
                {
                    WorldScrambler.seed = seed;
                    WorldScrambler.Move();
                }
                else
                {
                    WorldScrambler.Scramble();
                }
                if (ScrambledSeasPlugin.ExternalSave.Value)
                    File.WriteAllText(Path.Combine(ScrambledSeasPlugin.Folder, "scramble_" + SaveLoadManager.instance.currentSlot + ".json"),
                        "{\"seed\":" + WorldScrambler.seed.ToString(CultureInfo.InvariantCulture) + "}");
                if (ScrambledSeasPlugin.SaveCoordsToJson.Value)
                    SaveFileHelper.SaveCoordsToJSON(Path.Combine(ScrambledSeasPlugin.Folder, "islandCoords.json"));
            }
        }
    }

    public static class WorldScrambler
    {
        internal const string SeedKey = "ScrambledSeas.seed";

        public static bool setupRan;
        public static Dictionary<int, Region> regions = new Dictionary<int, Region>();
        public static Dictionary<int, bool> marketVisited = new Dictionary<int, bool>();
        public static List<PurchasableBoat> boatArray = new List<PurchasableBoat>();
        public static List<RecoveryPort> recoveryArray = new List<RecoveryPort>();

        /// <summary>The world's scramble, from which each region's offset follows.</summary>
        public static int seed;

        /// <summary>Each defined region's offset from its place on the game's map, by region index.</summary>
        internal static readonly Dictionary<int, Vector3> offsets = new Dictionary<int, Vector3>();

        private static List<RegionDefinition> _definitions;

        /// <summary>A new world: a new seed, kept in the save, and the regions moved by it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Scramble()
        {
            seed = new System.Random().Next();
            GameState.modData[SeedKey] = seed.ToString(CultureInfo.InvariantCulture);
            Move();
        }

        /// <summary>Moves each defined region by the offset the seed gives it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Move()
        {
            Setup();
            var random = new System.Random(seed);
            offsets.Clear();
            foreach (RegionDefinition definition in _definitions)
            {
                var offset = new Vector3((float)(random.NextDouble() * 2000.0 - 1000.0), 0f, (float)(random.NextDouble() * 2000.0 - 1000.0));
                offsets[definition.index] = offset;
                if (regions.TryGetValue(definition.index, out Region region) && region != null)
                    region.transform.position += offset;
            }
        }

        /// <summary>Once a world: the region definitions, and the world's regions, boats for sale and recovery ports.</summary>
        private static void Setup()
        {
            if (setupRan) return;
            string path = Path.Combine(ScrambledSeasPlugin.Folder, "regions.json");
            _definitions = File.Exists(path) ? ReadRegionDefs(path) : GenerateDefs();
            foreach (RegionDefinition definition in _definitions)
            {
                GameObject found = GameObject.Find(definition.objectName);
                Region region = found != null ? found.GetComponent<Region>() : null;
                if (region != null) regions[definition.index] = region;
            }
            foreach (PurchasableBoat boat in Object.FindObjectsOfType<PurchasableBoat>())
                if (!boatArray.Contains(boat)) boatArray.Add(boat);
            foreach (RecoveryPort port in Object.FindObjectsOfType<RecoveryPort>())
                if (!recoveryArray.Contains(port)) recoveryArray.Add(port);
            foreach (Port port in Port.ports ?? new Port[0])
                if (port != null && !marketVisited.ContainsKey(port.portIndex)) marketVisited[port.portIndex] = false;
            setupRan = true;
        }

        /// <summary>The regions of a regions.json: an array of {"index", "objectName", "bottomPlane", "islands": [...]}.</summary>
        public static List<RegionDefinition> ReadRegionDefs(string path)
        {
            var definitions = new List<RegionDefinition>();
            foreach (Match entry in Regex.Matches(File.ReadAllText(path), @"\{[^{}]*\}"))
            {
                var definition = new RegionDefinition
                {
                    index = int.Parse(Field(entry.Value, "index", @"-?\d+"), CultureInfo.InvariantCulture),
                    objectName = Field(entry.Value, "objectName", "\"([^\"]*)\""),
                    bottomPlane = Field(entry.Value, "bottomPlane", "\"([^\"]*)\""),
                    islands = new List<int>(),
                };
                foreach (Match island in Regex.Matches(Field(entry.Value, "islands", @"\[([^\]]*)\]"), @"-?\d+"))
                    definition.islands.Add(int.Parse(island.Value, CultureInfo.InvariantCulture));
                definitions.Add(definition);
            }
            return definitions;
        }

        /// <summary>The game's own regions, as the mod moves them without a regions.json.</summary>
        public static List<RegionDefinition> GenerateDefs()
        {
            return new List<RegionDefinition>
            {
                new RegionDefinition { index = 0, objectName = "Region Al'ankh", bottomPlane = "bottom plane al'ankh", islands = new List<int> { 1, 2, 3, 4, 5, 6 } },
                new RegionDefinition { index = 1, objectName = "Region Emerald", bottomPlane = "bottom plane emerald", islands = new List<int> { 7, 8, 9, 10 } },
                new RegionDefinition { index = 2, objectName = "Region Aestrin", bottomPlane = "bottom plane aestrin", islands = new List<int> { 11, 12, 13 } },
            };
        }

        /// <summary>A field's value in one JSON object: the pattern's first group, or its whole match.</summary>
        private static string Field(string json, string name, string value)
        {
            Match match = Regex.Match(json, "\"" + name + "\"\\s*:\\s*" + value);
            if (!match.Success) throw new InvalidDataException("regions.json: a region has no " + name);
            return match.Groups.Count > 1 && match.Groups[1].Success ? match.Groups[1].Value : match.Value.Substring(match.Value.IndexOf(':') + 1).Trim();
        }
    }

    public class RegionDefinition
    {
        public int index { get; set; }
        public string objectName { get; set; }
        public string bottomPlane { get; set; }
        public List<int> islands { get; set; }
    }

    public static class SaveFileHelper
    {
        /// <summary>Writes each region's offset, by index and name, to <paramref name="path"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveCoordsToJSON(string path)
        {
            var json = new StringBuilder("[");
            foreach (KeyValuePair<int, Vector3> region in WorldScrambler.offsets)
            {
                if (json.Length > 1) json.Append(',');
                json.Append(string.Format(CultureInfo.InvariantCulture, "{{\"index\":{0},\"x\":{1},\"z\":{2}}}", region.Key, region.Value.x, region.Value.z));
            }
            File.WriteAllText(path, json.Append(']').ToString());
        }
    }
}
