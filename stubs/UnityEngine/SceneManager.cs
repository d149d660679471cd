// Stand-in for the Unity engine: scene loading. A load replaces every object not kept with
// DontDestroyOnLoad by the scene that the GameHost builds for that index.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static void LoadScene(int sceneBuildIndex) => Scene.LoadScene(sceneBuildIndex);
    }
}
