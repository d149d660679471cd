// Stand-in for the mod-save helper that the Virtual Crew mod carries in its own assembly
// (ModSaveBackups.ModSave): a plug-in's data, as JSON, in a file of its own for the loaded save slot,
// beside the game's slot files.
using System.IO;
using BepInEx;
using UnityEngine;

namespace ModSaveBackups
{
    public static class ModSave
    {
        /// <summary>The plug-in's file for the loaded slot: saves/modsaves/slotN/GUID.json.</summary>
        private static string PathOf(PluginInfo info) =>
            Path.Combine(SaveLoadManager.SaveFolder, "modsaves", "slot" + SaveLoadManager.instance.currentSlot, info.Metadata.GUID + ".json");

        /// <summary>The plug-in's data for the loaded slot; false when it has none.</summary>
        public static bool Load<T>(PluginInfo info, out T data)
        {
            string path = PathOf(info);
            if (!File.Exists(path))
            {
                data = default;
                return false;
            }
            data = JsonUtility.FromJson<T>(File.ReadAllText(path));
            return true;
        }

        public static void Save<T>(PluginInfo info, T data)
        {
            string path = PathOf(info);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonUtility.ToJson(data));
        }
    }
}
