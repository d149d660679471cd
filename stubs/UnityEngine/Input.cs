// Stand-in for the Unity engine: keyboard and mouse-button input, which the GameHost presses, holds and releases.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        /// <summary>Mouse button 0..6 is held: the GameHost holds Mouse0..Mouse6.</summary>
        public static bool GetMouseButton(int button) => button >= 0 && button <= 6 && GetKey(KeyCode.Mouse0 + button);
        public static bool anyKey => Held.Count > 0;
        public static bool anyKeyDown => Down.Count > 0;
        public static string inputString { get; private set; } = "";

        /// <summary>GameHost: the key goes down before the next frame.</summary>
        public static void Press(KeyCode key)
        {
            if (Held.Add(key)) Down.Add(key);
        }

        /// <summary>GameHost: the key comes up before the next frame.</summary>
        public static void Release(KeyCode key)
        {
            if (Held.Remove(key)) Up.Add(key);
        }

        /// <summary>GameHost: text typed this frame.</summary>
        public static void Type(string text) => inputString += text;

        internal static void EndFrame()
        {
            Down.Clear();
            Up.Clear();
            inputString = "";
        }
    }
}
