/*
 * Builds a local preview of the passage veils for one room and draws it every frame. Prepare
 * copies the default canvas material, makes one DreamVeilRenderer for each look the mode asks for,
 * sized to the largest port, and hangs one veil instance from a child frame on each port. Update
 * moves the dissolve fade along, then calls every renderer's BeginFrame, then every instance's
 * Apply, then every renderer's EndFrame. OnDestroy releases the instances before it disposes their
 * renderers, and destroys the shared material last.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace ElbeTec.Dreams
{
    /// <summary>
    /// Showroom preview of the passage veils on every port of one room. Modes: old is the legacy
    /// plane, new the cloud veil the dream uses, mask the layered feathered surfaces, and compare
    /// puts old on even ports and new on odd ones. Local only; it owns its material and renderers.
    /// </summary>
    internal sealed class DreamVeilPreview : MonoBehaviour
    {
        /// <summary>
        /// Each instance is kept with the renderer that created it, because Apply and Release must
        /// be called on that same renderer.
        /// </summary>
        private readonly List<(DreamVeilRenderer Renderer, DreamVeilRenderer.Instance Instance)> veils = new();
        /// <summary>
        /// Each renderer appears here once, however many ports use it (two at most, in compare
        /// mode), so its frame is begun and ended once per Update.
        /// </summary>
        private readonly List<DreamVeilRenderer> renderers = new();
        /// <summary>
        /// Refilled each frame from the camera rather than allocated anew.
        /// </summary>
        private readonly Plane[] frustum = new Plane[6];
        private Material material;
        /// <summary>
        /// The multiplier passed to every Apply: 1 is fully shown, 0 is gone.
        /// </summary>
        private float fade = 1f;
        private bool dissolving;

        internal void Prepare(DreamRoomDefinition definition, string mode, ManualLogSource log)
        {
            // The same transparent material the dream's navigation effects build.
            Material transparent = Canvas.GetDefaultCanvasMaterial();
            // Fails early if the shader lacks the properties that the next lines set.
            if (!transparent || !transparent.shader || !transparent.shader.isSupported
                || !transparent.HasProperty("_MainTex") || !transparent.HasProperty("_Color"))
                throw new InvalidOperationException("Dream veil preview shader unavailable.");
            material = new Material(transparent) { name = "Dream veil preview", mainTexture = Texture2D.whiteTexture, color = Color.white, renderQueue = (int)RenderQueue.Transparent };
            // The UI shader reads its depth test from unity_GUIZTestMode, and LessEqual makes
            // scene geometry hide the veils.
            material.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            material.DisableKeyword("UNITY_UI_CLIP_RECT");
            material.DisableKeyword("UNITY_UI_ALPHACLIP");
            float width = 0f, height = 0f;
            // The renderers are sized to the widest and tallest port, even when these are
            // different ports: ports of 2×3 and 4×2 give 4×3.
            foreach (DreamPort port in definition.ports) { width = Math.Max(width, port.width); height = Math.Max(height, port.height); }
            DreamVeilRenderer old = mode == "old" || mode == "compare" ? Add(new DreamVeilRenderer(material, DreamVeilSettings.Current, width, height, legacy: true)) : null;
            DreamVeilRenderer current = mode == "new" || mode == "compare" ? Add(new DreamVeilRenderer(material, DreamVeilSettings.Current, width, height)) : null;
            DreamVeilRenderer mask = mode == "mask" ? Add(new DreamVeilRenderer(material, DreamVeilSettings.Current, width, height, layered: true)) : null;
            for (int i = 0; i < definition.ports.Length; i++)
            {
                DreamPort port = definition.ports[i];
                // Placed like a dream passage: centred in the opening, facing outward.
                GameObject frame = new("Dream veil preview " + i);
                frame.transform.SetParent(transform, false);
                // Raised by half the port's height, so the frame's centre sits at the middle of
                // the opening.
                frame.transform.localPosition = DreamFloorPlanner.Add(port.point, DreamFloorPlanner.P(0, port.height / 2f, 0));
                frame.transform.localRotation = Quaternion.Euler(0f, port.outward * 90f, 0f);
                // Mask wins if it exists. In compare mode port 0 gets old, port 1 new, port 2 old,
                // and so on. Otherwise the mode's single renderer is used.
                DreamVeilRenderer renderer = mask ?? (mode == "compare" ? (i % 2 == 0 ? old : current) : old ?? current);
                veils.Add((renderer, renderer.Create(frame.transform, port.width, port.height)));
            }
            log.LogInfo("[DreamVeil] Showroom preview template=" + definition.id + " mode=" + mode + " ports=" + definition.ports.Length);
        }

        private DreamVeilRenderer Add(DreamVeilRenderer renderer) { renderers.Add(renderer); return renderer; }

        /// <summary>
        /// Fades every veil out at the settings' dissolve pace, from full again on each call.
        /// </summary>
        internal void Dissolve() { fade = 1f; dissolving = true; }

        private void Update()
        {
            // Steps of deltaTime/dissolve take the fade from 1 to 0 in dissolve seconds. With
            // dissolve 2 at 60 fps, each step is 1/120.
            if (dissolving) fade = Mathf.MoveTowards(fade, 0f, Time.deltaTime / DreamVeilSettings.Current.dissolve);
            Camera camera = Utils.GetMainCamera();
            // Without a camera, the preview's own position is the anchor and no frustum is passed.
            Vector3 anchor = camera ? camera.transform.position : transform.position;
            if (camera) GeometryUtility.CalculateFrustumPlanes(camera, frustum);
            foreach (DreamVeilRenderer renderer in renderers)
            {
                if (camera) renderer.SetNearClip(camera.nearClipPlane);
                renderer.BeginFrame(Time.time);
            }
            foreach (var veil in veils) veil.Renderer.Apply(veil.Instance, fade, anchor, camera ? frustum : null);
            foreach (DreamVeilRenderer renderer in renderers) renderer.EndFrame();
        }

        private void OnDestroy()
        {
            // The instance is copied out because a list element's tuple field cannot be passed by
            // ref.
            for (int i = 0; i < veils.Count; i++) { DreamVeilRenderer.Instance instance = veils[i].Instance; veils[i].Renderer.Release(ref instance); }
            veils.Clear();
            foreach (DreamVeilRenderer renderer in renderers) renderer.Dispose();
            renderers.Clear();
            if (material) Destroy(material);
        }
    }
}
