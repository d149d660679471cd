// Stand-in for the Unity engine: colliders and rigid bodies as plain components, which the
// preview strips from its models. They hold nothing yet.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Rigidbody : Component
    {
    }
}
