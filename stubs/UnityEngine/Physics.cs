// Stand-in for UnityEngine.Physics and its query types, written for this project: ray, sphere and
// box casts against the active, enabled colliders present, by plain geometry.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { m_Mask = mask };
    }

    public struct Ray
    {
        Vector3 m_Direction;
        public Vector3 origin { get; set; }
        public Vector3 direction { get => m_Direction; set => m_Direction = value.normalized; }
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; m_Direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + m_Direction * distance;
    }

    public struct Plane
    {
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }
        public bool Raycast(Ray ray, out float enter)
        {
            float along = Vector3.Dot(ray.direction, normal), from = -Vector3.Dot(ray.origin, normal) - distance;
            if (Mathf.Approximately(along, 0f)) { enter = 0f; return false; }
            enter = from / along;
            return enter > 0f;
        }
    }

    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5f; center = min + extents; }
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        public void Encapsulate(Bounds bounds) { Encapsulate(bounds.min); Encapsulate(bounds.max); }
        /// <summary>World-aligned box around a local box placed by a transform (its eight corners).</summary>
        internal static Bounds Around(Transform t, Bounds local)
        {
            var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        /// <summary>As in Unity: the hit rigidbody's transform, else the collider's.</summary>
        public Transform transform => rigidbody != null ? rigidbody.transform : collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// Every cast in this stub ignores the queryTriggerInteraction argument, while Unity uses
        /// it to decide whether trigger colliders are hit.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Cast(origin, direction, 0f, maxDistance, layerMask), out hitInfo);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask), results);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Cast(origin, direction, radius, maxDistance, layerMask), out hitInfo);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, direction, radius, maxDistance, layerMask), results);

        /// <summary>Approximation: the box is filled with spheres of its smallest half-extent, spaced at most that
        /// radius apart (so its edges are rounded off), and the nearest of their sphere casts is the box's hit.</summary>
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 h = new(Mathf.Abs(halfExtents.x), Mathf.Abs(halfExtents.y), Mathf.Abs(halfExtents.z));
            float r = Mathf.Min(h.x, h.y, h.z);
            // A zero half-extent makes r zero and every count 1, so a flat box is cast as a single
            // ray from its center rather than swept as a face as in Unity.
            int Count(float half) => r <= 0f ? 1 : Mathf.CeilToInt(2f * (half - r) / r) + 1;
            float At(float half, int i, int n) => n == 1 ? 0f : -(half - r) + i * 2f * (half - r) / (n - 1);
            int nx = Count(h.x), ny = Count(h.y), nz = Count(h.z);
            var hits = new List<RaycastHit>();
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++)
                    for (int k = 0; k < nz; k++)
                        hits.AddRange(Cast(center + orientation * new Vector3(At(h.x, i, nx), At(h.y, j, ny), At(h.z, k, nz)),
                            direction, r, maxDistance, layerMask));
            // A collider that one of the spheres starts inside is skipped only by that sphere, so
            // another sphere may still report it. Unity's BoxCast never reports colliders the box
            // overlaps at the start.
            return Nearest(hits, out hitInfo);
        }

        static bool Accepts(Collider c, int layerMask) => (layerMask & (1 << c.gameObject.layer)) != 0;

        static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (hits.Count == 0) return false;
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            hitInfo = hits[0];
            return true;
        }

        /// <summary>Unity leaves NonAlloc results unsorted; these come nearest first.</summary>
        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        /// <summary>Every collider a sphere of the radius (0 for a ray) meets along the path. As in Unity, colliders
        /// that the start already overlaps are not reported.</summary>
        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask,
            Rigidbody ignore = null)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            foreach (var c in Collider.Live())
                if (Accepts(c, layerMask) && (ignore == null || c.attachedRigidbody != ignore)
                    && March(c, origin, dir, radius, maxDistance, out float t))
                {
                    Vector3 at = origin + dir * t, contact = c.ClosestPoint(at);
                    Vector3 normal = radius > 1e-3f && (at - contact).sqrMagnitude > 1e-10f ? (at - contact).normalized : c.Normal(contact);
                    hits.Add(new RaycastHit { point = contact, normal = normal, distance = t, collider = c });
                }
            return hits;
        }

        /// <summary>Sphere tracing on the collider's distance function (exact for the convex shapes here), started
        /// where the path enters the collider's bounding sphere.</summary>
        static bool March(Collider c, Vector3 o, Vector3 d, float radius, float maxDistance, out float t)
        {
            t = 0f;
            if (c.Distance(o) - radius <= 0f) return false;
            var b = c.bounds;
            float reach = b.extents.magnitude + radius;
            Vector3 oc = o - b.center;
            float along = Vector3.Dot(oc, d), disc = along * along - (oc.sqrMagnitude - reach * reach);
            if (disc < 0f) return false;
            float exit = -along + Mathf.Sqrt(disc);
            t = Mathf.Max(0f, -along - Mathf.Sqrt(disc));
            // A path that grazes a surface can use up the 200 steps without getting within the
            // tolerance and then counts as a miss, where Unity's exact tests would report a hit.
            // Hit distances can also fall up to 1e-4 short of the surface.
            for (int i = 0; i < 200 && t <= maxDistance && t <= exit; i++)
            {
                float step = c.Distance(o + d * t) - radius;
                if (step < 1e-4f) return true;
                t += step;
            }
            return false;
        }
    }
}
