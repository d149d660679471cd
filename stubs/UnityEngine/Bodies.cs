// Stand-in for the Unity engine: colliders and rigid bodies. A rigid body moves its transform in
// each fixed step: the forces added since the last step, gravity, drag, then velocity. Then it
// rests on the ground: where one of its points (a capsule's two ends, a box's corners; the body's
// position when it has no collider with a shape) went down into the top of the bounds of an
// enabled, non-trigger collider that is not its own, nor one Physics.IgnoreCollision keeps apart,
// the body is lifted out, and impulses at those points stop their fall and, with the friction of
// the two colliders' materials, their sliding. Bodies do not bounce, and nothing pushes them
// sideways; a collider's bounds, shape and trigger flag are in Colliders.cs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>The surface the collider is made of; null is the default material.</summary>
        public PhysicMaterial material { get; set; }
    }

    /// <summary>
    /// An upright capsule along the <see cref="direction"/> axis (0 X, 1 Y, 2 Z), <see cref="height"/>
    /// long end to end, around <see cref="center"/>, in the object's local space.
    /// </summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override bool HasShape => true;
        internal override Vector3 LocalCenter => center;

        internal override Vector3 LocalSize
        {
            get
            {
                float across = radius * 2f, along = Math.Max(height, across);
                return new Vector3(direction == 0 ? along : across, direction == 1 ? along : across, direction == 2 ? along : across);
            }
        }

        /// <summary>The centres of the two end spheres, in world space, and their world radius.</summary>
        internal void Ends(out Vector3 a, out Vector3 b, out float worldRadius)
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            Vector3 half = axis * Math.Max(0f, height * 0.5f - radius);
            a = transform.TransformPoint(center - half);
            b = transform.TransformPoint(center + half);
            Vector3 scale = transform.lossyScale;
            worldRadius = radius * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
        }
    }

    public enum PhysicMaterialCombine
    {
        Average = 0,
        Multiply = 1,
        Minimum = 2,
        Maximum = 3,
    }

    /// <summary>
    /// A collider's surface. The bodies slide with the dynamic friction of the two surfaces,
    /// combined by the mode of higher rank (Average, Minimum, Multiply, Maximum), as in Unity;
    /// static friction and bounciness are held and not used.
    /// </summary>
    public class PhysicMaterial : Object
    {
        public PhysicMaterial() { }

        public PhysicMaterial(string name)
        {
            this.name = name;
        }

        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicMaterialCombine frictionCombine { get; set; } = PhysicMaterialCombine.Average;
        public PhysicMaterialCombine bounceCombine { get; set; } = PhysicMaterialCombine.Average;

        private static readonly PhysicMaterial Default = new PhysicMaterial("Default");

        /// <summary>The friction where surfaces a and b (null: the default material) slide on each other.</summary>
        internal static float Friction(PhysicMaterial a, PhysicMaterial b)
        {
            a = a ?? Default;
            b = b ?? Default;
            PhysicMaterialCombine mode = Rank(a.frictionCombine) >= Rank(b.frictionCombine) ? a.frictionCombine : b.frictionCombine;
            switch (mode)
            {
                case PhysicMaterialCombine.Multiply: return a.dynamicFriction * b.dynamicFriction;
                case PhysicMaterialCombine.Minimum: return Math.Min(a.dynamicFriction, b.dynamicFriction);
                case PhysicMaterialCombine.Maximum: return Math.Max(a.dynamicFriction, b.dynamicFriction);
                default: return (a.dynamicFriction + b.dynamicFriction) * 0.5f;
            }
        }

        private static int Rank(PhysicMaterialCombine mode) =>
            mode == PhysicMaterialCombine.Average ? 0 : mode == PhysicMaterialCombine.Minimum ? 1 : mode == PhysicMaterialCombine.Multiply ? 2 : 3;
    }

    public static partial class Physics
    {
        private static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();

        /// <summary>Keeps the two colliders from touching (or lets them again).</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore)
            {
                // Pairs whose colliders are gone are forgotten as new ones come.
                Ignored.RemoveWhere(pair => pair.Item1 == null || pair.Item2 == null);
                Ignored.Add((collider1, collider2));
            }
            else
            {
                Ignored.Remove((collider1, collider2));
                Ignored.Remove((collider2, collider1));
            }
        }

        internal static bool Ignores(Collider a, Collider b) => Ignored.Contains((a, b)) || Ignored.Contains((b, a));
    }

    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2,
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
        Extrapolate,
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        Continuous,
        ContinuousDynamic,
        ContinuousSpeculative,
    }

    public class Rigidbody : Component
    {
        private static readonly List<Rigidbody> Bodies = new List<Rigidbody>();

        private Vector3 _force;
        private Vector3 _torque;

        public Rigidbody()
        {
            Bodies.Add(this);
        }

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        /// <summary>A kinematic body is moved by its transform only: forces and gravity leave it be.</summary>
        public bool isKinematic { get; set; }
        /// <summary>Whether the body's colliders take part in collisions; held only.</summary>
        public bool detectCollisions { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>In the body's local space.</summary>
        public Vector3 centerOfMass { get; set; }
        /// <summary>
        /// One moment of inertia about every axis, in kg m². Until set, it is worked out from the
        /// mass and the body's colliders, as Unity does: the largest moment of a solid box of their
        /// extent; 1 without a collider with a shape.
        /// </summary>
        public float inertia
        {
            get => _inertia ?? ShapeInertia();
            set => _inertia = value;
        }

        private float? _inertia;

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: _force += force; break;
                case ForceMode.Acceleration: _force += force * mass; break;
                case ForceMode.Impulse: velocity += force / mass; break;
                case ForceMode.VelocityChange: velocity += force; break;
            }
        }

        /// <summary>Wakes a sleeping body. Bodies here never sleep: each step moves every one that is not kinematic.</summary>
        public void WakeUp()
        {
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: _torque += torque; break;
                case ForceMode.Acceleration: _torque += torque * inertia; break;
                case ForceMode.Impulse: angularVelocity += torque / inertia; break;
                case ForceMode.VelocityChange: angularVelocity += torque; break;
            }
        }

        /// <summary>The force, and the torque it makes about the centre of mass.</summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        /// <summary>The velocity of the body's point at <paramref name="worldPoint"/>.</summary>
        private Vector3 PointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        /// <summary>One fixed step of every active body, after the behaviours' FixedUpdate.</summary>
        internal static void Step(float dt)
        {
            Bodies.RemoveAll(b => b.Destroyed);
            foreach (Rigidbody body in Bodies.ToArray())
                if (body.gameObject.activeInHierarchy) body.Integrate(dt);
        }

        private void Integrate(float dt)
        {
            if (isKinematic)
            {
                _force = _torque = Vector3.zero;
                return;
            }
            Vector3 accel = _force / mass + (useGravity ? Physics.gravity : Vector3.zero);
            velocity = (velocity + accel * dt) * Mathf.Clamp01(1f - drag * dt);
            angularVelocity = (angularVelocity + _torque / inertia * dt) * Mathf.Clamp01(1f - angularDrag * dt);
            _force = _torque = Vector3.zero;
            // About the centre of mass: the pivot moves with the turn.
            Vector3 center = worldCenterOfMass;
            float angle = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
            Quaternion turn = angle > 0f ? Quaternion.AngleAxis(angle, angularVelocity.normalized) : Quaternion.identity;
            transform.rotation = turn * transform.rotation;
            transform.position = center + velocity * dt + turn * (transform.position - center);
            RestOnGround(dt);
        }

        /// <summary>How deep under a surface's top a point that does not fall still counts as on it, in metres.</summary>
        private const float Skin = 0.01f;
        /// <summary>Passes over the contacts, so that contacts touched at once share the stop.</summary>
        private const int ContactPasses = 4;

        private sealed class Contact
        {
            public Vector3 Point;
            public float Friction;
            public float Normal;
            public Vector3 Sliding;
        }

        /// <summary>
        /// Lifts the body out of the surfaces its points went into during the step, then stops each
        /// such point's fall with an upward impulse and its sliding with a friction impulse of at
        /// most the friction times that upward one.
        /// </summary>
        private void RestOnGround(float dt)
        {
            var own = new List<Collider>(GetComponentsInChildren<Collider>());
            var contacts = new List<Contact>();
            float lift = 0f;
            foreach ((Vector3 point, Collider from) in Points(own))
            {
                float reach = Math.Max(0f, -PointVelocity(point).y) * dt + Skin;
                if (!Ground(point, reach, from, own, out float top, out Collider ground)) continue;
                lift = Math.Max(lift, top - point.y);
                contacts.Add(new Contact { Point = point, Friction = PhysicMaterial.Friction(from?.material, ground.material) });
            }
            if (contacts.Count == 0) return;
            transform.position += Vector3.up * lift;
            float inverseMass = 1f / mass, inverseInertia = 1f / inertia;
            for (int pass = 0; pass < ContactPasses; pass++)
            {
                foreach (Contact contact in contacts)
                {
                    Vector3 point = contact.Point + Vector3.up * lift;
                    Vector3 arm = point - worldCenterOfMass;
                    float falling = PointVelocity(point).y;
                    if (falling < 0f)
                    {
                        float stop = -falling / (inverseMass + Vector3.Cross(arm, Vector3.up).sqrMagnitude * inverseInertia);
                        contact.Normal += stop;
                        Push(Vector3.up * stop, arm, inverseMass, inverseInertia);
                    }
                    Vector3 slide = PointVelocity(point);
                    slide.y = 0f;
                    float speed = slide.magnitude;
                    if (speed < 1e-6f) continue;
                    Vector3 along = slide / speed;
                    Vector3 wanted = contact.Sliding - along * (speed / (inverseMass + Vector3.Cross(arm, along).sqrMagnitude * inverseInertia));
                    float most = contact.Friction * contact.Normal;
                    if (wanted.magnitude > most) wanted = wanted.normalized * most;
                    Push(wanted - contact.Sliding, arm, inverseMass, inverseInertia);
                    contact.Sliding = wanted;
                }
            }
        }

        private void Push(Vector3 impulse, Vector3 arm, float inverseMass, float inverseInertia)
        {
            velocity += impulse * inverseMass;
            angularVelocity += Vector3.Cross(arm, impulse) * inverseInertia;
        }

        /// <summary>The points the body stands on, each with its collider: null for the body's position.</summary>
        private IEnumerable<(Vector3, Collider)> Points(List<Collider> own)
        {
            bool shaped = false;
            foreach (Collider collider in own)
            {
                if (!collider.enabled || collider.isTrigger) continue;
                if (collider is CapsuleCollider capsule)
                {
                    shaped = true;
                    capsule.Ends(out Vector3 a, out Vector3 b, out float radius);
                    yield return (a - Vector3.up * radius, capsule);
                    yield return (b - Vector3.up * radius, capsule);
                }
                else if (collider is BoxCollider box)
                {
                    shaped = true;
                    Vector3 half = box.size * 0.5f;
                    for (int i = 0; i < 8; i++)
                        yield return (box.transform.TransformPoint(box.center + new Vector3(
                            (i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z)), box);
                }
            }
            if (!shaped) yield return (transform.position, null);
        }

        /// <summary>
        /// The highest top of a surface under <paramref name="point"/> that the point went into by
        /// no more than <paramref name="reach"/>: an enabled, non-trigger collider with a shape, on
        /// an active object, not the body's own nor kept apart from <paramref name="from"/>.
        /// </summary>
        private static bool Ground(Vector3 point, float reach, Collider from, List<Collider> own, out float top, out Collider ground)
        {
            top = float.NegativeInfinity;
            ground = null;
            foreach (Collider collider in FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || collider.isTrigger || !collider.HasShape || !collider.gameObject.activeInHierarchy
                    || own.Contains(collider) || (from != null && Physics.Ignores(from, collider))) continue;
                Bounds box = collider.bounds;
                float surface = box.max.y;
                if (point.x < box.min.x || point.x > box.max.x || point.z < box.min.z || point.z > box.max.z) continue;
                if (point.y > surface || surface - point.y > reach || surface <= top) continue;
                top = surface;
                ground = collider;
            }
            return ground != null;
        }

        /// <summary>The largest moment of inertia of a solid box as large as the body's colliders, or 1 without one.</summary>
        private float ShapeInertia()
        {
            bool any = false;
            var extent = new Bounds();
            foreach (Collider collider in GetComponentsInChildren<Collider>())
            {
                if (!collider.HasShape) continue;
                Vector3 size = Vector3.Scale(collider.LocalSize, collider.transform.lossyScale);
                var box = new Bounds(collider.LocalCenter, new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)));
                if (any) extent.Encapsulate(box);
                else extent = box;
                any = true;
            }
            if (!any) return 1f;
            Vector3 s = extent.size;
            float xx = s.x * s.x, yy = s.y * s.y, zz = s.z * s.z;
            return mass * Math.Max(yy + zz, Math.Max(xx + zz, xx + yy)) / 12f;
        }
    }
}
