// Stand-in for UnityEngine.Collider and its box, sphere and capsule shapes, written for this project:
// each shape is placed in the world by its transform (position, rotation, lossyScale) and answers the
// distance, closest point and normal queries that Physics casts with.
using System.Collections.Generic;

namespace UnityEngine
{
    [CopiedOnInstantiate] public abstract class Collider : Component
    {
        static readonly List<Collider> s_All = new();
        protected Collider() { s_All.Add(this); }

        /// <summary>The colliders a query sees: alive, enabled, on an active GameObject.</summary>
        internal static List<Collider> Live()
        {
            s_All.RemoveAll(c => c.m_Destroyed);
            return s_All.FindAll(c => c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy);
        }

        public bool enabled { get; set; } = true;
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>(true);
        /// <summary>
        /// Bounds are computed even when the collider is disabled or its GameObject is inactive,
        /// unlike Unity, which gives empty bounds then.
        /// </summary>
        public abstract Bounds bounds { get; }
        /// <summary>Signed distance from a world point to the shape (negative inside).</summary>
        internal abstract float Distance(Vector3 p);
        /// <summary>The point of the shape nearest to a world point (the point itself when inside).</summary>
        public abstract Vector3 ClosestPoint(Vector3 position);
        /// <summary>Outward normal at a surface point.</summary>
        internal abstract Vector3 Normal(Vector3 surfacePoint);

        protected static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        protected static float MaxOf(Vector3 v) => Mathf.Max(v.x, Mathf.Max(v.y, v.z));
    }

    [CopiedOnInstantiate] public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        Vector3 Half => Vector3.Scale(Abs(size), Abs(transform.lossyScale)) * 0.5f;
        Vector3 Local(Vector3 p) => Quaternion.Inverse(transform.rotation) * (p - transform.TransformPoint(center));
        public override Bounds bounds => Bounds.Around(transform, new Bounds(center, size));

        internal override float Distance(Vector3 p)
        {
            Vector3 q = Abs(Local(p)) - Half;
            return Vector3.Max(q, Vector3.zero).magnitude + Mathf.Min(MaxOf(q), 0f);
        }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 l = Local(position), h = Half;
            var clamped = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return transform.TransformPoint(center) + transform.rotation * clamped;
        }
        internal override Vector3 Normal(Vector3 surfacePoint)
        {
            Vector3 l = Local(surfacePoint), q = Abs(l) - Half;
            int axis = q.x >= q.y && q.x >= q.z ? 0 : q.y >= q.z ? 1 : 2;
            var n = Vector3.zero;
            n[axis] = l[axis] < 0f ? -1f : 1f;
            return transform.rotation * n;
        }
    }

    [CopiedOnInstantiate] public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        Vector3 World => transform.TransformPoint(center);
        float Radius => Mathf.Abs(radius) * MaxOf(Abs(transform.lossyScale));
        public override Bounds bounds => new(World, Vector3.one * (2f * Radius));

        internal override float Distance(Vector3 p) => (p - World).magnitude - Radius;
        public override Vector3 ClosestPoint(Vector3 position)
            => Distance(position) <= 0f ? position : World + (position - World).normalized * Radius;
        internal override Vector3 Normal(Vector3 surfacePoint) => (surfacePoint - World).normalized;
    }

    [CopiedOnInstantiate] public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 = X, 1 = Y, 2 = Z (local).</summary>
        public int direction { get; set; } = 1;

        float Radius
        {
            get
            {
                Vector3 s = Abs(transform.lossyScale);
                return Mathf.Abs(radius) * (direction == 0 ? Mathf.Max(s.y, s.z) : direction == 1 ? Mathf.Max(s.x, s.z) : Mathf.Max(s.x, s.y));
            }
        }
        /// <summary>The two ends of the capsule's inner segment, in world space.</summary>
        void Segment(out Vector3 a, out Vector3 b)
        {
            var axis = Vector3.zero;
            axis[direction] = 1f;
            float half = Mathf.Max(0f, Mathf.Abs(height) * Abs(transform.lossyScale)[direction] * 0.5f - Radius);
            Vector3 c = transform.TransformPoint(center), d = transform.rotation * axis * half;
            a = c - d; b = c + d;
        }
        Vector3 OnSegment(Vector3 p)
        {
            Segment(out var a, out var b);
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }
        public override Bounds bounds
        {
            get
            {
                Segment(out var a, out var b);
                var box = new Bounds(a, Vector3.one * (2f * Radius));
                box.Encapsulate(new Bounds(b, Vector3.one * (2f * Radius)));
                return box;
            }
        }

        internal override float Distance(Vector3 p) => (p - OnSegment(p)).magnitude - Radius;
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 s = OnSegment(position);
            return Distance(position) <= 0f ? position : s + (position - s).normalized * Radius;
        }
        internal override Vector3 Normal(Vector3 surfacePoint) => (surfacePoint - OnSegment(surfacePoint)).normalized;
    }
}
