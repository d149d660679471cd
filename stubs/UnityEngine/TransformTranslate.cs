// Stand-in for the Unity engine: moving a transform along the world's axes or its own.
namespace UnityEngine
{
    public partial class Transform
    {
        /// <summary>Moves by <paramref name="translation"/>, in world axes or the object's own (its rotation, not its scale).</summary>
        public void Translate(Vector3 translation, Space relativeTo)
        {
            position += relativeTo == Space.World ? translation : rotation * translation;
        }
    }
}
