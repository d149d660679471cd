// Stand-in for the Unity engine: the physics queries, tested against the world bounds of the
// enabled colliders with a shape on active objects (Collider.bounds), at their current poses.
// A collider counts when its object's layer is in the layer mask and, if it is a trigger, when
// the query's QueryTriggerInteraction lets triggers in. As in Unity, a ray that starts inside a
// collider does not hit it, and a sphere cast does not report a collider the sphere already
// touches where it starts. Results come nearest first.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        /// <summary>Whether queries with QueryTriggerInteraction.UseGlobal hit triggers; on, as in a new Unity project.</summary>
        public static bool queriesHitTriggers { get; set; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        /// <summary>A ray from <paramref name="start"/> to <paramref name="end"/>: the first collider between them.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>Fills <paramref name="results"/> with up to its length of hits and returns how many it holds.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            if (results == null) return 0;
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        /// <summary>The colliders a query may hit: enabled, with a shape, on an active object, in the mask, triggers as asked.</summary>
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide ||
                (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || !collider.HasShape || !collider.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && !hitTriggers) continue;
                yield return collider;
            }
        }

        /// <summary>Sweeps a sphere of <paramref name="radius"/> (0: a ray) along the direction; the hits, nearest first.</summary>
        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f || maxDistance < 0f || float.IsNaN(maxDistance)) return hits;
            Vector3 dir = direction.normalized;
            radius = Math.Max(0f, radius);
            foreach (Collider collider in Candidates(layerMask, triggers))
            {
                Bounds box = collider.bounds;
                bool hit = radius > 0f
                    ? SphereHitsBox(origin, radius, dir, maxDistance, box, out float distance, out Vector3 point, out Vector3 normal)
                    : RayHitsBox(origin, dir, maxDistance, box, out distance, out point, out normal);
                if (hit) hits.Add(new RaycastHit { point = point, normal = normal, distance = distance, collider = collider });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        /// <summary>The ray enters the box within maxDistance; a ray that starts inside it does not hit it.</summary>
        private static bool RayHitsBox(Vector3 origin, Vector3 dir, float maxDistance, Bounds box,
            out float distance, out Vector3 point, out Vector3 normal)
        {
            distance = 0f;
            point = Vector3.zero;
            normal = Vector3.zero;
            Vector3 min = box.min, max = box.max;
            if (box.Contains(origin)) return false;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int enterAxis = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = Get(origin, axis), d = Get(dir, axis), lo = Get(min, axis), hi = Get(max, axis);
                if (Math.Abs(d) < 1e-12f)
                {
                    if (o < lo || o > hi) return false;
                    continue;
                }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter)
                {
                    enter = t1;
                    enterAxis = axis;
                }
                exit = Math.Min(exit, t2);
            }
            if (enterAxis < 0 || enter > exit || enter < 0f || enter > maxDistance) return false;
            distance = enter;
            point = origin + dir * enter;
            normal = Axis(enterAxis, Get(dir, enterAxis) > 0f ? -1f : 1f);
            return true;
        }

        /// <summary>
        /// The first distance along the sweep where the sphere touches the box. The sphere centre's
        /// distance to the box is convex along the line, so its least value is found by a ternary
        /// search, and the touch before it by halving.
        /// </summary>
        private static bool SphereHitsBox(Vector3 origin, float radius, Vector3 dir, float maxDistance, Bounds box,
            out float distance, out Vector3 point, out Vector3 normal)
        {
            distance = 0f;
            point = Vector3.zero;
            normal = Vector3.zero;
            if (DistanceToBox(origin, box) <= radius) return false;
            float reach = float.IsInfinity(maxDistance)
                ? (box.center - origin).magnitude + box.extents.magnitude + radius
                : maxDistance;
            float lo = 0f, hi = reach;
            for (int i = 0; i < 100 && hi - lo > 1e-5f; i++)
            {
                float a = lo + (hi - lo) / 3f, b = hi - (hi - lo) / 3f;
                if (DistanceToBox(origin + dir * a, box) <= DistanceToBox(origin + dir * b, box)) hi = b;
                else lo = a;
            }
            float nearest = (lo + hi) * 0.5f;
            if (DistanceToBox(origin + dir * nearest, box) > radius) return false;
            float outside = 0f, touching = nearest;
            for (int i = 0; i < 60 && touching - outside > 1e-6f; i++)
            {
                float mid = (outside + touching) * 0.5f;
                if (DistanceToBox(origin + dir * mid, box) <= radius) touching = mid;
                else outside = mid;
            }
            Vector3 centre = origin + dir * touching;
            distance = touching;
            point = ClosestPoint(centre, box);
            normal = (centre - point).sqrMagnitude > 1e-12f ? (centre - point).normalized : -dir;
            return true;
        }

        private static Vector3 ClosestPoint(Vector3 p, Bounds box)
        {
            Vector3 min = box.min, max = box.max;
            return new Vector3(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
        }

        private static float DistanceToBox(Vector3 p, Bounds box) => (p - ClosestPoint(p, box)).magnitude;

        private static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        private static Vector3 Axis(int axis, float sign) =>
            axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
    }
}
