/*
 * Owns one point light under a given parent that fades in at the selected target and fades out
 * fully before moving to another one. Tick advances FadeState, moves the light only once the fade
 * belongs to the selected target, sets intensity from the smoothed fade and logs up to eight
 * settled states.
 */
using System;
using UnityEngine;

namespace ElbeTec.Dreams;

/// <summary>Warm point light attached to the selected exit beacon; never rides along during a fade.</summary>
internal sealed class DreamGuidanceLight : IDisposable
{
    internal const float PeakIntensity = 1.5f;
    internal const float Range = 2.5f;
    private GameObject root;
    private Light light;
    private int reports;
    private readonly FadeState state = new();
    /// <summary>
    /// Starts at -2 rather than -1, so the initial no-target state at fade 0 is logged once too.
    /// </summary>
    private int reportedTarget = -2;

    internal sealed class FadeState
    {
        internal int Current = -1;
        internal float Fade;
        /// <summary>
        /// Fade moves at 1/0.4 per second. On a target change, fading out takes Fade*0.4 seconds,
        /// and any time left over fades in the new target. Example: Fade 0.5, new target, 0.3
        /// seconds: outgoing 0.2, leftover 0.1, Fade 0.25. Non-positive, NaN and infinite steps are
        /// ignored, and a negative target holds Fade at 0.
        /// </summary>
        internal void Advance(int selected, float seconds)
        {
            if (seconds <= 0 || float.IsNaN(seconds) || float.IsInfinity(seconds)) return;
            if (Current != selected)
            {
                float outgoing = Fade * .4f;
                if (seconds < outgoing)
                {
                    Fade -= seconds / .4f;
                    return;
                }
                seconds -= outgoing;
                Fade = 0f;
                Current = selected;
            }
            Fade = Current < 0 ? 0f : Math.Min(1f, Fade + seconds / .4f);
        }
    }

    /// <summary>
    /// Built with zero intensity and disabled, so nothing shows until Tick raises the fade; on any
    /// failure the partly built object is destroyed and the exception rethrown.
    /// </summary>
    internal DreamGuidanceLight(Transform parent)
    {
        try
        {
            root = new GameObject("Dream exit guidance light");
            root.SetActive(false);
            root.transform.SetParent(parent, false);
            light = root.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = Range;
            light.cullingMask = ~0;
            light.color = new Color(1f, .86f, .64f);
            light.useColorTemperature = false;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
            light.bounceIntensity = 0;
            light.intensity = 0;
            light.enabled = false;
            root.SetActive(true);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Lowers center to 0.4 above the bottom of a span of the given height, then moves 0.25 along
    /// the normal's x and z, forward when fromA and backward otherwise. Example: height 2 gives a y
    /// offset of -0.6.
    /// </summary>
    internal static DreamPoint Position(DreamPoint center, float height, DreamPoint normal, bool fromA) =>
        DreamFloorPlanner.Add(DreamFloorPlanner.Add(center, DreamFloorPlanner.P(0, -height / 2 + .4f, 0)), DreamFloorPlanner.P(normal.x * (fromA ? .25f : -.25f), 0, normal.z * (fromA ? .25f : -.25f)));

    internal void Tick(int selected, DreamPoint position, float seconds)
    {
        state.Advance(selected, seconds);
        // While an old target fades out, the light stays where it was.
        if (state.Current == selected && selected >= 0)
            root.transform.localPosition = (Vector3)position;
        light.intensity = PeakIntensity * DreamVeilSurface.Smooth(state.Fade);
        light.enabled = state.Fade > 0;
        // Logs at most eight times: whenever a target settles at full fade or no target settles at
        // zero, but never twice in a row for the same target.
        if (reports < 8 && reportedTarget != state.Current && ((state.Current < 0 && state.Fade == 0) || state.Fade == 1))
        {
            reportedTarget = state.Current;
            reports++;
            Debug.Log("[DreamGuidance] " + Describe());
        }
    }

    internal string Describe() =>
        "target=" + state.Current + " enabled=" + (light && light.enabled) + " active=" + (root && root.activeInHierarchy) +
        " intensity=" + (light ? light.intensity : 0) + " range=" + (light ? light.range : 0) +
        " position=" + (root ? root.transform.position.ToString("F2") : "none") +
        " mask=" + (light ? light.cullingMask : 0);

    public void Dispose()
    {
        if (!root) return;
        root.SetActive(false);
        UnityEngine.Object.Destroy(root);
    }
}
