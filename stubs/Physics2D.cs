// Stand-in for the engine's 2D physics (colliders, Physics2D): plain world-space geometry so the game's scripts run here.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct ContactFilter2D
    {
        public bool useTriggers;
        public bool useLayerMask;
        public LayerMask layerMask;
    }

    public struct ColliderDistance2D
    {
        public bool isOverlapped { get; internal set; }
    }

    public abstract class Collider2D : Behaviour
    {
        /// <summary>The outline in world space: a polygon, or (when the polygon is null) a circle.</summary>
        internal abstract void WorldShape(out Vector2[] polygon, out Vector2 center, out float radius);

        public Bounds bounds
        {
            get
            {
                WorldShape(out var poly, out var c, out var r);
                float z = transform.position.z;
                if (poly == null)
                    return new Bounds(new Vector3(c.x, c.y, z), new Vector3(2f * r, 2f * r, 0f));
                if (poly.Length == 0)
                    return new Bounds(transform.position, Vector3.zero);
                float minX = poly[0].x, maxX = poly[0].x, minY = poly[0].y, maxY = poly[0].y;
                foreach (var p in poly)
                {
                    minX = Math.Min(minX, p.x); maxX = Math.Max(maxX, p.x);
                    minY = Math.Min(minY, p.y); maxY = Math.Max(maxY, p.y);
                }
                return new Bounds(new Vector3((minX + maxX) / 2f, (minY + maxY) / 2f, z),
                                  new Vector3(maxX - minX, maxY - minY, 0f));
            }
        }

        public bool OverlapPoint(Vector2 point)
        {
            if (!isActiveAndEnabled) return false;
            WorldShape(out var poly, out var c, out var r);
            return poly == null ? Geometry2D.DistSq(point, c) <= r * r : Geometry2D.Contains(poly, point);
        }

        /// <summary>
        /// Only isOverlapped is filled; Unity's ColliderDistance2D also carries the distance, the
        /// closest points, the normal and isValid.
        /// </summary>
        public ColliderDistance2D Distance(Collider2D collider)
        {
            bool overlapped = collider != null && isActiveAndEnabled && collider.isActiveAndEnabled && Geometry2D.Overlaps(this, collider);
            return new ColliderDistance2D { isOverlapped = overlapped };
        }

        /// <summary>Fills results with the other active, enabled colliders that overlap this one and pass the filter's layer mask.</summary>
        public int OverlapCollider(ContactFilter2D contactFilter, Collider2D[] results)
        {
            if (!isActiveAndEnabled) return 0;
            int count = 0;
            foreach (var other in StandIn.Live<Collider2D>())
            {
                if (count >= results.Length) break;
                if (other == this || !other.enabled) continue;
                if (contactFilter.useLayerMask && (contactFilter.layerMask.value & (1 << other.gameObject.layer)) == 0) continue;
                if (Geometry2D.Overlaps(this, other)) results[count++] = other;
            }
            return count;
        }
    }

    public class PolygonCollider2D : Collider2D
    {
        public Vector2[] points { get; set; } = new Vector2[0];

        internal override void WorldShape(out Vector2[] polygon, out Vector2 center, out float radius)
        {
            polygon = new Vector2[points.Length];
            for (int i = 0; i < points.Length; i++)
                polygon[i] = transform.TransformPoint(points[i]);
            center = default;
            radius = 0f;
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        public Vector2 offset { get; set; }

        internal override void WorldShape(out Vector2[] polygon, out Vector2 center, out float worldRadius)
        {
            polygon = null;
            center = transform.TransformPoint(offset);
            var s = transform.lossyScale;
            worldRadius = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y));
        }
    }

    public static class Physics2D
    {
        private const int IgnoreRaycastLayer = 2;

        /// <summary>Every active, enabled collider containing the point (like the engine, the "Ignore Raycast" layer is left out).</summary>
        public static Collider2D[] OverlapPointAll(Vector2 point)
        {
            var hits = new List<Collider2D>();
            foreach (var c in StandIn.Live<Collider2D>())
                if (c.enabled && c.gameObject.layer != IgnoreRaycastLayer && c.OverlapPoint(point)) hits.Add(c);
            return hits.ToArray();
        }
    }

    /// <summary>Overlap tests between world-space polygons and circles; touching counts as overlapping.</summary>
    internal static class Geometry2D
    {
        private const float Eps = 1e-6f;

        internal static float DistSq(Vector2 a, Vector2 b) => (a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y);

        internal static bool Overlaps(Collider2D a, Collider2D b)
        {
            a.WorldShape(out var pa, out var ca, out var ra);
            b.WorldShape(out var pb, out var cb, out var rb);
            if (pa == null && pb == null) return DistSq(ca, cb) <= (ra + rb) * (ra + rb);
            if (pa == null) return CirclePolygon(ca, ra, pb);
            if (pb == null) return CirclePolygon(cb, rb, pa);
            return PolygonPolygon(pa, pb);
        }

        /// <summary>Point in polygon (even-odd rule); a point on an edge is inside.</summary>
        internal static bool Contains(Vector2[] poly, Vector2 p)
        {
            if (poly.Length == 0) return false;
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                Vector2 a = poly[j], b = poly[i];
                if (SegmentDistSq(p, a, b) <= Eps * Eps) return true;
                if ((b.y > p.y) != (a.y > p.y) && p.x < (a.x - b.x) * (p.y - b.y) / (a.y - b.y) + b.x)
                    inside = !inside;
            }
            return inside;
        }

        private static bool CirclePolygon(Vector2 c, float r, Vector2[] poly)
        {
            if (poly.Length == 0) return false;
            if (Contains(poly, c)) return true;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if (SegmentDistSq(c, poly[j], poly[i]) <= r * r) return true;
            return false;
        }

        private static bool PolygonPolygon(Vector2[] a, Vector2[] b)
        {
            if (a.Length == 0 || b.Length == 0) return false;
            for (int i = 0, j = a.Length - 1; i < a.Length; j = i++)
                for (int k = 0, l = b.Length - 1; k < b.Length; l = k++)
                    if (SegmentsIntersect(a[j], a[i], b[l], b[k])) return true;
            return Contains(a, b[0]) || Contains(b, a[0]);
        }

        private static float SegmentDistSq(Vector2 p, Vector2 a, Vector2 b)
        {
            float dx = b.x - a.x, dy = b.y - a.y;
            float len = dx * dx + dy * dy;
            float t = len > 0f ? Math.Clamp(((p.x - a.x) * dx + (p.y - a.y) * dy) / len, 0f, 1f) : 0f;
            return DistSq(p, new Vector2(a.x + t * dx, a.y + t * dy));
        }

        private static float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

        private static bool SegmentsIntersect(Vector2 p1, Vector2 p2, Vector2 q1, Vector2 q2)
        {
            float d1 = Cross(q1, q2, p1), d2 = Cross(q1, q2, p2), d3 = Cross(p1, p2, q1), d4 = Cross(p1, p2, q2);
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
            return SegmentDistSq(p1, q1, q2) <= Eps * Eps || SegmentDistSq(p2, q1, q2) <= Eps * Eps
                || SegmentDistSq(q1, p1, p2) <= Eps * Eps || SegmentDistSq(q2, p1, p2) <= Eps * Eps;
        }
    }
}
