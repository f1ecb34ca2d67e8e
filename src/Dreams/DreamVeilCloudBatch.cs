using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ElbeTec.Dreams
{
    /// <summary>
    /// The soft clouds that fill one passage veil, in the veil's local frame: x across, y up, z
    /// through. The same settings and size always give the same field.
    /// </summary>
    internal sealed class DreamVeilCloudField
    {
        internal sealed class Cloud { internal DreamPoint Center; internal float Width, Height, Phase, Alpha; }
        internal readonly Cloud[] Clouds;
        internal readonly float Speed;

        internal DreamVeilCloudField(DreamVeilSettings settings, float width, float height)
        {
            Speed = settings.noiseSpeed; Clouds = new Cloud[settings.CloudCount];
            // Centres reach past the frame by the overlap, so the opening's edges stay covered.
            float spanX = width + 2f * settings.overlap, spanY = height + 2f * settings.overlap;
            for (int i = 0; i < Clouds.Length; i++)
            {
                float Draw(int stream) => DreamVeilSurface.Noise(i, stream, 53);
                Clouds[i] = new Cloud
                {
                    Center = DreamFloorPlanner.P((Draw(1) - 0.5f) * spanX, (Draw(2) - 0.5f) * spanY, (Draw(3) - 0.5f) * settings.depth),
                    // Each cloud spans 45% to 80% of the frame across and 35% to 65% up.
                    Width = spanX * (0.45f + 0.35f * Draw(4)), Height = spanY * (0.35f + 0.3f * Draw(5)),
                    Phase = Draw(6) * 6.2831855f, Alpha = 0.6f + 0.4f * Draw(7)
                };
            }
        }
    }

    /// <summary>
    /// Gathers every cloud shown in a frame into one mesh and draws it once. Each cloud is a fan
    /// whose centre carries the colour and whose rim fades to clear.
    /// </summary>
    internal sealed class DreamVeilCloudBatch : IDisposable
    {
        private const int Segments = 8;
        private readonly Material material;
        private readonly bool faceCamera;
        private readonly Mesh mesh;
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Color> colors = new List<Color>();
        private readonly List<int> triangles = new List<int>();

        /// <summary>
        /// With faceCamera each cloud turns toward the camera; otherwise it lies in the veil's plane.
        /// </summary>
        internal DreamVeilCloudBatch(Material material, bool faceCamera)
        {
            this.material = material; this.faceCamera = faceCamera;
            mesh = new Mesh { name = "Dream veil clouds" }; mesh.MarkDynamic();
        }

        internal void BeginFrame() { vertices.Clear(); colors.Clear(); triangles.Clear(); }

        internal void Add(DreamVeilCloudField field, Transform frame, float time, Vector3 camera, float nearClip, Color color, float alpha)
        {
            float t = time * field.Speed;
            foreach (DreamVeilCloudField.Cloud cloud in field.Clouds)
            {
                // Each cloud sways by a tenth of its size around its centre.
                Vector3 local = (Vector3)cloud.Center + new Vector3(Mathf.Sin(t * 0.21f + cloud.Phase) * cloud.Width * 0.1f,
                    Mathf.Cos(t * 0.17f + cloud.Phase) * cloud.Height * 0.1f, 0f);
                Vector3 center = frame.TransformPoint(local), right = frame.right, up = frame.up;
                Vector3 toCamera = camera - center;
                if (faceCamera && Vector3.Cross(Vector3.up, toCamera).sqrMagnitude > 1e-6f)
                {
                    right = Vector3.Cross(Vector3.up, toCamera).normalized; up = Vector3.Cross(toCamera, right).normalized;
                }
                // A cloud fades out as the camera comes within its radius past the near plane, so
                // the camera never cuts through it.
                float radius = Math.Max(0.01f, Math.Max(cloud.Width, cloud.Height) * 0.5f);
                float opacity = alpha * cloud.Alpha * DreamVeilSurface.Smooth((toCamera.magnitude - nearClip) / radius)
                    * (0.85f + 0.15f * Mathf.Sin(t * 0.5f + cloud.Phase));
                if (opacity <= 0f) continue;
                int start = vertices.Count;
                vertices.Add(center); colors.Add(new Color(color.r, color.g, color.b, opacity));
                for (int s = 0; s < Segments; s++)
                {
                    float angle = s * 6.2831855f / Segments;
                    vertices.Add(center + right * (Mathf.Cos(angle) * cloud.Width * 0.5f) + up * (Mathf.Sin(angle) * cloud.Height * 0.5f));
                    colors.Add(new Color(color.r, color.g, color.b, 0f));
                    triangles.Add(start); triangles.Add(start + 1 + s); triangles.Add(start + 1 + (s + 1) % Segments);
                }
            }
        }

        internal void EndFrame()
        {
            // The vertices go in before the triangles, which may only index existing vertices.
            mesh.Clear();
            if (vertices.Count == 0) return;
            mesh.SetVertices(vertices); mesh.colors = colors.ToArray(); mesh.triangles = triangles.ToArray(); mesh.RecalculateBounds();
            Graphics.DrawMesh(mesh, Matrix4x4.identity, material, 0, null, 0, null, ShadowCastingMode.Off, false, null, LightProbeUsage.Off);
        }

        internal void Clear() { BeginFrame(); mesh.Clear(); }

        public void Dispose() { if (mesh) Object.Destroy(mesh); }
    }
}
