// Stand-in for the Terra Incognita mod (a BepInEx plug-in): unknown islands generated from a seed.
// The first world loaded in a game spawns them (as children of the shifting world named
// "terra incognita <name>"), placed and turned by the seed; the game cannot spawn them again until
// it restarts. The seed is kept beside the save slot (SaveSeed.FromSave): a new slot takes the
// WorldSeed setting, or a random seed when RandomSeedPerGame is on. The Islands setting says how
// many there are.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TerraIncognita
{
    [BepInPlugin("com.terraincognita", "Terra Incognita", "0.1.1")]
    public class Plugin : BaseUnityPlugin
    {
        private static readonly string[] Names = { "Mistholm", "Saltreach", "Greyfen", "Wyrmrock", "Palegate", "Emberkey", "Drowned Spire", "Farthest Isle" };

        /// <summary>The seed the islands were spawned from.</summary>
        public static int Seed;

        /// <summary>The islands are in the world.</summary>
        public static bool Spawned;

        internal static ConfigEntry<int> WorldSeed;
        internal static ConfigEntry<bool> RandomSeedPerGame;
        internal static ConfigEntry<int> Islands;

        private void Awake()
        {
            WorldSeed = Config.Bind("World", "WorldSeed", 1, "The seed of a new world's islands.");
            RandomSeedPerGame = Config.Bind("World", "RandomSeedPerGame", false, "Each new world gets a random seed instead.");
            Islands = Config.Bind("World", "Islands", 3, "How many unknown islands the sea has.");
            new Harmony("com.terraincognita").Patch(AccessTools.Method(typeof(SaveLoadManager), nameof(SaveLoadManager.LoadGame)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterLoad)));
        }

        private static void AfterLoad(int slot)
        {
            if (Spawned || Refs.shiftingWorld == null) return;
            Seed = SaveSeed.FromSave(slot);
            var random = new System.Random(Seed);
            for (int i = 0; i < Islands.Value; i++)
            {
                var island = new GameObject("terra incognita " + Names[i % Names.Length] + (i < Names.Length ? "" : " " + i));
                island.transform.SetParent(Refs.shiftingWorld, false);
                island.transform.localPosition = new Vector3((float)(random.NextDouble() * 4000.0 - 2000.0), 0f, (float)(random.NextDouble() * 4000.0 - 2000.0));
                island.transform.localRotation = Quaternion.Euler(0f, (float)(random.NextDouble() * 360.0), 0f);
            }
            Spawned = true;
            Debug.Log("[Terra Incognita] spawned " + Islands.Value + " islands from seed " + Seed);
        }
    }

    public static class SaveSeed
    {
        /// <summary>The seed kept for save slot <paramref name="slot"/>; a slot without one gets its seed now.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int FromSave(int slot)
        {
            string path = SaveLoadManager.SlotPath(slot) + ".terra";
            if (File.Exists(path) && int.TryParse(File.ReadAllText(path), NumberStyles.Integer, CultureInfo.InvariantCulture, out int kept)) return kept;
            int seed = Plugin.RandomSeedPerGame.Value ? new System.Random().Next() : Plugin.WorldSeed.Value;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, seed.ToString(CultureInfo.InvariantCulture));
            return seed;
        }
    }
}
