// Stand-in for the Unity engine: the shapes of colliders for the physics queries. A collider may be
// a trigger; its world bounds come from its transform and its size: a BoxCollider's box (center,
// size), a CharacterController's upright capsule; a plain Collider has no shape and is never hit.
using System;

namespace UnityEngine
{
    public partial class Collider
    {
        /// <summary>A trigger: queries see it only as their QueryTriggerInteraction allows.</summary>
        public bool isTrigger { get; set; }

        /// <summary>The world box the collider fills; a plain Collider's is empty, at its position.</summary>
        public Bounds bounds => HasShape ? WorldBox(LocalCenter, LocalSize) : new Bounds(transform.position, Vector3.zero);

        /// <summary>The collider has a shape that queries can hit.</summary>
        internal virtual bool HasShape => false;
        internal virtual Vector3 LocalCenter => Vector3.zero;
        internal virtual Vector3 LocalSize => Vector3.zero;

        /// <summary>The axis-aligned world box around the local box (center, size) under the transform.</summary>
        private Bounds WorldBox(Vector3 center, Vector3 size)
        {
            Vector3 half = size * 0.5f;
            var box = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                box.Encapsulate(transform.TransformPoint(center + corner));
            }
            return box;
        }
    }

    /// <summary>A box: <see cref="size"/> around <see cref="center"/>, in the object's local space.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool HasShape => true;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => size;
    }

    public partial class CharacterController
    {
        internal override bool HasShape => true;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f);
    }
}
