// Stand-in for UnityEngine's physics: colliders on layers, rigidbodies and joints as data, ray and sphere-cast queries.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public class PhysicMaterial : Object { }

    public struct SoftJointLimit { public float limit; }

    /// <summary>
    /// Only holds these values: nothing simulates it, so unlike Unity no gravity, velocity or
    /// collision response ever moves the body or changes velocity.
    /// </summary>
    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic;
        public bool useGravity = true;
        public Vector3 velocity;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
    }

    public class CharacterJoint : Component
    {
        public Rigidbody connectedBody;
        public bool enableProjection;
        public SoftJointLimit lowTwistLimit, highTwistLimit, swing1Limit, swing2Limit;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicMaterial sharedMaterial;
        public Vector3 center;

        // Distance along the ray to this collider grown by `inflate`, with the hit normal; false for a miss.
        internal abstract bool Intersect(Vector3 origin, Vector3 dir, float inflate, out float t, out Vector3 normal);

        internal float Scale { get { var s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) { t = 0f; n = -d; return true; } // starts inside
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            n = (o + d * t - c).normalized;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        internal override bool Intersect(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 n)
            => RaySphere(o, d, transform.TransformPoint(center), radius * Scale + inflate, out t, out n);
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        /// <summary>
        /// Unlike Unity's exact capsule test, this one tests nine spheres spaced along the core and
        /// keeps the nearest hit, so a ray can pass between samples near the rim. Radius and height
        /// both scale by the largest of all three scale axes.
        /// </summary>
        internal override bool Intersect(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 n)
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward;
            float r = radius * Scale + inflate;
            float half = Math.Max(0f, height * Scale * 0.5f - radius * Scale);
            Vector3 c = transform.TransformPoint(center);
            Vector3 a = transform.TransformDirection(axis).normalized;
            // Sample the segment: the nearest sphere hit along the capsule's core.
            t = float.MaxValue; n = Vector3.zero;
            bool any = false;
            const int steps = 8;
            for (int i = 0; i <= steps; i++)
            {
                Vector3 p = c + a * (-half + 2f * half * i / steps);
                if (RaySphere(o, d, p, r, out float ti, out Vector3 ni) && ti < t) { t = ti; n = ni; any = true; }
            }
            return any;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;

        internal override bool Intersect(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            Quaternion rot = transform.rotation, inv = Quaternion.Inverse(rot);
            Vector3 scale = transform.lossyScale;
            Vector3 half = new Vector3(Math.Abs(size.x * scale.x) * 0.5f + inflate, Math.Abs(size.y * scale.y) * 0.5f + inflate, Math.Abs(size.z * scale.z) * 0.5f + inflate);
            Vector3 c = transform.TransformPoint(center);
            Vector3 lo = inv * (o - c), ld = inv * d;
            float tmin = float.MinValue, tmax = float.MaxValue;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, di = i == 0 ? ld.x : i == 1 ? ld.y : ld.z, hi = i == 0 ? half.x : i == 1 ? half.y : half.z;
                if (Math.Abs(di) < 1e-8f) { if (oi < -hi || oi > hi) return false; continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                float s = -1f;
                if (t1 > t2) { var tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmax < 0f) return false;
            if (tmin < 0f) { t = 0f; n = -d; return true; } // starts inside
            t = tmin;
            Vector3 ln = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            n = rot * ln;
            return true;
        }

        // World-space bounds of an unrotated box, for the motor's collisions.
        internal void Bounds(out Vector3 min, out Vector3 max)
        {
            Vector3 c = transform.TransformPoint(center), s = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            s = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            min = c - s; max = c + s;
        }
    }

    public static class Physics
    {
        // Every live, enabled collider in the world.
        internal static IEnumerable<Collider> LiveColliders()
        {
            foreach (var root in Engine.SceneRoots)
                if (root && root.activeInHierarchy)
                    foreach (var c in root.GetComponentsInChildren<Collider>(false))
                        if (c.enabled) yield return c;
        }

        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 dir, float radius, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            dir = dir.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in LiveColliders())
            {
                if ((mask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                if (!c.Intersect(origin, dir, radius, out float t, out Vector3 n) || t > maxDistance) continue;
                // A cast that starts overlapping reports distance 0 and a zero point, as the engine does.
                Vector3 point = t <= 0f ? Vector3.zero : origin + dir * t - n * radius;
                hits.Add(new RaycastHit { point = point, normal = n, distance = t, collider = c });
            }
            return hits;
        }

        /// <summary>
        /// A ray that starts inside a collider hits it here at distance 0, because Intersect
        /// reports starting inside as a hit. Unity's Raycast does not detect a collider that
        /// contains the ray's origin.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, q);
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Count > 0;
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, q);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = Cast(origin, direction, 0f, maxDistance, layerMask, q);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Cast(ray.origin, ray.direction, radius, maxDistance, layerMask, q).ToArray();
    }
}
