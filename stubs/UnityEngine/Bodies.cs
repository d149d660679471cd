// Stand-in for the Unity engine: colliders and rigid bodies as plain components, which the
// preview strips from its models. A rigid body holds nothing yet; a collider's shape and trigger flag
// are in Colliders.cs.
namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Rigidbody : Component
    {
    }
}
