// Stand-in for the Unity engine: meshes. A Mesh holds its name and its blend shapes' names only
// (this engine draws nothing, so it has no vertices); a MeshFilter holds the mesh its object draws.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private readonly List<string> _blendShapes = new List<string>();

        /// <summary>Adds a blend shape of that name; its frame's vertex offsets are not kept.</summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (!_blendShapes.Contains(shapeName)) _blendShapes.Add(shapeName);
        }

        /// <summary>The blend shape's index, or -1 when the mesh has none of that name.</summary>
        public int GetBlendShapeIndex(string blendShapeName) => _blendShapes.IndexOf(blendShapeName);
    }

    public sealed class MeshFilter : Component
    {
        /// <summary>The mesh asset, shared by every object made from the same prefab.</summary>
        public Mesh sharedMesh { get; set; }
    }
}
