// Stand-in for the Unity engine: colliders and rigid bodies. A rigid body moves its transform in
// each fixed step: the forces added since the last step, gravity, drag, then velocity. It collides
// with nothing; a collider's shape and trigger flag are in Colliders.cs.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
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
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>In the body's local space.</summary>
        public Vector3 centerOfMass { get; set; }
        /// <summary>One moment of inertia about every axis, in kg m².</summary>
        public float inertia { get; set; } = 1f;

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
        }
    }
}
