/*
 * Performs ground-plane geometry against rectangles in a frame's local space. Points are mapped in
 * with InverseTransformPoint, and their x and z are compared to a half-size whose y component
 * holds the z extent. Distance and ClosestPoint measure against an IEnemyTarget's rect, and
 * PushOut moves a circle centre of the given radius out of the rect. SegmentHitsBox projects both
 * endpoints into the frame before running the 2D slab test in SegmentHitsRect.
 */
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>Pure, component-free geometry on the ground plane; y-up.</summary>
    public static class TargetMath
    {
        public static Vector3 ToLocal(IEnemyTarget target, Vector3 world) => target.TargetTransform.InverseTransformPoint(world);

        public static float Distance(IEnemyTarget target, Vector3 world)
        {
            var l = ToLocal(target, world); var s = target.HalfSize;
            // Each axis gap clamps to zero inside the rect, so inside points give 0; e.g. half
            // (1,2) and local (3,0,5) give dx 2, dz 3, distance √13 ≈ 3.61 in local units.
            var dx = Mathf.Max(0f, Mathf.Abs(l.x) - s.x); var dz = Mathf.Max(0f, Mathf.Abs(l.z) - s.y);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        public static Vector3 ClosestPoint(IEnemyTarget target, Vector3 world)
        {
            var l = ToLocal(target, world); var s = target.HalfSize;
            var p = new Vector3(Mathf.Clamp(l.x, -s.x, s.x), 0f, Mathf.Clamp(l.z, -s.y, s.y));
            // Height is forced to 0 after mapping back to world space.
            var w = target.TargetTransform.TransformPoint(p); w.y = 0f; return w;
        }

        public static bool PushOut(Transform frame, Vector2 half, float radius, ref Vector3 world, out Vector3 localNormal)
        {
            localNormal = Vector3.zero;
            var l = frame.InverseTransformPoint(world);
            float bx = half.x + radius, bz = half.y + radius;
            // Only points strictly inside the rect grown by radius move; boundary points return
            // false.
            if (Mathf.Abs(l.x) >= bx || Mathf.Abs(l.z) >= bz) return false;
            float toRight = bx - l.x, toLeft = bx + l.x, toFront = bz - l.z, toBack = bz + l.z;
            float nearest = Mathf.Min(Mathf.Min(toRight, toLeft), Mathf.Min(toFront, toBack));
            // Ties resolve in the order front, back, right, left.
            if (nearest == toFront) { l.z = bz; localNormal = Vector3.forward; }
            else if (nearest == toBack) { l.z = -bz; localNormal = Vector3.back; }
            else if (nearest == toRight) { l.x = bx; localNormal = Vector3.right; }
            else { l.x = -bx; localNormal = Vector3.left; }
            var y = world.y;
            // The original world height is restored after the move.
            world = frame.TransformPoint(l); world.y = y;
            return true;
        }

        /// <summary>True when the segment touches the inflated rect. t is the first parametric hit.</summary>
        public static bool SegmentHitsBox(Transform frame, Vector2 half, float margin, Vector3 from, Vector3 to, out float t)
        {
            var a = frame.InverseTransformPoint(from); var b = frame.InverseTransformPoint(to);
            return SegmentHitsRect(new Vector2(a.x, a.z), new Vector2(b.x, b.z), half + Vector2.one * margin, out t);
        }

        public static bool SegmentHitsRect(Vector2 a, Vector2 b, Vector2 half, out float t)
        {
            t = 0f;
            float t0 = 0f, t1 = 1f; var d = b - a;
            for (int axis = 0; axis < 2; axis++)
            {
                float o = axis == 0 ? a.x : a.y, dc = axis == 0 ? d.x : d.y, h = axis == 0 ? half.x : half.y;
                // A near-zero direction never crosses this slab, so the segment misses unless it
                // already lies within it.
                if (Mathf.Abs(dc) < 1e-6f) { if (o < -h || o > h) return false; continue; }
                float lo = (-h - o) / dc, hi = (h - o) / dc;
                if (lo > hi) { var s = lo; lo = hi; hi = s; }
                t0 = Mathf.Max(t0, lo); t1 = Mathf.Min(t1, hi);
                if (t0 > t1) return false;
            }
            // t0 is the entry parameter, 0 when a starts inside.
            t = t0; return true;
        }
    }
}
