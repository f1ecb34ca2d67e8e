/*
 * Builds a soft-edged ring mesh and a transparent copy of the default UI canvas material once,
 * then hands out renderers that share both, one per offer anchor. Create parents a new renderer
 * under an anchor and returns a View. The owner calls View.Apply with the camera, hover and fade
 * to place, face, size and tint that cell. Scale and Tint are pure helpers that clamp hover and
 * fade to 0..1. Per-cell colour goes through a property block, so the shared material itself is
 * not modified by views.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;


namespace ElbeTec.Dreams;

/// <summary>
/// One merchant offer's decorative availability cell: a 64-segment ring mesh with a feathered,
/// translucent edge, turned toward the camera. The mesh and material are shared by all cells of
/// one display and destroyed on dispose. Creation fails when the transparent shader is unavailable.
/// </summary>
internal sealed class DreamMerchantCellVisual : IDisposable
{
    internal const int Segments = 64;
    internal const float OuterRadius = 1.12f;

    private readonly Mesh mesh;
    private readonly Material material;
    private readonly float spacing;
    private bool disposed;

    internal DreamMerchantCellVisual(float spacing)
    {
        this.spacing = spacing;
        Material source = Canvas.GetDefaultCanvasMaterial();
        // A supported shader exposing _Color is required, because each cell's tint is written to
        // that property.
        if (!source || !source.shader || !source.shader.isSupported || !source.HasProperty("_Color"))
        {
            throw new InvalidOperationException("Merchant cell transparent shader unavailable.");
        }
        try
        {
            material = new Material(source)
            {
                name = "Dream merchant cells", mainTexture = Texture2D.whiteTexture,
                color = Color.white, renderQueue = (int)RenderQueue.Transparent
            };
            // Depth-tests the cells against world geometry with LessEqual and turns off the UI
            // rect and alpha clipping paths.
            material.SetInt("unity_GUIZTestMode", (int)CompareFunction.LessEqual);
            material.DisableKeyword("UNITY_UI_CLIP_RECT");
            material.DisableKeyword("UNITY_UI_ALPHACLIP");
            (Vector3[] vertices, Vector2[] coordinates, Color[] colors, int[] triangles) = Geometry();
            mesh = new Mesh { name = "Dream merchant cell", vertices = vertices, uv = coordinates, colors = colors, triangles = triangles };
            mesh.RecalculateBounds();
        }
        catch
        {
            // Dispose skips whichever of mesh or material was not yet created, so a partial build
            // is torn down before the error propagates.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Cell size is 0.43 of the slot spacing, up to 3.5% larger on full hover, and shrinks to zero
    /// as fade reaches 1; e.g. spacing 1, hover 1, fade 0 gives 0.43 * 1.035 = 0.445.
    /// </summary>
    internal static float Scale(float spacing, float hover, float fade) =>
        spacing * 0.43f * (1f + 0.035f * Math.Max(0f, Math.Min(1f, hover))) * (1f - Math.Max(0f, Math.Min(1f, fade)));

    internal static Color Tint(float hover, float fade)
    {
        float h = Math.Max(0f, Math.Min(1f, hover));
        // Fade scales only the alpha; e.g. hover 1, fade 0 gives (0.40, 1.15, 1.40, 0.90), and
        // fade 1 gives alpha 0.
        float f = 1f - Math.Max(0f, Math.Min(1f, fade));
        // Light blue at every hover state; hover raises brightness and alpha, never swaps hue.
        return new(0.22f + 0.18f * h, 0.65f + 0.50f * h, 0.90f + 0.50f * h, (0.65f + 0.25f * h) * f);
    }

    internal static (Vector3[] Vertices, Vector2[] UV, Color[] Colors, int[] Triangles) Geometry()
    {
        // Radii of six concentric vertex rings, from the centre (radius 0, where all 64 vertices
        // coincide) out to OuterRadius; each radius has a matching alpha in a.
        float[] r = { 0f, .8f, .9f, .96f, 1f, OuterRadius };
        // Faint centre so whatever sits on the cell stays readable, a rising band up to a bright
        // core ring, then a feathered rim fading to nothing.
        float[] a = { 0.035f, 0.035f, 0.10f, 0.60f, 0.20f, 0f };
        // Six rings of 64 vertices give 384 vertices, and five bands of 64 quads give 1920
        // triangle indices.
        Vector3[] vertices = new Vector3[r.Length * Segments];
        Vector2[] uv = new Vector2[vertices.Length];
        Color[] colors = new Color[vertices.Length];
        int[] triangles = new int[(r.Length - 1) * Segments * 6];
        for (int layer = 0; layer < r.Length; layer++)
        {
            for (int i = 0; i < Segments; i++)
            {
                int index = layer * Segments + i;
                double theta = i * 2.0 * Math.PI / Segments;
                Vector3 vertex = new((float)Math.Cos(theta) * r[layer], (float)Math.Sin(theta) * r[layer], 0f);
                vertices[index] = vertex;
                // UV maps radius 1 to the edge of the unit square, so the rim at 1.12 lands
                // slightly outside it.
                uv[index] = new(.5f + vertex.x * .5f, .5f + vertex.y * .5f);
                colors[index] = new(1f, 1f, 1f, a[layer]);
                if (layer == 0) continue;
                // Modulo wraps the last segment back to the first vertex of the same ring, closing
                // the band.
                int next = layer * Segments + (i + 1) % Segments;
                int previous = index - Segments;
                int strip = ((layer - 1) * Segments + i) * 6;
                // Two triangles per quad join segments i and i+1 of this ring with the same
                // segments of the ring inside it.
                triangles[strip] = previous; triangles[strip + 1] = index; triangles[strip + 2] = next;
                triangles[strip + 3] = previous; triangles[strip + 4] = next; triangles[strip + 5] = next - Segments;
            }
        }
        return (vertices, uv, colors, triangles);
    }

    internal View Create(Transform anchor)
    {
        GameObject owner = new("Offer halo") { layer = anchor.gameObject.layer };
        owner.transform.SetParent(anchor, false);
        // Every cell of this visual uses the same mesh and material instances.
        owner.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = owner.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        return new(anchor, renderer, spacing);
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        if (mesh) UnityEngine.Object.Destroy(mesh);
        if (material) UnityEngine.Object.Destroy(material);
    }

    internal sealed class View
    {
        private readonly Transform anchor;
        private readonly MeshRenderer renderer;
        private readonly float spacing;
        private readonly MaterialPropertyBlock properties = new();
        /// <summary>
        /// -1 lies outside the clamped range, so the first Apply always writes the colour.
        /// </summary>
        private float lastHover = -1f;
        private float lastFade = -1f;

        internal View(Transform anchor, MeshRenderer renderer, float spacing)
        {
            this.anchor = anchor;
            this.renderer = renderer;
            this.spacing = spacing;
        }

        internal void Apply(Camera camera, float hover, float fade)
        {
            if (!renderer)
            {
                return;
            }
            Transform cell = renderer.transform;
            // The offset runs from the camera through the anchor, pushing the cell 0.16 units
            // beyond the anchor as seen from the camera; with no camera it uses the anchor's
            // backward axis.
            Vector3 toCamera = camera ? (anchor.position - camera.transform.position).normalized : -anchor.forward;
            cell.position = anchor.position + toCamera * 0.16f;
            // Copying the camera rotation keeps the ring's flat face square to the view.
            cell.rotation = camera ? camera.transform.rotation : anchor.rotation;
            cell.localScale = Vector3.one * Scale(spacing, hover, fade);
            // Position and scale update on every call, but the property block is rewritten only
            // when hover or fade change.
            if (hover == lastHover && fade == lastFade) return;
            lastHover = hover;
            lastFade = fade;
            properties.SetColor("_Color", Tint(hover, fade));
            renderer.SetPropertyBlock(properties);
        }
    }
}
