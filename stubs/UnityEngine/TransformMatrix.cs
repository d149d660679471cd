// Stand-in for the Unity engine: a transform's placement as matrices, from its own space to the
// world's and back.
namespace UnityEngine
{
    public partial class Transform
    {
        /// <summary>Maps the object's local space to world space: its parents' placement after its own.</summary>
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 own = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent == null ? own : _parent.localToWorldMatrix * own;
            }
        }

        /// <summary>Maps world space to the object's local space: each placement undone, the object's own last.</summary>
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 s = localScale;
                Matrix4x4 undo = Matrix4x4.Scale(new Vector3(1f / s.x, 1f / s.y, 1f / s.z))
                    * Matrix4x4.Rotate(Quaternion.Inverse(localRotation)) * Matrix4x4.Translate(-localPosition);
                return _parent == null ? undo : undo * _parent.worldToLocalMatrix;
            }
        }
    }
}
