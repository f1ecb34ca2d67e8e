/*
 * Builds shared veil meshes once and hands out per-instance GameObject trees that reference them,
 * in one of three modes: legacy (one flat layer), layered (settings.layers meshes spread through
 * the veil's depth) or cloud (no meshes; drawing goes through a DreamVeilCloudBatch). Each frame
 * the caller is expected to call BeginFrame, then Apply for every instance, then EndFrame. Because
 * all instances share the same meshes, their noise animation runs once per throttle interval, and
 * only while some instance is shown. Per-instance tint and fade go through a
 * MaterialPropertyBlock, so the material itself stays shared.
 */
using BepInEx;
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ElbeTec.Dreams
{
    /// <summary>Layered, legacy or cloud veil meshes with per-instance material state.</summary>
    internal sealed class DreamVeilRenderer : IDisposable
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        internal readonly DreamVeilSettings Settings; internal readonly bool Legacy; internal readonly bool Layered; private readonly Material material; private readonly Mesh[] meshes;
        private readonly DreamVeilSurface[] data; private readonly Vector3[][] vertices; private readonly Color[][] colors; private readonly DreamVeilCloudBatch cloudBatch;
        /// <summary>
        /// One property block is reused for every layer of every instance. visible records whether
        /// Apply has shown a non-cloud instance since the last BeginFrame.
        /// </summary>
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock(); private float nextNoise, frameTime, nearClip = 0.1f; private bool visible;
        internal bool CloudMode => !Legacy && !Layered;
        internal int InstanceCount { get; private set; }
        internal int LayerCount => meshes.Length;
        internal int VerticesPerLayer => data.Length == 0 ? 0 : data[0].Vertices.Length;

        internal DreamVeilRenderer(Material material, DreamVeilSettings settings, float maximumWidth, float maximumHeight, bool legacy = false, bool layered = false)
        {
            this.material = material; Settings = settings; Legacy = legacy; Layered = layered;
            // Cloud mode builds no layers, legacy builds exactly one, and layered builds
            // settings.layers, which is 3 with the default settings.
            int count = CloudMode ? 0 : legacy ? 1 : settings.layers; meshes = new Mesh[count]; data = new DreamVeilSurface[count]; vertices = new Vector3[count][]; colors = new Color[count][];
            // If construction fails partway, the cloud batch and the meshes built so far are
            // released before the exception propagates; array slots not yet built are still null,
            // and Dispose skips them.
            try { if (CloudMode) cloudBatch = new DreamVeilCloudBatch(material, true);
                for (int l = 0; l < count; l++) { data[l] = new DreamVeilSurface(settings, maximumWidth, maximumHeight, l, legacy); vertices[l] = new Vector3[data[l].Vertices.Length]; colors[l] = new Color[vertices[l].Length];
                    // Fill runs before the triangles are assigned, so the indices refer to
                    // vertices that already exist. The fixed bounds fit the scaled unit square;
                    // the bend from DreamVeilSurface.Update stays within about ±0.024 in z, inside
                    // the 0.06 depth.
                    meshes[l] = new Mesh { name = "Dream veil layer " + l }; meshes[l].MarkDynamic(); Fill(l, 0f); meshes[l].triangles = data[l].Triangles; meshes[l].bounds = new Bounds(Vector3.zero, new Vector3(1f, 1f, 0.06f)); }
            } catch { Dispose(); throw; }
        }

        /// <summary>
        /// Legacy layers are a flat unit square with their own Perlin flicker, roughly 0.2 to 0.38
        /// times the edge weight; other layers copy the animated vertices and alpha from
        /// DreamVeilSurface.
        /// </summary>
        private void Fill(int layer, float time)
        {
            DreamVeilSurface surface = data[layer]; if (!Legacy) surface.Update(time);
            for (int i = 0; i < vertices[layer].Length; i++)
            { vertices[layer][i] = Legacy ? new Vector3(surface.U[i] - 0.5f, surface.V[i] - 0.5f, 0f) : surface.Vertices[i];
                float alpha = Legacy ? surface.Edge[i] * (0.2f + 0.18f * Mathf.PerlinNoise(surface.U[i] * 3f + time * 0.025f, surface.V[i] * 4f - time * 0.018f)) : surface.Alpha[i];
                colors[layer][i] = new Color(1f, 1f, 1f, alpha); }
            meshes[layer].vertices = vertices[layer]; meshes[layer].colors = colors[layer];
        }

        internal void BeginFrame(float time)
        {
            // Animation here happens only if an instance was visible in the previous frame. The
            // flag is then cleared so that Apply can set it again; otherwise Apply animates when
            // it shows the first instance.
            frameTime = time; if (CloudMode) { cloudBatch.BeginFrame(); return; } if (visible) Animate(); visible = false;
        }
        internal void SetNearClip(float clip) { nearClip = clip; }
        internal void EndFrame() { if (CloudMode) cloudBatch.EndFrame(); }
        /// <summary>
        /// nextNoise starts at zero, so the first call always refills. After that, legacy layers
        /// refresh every 0.1 s and other layers about 15 times per second, whatever the frame rate.
        /// </summary>
        private void Animate() { if (frameTime >= nextNoise) { nextNoise = frameTime + (Legacy ? 0.1f : 1f / 15f); for (int i = 0; i < meshes.Length; i++) Fill(i, frameTime); } }

        internal static MeshRenderer Surface(Transform into, string name, Mesh mesh, Material material)
        {
            GameObject part = new GameObject(name); part.transform.SetParent(into, false); part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false; renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off; return renderer;
        }

        internal Instance Create(Transform parent, float width, float height)
        {
            GameObject root = new GameObject(CloudMode ? "Dream cloud veil" : Legacy ? "Dream legacy veil" : "Dream layered veil"); root.transform.SetParent(parent, false);
            // Legacy planes shrink slightly inside the requested size, never below 0.1. Other
            // planes grow by the overlap on every side: a width of 2 with an overlap of 0.08 gives
            // 2.16.
            float planeWidth = Legacy ? Math.Max(0.1f, width - 0.06f) : width + 2f * Settings.overlap; float planeHeight = Legacy ? Math.Max(0.1f, height - 0.08f) : height + 2f * Settings.overlap;
            Instance result = new Instance { Root = root, Layers = new MeshRenderer[meshes.Length], Width = width, Height = height };
            // Cloud bounds take in the eight corners of a box widened on every axis by the largest
            // cloud width or height, in world space. meshes is empty in this mode, so the layer
            // loop adds nothing.
            if (CloudMode) { result.Clouds = new DreamVeilCloudField(Settings, width, height); result.Bounds = new Bounds(root.transform.position, Vector3.zero);
                float radius = 0f; foreach (DreamVeilCloudField.Cloud cloud in result.Clouds.Clouds) radius = Math.Max(radius, Math.Max(cloud.Width, cloud.Height));
                for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
                    result.Bounds.Encapsulate(root.transform.TransformPoint(new Vector3(x * (width / 2f + radius), y * (height / 2f + radius), z * (Settings.depth / 2f + radius)))); }
            for (int i = 0; i < meshes.Length; i++)
            { MeshRenderer renderer = Surface(root.transform, "Mist layer " + i, meshes[i], material);
                renderer.transform.localPosition = new Vector3(0f, 0f, Legacy ? 0f : DreamVeilSurface.LayerOffset(i, meshes.Length, Settings.depth));
                renderer.transform.localScale = new Vector3(planeWidth, planeHeight, 1f); result.Layers[i] = renderer;
                if (i == 0) result.Bounds = renderer.bounds; else result.Bounds.Encapsulate(renderer.bounds); }
            InstanceCount++; return result;
        }

        internal void Apply(Instance instance, float fade, Vector3 cameraPosition, Plane[] frustum)
        {
            if (instance == null || !instance.Root) return;
            float distance = Vector3.Distance(cameraPosition, instance.Root.transform.position);
            bool show = fade > 0f && distance < Settings.drawDistance && (frustum == null || GeometryUtility.TestPlanesAABB(frustum, instance.Bounds));
            instance.Root.SetActive(show); if (!show) return;
            // Alpha ramps down over the last 4 units before drawDistance. At drawDistance 36 and
            // distance 34 the ratio is 0.5 and Smooth gives 0.5, so alpha is density × fade² ×
            // 0.5.
            if (CloudMode) { float rangeFade = DreamVeilSurface.Smooth((Settings.drawDistance - distance) / 4f); float alpha = Settings.density * fade * fade * rangeFade;
                cloudBatch.Add(instance.Clouds, instance.Root.transform, frameTime, cameraPosition, nearClip,
                    new Color(Settings.red, Settings.green, Settings.blue), alpha);
                return; }
            if (!visible) Animate(); visible = true; Vector3 local = instance.Root.transform.InverseTransformPoint(cameraPosition);
            // LayerOpacity splits density so that the stacked layers add up to it: density 0.32
            // over 3 layers gives about 0.121 each, and 1 − 0.879³ ≈ 0.32.
            float distanceFade = DreamVeilSurface.Smooth((Settings.drawDistance - distance) / 4f); float baseAlpha = Legacy ? 1f : DreamVeilSurface.LayerOpacity(Settings.density, meshes.Length);
            float globalFade = Legacy ? fade : fade * fade;
            // Layers fade near the camera only while it lies within the veil's footprint plus 0.4
            // in local x and y. NearOpacity then drops a layer to 0.6 when the camera is at that
            // layer's plane.
            bool fadeNear = Math.Abs(local.x) < instance.Width / 2f + 0.4f && Math.Abs(local.y) < instance.Height / 2f + 0.4f;
            for (int i = 0; i < meshes.Length; i++)
            { float nearFade = Legacy || !fadeNear ? 1f : DreamVeilSurface.NearOpacity(local.z - instance.Layers[i].transform.localPosition.z);
                properties.SetColor(ColorId, Legacy ? new Color(0.61f, 0.71f, 0.79f, fade * distanceFade) : new Color(Settings.red, Settings.green, Settings.blue, baseAlpha * globalFade * nearFade * distanceFade));
                instance.Layers[i].SetPropertyBlock(properties); }
        }

        /// <summary>
        /// The root is deactivated first because Destroy takes effect later. A null instance leaves
        /// the count unchanged, and the cloud batch is cleared once the last instance is gone.
        /// </summary>
        internal void Release(ref Instance instance) { if (instance == null) return; if (instance.Root) { instance.Root.SetActive(false); Object.Destroy(instance.Root); } instance = null; InstanceCount--;
            if (CloudMode && InstanceCount == 0) cloudBatch.Clear(); }
        /// <summary>
        /// Only the shared meshes and the cloud batch are released here; instance roots are left to
        /// Release.
        /// </summary>
        public void Dispose() { cloudBatch?.Dispose(); foreach (Mesh mesh in meshes) if (mesh) Object.Destroy(mesh); }
        /// <summary>
        /// Width and Height hold the requested size, not the scaled plane size; Apply uses them for
        /// the near-fade footprint test.
        /// </summary>
        internal sealed class Instance { internal GameObject Root; internal MeshRenderer[] Layers; internal DreamVeilCloudField Clouds; internal Bounds Bounds; internal float Width, Height; }
    }
}
