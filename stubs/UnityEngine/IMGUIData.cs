// Stand-in for the Unity engine: the plain data of the immediate-mode GUI (rectangles, styles,
// skins, layout options) and the GUI event that each OnGUI pass handles.
using System;

namespace UnityEngine
{
    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }

        public bool Contains(Vector2 point) =>
            point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;

        public override string ToString() => FormattableString.Invariant($"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})");
    }

    public class RectOffset
    {
        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }

        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1,
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2,
    }

    /// <summary>How a style looks in one state (normal, hover, active, focused).</summary>
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    /// <summary>A control's look. It holds its values; nothing is drawn with them.</summary>
    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            clipping = other.clipping;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            border = other.border.Copy();
            padding = other.padding.Copy();
            margin = other.margin.Copy();
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
    }

    /// <summary>The default styles of the controls, as GUI.skin hands them out.</summary>
    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { normal = { textColor = Color.white } };
        public GUIStyle box { get; set; } = new GUIStyle { normal = { textColor = Color.white } };
        public GUIStyle button { get; set; } = new GUIStyle { normal = { textColor = Color.white } };
        public GUIStyle textField { get; set; } = new GUIStyle { normal = { textColor = Color.white } };
    }

    /// <summary>A size rule for a GUILayout control: plain data, no layout is computed.</summary>
    public sealed class GUILayoutOption
    {
        internal enum Kind
        {
            Width,
            Height,
            MaxWidth,
            ExpandWidth,
            ExpandHeight,
        }

        internal GUILayoutOption(Kind kind, float value)
        {
            type = kind;
            this.value = value;
        }

        internal Kind type { get; }
        internal float value { get; }
    }

    /// <summary>Unity's numbers for the event kinds.</summary>
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12,
    }

    /// <summary>
    /// The GUI event that OnGUI is handling: each frame a Layout pass, a pass for each input the
    /// GameHost gave (a click is a MouseDown and a MouseUp, typing a KeyDown, each after its own
    /// Layout pass), then a Layout and a Repaint pass. Outside OnGUI it is null.
    /// </summary>
    public sealed class Event
    {
        internal Event(EventType type)
        {
            this.type = type;
        }

        public static Event current { get; internal set; }

        public EventType type { get; set; }

        /// <summary>The mouse button of a mouse event: 0, the left one.</summary>
        public int button { get; set; }

        /// <summary>The GameHost clicks controls by their text, not a place: the mouse is off the screen.</summary>
        public Vector2 mousePosition { get; set; } = new Vector2(-1f, -1f);

        public Vector2 delta { get; set; }

        /// <summary>The event is handled: later controls in this pass see it as Used.</summary>
        public void Use() => type = EventType.Used;
    }
}
