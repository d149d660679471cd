// Stand-in for the Unity engine: textures as the immediate-mode GUI and materials take them. A
// texture holds its size and the pixels it is given, and draws nothing.
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width;
            base.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && x < width && y >= 0 && y < height) _pixels[y * width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length)
                throw new System.ArgumentException("Texture2D.SetPixels: the array holds " + (colors?.Length ?? 0)
                    + " colours, the texture " + _pixels.Length + " pixels");
            colors.CopyTo(_pixels, 0);
        }

        /// <summary>Uploads the pixels to the graphics card: nothing to do here.</summary>
        public void Apply() { }
    }
}
