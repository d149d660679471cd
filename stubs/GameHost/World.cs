// Stand-in for the game's scene: what the title screen holds when the game starts.
using UnityEngine;

namespace GameHost
{
    public static class World
    {
        public static void ShowTitle()
        {
            new GameObject("UI sound player").AddComponent<UISoundPlayer>();
            new GameObject("start menu").AddComponent<StartMenu>();
        }
    }
}
