// Stand-in helper for UnityEngine's physics (internal, not a Unity API): world-space shapes with signed distances, separation and sweeps.
using System;

namespace UnityEngine
{
    abstract class Shape
    {
        internal Vector3 offset;
        internal abstract float Sdf(Vector3 p, out Vector3 normal);
        internal virtual bool Core(out Vector3 a, out Vector3 b, out float r) { a = b = default; r = 0f; return false; }
        internal abstract Bounds Bounds();
        internal virtual bool Convex => true;

        internal Vector3 Closest(Vector3 p) { float d = Sdf(p, out Vector3 n); return d <= 0f ? p : p - n * d; }

        internal static float Separation(Shape a, Shape b, out Vector3 n, out Vector3 point)
        {
            if (a.Core(out Vector3 p0, out Vector3 p1, out float ra))
            {
                Vector3 q = MinOnSegment(b, p0, p1);
                float d = b.Sdf(q, out n);
                point = q - n * d;
                return d - ra;
            }
            if (b.Core(out _, out _, out _))
            {
                float d = Separation(b, a, out n, out point);
                n = -n;
                return d;
            }
            if (a is BoxShape ba && b is BoxShape bb) return Sat(ba, bb, out n, out point);
            if (a is BoxShape box && !b.Convex) return Sampled(box, b, out n, out point);
            if (!a.Convex && b is BoxShape box2)
            {
                float d = Sampled(box2, a, out n, out point);
                n = -n;
                return d;
            }
            n = Vector3.up; point = default;
            return float.PositiveInfinity;
        }

        static Vector3 MinOnSegment(Shape s, Vector3 a, Vector3 b)
        {
            if ((b - a).sqrMagnitude < 1e-10f) return a;
            float lo = 0f, hi = 1f;
            if (!s.Convex)
            {
                float best = float.PositiveInfinity;
                for (int i = 0; i <= 16; i++)
                {
                    float t = i / 16f, d = s.Sdf(a + (b - a) * t, out _);
                    if (d < best) { best = d; lo = Math.Max(0f, t - 1f / 16f); hi = Math.Min(1f, t + 1f / 16f); }
                }
            }
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (s.Sdf(a + (b - a) * m1, out _) <= s.Sdf(a + (b - a) * m2, out _)) hi = m2; else lo = m1;
            }
            return a + (b - a) * ((lo + hi) * 0.5f);
        }

        static float Sampled(BoxShape box, Shape other, out Vector3 n, out Vector3 point)
        {
            float best = float.PositiveInfinity; n = Vector3.up; point = default;
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    for (int z = -1; z <= 1; z++)
                    {
                        Vector3 p = box.Center + box.rot * Vector3.Scale(box.half, new Vector3(x, y, z));
                        float d = other.Sdf(p, out Vector3 pn);
                        if (d < best) { best = d; n = pn; point = p - pn * d; }
                    }
            return best;
        }

        static float Sat(BoxShape a, BoxShape b, out Vector3 n, out Vector3 point)
        {
            Vector3[] ax = { a.rot * Vector3.right, a.rot * Vector3.up, a.rot * Vector3.forward };
            Vector3[] bx = { b.rot * Vector3.right, b.rot * Vector3.up, b.rot * Vector3.forward };
            Vector3 d = a.Center - b.Center;
            float minOverlap = float.PositiveInfinity, maxGap = float.NegativeInfinity;
            Vector3 minAxis = Vector3.up, gapAxis = Vector3.up;
            void Test(Vector3 axis)
            {
                if (axis.sqrMagnitude < 1e-8f) return;
                axis = axis.normalized;
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++) { ra += MathF.Abs(Vector3.Dot(ax[i], axis)) * a.half[i]; rb += MathF.Abs(Vector3.Dot(bx[i], axis)) * b.half[i]; }
                float dist = Vector3.Dot(d, axis), overlap = ra + rb - MathF.Abs(dist);
                Vector3 oriented = dist >= 0f ? axis : -axis;
                if (overlap < minOverlap) { minOverlap = overlap; minAxis = oriented; }
                if (-overlap > maxGap) { maxGap = -overlap; gapAxis = oriented; }
            }
            for (int i = 0; i < 3; i++) { Test(ax[i]); Test(bx[i]); }
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) Test(Vector3.Cross(ax[i], bx[j]));
            point = b.Closest(a.Center);
            if (minOverlap < 0f) { n = gapAxis; return maxGap; }
            n = minAxis;
            return -minOverlap;
        }

        internal static bool Cast(Shape q, Vector3 dir, float maxDistance, Shape target, out float distance, out Vector3 normal, out Vector3 point, out bool startOverlap)
        {
            q.offset = Vector3.zero;
            float s = Separation(q, target, out normal, out point);
            // A shape that only touches the target and moves off it does not hit it (a body resting on the ground sweeps up freely).
            if (MathF.Abs(s) <= 1e-4f && Vector3.Dot(normal, dir) > 0f) { distance = 0f; startOverlap = false; return false; }
            distance = 0f; startOverlap = s <= 0f;
            if (startOverlap) return true;
            float t = 0f;
            for (int i = 0; i < 300; i++)
            {
                if (s < 1e-4f) { distance = t; q.offset = Vector3.zero; return true; }
                t += s;
                if (t > maxDistance) break;
                q.offset = dir * t;
                s = Separation(q, target, out normal, out point);
            }
            q.offset = Vector3.zero;
            return false;
        }
    }

    sealed class CoreShape : Shape
    {
        readonly Vector3 m_a, m_b; readonly float m_r;
        internal CoreShape(Vector3 a, Vector3 b, float r) { m_a = a; m_b = b; m_r = r; }
        internal override bool Core(out Vector3 a, out Vector3 b, out float r) { a = m_a + offset; b = m_b + offset; r = m_r; return true; }
        internal override float Sdf(Vector3 p, out Vector3 normal)
        {
            Vector3 a = m_a + offset, ab = m_b - m_a;
            float t = ab.sqrMagnitude < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            Vector3 d = p - (a + ab * t);
            float m = d.magnitude;
            normal = m > 1e-7f ? d / m : Vector3.up;
            return m - m_r;
        }
        internal override Bounds Bounds()
        {
            var b = new Bounds(m_a + offset, Vector3.one * m_r * 2f);
            b.Encapsulate(new Bounds(m_b + offset, Vector3.one * m_r * 2f));
            return b;
        }
    }

    sealed class BoxShape : Shape
    {
        readonly Vector3 m_center; internal readonly Quaternion rot; internal readonly Vector3 half;
        internal BoxShape(Vector3 center, Quaternion rot, Vector3 half) { m_center = center; this.rot = rot; this.half = Vector3.Abs(half); }
        internal Vector3 Center => m_center + offset;
        internal override float Sdf(Vector3 p, out Vector3 normal)
        {
            Vector3 q = Quaternion.Inverse(rot) * (p - Center);
            Vector3 d = Vector3.Abs(q) - half;
            Vector3 outside = Vector3.Max(d, Vector3.zero);
            float dist;
            Vector3 ln;
            if (outside.sqrMagnitude > 0f)
            {
                dist = outside.magnitude;
                ln = new Vector3(MathF.Sign(q.x) * outside.x, MathF.Sign(q.y) * outside.y, MathF.Sign(q.z) * outside.z) / dist;
            }
            else
            {
                dist = d.MaxComponent;
                ln = d.x >= d.y && d.x >= d.z ? new Vector3(q.x >= 0f ? 1f : -1f, 0f, 0f)
                   : d.y >= d.z ? new Vector3(0f, q.y >= 0f ? 1f : -1f, 0f) : new Vector3(0f, 0f, q.z >= 0f ? 1f : -1f);
            }
            normal = rot * ln;
            return dist;
        }
        internal override Bounds Bounds()
        {
            Vector3 r = rot * Vector3.right * half.x, u = rot * Vector3.up * half.y, f = rot * Vector3.forward * half.z;
            Vector3 e = Vector3.Abs(r) + Vector3.Abs(u) + Vector3.Abs(f);
            return new Bounds(Center, e * 2f);
        }
    }

    sealed class HeightShape : Shape
    {
        readonly Func<float, float, float> m_height; readonly float m_base;
        internal HeightShape(Func<float, float, float> height, float baseY) { m_height = height; m_base = baseY; }
        internal override bool Convex => false;
        internal float Height(float x, float z) => m_base + offset.y + m_height(x - offset.x, z - offset.z);
        internal override float Sdf(Vector3 p, out Vector3 normal)
        {
            const float e = 0.05f;
            float h = Height(p.x, p.z);
            float dx = (Height(p.x + e, p.z) - Height(p.x - e, p.z)) / (2f * e), dz = (Height(p.x, p.z + e) - Height(p.x, p.z - e)) / (2f * e);
            normal = new Vector3(-dx, 1f, -dz).normalized;
            return (p.y - h) * normal.y;
        }
        internal override Bounds Bounds() => new Bounds(Vector3.zero, Vector3.one * 1e7f);
    }

    /// <summary>A concave triangle mesh in world space, as the surface its triangles form seen from above (a terrain):
    /// the distance to the plane of the topmost triangle over the point, negative below it; outside the triangles, the
    /// distance to the mesh's bounds. Triangles are bucketed on a horizontal grid.</summary>
    sealed class MeshShape : Shape
    {
        readonly Vector3[] m_v; readonly int[] m_t; readonly Bounds m_bounds; readonly float m_cell; readonly int m_nx, m_nz;
        readonly System.Collections.Generic.List<int>[] m_buckets;
        internal MeshShape(Vector3[] world, int[] triangles)
        {
            m_v = world; m_t = triangles;
            m_bounds = new Bounds(world[0], Vector3.zero);
            foreach (Vector3 v in world) m_bounds.Encapsulate(v);
            float span = 0f;
            for (int i = 0; i + 2 < triangles.Length; i += 3)
                span += MathF.Max(MathF.Max(world[triangles[i]].x, MathF.Max(world[triangles[i + 1]].x, world[triangles[i + 2]].x)) - MathF.Min(world[triangles[i]].x, MathF.Min(world[triangles[i + 1]].x, world[triangles[i + 2]].x)), 0.01f);
            m_cell = MathF.Max(span / (triangles.Length / 3), MathF.Max(m_bounds.size.x, m_bounds.size.z) / 256f);
            m_nx = (int)(m_bounds.size.x / m_cell) + 1; m_nz = (int)(m_bounds.size.z / m_cell) + 1;
            m_buckets = new System.Collections.Generic.List<int>[m_nx * m_nz];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = world[triangles[i]], b = world[triangles[i + 1]], c = world[triangles[i + 2]];
                const float e = 1e-4f;
                for (int x = Cell(MathF.Min(a.x, MathF.Min(b.x, c.x)) + e, true); x <= Cell(MathF.Max(a.x, MathF.Max(b.x, c.x)) - e, true); x++)
                    for (int z = Cell(MathF.Min(a.z, MathF.Min(b.z, c.z)) + e, false); z <= Cell(MathF.Max(a.z, MathF.Max(b.z, c.z)) - e, false); z++)
                        (m_buckets[z * m_nx + x] ??= new()).Add(i);
            }
        }
        int Cell(float value, bool x) => Math.Clamp((int)MathF.Floor((value - (x ? m_bounds.min.x : m_bounds.min.z)) / m_cell), 0, (x ? m_nx : m_nz) - 1);
        internal override bool Convex => false;
        internal override Bounds Bounds() { Bounds b = m_bounds; b.center += offset; return b; }
        internal override float Sdf(Vector3 p, out Vector3 normal)
        {
            p -= offset;
            float top = float.NegativeInfinity; normal = Vector3.up;
            var bucket = p.x < m_bounds.min.x || p.x > m_bounds.max.x || p.z < m_bounds.min.z || p.z > m_bounds.max.z ? null : m_buckets[Cell(p.z, false) * m_nx + Cell(p.x, true)];
            foreach (int i in bucket ?? new System.Collections.Generic.List<int>())
            {
                Vector3 a = m_v[m_t[i]], b = m_v[m_t[i + 1]], c = m_v[m_t[i + 2]];
                Vector3 n = Vector3.Cross(b - a, c - a);
                if (MathF.Abs(n.y) < 1e-8f) continue;
                // Barycentric test over the horizontal plane.
                float d = (b.x - a.x) * (c.z - a.z) - (c.x - a.x) * (b.z - a.z);
                float u = ((p.x - a.x) * (c.z - a.z) - (c.x - a.x) * (p.z - a.z)) / d, w = ((b.x - a.x) * (p.z - a.z) - (p.x - a.x) * (b.z - a.z)) / d;
                if (u < -1e-5f || w < -1e-5f || u + w > 1f + 1e-5f) continue;
                float h = a.y + (b.y - a.y) * u + (c.y - a.y) * w;
                if (h > top) { top = h; normal = (n.y < 0f ? -n : n).normalized; }
            }
            if (float.IsNegativeInfinity(top)) return new BoxShape(m_bounds.center, Quaternion.identity, m_bounds.extents).Sdf(p, out normal);
            return (p.y - top) * normal.y;
        }
    }
}
