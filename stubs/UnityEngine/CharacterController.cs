// Stand-in for the Unity engine: the character controller, the capsule collider a player walks
// with. It moves nothing; it holds its shape (height, center, radius), whether it is on, and
// whether it stands on the ground, which the stand-in keeps as a plain value (true: a player
// stands on a deck or the ground) where Unity works it out from the last Move.
namespace UnityEngine
{
    public partial class CharacterController : Collider
    {
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        /// <summary>On the ground; Unity sets it from the last Move, the stand-in keeps what is set.</summary>
        public bool isGrounded { get; set; } = true;
    }
}
