// Stand-in for the Unity engine: what an offscreen preview uses. Cameras that render by hand into
// a render texture, lights, skinned renderers and the world bounds of renderers hold their values
// and draw nothing; a render texture holds its size; the art is missing, so a renderer's bounds are
// empty, at its object's position.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    public partial class Camera
    {
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        /// <summary>Null: the camera renders to the screen.</summary>
        public RenderTexture targetTexture { get; set; }

        /// <summary>Renders the camera now, whether it is enabled or not: nothing is drawn.</summary>
        public void Render() => Draw();
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
    }

    /// <summary>A render target: its size and settings; Create and Release only mark it.</summary>
    public class RenderTexture : Texture
    {
        private bool _created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;

        public bool Create() => _created = true;
        public bool IsCreated() => _created;
        public void Release() => _created = false;
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2,
    }

    public enum LightRenderMode
    {
        Auto = 0,
        ForcePixel = 1,
        ForceVertex = 2,
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        /// <summary>How far a point or spot light reaches, in metres.</summary>
        public float range { get; set; } = 10f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
    }

    /// <summary>A renderer that a rig's bones deform; it holds its mesh and blend shape weights and draws nothing.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> _blendShapeWeights = new Dictionary<int, float>();

        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }

        public void SetBlendShapeWeight(int index, float value) => _blendShapeWeights[index] = value;
    }

    public partial class Renderer
    {
        /// <summary>The world box of the drawn mesh: empty at the object's position, as there is no mesh.</summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    /// <summary>An axis-aligned box.</summary>
    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }

        public Vector3 size
        {
            get => extents * 2f;
            set => extents = value * 0.5f;
        }

        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            extents = (max - min) * 0.5f;
            center = min + extents;
        }

        /// <summary>Grows the box to hold the point.</summary>
        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            SetMinMax(new Vector3(Math.Min(lo.x, point.x), Math.Min(lo.y, point.y), Math.Min(lo.z, point.z)),
                      new Vector3(Math.Max(hi.x, point.x), Math.Max(hi.y, point.y), Math.Max(hi.z, point.z)));
        }

        /// <summary>Grows the box to hold the other box.</summary>
        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }

        public bool Contains(Vector3 point) =>
            point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y && point.z >= min.z && point.z <= max.z;

        public override string ToString() => "Center: " + center + ", Extents: " + extents;
    }

    public enum Space
    {
        World = 0,
        Self = 1,
    }

    public partial class Transform
    {
        /// <summary>Turns the object by <paramref name="angle"/> degrees about <paramref name="axis"/>, in world or local axes.</summary>
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.World) rotation = Quaternion.AngleAxis(angle, axis) * rotation;
            else localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        }

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        /// <summary>Points the forward axis at the point, the up axis as near <paramref name="worldUp"/> as it goes.</summary>
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 forward = (worldPosition - position).normalized;
            if (forward == Vector3.zero) return;
            Vector3 right = Vector3.Cross(worldUp, forward).normalized;
            // Looking straight along the up axis: any right angle to it does.
            if (right == Vector3.zero) right = Vector3.Cross(Mathf.Abs(forward.x) < 0.9f ? Vector3.right : Vector3.forward, forward).normalized;
            Vector3 up = Vector3.Cross(forward, right);
            rotation = Quaternion.FromBasis(right, up, forward);
        }
    }
}
