/*
 * Builds a mist layer inside a trance overlay from the albedo texture of the mist particle prefab.
 * Create makes a full-size host with a CanvasGroup and six cloud images. Update fades the group in
 * over FadeSeconds, using unscaled time, while Animate drifts the clouds. ConfigureTextClearing
 * and SetTextClearing thin the mist around a text rect, either through one shader material per
 * cloud or, with no shader or after a failure, through TranceFogClearingImage, which rebuilds its
 * mesh as a vertex grid with per-vertex alpha. FadeOut fades a given overlay out over the same
 * time and then destroys it.
 */
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ElbeTec.Effects
{
    /// <summary>
    /// Mist overlay of six drifting cloud images stretched over a trance overlay. It fades in and
    /// out over FadeSeconds and can thin itself around a text area, either through a shader
    /// material or through a mesh fallback.
    /// </summary>
    internal sealed class TranceMistVfx : MonoBehaviour
    {
        private const int CloudCount = 6;
        /// <summary>
        /// Duration of both the fade-in and the fade-out. At half of it, smoothstep gives an alpha
        /// of 0.5.
        /// </summary>
        private const float FadeSeconds = 1.2f;

        private readonly RawImage[] clouds = new RawImage[CloudCount];
        private CanvasGroup group;
        /// <summary>
        /// Holds one material per cloud while shader clearing is on. A null value makes Animate use
        /// the mesh fallback.
        /// </summary>
        private Material[] clearingMaterials;
        private RectTransform clearingArea;
        private float clearStrength;
        private float elapsed;
        private float fadeOutElapsed;
        /// <summary>
        /// The CanvasGroup added by FadeOut. When it is set, Update fades that overlay out instead
        /// of fading the mist in.
        /// </summary>
        private CanvasGroup closingOverlay;
        /// <summary>
        /// Static, so a missing texture is reported only once across all instances.
        /// </summary>
        private static bool warnedUnavailable;
        private bool dense;

        internal static TranceMistVfx Create(Transform overlay, ManualLogSource log, bool dense = false)
        {
            GameObject host = null;
            try
            {
                // The texture comes from the particle material of the mist prefab. If any link in
                // that chain is missing, no mist is made and null is returned.
                GameObject prefab = PrefabManager.Instance.GetPrefab("vfx_mistlands_mist");
                var renderer = prefab ? prefab.GetComponent<ParticleSystemRenderer>() : null;
                var material = renderer ? renderer.sharedMaterial : null;
                int albedoId = Shader.PropertyToID("_AlbedoMap");
                Texture texture = material && material.HasProperty(albedoId) ? material.GetTexture(albedoId) : null;
                if (!texture)
                {
                    if (!warnedUnavailable)
                    {
                        warnedUnavailable = true;
                        log.LogWarning("Trance mist texture unavailable; keeping the normal trance backdrop.");
                    }
                    return null;
                }

                // Shares the overlay's layer and is stretched to fill the overlay with zero
                // offsets.
                host = new GameObject("TranceMist", typeof(RectTransform), typeof(CanvasGroup), typeof(Canvas));
                host.layer = overlay.gameObject.layer;
                var rect = host.GetComponent<RectTransform>();
                rect.SetParent(overlay, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = rect.offsetMax = Vector2.zero;

                var vfx = host.AddComponent<TranceMistVfx>();
                vfx.Initialize(texture, dense);
                return vfx;
            }
            catch (System.Exception ex)
            {
                // The host is deactivated first, because Destroy only takes effect at the end of
                // the frame.
                if (host)
                {
                    host.SetActive(false);
                    Destroy(host);
                }
                log.LogWarning("Cannot create local trance mist: " + ex);
                return null;
            }
        }

        private void Initialize(Texture texture, bool dense)
        {
            this.dense = dense;
            group = GetComponent<CanvasGroup>();
            // Starts invisible and never takes input or blocks raycasts.
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
            for (int i = 0; i < CloudCount; i++)
            {
                // TranceFogClearingImage is a RawImage, so GetComponent<RawImage> below returns
                // it.
                var cloud = new GameObject("MistCloud", typeof(RectTransform), typeof(TranceFogClearingImage))
                {
                    layer = gameObject.layer
                };
                cloud.transform.SetParent(transform, false);
                var image = cloud.GetComponent<RawImage>();
                image.texture = texture;
                image.raycastTarget = false;
                clouds[i] = image;
            }
            // One Animate call places the clouds before the first frame renders.
            Animate();
        }

        private void Update()
        {
            // Unscaled time keeps the animation moving when the game's time scale is zero.
            elapsed += Time.unscaledDeltaTime;
            if (closingOverlay)
            {
                fadeOutElapsed += Time.unscaledDeltaTime;
                // The fade-out uses 1 minus smoothstep, so alpha eases from 1 to 0; at 0.6 s it is
                // 0.5.
                float remaining = 1f - Mathf.SmoothStep(
                    0f,
                    1f,
                    Mathf.Clamp01(fadeOutElapsed / FadeSeconds));
                closingOverlay.alpha = remaining;
                if (fadeOutElapsed >= FadeSeconds)
                {
                    // When the fade is finished, the overlay is hidden and destroyed, and this
                    // frame's Animate is skipped.
                    closingOverlay.gameObject.SetActive(false);
                    Object.Destroy(closingOverlay.gameObject);
                    return;
                }
            }
            else
            {
                // The fade-in eases the group alpha from 0 to 1 over FadeSeconds and then holds it
                // at 1.
                group.alpha = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / FadeSeconds));
            }
            Animate();
        }

        internal void ConfigureTextClearing(
            Shader shader,
            Texture noise,
            RectTransform area)
        {
            // Any previous clearing is removed first, so a null area leaves clearing off.
            ClearTextClearing();
            if (!area)
            {
                return;
            }

            clearingArea = area;
            // Without a shader the area is still kept, and Animate uses the mesh fallback.
            if (!shader)
            {
                return;
            }

            try
            {
                clearingMaterials = new Material[CloudCount];
                for (int i = 0; i < CloudCount; i++)
                {
                    var material = new Material(shader)
                    {
                        name = "TranceFogSoftOpening_" + i
                    };
                    // These values are set once per material. Animate updates the clear center,
                    // radius and strength every frame.
                    material.SetFloat("_Mode", 1f);
                    material.SetFloat("_Reveal", 1f);
                    if (noise)
                    {
                        material.SetTexture("_NoiseTex", noise);
                    }
                    clearingMaterials[i] = material;
                    clouds[i].material = material;
                }
            }
            catch (System.Exception ex)
            {
                // Gameplay must never depend on the optional GPU cloud material.
                ClearTextClearing();
                // ClearTextClearing destroys any materials already made and resets the area, so
                // the area is set again here to run the mesh fallback.
                clearingArea = area;
                Debug.LogWarning(
                    "Utility Sorcery: GPU mist clearing disabled; using low-vertex UI fallback: " +
                    ex.Message);
            }
        }

        internal void SetTextClearing(float value)
        {
            // The clamped strength is applied on the next Animate, on either path.
            clearStrength = Mathf.Clamp01(value);
        }

        internal void ClearTextClearing()
        {
            clearStrength = 0f;
            clearingArea = null;
            for (int i = 0; i < clouds.Length; i++)
            {
                if (clouds[i] is TranceFogClearingImage ui)
                {
                    // Strength zero returns each fallback image that had an opening to its plain
                    // quad mesh.
                    ui.SetOpening(Vector2.zero, Vector2.one, 0f);
                }
            }
            if (clearingMaterials == null)
            {
                return;
            }
            for (int i = 0; i < clearingMaterials.Length; i++)
            {
                // Each cloud is detached from its material before the material is destroyed.
                if (clouds[i])
                {
                    clouds[i].material = null;
                }
                if (clearingMaterials[i])
                {
                    Object.Destroy(clearingMaterials[i]);
                }
            }
            clearingMaterials = null;
        }

        internal void FadeOut(GameObject overlay)
        {
            // A second call during the fade is ignored, so the fade does not restart.
            if (closingOverlay)
            {
                return;
            }
            // Update drives the alpha of this added CanvasGroup.
            closingOverlay = overlay.AddComponent<CanvasGroup>();
            closingOverlay.interactable = false;
            closingOverlay.blocksRaycasts = false;
            fadeOutElapsed = 0f;
        }

        private void Animate()
        {
            for (int i = 0; i < CloudCount; i++)
            {
                // Cloud centers form a 3 by 2 grid in anchor space, with x at 0.12, 0.50 or 0.88
                // and y at 0.24 for the first three clouds and 0.76 for the rest. Phase offsets of
                // 1.7 make each cloud drift by up to 0.08 and 0.07 out of step with the others.
                float phase = i * 1.7f;
                Vector2 center = new Vector2(
                    0.12f + (i % 3) * 0.38f,
                    i < 3 ? 0.24f : 0.76f);
                center += new Vector2(
                    Mathf.Sin(elapsed * 0.13f + phase) * 0.08f,
                    Mathf.Cos(elapsed * 0.09f + phase) * 0.07f);
                // A half-size of 0.6 by 0.7 anchor units makes each cloud 1.2 by 1.4 times the
                // overlay, so the clouds overlap and run past its edges.
                var radius = new Vector2(0.6f, 0.7f);
                var rect = clouds[i].rectTransform;
                rect.anchorMin = center - radius;
                rect.anchorMax = center + radius;
                rect.offsetMin = rect.offsetMax = Vector2.zero;
                // Alpha swings between 0.66 and 0.80, or between 0.83 and 0.93 when dense.
                clouds[i].color = new Color(
                    0.88f,
                    0.92f,
                    0.94f,
                    (dense ? 0.88f : 0.73f) + Mathf.Sin(elapsed * 0.17f + phase) *
                    (dense ? 0.05f : 0.07f));

                if (!clearingArea)
                {
                    continue;
                }

                // The center of the text area is moved through world space into this cloud's local
                // space, where both the shader and the mesh measure positions.
                Vector3 center3 = clearingArea.TransformPoint(clearingArea.rect.center);
                Vector3 local = rect.InverseTransformPoint(center3);
                // Converts lengths in the area's units into cloud-local units. The 0.001 floor
                // avoids dividing by a zero scale.
                float xScale = Mathf.Abs(clearingArea.lossyScale.x /
                    Mathf.Max(0.001f, Mathf.Abs(rect.lossyScale.x)));
                float yScale = Mathf.Abs(clearingArea.lossyScale.y /
                    Mathf.Max(0.001f, Mathf.Abs(rect.lossyScale.y)));
                Vector2 clear = new Vector2(local.x, local.y);
                // The clear region is about half the area plus padding. For example, a 400 by 100
                // area at equal scale gives a radius of 214 by 55.
                Vector2 clearRadius = new Vector2(
                    clearingArea.rect.width * 0.48f * xScale + 22f * xScale,
                    clearingArea.rect.height * 0.43f * yScale + 12f * yScale);
                // The shader path receives the values as material properties; otherwise the
                // fallback image rebuilds its mesh.
                if (clearingMaterials != null)
                {
                    var material = clearingMaterials[i];
                    material.SetVector("_ClearCenter", new Vector4(clear.x, clear.y, 0f, 0f));
                    material.SetVector(
                        "_ClearRadius",
                        new Vector4(clearRadius.x, clearRadius.y, 0f, 0f));
                    material.SetFloat("_ClearStrength", clearStrength);
                }
                else if (clouds[i] is TranceFogClearingImage legacy)
                {
                    legacy.SetOpening(clear, clearRadius, clearStrength);
                }
            }
        }

        private void OnDestroy()
        {
            // Removes the openings and destroys the materials this component created.
            ClearTextClearing();
        }
    }

    /// <summary>
    /// A RawImage that, while a clearing strength is set, replaces its quad with a 13 by 13 vertex
    /// grid whose alpha drops inside an elliptical opening.
    /// </summary>
    internal sealed class TranceFogClearingImage : RawImage
    {
        private Vector2 center;
        private Vector2 radius;
        private float clearing;

        internal void SetOpening(Vector2 newCenter, Vector2 newRadius, float strength)
        {
            strength = Mathf.Clamp01(strength);
            // When clearing is off and stays off, the call returns without dirtying the mesh, so
            // calling it every frame costs nothing.
            if (strength <= 0.001f && clearing <= 0.001f)
            {
                return;
            }
            center = newCenter;
            // A radius of at least 1 keeps the distance divisions in OnPopulateMesh finite.
            radius = new Vector2(Mathf.Max(1f, newRadius.x), Mathf.Max(1f, newRadius.y));
            clearing = strength;
            SetVerticesDirty();
        }

        internal static float RemainingOpacity(float normalizedDistance, float strength)
        {
            // Smoothstep from distance 0.55 to 1.28. At full strength, opacity is 0.34 inside
            // 0.55, 1 beyond 1.28, and 0.67 at 0.915, where t is 0.5.
            float t = Mathf.Clamp01((normalizedDistance - 0.55f) / 0.73f);
            float softness = t * t * (3f - 2f * t);
            return 1f - 0.66f * (1f - softness) * Mathf.Clamp01(strength);
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Keep the default full-cloud mesh until the clearing begins.
            if (clearing <= 0.001f)
            {
                base.OnPopulateMesh(vh);
                return;
            }

            // Builds a 13 by 13 grid of vertices covering the rect, with UVs mapped from uvRect.
            // Alpha is set per vertex, so the opening is interpolated across the cells.
            vh.Clear();
            var rect = GetPixelAdjustedRect();
            var uv = uvRect;
            const int steps = 12;
            for (int y = 0; y <= steps; y++)
            {
                float v = y / (float)steps;
                for (int x = 0; x <= steps; x++)
                {
                    float u = x / (float)steps;
                    var point = new Vector2(
                        Mathf.Lerp(rect.xMin, rect.xMax, u),
                        Mathf.Lerp(rect.yMin, rect.yMax, v));
                    // The distance is elliptical, scaled so that it equals 1 on the edge of the
                    // clear radius.
                    float distance = new Vector2(
                        (point.x - center.x) / radius.x,
                        (point.y - center.y) / radius.y).magnitude;
                    var c = color;
                    c.a *= RemainingOpacity(distance, clearing);
                    var vertex = UIVertex.simpleVert;
                    vertex.position = point;
                    vertex.color = c;
                    vertex.uv0 = new Vector2(
                        Mathf.Lerp(uv.xMin, uv.xMax, u),
                        Mathf.Lerp(uv.yMin, uv.yMax, v));
                    vh.AddVert(vertex);
                }
            }
            for (int y = 0; y < steps; y++)
            {
                for (int x = 0; x < steps; x++)
                {
                    // Vertex index is y*13+x. Each cell takes two triangles from its corner, the
                    // vertex above it and their right-hand neighbours, which gives 288 triangles
                    // in all.
                    int row = y * (steps + 1);
                    int index = row + x;
                    vh.AddTriangle(index, index + steps + 1, index + 1);
                    vh.AddTriangle(index + 1, index + steps + 1, index + steps + 2);
                }
            }
        }
    }
}
