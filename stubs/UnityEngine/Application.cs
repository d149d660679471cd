// Stand-in for the Unity engine: the application's state. The game window has the focus.
namespace UnityEngine
{
    public static class Application
    {
        public static bool isFocused { get; internal set; } = true;
    }
}
