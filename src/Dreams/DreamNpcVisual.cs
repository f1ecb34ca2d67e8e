/*
 * Builds a local NPC body from a vanilla prefab's rig under an anchor, plays one looping idle
 * through a manually stepped PlayableGraph and fits a capsule collider to the posed meshes. Create
 * looks up the prefab by kind. Build checks the rig and the idle clip, adds an Animator and
 * DreamNpcIdle, then measures, scales and lifts the visual before pinning its transform again.
 * DreamNpcIdle samples the clip and then restores the pinned local transform, so the animation
 * cannot move the root; Pin must run again after any intended transform change.
 */
namespace ElbeTec.Dreams;

using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Playables;

internal sealed class DreamNpcIdle : MonoBehaviour {
    private Animator animator;
    private AnimationClip idle;
    private UnityEngine.Playables.PlayableGraph graph;
    private UnityEngine.Animations.AnimationClipPlayable clip;
    private Vector3 position, scale;
    private Quaternion rotation;
    private double time;

    /// <summary>
    /// Wraps time into the clip, so 3.7 s on a 1.5 s clip gives 0.7 s. NaN, infinite or negative
    /// time, and a non-positive duration, all throw under the name time.
    /// </summary>
    internal static double LoopTime(double time, double duration) {
        if (double.IsNaN(time) || double.IsInfinity(time) || time < 0d || double.IsNaN(duration) || double.IsInfinity(duration) || duration <= 0d) throw new ArgumentOutOfRangeException(nameof(time));
        return time % duration;
    }

    internal void Initialize(Animator target, AnimationClip animation) {
        animator = target;
        idle = animation;
        Pin();
        StartPlayback();
    }

    internal void Pin() {
        position = transform.localPosition;
        rotation = transform.localRotation;
        scale = transform.localScale;
    }

    private void StartPlayback() {
        // AddComponent enables the component before Initialize sets the animator, so that first
        // OnEnable returns here. A graph that is already valid is never created twice.
        if (!animator || !idle || graph.IsValid()) return;
        time = 0d;
        // Rejects a zero-length clip before the animator is changed.
        _ = LoopTime(time, idle.length);
        // Clears the controller so only the playable output drives the avatar. AlwaysAnimate keeps
        // sampling while the NPC is off screen.
        animator.runtimeAnimatorController = null;
        animator.applyRootMotion = false;
        animator.fireEvents = false;
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        animator.enabled = true;
        try {
            graph = UnityEngine.Playables.PlayableGraph.Create("Dream NPC idle");
            // In manual mode the graph advances only through Sample, which sets the time
            // explicitly and evaluates.
            graph.SetTimeUpdateMode(UnityEngine.Playables.DirectorUpdateMode.Manual);
            clip = UnityEngine.Animations.AnimationClipPlayable.Create(graph, idle);
            clip.SetApplyFootIK(false);
            clip.SetApplyPlayableIK(false);
            UnityEngine.Animations.AnimationPlayableOutput output = UnityEngine.Animations.AnimationPlayableOutput.Create(graph, "Idle", animator);
            output.SetSourcePlayable(clip);
            graph.Play();
            Sample();
        } catch {
            // Any failure destroys the partial graph and disables the animator before rethrowing.
            Release(); throw;
        }
    }

    private void Sample() {
        try {
            clip.SetTime(time);
            graph.Evaluate(0f);
        } finally {
            // Runs even when evaluation throws, so the pinned local transform always wins over
            // animated root values.
            transform.localPosition = position;
            transform.localRotation = rotation;
            transform.localScale = scale;
        }
    }

    private void LateUpdate() {
        if (!graph.IsValid()) return;
        if (!animator || !idle) { Release(); return; }
        // Advances by scaled delta time, so the idle pauses when game time stops.
        time = LoopTime(time + UnityEngine.Time.deltaTime, idle.length);
        Sample();
    }

    private void OnEnable() {
        StartPlayback();
    }

    private void OnDisable() {
        Release();
    }

    private void OnDestroy() {
        Release();
    }

    private void Release() {
        if (graph.IsValid()) graph.Destroy();
        graph = default;
        if (animator) animator.enabled = false;
    }
}

/// Shared local dream-body projection; allocates no players, animations, or network identities.
internal static class DreamNpcVisual {
    internal static string NameToken(DreamEncounterKind kind) {
        return kind == DreamEncounterKind.Merchant ? "$braviro_dream_merchant_name" : "$braviro_dream_craftsman_name";
    }

    internal static string PrefabName(DreamEncounterKind kind) {
        return kind == DreamEncounterKind.Merchant ? "Skeleton" : "Troll";
    }

    internal static string IdleName(DreamEncounterKind kind) {
        return kind == DreamEncounterKind.Merchant ? "Idle" : "Idle_Breathing";
    }

    internal static float Scale(DreamEncounterKind kind, float height) {
        if (!DreamPoint.FiniteValue(height) || height <= 0f) throw new ArgumentOutOfRangeException(nameof(height));
        // The Merchant keeps scale 1. The Craftsman is shrunk to at most 1.85 tall: a height of
        // 3.7 gives 0.5, and 1.2 gives 1.
        return kind == DreamEncounterKind.Merchant ? 1f : Math.Min(1f, 1.85f / height);
    }

    internal static float Radius(DreamPoint size) {
        if (!size.Finite || size.x <= 0f || size.y <= 0f || size.z <= 0f) throw new ArgumentOutOfRangeException(nameof(size));
        // Half the larger horizontal size, capped at half the height. Size (0.9, 2, 0.6) gives
        // min(2, 0.9) × 0.5 = 0.45.
        return Math.Min(size.y, Math.Max(size.x, size.z)) * 0.5f;
    }

    internal static void Create(DreamEncounterKind kind, Transform anchor) {
        if (kind != DreamEncounterKind.Merchant && kind != DreamEncounterKind.Craftsman) throw new ArgumentOutOfRangeException(nameof(kind));
        GameObject prefab = PrefabManager.Instance.GetPrefab(PrefabName(kind));
        if (!prefab) throw new InvalidOperationException("Vanilla dream NPC prefab unavailable: " + PrefabName(kind));
        // Takes the first animator whose own GameObject is active; a null result makes Build
        // throw.
        Animator source = prefab.GetComponentsInChildren<Animator>().FirstOrDefault(animator => animator.gameObject.activeSelf);
        Build(kind, source, anchor);
    }

    internal static void Build(DreamEncounterKind kind, Animator source, Transform anchor) {
        if (!source || !source.avatar || !source.runtimeAnimatorController) throw new InvalidOperationException("Vanilla dream NPC rig unavailable: " + PrefabName(kind));
        // Finds the idle by exact name among the controller's clips; it must be non-legacy and
        // looping.
        AnimationClip idle = source.runtimeAnimatorController.animationClips.FirstOrDefault(c => c && c.name == IdleName(kind));
        if (!idle || idle.legacy || !idle.isLooping) throw new InvalidOperationException("Audited looping NPC idle unavailable: " + IdleName(kind));
        GameObject visual = DreamContentVisual.Project(source.transform, anchor, false);
        Animator animator = visual.AddComponent<Animator>();
        animator.avatar = source.avatar;
        DreamNpcIdle loop = visual.AddComponent<DreamNpcIdle>();
        loop.Initialize(animator, idle);
        // Measures after Initialize has sampled time 0, so the bounds are the idle's first pose in
        // anchor space.
        Bounds bounds = StandingBounds(visual.transform, anchor);
        float scale = Scale(kind, bounds.size.y);
        visual.transform.localScale *= scale;
        bounds = new(bounds.center * scale, bounds.size * scale);
        // Centers the body over the anchor and puts its lowest point 0.03 above the anchor; a
        // min.y of -0.2 gives a lift of 0.23.
        Vector3 lift = new(-bounds.center.x, 0.03f - bounds.min.y, -bounds.center.z);
        visual.transform.localPosition += lift;
        bounds.center += lift;
        // Pins again so later samples keep the new scale and position instead of restoring the
        // earlier ones.
        loop.Pin();
        // The collider is on the anchor, so the anchor-space bounds map straight onto it.
        CapsuleCollider collider = anchor.gameObject.AddComponent<CapsuleCollider>();
        collider.radius = Radius(bounds.size);
        collider.height = bounds.size.y;
        collider.center = bounds.center;
    }

    private static Bounds StandingBounds(Transform visual, Transform anchor) {
        // One temporary mesh is reused for every baked renderer and destroyed in the finally
        // block.
        Mesh mesh = new();
        bool any = false; Bounds total = default;
        try {
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>()) {
                Bounds local;
                if (renderer is SkinnedMeshRenderer skinned) {
                    // Bakes the current pose at unit scale; TransformPoint below applies the scale once.
                    skinned.BakeMesh(mesh, false); mesh.RecalculateBounds(); local = mesh.bounds;
                } else if (renderer is MeshRenderer) {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter == null || !filter.sharedMesh) continue;
                    local = filter.sharedMesh.bounds;
                } else continue;
                // Transforms all eight corners of each renderer's local box into anchor space and
                // grows one box around them.
                for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2) {
                    Vector3 corner = local.center + Vector3.Scale(local.extents, new(x, y, z));
                    Vector3 point = anchor.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                    // The first corner seeds a zero-size box, so the anchor origin is not included
                    // by accident.
                    if (!any) { total = new(point, Vector3.zero); any = true; } else total.Encapsulate(point);
                }
            }
            if (!any) throw new InvalidOperationException("Dream NPC has no projected meshes.");
            // Throws here if the measured box has a zero or non-finite size.
            _ = Radius(total.size);
            return total;
        } finally { UnityEngine.Object.Destroy(mesh); }
    }
}
