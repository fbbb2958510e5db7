// Stand-in for the Unity engine (UnityEngine): physics queries done for real against the oriented
// boxes of enabled BoxColliders on active objects (layer masks, triggers per QueryTriggerInteraction).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                var b = World();
                var e = Vector3.zero;
                for (int i = 0; i < 3; i++) e += new Vector3(Math.Abs(b.Axes[i].x), Math.Abs(b.Axes[i].y), Math.Abs(b.Axes[i].z)) * b.Half[i];
                return new Bounds(b.Center, e * 2f);
            }
        }

        internal Box World()
        {
            var t = transform;
            var q = t.rotation;
            var s = t.lossyScale;
            return new Box
            {
                Center = t.TransformPoint(center),
                Axes = new[] { q * Vector3.right, q * Vector3.up, q * Vector3.forward },
                Half = new[] { Math.Abs(s.x * size.x) / 2f, Math.Abs(s.y * size.y) / 2f, Math.Abs(s.z * size.z) / 2f },
            };
        }

        // An oriented box in world space: centre, unit axes and half sizes.
        internal class Box
        {
            public Vector3 Center;
            public Vector3[] Axes;
            public float[] Half;

            public Vector3 Closest(Vector3 p)
            {
                var c = Center;
                for (int i = 0; i < 3; i++) c += Axes[i] * Mathf.Clamp(Vector3.Dot(p - Center, Axes[i]), -Half[i], Half[i]);
                return c;
            }
            public float Distance(Vector3 p) => Vector3.Distance(p, Closest(p));

            // Slab test; a ray starting inside the box does not hit it, as in Unity.
            public bool Ray(Vector3 origin, Vector3 dir, out float t)
            {
                float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
                t = 0f;
                for (int i = 0; i < 3; i++)
                {
                    float e = Vector3.Dot(origin - Center, Axes[i]), f = Vector3.Dot(dir, Axes[i]);
                    if (Math.Abs(f) < 1e-9f)
                    {
                        if (Math.Abs(e) > Half[i]) return false;
                        continue;
                    }
                    float t1 = (-Half[i] - e) / f, t2 = (Half[i] - e) / f;
                    tMin = Math.Max(tMin, Math.Min(t1, t2));
                    tMax = Math.Min(tMax, Math.Max(t1, t2));
                    if (tMin > tMax) return false;
                }
                t = tMin;
                return tMin >= 0f;
            }
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        /// <summary>
        /// UseGlobal is treated like Collide, which matches Unity's default for
        /// Physics.queriesHitTriggers, but this stub has no global setting that could turn trigger
        /// hits off.
        /// </summary>
        static IEnumerable<BoxCollider> Boxes(int layerMask, QueryTriggerInteraction q) =>
            GameObject.All.Where(g => g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0)
                .SelectMany(g => g.Components.OfType<BoxCollider>())
                .Where(b => b.enabled && !(b.isTrigger && q == QueryTriggerInteraction.Ignore)).ToList();

        // The nearest hit. As in Unity, the overloads without QueryTriggerInteraction are methods of their own.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(ray, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // Every hit, in no particular order (as in Unity).
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var b in Boxes(layerMask, queryTriggerInteraction))
                if (b.World().Ray(ray.origin, ray.direction, out float t) && t <= maxDistance)
                    hits.Add(new RaycastHit { collider = b, point = ray.GetPoint(t), distance = t });
            return hits.ToArray();
        }

        // Boxes within radius of the swept segment; distance = how far along the ray the sphere first touches.
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            // An infinite or very long maxDistance is cut to 1e5 here, so a box that is touched
            // only beyond that point is missed, although Unity would still report it.
            float length = Math.Min(maxDistance, 1e5f);
            foreach (var b in Boxes(layerMask, queryTriggerInteraction))
            {
                var box = b.World();
                float F(float t) => box.Distance(ray.GetPoint(t));
                // The distance is convex along the segment: ternary search for its minimum.
                float lo = 0f, hi = length;
                for (int i = 0; i < 100 && hi - lo > 1e-6f; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (F(m1) <= F(m2)) hi = m2; else lo = m1;
                }
                float tBest = (lo + hi) / 2f;
                if (F(tBest) > radius) continue;
                // First contact: bisect between the start and the minimum.
                lo = 0f; hi = tBest;
                if (F(0f) <= radius) hi = 0f;
                for (int i = 0; i < 60 && hi - lo > 1e-6f; i++)
                {
                    float mid = (lo + hi) / 2f;
                    if (F(mid) <= radius) hi = mid; else lo = mid;
                }
                // When the sphere already touches the box at the start of the sweep, hi stays 0,
                // and the hit gets distance 0 with the box's closest point; Unity also gives
                // distance 0 in that case but returns the zero vector as the point.
                hits.Add(new RaycastHit { collider = b, point = box.Closest(ray.GetPoint(hi)), distance = hi });
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Boxes(layerMask, queryTriggerInteraction).Where(b => b.World().Distance(position) <= radius).ToArray<Collider>();
    }
}
