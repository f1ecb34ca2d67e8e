/*
 * Builds a rectangular grid in a unit square centred on the origin, with triangle indices, texture
 * coordinates and a per-vertex edge weight. It then animates alpha and a small z bend from two
 * layers of hashed value noise, seeded per layer. The static helpers give the renderer each
 * layer's depth offset, stacked opacity and near-camera fade.
 */
using System;

namespace ElbeTec.Dreams
{
    /// <summary>A feathered grid veil with noise-driven alpha and bend.</summary>
    internal sealed class DreamVeilSurface
    {
        internal readonly DreamPoint[] Vertices;
        internal readonly float[] Alpha;
        internal readonly int[] Triangles;
        internal readonly float[] U, V, Edge;
        internal const int Columns = 12, Rows = 16;
        private readonly int layer;
        private readonly float speed, bend;

        internal DreamVeilSurface(DreamVeilSettings settings, float maximumWidth, float maximumHeight, int layer, bool legacy = false)
        {
            this.layer = layer; speed = settings.noiseSpeed;
            // Bend is 30% of the spacing between layers, capped at 0.035: depth 0.5 over 3 layers
            // gives 0.075, so the cap applies.
            bend = Math.Min(0.035f, settings.layers <= 1 ? 0.035f : (settings.depth / (settings.layers - 1)) * 0.3f);
            // The feather is a fraction of the plane: an overlap of 0.08 on a width of 2 gives
            // 0.08 / 2.16 × 0.65 ≈ 0.024.
            float horizontalOverlap = settings.overlap / (maximumWidth + 2f * settings.overlap) * 0.65f;
            float verticalOverlap = settings.overlap / (maximumHeight + 2f * settings.overlap) * 0.65f;
            // With feathering, Coordinates adds two extra lines per axis, giving 15 × 19 = 285
            // vertices instead of 13 × 17 = 221.
            float[] columns = Coordinates(Columns, legacy ? 0f : horizontalOverlap), rows = Coordinates(Rows, legacy ? 0f : verticalOverlap); int count = columns.Length * rows.Length;
            Vertices = new DreamPoint[count]; Alpha = new float[count]; U = new float[count]; V = new float[count]; Edge = new float[count]; Triangles = new int[(columns.Length - 1) * (rows.Length - 1) * 6];
            int write = 0;
            for (int y = 0; y < rows.Length; y++) for (int x = 0; x < columns.Length; x++)
            { int i = y * columns.Length + x; float u = columns[x], v = rows[y]; U[i] = u; V[i] = v; Vertices[i] = DreamFloorPlanner.P(u - 0.5f, v - 0.5f, 0f);
                // The non-legacy weight is 0 on the outer border and reaches 1 one feather width
                // in. The legacy weight fades over the outer ninth of the square.
                Edge[i] = legacy ? Smooth(Math.Min(Math.Min(u, 1f - u), Math.Min(v, 1f - v)) * 9f)
                    : horizontalOverlap == 0f || verticalOverlap == 0f ? 1f
                    : Smooth(Math.Min(u, 1f - u) / horizontalOverlap) * Smooth(Math.Min(v, 1f - v) / verticalOverlap);
                // Each cell not on the last row or column adds two triangles, so write ends
                // exactly at Triangles.Length.
                if (x != columns.Length - 1 && y != rows.Length - 1) { Triangles[write++] = i; Triangles[write++] = i + columns.Length; Triangles[write++] = i + 1; Triangles[write++] = i + 1; Triangles[write++] = i + columns.Length; Triangles[write++] = i + columns.Length + 1; } }
            // Runs once here so that Alpha and the z values are valid before the first Fill.
            Update(0f);
        }

        /// <summary>
        /// With 12 cells and a feather of 0.024, the result is 0, then 13 evenly spaced values from
        /// 0.024 to 0.976, then 1.
        /// </summary>
        private static float[] Coordinates(int cells, float feather)
        {
            if (feather <= 0f)
            {
                float[] steps = new float[cells + 1];
                for (int i = 0; i <= cells; i++) steps[i] = i / (float)cells;
                return steps;
            }
            float[] result = new float[cells + 3]; result[0] = 0f; result[result.Length - 1] = 1f;
            for (int i = 0; i <= cells; i++) result[i + 1] = feather + (1f - feather * 2f) * i / cells;
            return result;
        }

        internal static float Smooth(float t) { t = Math.Max(0f, Math.Min(1f, t)); return t * t * (3f - t * 2f); }
        /// <summary>
        /// With count 3 and depth 0.5, the offsets are −0.25, 0 and 0.25.
        /// </summary>
        internal static float LayerOffset(int layer, int count, float depth) { return count > 1 ? depth * (layer / (float)(count - 1) - 0.5f) : 0f; }
        internal static float LayerOpacity(float density, int count) { return (float)(1.0 - Math.Pow(1f - density, 1.0 / count)); }
        /// <summary>
        /// Opacity is 0.6 at the plane and rises to 1 at 0.45 units away.
        /// </summary>
        internal static float NearOpacity(float planeDistance) { return 0.6f + 0.4f * Smooth(Math.Abs(planeDistance) / 0.45f); }

        internal void Update(float seconds)
        {
            // A noiseSpeed of 0 freezes the animation; the seed gives each layer different noise.
            float phase = seconds * speed, seed = layer * 17.137f;
            for (int i = 0; i < Alpha.Length; i++)
            { float u = U[i], v = V[i];
              float blob = Noise(u * 8.1f + seed - phase * 0.019f, v * 9.3f - seed + phase * 0.027f, layer + 71);
              float drift = Noise(u * 2.8f + seed + phase * (0.012f + layer * 0.003f) + (blob - 0.5f) * 0.32f, v * 3.6f - seed - phase * (0.018f - layer * 0.002f), layer + 19);
              // Noise lies in [0, 1), so alpha spans from 0.28 to about 1.32 times Edge.
              Alpha[i] = Edge[i] * (0.35f + drift * 0.85f) * (0.8f + 0.3f * blob);
              Vertices[i].z = (drift - 0.5f) * bend + (blob - 0.5f) * bend * 0.35f; }
        }

        internal static float Noise(float x, float y, int seed)
        {
            // Bilinear blend of hashed lattice corners with smoothstep weights, which keeps the
            // noise continuous across cells.
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y); float sx = Smooth(x - x0), sy = Smooth(y - y0);
            float a = Hash(x0, y0, seed), b = Hash(x0 + 1, y0, seed), c = Hash(x0, y0 + 1, seed), d = Hash(x0 + 1, y0 + 1, seed);
            return (a + (b - a) * sx) * (1f - sy) + (c + (d - c) * sx) * sy;
        }
        /// <summary>
        /// The final unsigned division by 2³² maps the hash into [0, 1).
        /// </summary>
        private static float Hash(int x, int y, int seed) { int n = x * 374761393 + y * 668265263 + seed * 1442695041; n = (n ^ (int)((uint)n >> 13)) * 1274126177; return (uint)(n ^ (int)((uint)n >> 16)) / 4294967296f; }
    }
}
