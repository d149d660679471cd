// Stand-in for the game's scene: what the title screen holds when the game starts, with the save
// manager (its slots in <game>/saves) and the item prefabs a load builds the world from.
using System.IO;
using BepInEx;
using UnityEngine;

namespace GameHost
{
    public static class World
    {
        /// <summary>Call after the game folder is set (Paths.GameRootPath).</summary>
        public static void ShowTitle()
        {
            // The game has one scene, the title, which a load fills with the world.
            EngineHost.SceneBuilder = index => ShowTitle();
            SaveLoadManager.SaveFolder = Path.Combine(Paths.GameRootPath, "saves");
            Directory.CreateDirectory(SaveLoadManager.SaveFolder);
            PrefabsDirectory.ItemsFile = Path.Combine(Paths.GameRootPath, "items.txt");
            new GameObject("UI sound player").AddComponent<UISoundPlayer>();
            new GameObject("notifications").AddComponent<NotificationUi>();
            new GameObject("trade screen").AddComponent<EconomyUI>();
            new GameObject("prefabs directory").AddComponent<PrefabsDirectory>();
            new GameObject("save load manager").AddComponent<SaveLoadManager>();
            new GameObject("start menu").AddComponent<StartMenu>();
        }
    }
}
