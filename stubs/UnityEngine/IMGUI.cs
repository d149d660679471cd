// Stand-in for the Unity engine: the immediate-mode GUI (GUI, GUILayout, GUILayoutUtility,
// GUIUtility) and the screen it lays out on. It draws nothing: the controls drawn in each frame's
// Repaint pass are recorded for the GameHost, whose clicks and typing reach them in the next frame.
using System.Linq;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin _skin;

        public static GUISkin skin
        {
            get => _skin ?? (_skin = new GUISkin());
            set => _skin = value;
        }

        /// <summary>False: the controls drawn after it are disabled (a disabled button never returns true). Each pass starts true.</summary>
        public static bool enabled { get; set; } = true;

        public static bool Button(Rect position, string text, GUIStyle style) => GuiRecorder.Button(text);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        public static void SetNextControlName(string name) => GuiRecorder.SetNextControlName(name);

        public static string GetNameOfFocusedControl() => GuiRecorder.FocusedName;

        /// <summary>Gives the keyboard focus to the control of that name; null or "" takes it away.</summary>
        public static void FocusControl(string name) => GuiRecorder.Focus(name);

        /// <summary>Draws the window's title and calls <paramref name="func"/> for its contents right away.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            GuiRecorder.Window(text);
            func?.Invoke(id);
            return clientRect;
        }

        /// <summary>The window can be dragged by the mouse: the GameHost does not drag.</summary>
        public static void DragWindow() { }

        internal static void BeginFrame() => GuiRecorder.BeginFrame();

        internal static bool NextPass() => GuiRecorder.NextPass();

        internal static void EndFrame() => GuiRecorder.EndFrame();
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => GuiRecorder.Label(text);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GuiRecorder.Label(text);

        public static bool Button(string text, params GUILayoutOption[] options) => GuiRecorder.Button(text);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GuiRecorder.Button(text);

        public static string TextField(string text, params GUILayoutOption[] options) => GuiRecorder.TextField(text, 0);

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GuiRecorder.TextField(text, maxLength);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GuiRecorder.Toggle(value, text);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GuiRecorder.Slider(value);

        public static void Space(float pixels) { }

        public static void FlexibleSpace() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) => GuiRecorder.BeginGroup("Horizontal");

        public static void EndHorizontal() => GuiRecorder.EndGroup("Horizontal");

        public static void BeginVertical(params GUILayoutOption[] options) => GuiRecorder.BeginGroup("Vertical");

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GuiRecorder.BeginGroup("Vertical");

        public static void EndVertical() => GuiRecorder.EndGroup("Vertical");

        /// <summary>Nothing scrolls: the position comes back as given.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            GuiRecorder.BeginGroup("ScrollView");
            return scrollPosition;
        }

        public static void EndScrollView() => GuiRecorder.EndGroup("ScrollView");

        public static void BeginArea(Rect screenRect) => GuiRecorder.BeginGroup("Area");

        public static void EndArea() => GuiRecorder.EndGroup("Area");

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) =>
            GUI.Window(id, screenRect, func, text);

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);

        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);

        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption(GUILayoutOption.Kind.MaxWidth, maxWidth);

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);

        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// No layout is computed: the rectangle is at the origin, of the given size or of the
        /// Width and Height options.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            foreach (GUILayoutOption option in options ?? Enumerable.Empty<GUILayoutOption>())
            {
                if (option.type == GUILayoutOption.Kind.Width) width = option.value;
                else if (option.type == GUILayoutOption.Kind.Height) height = option.value;
            }
            return new Rect(0f, 0f, width, height);
        }
    }

    public static class GUIUtility
    {
        /// <summary>The system clipboard: what was last copied, "" at the start.</summary>
        public static string systemCopyBuffer { get; set; } = "";

        /// <summary>The id of the control with the keyboard focus, 0 for none; setting 0 takes the focus away.</summary>
        public static int keyboardControl
        {
            get => GuiRecorder.KeyboardControl;
            set => GuiRecorder.KeyboardControl = value;
        }
    }
}
