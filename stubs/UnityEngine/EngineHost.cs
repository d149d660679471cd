// Stand-in for the Unity engine's player loop, as the GameHost drives it: one call a frame,
// and a view of the scene for the host's commands.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>Runs one frame of <paramref name="deltaTime"/> unscaled seconds.</summary>
        public static void Frame(float deltaTime) => Scene.Frame(deltaTime);

        /// <summary>The game is closing: every behaviour gets OnApplicationQuit.</summary>
        public static void Quit() => Scene.Quit();

        /// <summary>Every live GameObject, active or not.</summary>
        public static IEnumerable<GameObject> Objects => Scene.AllObjects();
    }
}
