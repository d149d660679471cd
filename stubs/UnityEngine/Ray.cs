// Stand-in for the Unity engine: a ray (an origin and a unit direction) and what a physics query
// hit (point, normal, distance, collider).
namespace UnityEngine
{
    public struct Ray
    {
        private Vector3 _direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            _direction = direction.normalized;
        }

        public Vector3 origin { get; set; }

        /// <summary>Always unit length, as in Unity.</summary>
        public Vector3 direction
        {
            get => _direction;
            set => _direction = value.normalized;
        }

        public Vector3 GetPoint(float distance) => origin + _direction * distance;

        public override string ToString() => "Origin: " + origin + ", Dir: " + _direction;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    /// <summary>Whether a query hits triggers: as <see cref="Physics.queriesHitTriggers"/> says, never, or always.</summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }
}
