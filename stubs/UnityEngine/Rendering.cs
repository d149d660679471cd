// Stand-in for the Unity engine: shaders, materials and renderers. They hold their values (the
// shader's properties, the material's colours, numbers, textures and keywords, the renderer's
// materials and settings) and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly,
    }

    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10,
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        UseProxyVolume = 2,
        CustomProvided = 4,
    }

    public enum ReflectionProbeUsage
    {
        Off,
        BlendProbes,
        BlendProbesAndSkybox,
        Simple,
    }
}

namespace UnityEngine
{
    /// <summary>A built-in shader: its name and the properties its materials have.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_Color", "_MainTex", "_EmissionColor", "_Glossiness", "_Metallic" } },
            { "GUI/Text Shader", new[] { "_Color", "_MainTex" } },
            { "Sprites/Default", new[] { "_Color", "_MainTex", "_RendererColor" } },
            { "Particles/Standard Unlit", new[] { "_Color", "_MainTex", "_EmissionColor" } },
            { "SyntyStudios/CustomCharacter", new[] { "_Texture", "_Color_Primary", "_Color_Secondary", "_Color_Leather_Primary", "_Color_Leather_Secondary", "_Color_Metal_Primary", "_Color_Metal_Secondary", "_Color_Metal_Dark", "_Color_Hair", "_Color_Skin", "_Color_Stubble", "_Color_Scar", "_Color_BodyArt", "_BodyArt_Amount" } },
        };

        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        internal readonly string[] Properties;

        private Shader(string name, string[] properties)
        {
            this.name = name;
            Properties = properties;
        }

        /// <summary>The shader of that name, or null if there is none.</summary>
        public static Shader Find(string name)
        {
            if (name == null || !BuiltIn.TryGetValue(name, out string[] properties)) return null;
            if (!Loaded.TryGetValue(name, out Shader shader)) Loaded[name] = shader = new Shader(name, properties);
            return shader;
        }

        internal bool HasProperty(string property) => Properties.Contains(property);
    }

    /// <summary>A shader with its values; the shader's colours start white.</summary>
    public class Material : Object
    {
        private readonly Shader _shader;
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            _shader = shader ?? throw new ArgumentNullException(nameof(shader));
            foreach (string property in shader.Properties)
                if (property.EndsWith("Color", StringComparison.Ordinal)) _colors[property] = Color.white;
        }

        /// <summary>A copy with the source's shader, name and values.</summary>
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            _shader = source._shader;
            name = source.name;
            _colors = new Dictionary<string, Color>(source._colors);
            _floats = new Dictionary<string, float>(source._floats);
            _textures = new Dictionary<string, Texture>(source._textures);
            _keywords = new HashSet<string>(source._keywords);
            renderQueue = source.renderQueue;
        }

        /// <summary>The main texture, "_MainTex".</summary>
        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        /// <summary>When the material draws: 2000 is opaque geometry, 3000 transparent.</summary>
        public int renderQueue { get; set; } = 2000;

        /// <summary>The main colour, "_Color".</summary>
        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public bool HasProperty(string name) => _shader.HasProperty(name);

        /// <summary>Black (all zero) for a colour never set, as Unity gives.</summary>
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color value) ? value : new Color(0f, 0f, 0f, 0f);

        public void SetColor(string name, Color value) => _colors[name] = value;

        public void SetFloat(string name, float value) => _floats[name] = value;

        /// <summary>Unity keeps integer properties as numbers too.</summary>
        public void SetInt(string name, int value) => _floats[name] = value;

        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture value) ? value : null;

        public void SetTexture(string name, Texture value) => _textures[name] = value;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    /// <summary>
    /// The renderer's materials. A clone of the object shares them (the arrays are replaced, never
    /// changed in place, so setting a clone's material leaves the original's alone).
    /// </summary>
    public partial class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        /// <summary>The first material.</summary>
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                Material[] materials = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
                materials[0] = value;
                _materials = materials;
            }
        }

        /// <summary>A copy of the array, as Unity gives.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
        }
    }

    public class MeshRenderer : Renderer
    {
    }
}
