// Stand-in for the Unity engine: a 3D text label and its font. They hold their values and draw
// nothing; a TextMesh's object also has a MeshRenderer, as in Unity, added by whoever builds it.
namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }

    public enum TextAlignment
    {
        Left,
        Center,
        Right,
    }

    /// <summary>A font; fontSize is the size its glyphs are made at.</summary>
    public sealed class Font : Object
    {
        private Font(string name, int size)
        {
            this.name = name;
            fontSize = size;
        }

        public int fontSize { get; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname, size);
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Font font { get; set; }

        /// <summary>0 means the font's own size.</summary>
        public int fontSize { get; set; }

        public float characterSize { get; set; } = 1f;
    }
}
