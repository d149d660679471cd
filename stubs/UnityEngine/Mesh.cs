// Stand-in for the Unity engine: meshes. A Mesh holds its name only (this engine draws nothing, so
// it has no vertices); a MeshFilter holds the mesh its object draws.
namespace UnityEngine
{
    public sealed class Mesh : Object
    {
    }

    public sealed class MeshFilter : Component
    {
        /// <summary>The mesh asset, shared by every object made from the same prefab.</summary>
        public Mesh sharedMesh { get; set; }
    }
}
