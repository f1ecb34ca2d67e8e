/*
 * Draws veils over passages near the player's section and drives a guidance light toward the
 * selected passage, all as local objects under the given parent. Each Tick gathers the wanted
 * passages, which are the current section's edges plus the edges of every section they lead to. It
 * then creates views for wanted passages that are unexplored and allow a veil, fades each veil
 * toward 0 or 1, and destroys views that leave the wanted set or fade out. The material and the
 * fog renderer belong to this object; the renderer is rebuilt whenever the veil settings object is
 * replaced. Dispose releases the views, light, renderer and material.
 */
namespace ElbeTec.Dreams;

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// Local-only collectible veils and directional guidance for one room layout.
internal sealed class DreamNavigationEffects : IDisposable {
    private readonly Transform parent;
    private readonly DreamPassageGraph graph;
    private readonly Material material;
    private readonly DreamGuidanceLight guidance;
    private DreamVeilRenderer fog;
    /// <summary>
    /// Maps a passage index to its live view.
    /// </summary>
    private readonly Dictionary<int, View> views = new();
    /// <summary>
    /// These buffers are reused by every Tick, so each frame avoids allocating new collections.
    /// </summary>
    private readonly HashSet<int> wanted = new();
    private readonly List<int> remove = new();
    private readonly Plane[] frustum = new Plane[6];

    private sealed class View {
        internal GameObject Root; internal DreamVeilRenderer.Instance Fog;
        internal float Veil = 1f;
    }

    internal DreamNavigationEffects(Transform parent, DreamPassageGraph graph) {
        this.parent = parent;
        this.graph = graph;
        // Copies the default UI canvas material. The constructor throws if its shader is
        // unsupported or lacks _MainTex or _Color.
        Material transparent = Canvas.GetDefaultCanvasMaterial();
        if (!transparent || !transparent.shader || !transparent.shader.isSupported
            || !transparent.HasProperty("_MainTex") || !transparent.HasProperty("_Color"))
            throw new InvalidOperationException("Dream navigation transparent shader unavailable.");
        material = new Material(transparent) {
            name = "Dream passage unlit", mainTexture = Texture2D.whiteTexture,
            color = Color.white, renderQueue = (int)RenderQueue.Transparent
        };
        // Uses LessEqual for the UI shader's z-test so veils are depth-tested against scene
        // geometry.
        material.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
        material.DisableKeyword("UNITY_UI_CLIP_RECT");
        material.DisableKeyword("UNITY_UI_ALPHACLIP");
        try {
            fog = CreateFog();
            guidance = new DreamGuidanceLight(parent);
        } catch {
            fog?.Dispose();
            guidance?.Dispose();
            UnityEngine.Object.Destroy(material);
            throw;
        }
    }

    private DreamVeilRenderer CreateFog() {
        // Sizes the renderer to the largest passage width and height across all passages, which is
        // 0 when there are none.
        float width = 0f, height = 0f;
        foreach (DreamPassage passage in graph.Passages) {
            width = Math.Max(width, passage.Width);
            height = Math.Max(height, passage.Height);
        }
        return new DreamVeilRenderer(material, DreamVeilSettings.Current, width, height, false, false);
    }

    private View Create(int edge, HashSet<string> explored) {
        DreamPassage passage = graph.Passages[edge];
        GameObject root = new("Dream passage " + passage.Id);
        root.transform.SetParent(parent, false);
        root.transform.localPosition = passage.Center;
        root.transform.localRotation = Quaternion.Euler(0f, passage.Turn * 90f, 0f);
        // Starts fully veiled only for an unexplored passage that allows a veil; otherwise starts
        // at 0 with no fog instance.
        View view = new() { Root = root, Veil = passage.VeilAllowed && !explored.Contains(passage.Id) ? 1f : 0f };
        if (view.Veil > 0f) view.Fog = fog.Create(root.transform, passage.Width, passage.Height);
        views.Add(edge, view);
        return view;
    }

    internal void Tick(int section, int selected, HashSet<string> explored, float seconds, float time) {
        // The settings object is compared by reference. When it is replaced, every instance is
        // released and the renderer rebuilt, and instances are recreated only for views still
        // veiled.
        if (!ReferenceEquals(fog.Settings, DreamVeilSettings.Current)) {
            foreach (View view in views.Values) fog.Release(ref view.Fog);
            fog.Dispose();
            fog = CreateFog();
            foreach (KeyValuePair<int, View> pair in views)
                if (pair.Value.Veil > 0f && graph.Passages[pair.Key].VeilAllowed)
                    pair.Value.Fog = fog.Create(pair.Value.Root.transform,
                        graph.Passages[pair.Key].Width, graph.Passages[pair.Key].Height);
        }
        // Guides only when the selected passage touches the current section; otherwise target is
        // -1 with a default position. The side argument is true when the section is the passage's
        // end A.
        int target = section >= 0 && section < graph.Adjacent.Count && graph.Adjacent[section].Contains(selected) ? selected : -1;
        DreamPoint from = target < 0 ? default : DreamGuidanceLight.Position(graph.Passages[target].Center, graph.Passages[target].Height,
            graph.Passages[target].Normal, section == graph.Passages[target].A);
        guidance.Tick(target, from, seconds);
        wanted.Clear();
        // Example: section 2 with passages 5 and 7, where passage 5 leads to section 3 with
        // passages 5 and 9, wants {5, 7, 9} plus section 7's other side.
        if (section >= 0) foreach (int edge in graph.Adjacent[section]) {
            wanted.Add(edge);
            foreach (int side in graph.Adjacent[graph.Passages[edge].Other(section)]) wanted.Add(side);
        }
        Camera camera = Utils.GetMainCamera();
        // Without a camera, the parent's position serves as the anchor and a null frustum is
        // passed.
        Vector3 anchor = camera ? camera.transform.position : parent.position;
        if (camera) GeometryUtility.CalculateFrustumPlanes(camera, frustum);
        if (camera) fog.SetNearClip(camera.nearClipPlane);
        fog.BeginFrame(time);
        foreach (int edge in wanted) if (!views.ContainsKey(edge)
            && graph.Passages[edge].VeilAllowed && !explored.Contains(graph.Passages[edge].Id)) Create(edge, explored);
        remove.Clear();
        foreach (KeyValuePair<int, View> pair in views) {
            int edge = pair.Key; View view = pair.Value;
            bool active = wanted.Contains(edge);
            view.Root.SetActive(active);
            // Fades at seconds / dissolve per frame. With dissolve 0.8 and 0.016 s frames, an
            // explored passage fades by 0.02 per frame, taking 50 frames.
            view.Veil = UnityEngine.Mathf.MoveTowards(view.Veil,
                graph.Passages[edge].VeilAllowed && !explored.Contains(graph.Passages[edge].Id) ? 1f : 0f,
                seconds / fog.Settings.dissolve);
            // A view that is no longer wanted is removed at once, without fading. Removal waits
            // until after the loop because a dictionary cannot change while it is enumerated.
            if (!active || view.Veil == 0f) remove.Add(edge);
            else fog.Apply(view.Fog, view.Veil, anchor, camera ? frustum : null);
        }
        // A removed view is recreated on a later Tick if its passage is wanted again and still
        // unexplored.
        foreach (int edge in remove) {
            View view = views[edge];
            fog.Release(ref view.Fog);
            view.Root.SetActive(false); UnityEngine.Object.Destroy(view.Root);
            views.Remove(edge);
        }
        fog.EndFrame();
    }

    public void Dispose() {
        foreach (View view in views.Values) {
            fog.Release(ref view.Fog);
            if (view.Root) {
                view.Root.SetActive(false); UnityEngine.Object.Destroy(view.Root);
            }
        }
        // Destroys the material last, after the renderer that uses it.
        views.Clear(); guidance.Dispose(); fog.Dispose(); UnityEngine.Object.Destroy(material);
    }

    internal string DescribeGuidance() {
        return guidance.Describe();
    }
}
