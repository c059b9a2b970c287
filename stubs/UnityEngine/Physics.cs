// Stand-in for UnityEngine's physics queries (host library not served here): sphere, capsule and box colliders in
// world space (transform position, rotation and lossy scale), tested analytically by OverlapSphereNonAlloc, Raycast
// and SphereCast with layer masks, skipping disabled colliders, inactive objects and prefabs.
using System;
using System.Collections.Generic;
using System.Linq;
using QTI = UnityEngine.QueryTriggerInteraction;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        int m;
        public int value { get => m; set => m = value; }
        public static implicit operator int(LayerMask mask) => mask.m;
        public static implicit operator LayerMask(int v) => new LayerMask { m = v };
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        /// <summary>
        /// This is a plain field in this stub, where Unity's Collider.enabled is a property. Live
        /// reads it again on every query.
        /// </summary>
        public bool enabled = true;
        // World shape = a core (point, segment or box) inflated by Radius.
        internal abstract void Shape();
        internal abstract float Radius { get; }
        internal abstract Vector3 Closest(Vector3 p);
        // Entry distance of a ray (o, unit d, starting outside) into the core inflated by Radius + r; < 0 for a miss.
        internal abstract float Enter(Vector3 o, Vector3 d, float r);
        internal virtual Vector3 Normal(Vector3 p) => (p - Closest(p)).normalized;
        internal static float MaxAbs(float a, float b) => Mathf.Max(Mathf.Abs(a), Mathf.Abs(b));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        [NonSerialized] Vector3 c;
        [NonSerialized] float R;
        internal override void Shape()
        {
            var s = transform.lossyScale;
            c = transform.TransformPoint(center);
            R = radius * MaxAbs(s.x, MaxAbs(s.y, s.z));
        }
        internal override float Radius => R;
        internal override Vector3 Closest(Vector3 p) => c;
        internal override float Enter(Vector3 o, Vector3 d, float r) => Physics.RaySphere(o, d, c, R + r);
    }

    // direction 0/1/2: the capsule's axis is local X/Y/Z.
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        [NonSerialized] Vector3 a, b;
        [NonSerialized] float R;
        internal override void Shape()
        {
            var s = transform.lossyScale;
            int i = Mathf.Clamp(direction, 0, 2);
            var axis = new Vector3();
            axis[i] = 1f;
            R = radius * MaxAbs(s[(i + 1) % 3], s[(i + 2) % 3]);
            Vector3 half = transform.rotation * axis * Mathf.Max(0f, height * Mathf.Abs(s[i]) * 0.5f - R);
            Vector3 c = transform.TransformPoint(center);
            a = c - half;
            b = c + half;
        }
        internal override float Radius => R;
        internal override Vector3 Closest(Vector3 p) => Physics.SegPoint(a, b, p);
        internal override float Enter(Vector3 o, Vector3 d, float r) => Physics.RayCapsule(o, d, a, b, R + r);
    }

    // An oriented box.
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        [NonSerialized] Vector3 c, e;
        [NonSerialized] Vector3[] ax;
        internal override void Shape()
        {
            var s = transform.lossyScale;
            var q = transform.rotation;
            c = transform.TransformPoint(center);
            ax = new[] { q * Vector3.right, q * Vector3.up, q * Vector3.forward };
            e = new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f;
        }
        internal override float Radius => 0f;
        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 d = p - c, r = c;
            for (int i = 0; i < 3; i++) r += ax[i] * Mathf.Clamp(Vector3.Dot(d, ax[i]), -e[i], e[i]);
            return r;
        }
        internal override Vector3 Normal(Vector3 p)
        {
            Vector3 d = p - Closest(p);
            if (d.sqrMagnitude > 1e-10f) return d.normalized;
            int best = 0;
            float bv = -1f;
            for (int i = 0; i < 3; i++)
            {
                float v = Mathf.Abs(Vector3.Dot(p - c, ax[i])) / Mathf.Max(e[i], 1e-6f);
                if (v > bv) { bv = v; best = i; }
            }
            return Vector3.Dot(p - c, ax[best]) < 0f ? -ax[best] : ax[best];
        }
        // The box inflated by r is the union of the box stretched by r along each axis and capsules on its 12 edges.
        internal override float Enter(Vector3 o, Vector3 d, float r)
        {
            if (r <= 0f) return Physics.RayBox(o, d, c, ax, e);
            float t = -1f;
            for (int i = 0; i < 3; i++)
            {
                Vector3 ee = e;
                ee[i] += r;
                t = Physics.First(t, Physics.RayBox(o, d, c, ax, ee));
                int j = (i + 1) % 3, k = (i + 2) % 3;
                for (int sj = -1; sj <= 1; sj += 2)
                    for (int sk = -1; sk <= 1; sk += 2)
                    {
                        Vector3 m = c + ax[j] * (sj * e[j]) + ax[k] * (sk * e[k]);
                        t = Physics.First(t, Physics.RayCapsule(o, d, m - ax[i] * e[i], m + ax[i] * e[i], r));
                    }
            }
            return t;
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1, DefaultRaycastLayers = -5;
        internal static readonly List<Collider> all = new List<Collider>();

        static List<Collider> Live(int mask)
        {
            all.RemoveAll(c => c.dead);
            // No collider here is a trigger, so the QueryTriggerInteraction argument changes nothing.
            var l = all.Where(c => c.enabled && !c.go.prefab && c.go.activeInHierarchy && (mask & (1 << c.go.layer)) != 0).ToList();
            foreach (var c in l) c.Shape();
            return l;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QTI q = 0)
        {
            int n = 0;
            foreach (var c in Live(layerMask))
            {
                if (n >= results.Length) break;
                if ((position - c.Closest(position)).magnitude <= c.Radius + radius) results[n++] = c;
            }
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
                                   int layerMask = DefaultRaycastLayers, QTI q = 0) => Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask);

        // distance = how far the sphere's centre travels before it touches; colliders it already overlaps are not hit.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
                                      int layerMask = DefaultRaycastLayers, QTI q = 0) => Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask);

        static bool Cast(Vector3 o, float r, Vector3 dir, out RaycastHit hit, float max, int mask)
        {
            hit = default;
            Vector3 d = dir.normalized;
            if (d.sqrMagnitude < 0.5f) return false;
            float best = max;
            bool any = false;
            foreach (var c in Live(mask))
            {
                if ((o - c.Closest(o)).magnitude <= c.Radius + r) continue;
                float t = c.Enter(o, d, r);
                if (t < 0f || t > best) continue;
                best = t;
                any = true;
                Vector3 p = o + d * t, n = c.Normal(p);
                hit = new RaycastHit { point = p - n * r, normal = n, distance = t, collider = c };
            }
            return any;
        }

        internal static float First(float a, float b) => a < 0f ? b : b < 0f ? a : Mathf.Min(a, b);

        internal static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float R)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), h = b * b - (oc.sqrMagnitude - R * R);
            if (h < 0f) return -1f;
            float t = -b - Mathf.Sqrt(h);
            return t >= 0f ? t : -1f;
        }

        internal static float RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float R)
        {
            float best = First(RaySphere(o, d, a, R), RaySphere(o, d, b, R));
            Vector3 ba = b - a, oa = o - a;
            float baba = ba.sqrMagnitude, bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float A = baba - bard * bard;
            if (baba < 1e-12f || A < 1e-12f) return best;
            float B = baba * Vector3.Dot(d, oa) - baoa * bard, C = baba * oa.sqrMagnitude - baoa * baoa - R * R * baba, h = B * B - A * C;
            if (h < 0f) return best;
            float t = (-B - Mathf.Sqrt(h)) / A, y = baoa + t * bard;
            return t >= 0f && y >= 0f && y <= baba ? First(best, t) : best;
        }

        internal static float RayBox(Vector3 o, Vector3 d, Vector3 c, Vector3[] ax, Vector3 e)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            Vector3 p = o - c;
            for (int i = 0; i < 3; i++)
            {
                float po = Vector3.Dot(p, ax[i]), pd = Vector3.Dot(d, ax[i]);
                if (Mathf.Abs(pd) < 1e-9f)
                {
                    if (Mathf.Abs(po) > e[i]) return -1f;
                    continue;
                }
                float t1 = (-e[i] - po) / pd, t2 = (e[i] - po) / pd;
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Mathf.Max(tmin, t1);
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return -1f;
            }
            return tmin >= 0f ? tmin : -1f;
        }

        internal static Vector3 SegPoint(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
    }
}
