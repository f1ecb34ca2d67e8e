/*
 * Draws a shader overlay on the mesh surfaces of chosen game objects, submitted for each camera
 * just before culling. Begin creates or reuses one Entry per object and returns a Handle that
 * registers its own reason on that entry's lifetime; ending the handle drops the reason and can
 * flash and freeze a mesh snapshot. Tick rebinds to the current scene and local player, mirrors
 * suspended telekinesis leases into handles, advances lifetimes and drops finished entries.
 * RenderCamera, hooked to Camera.onPreCull, draws every entry whose alpha is positive. An
 * exception in any of these disposes the whole system through Fail.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace ElbeTec.Effects;

/// <summary>
///     Shared body-shaped surface overlay.
/// </summary>
internal sealed class SurfaceGlowSystem : IDisposable {
    /// <summary>
    /// Property IDs are resolved once and shared by every draw; the names must match the shader's
    /// properties.
    /// </summary>
    private static readonly int AlphaId = Shader.PropertyToID("_Opacity");
    private static readonly int IntensityId = Shader.PropertyToID("_Intensity");
    private static readonly int PulseId = Shader.PropertyToID("_Pulse");
    private readonly SorceryEffectConfig config;
    /// <summary>
    /// One Entry per target object, shared by all handles on that object.
    /// </summary>
    private readonly Dictionary<GameObject, Entry> entries = new();
    private readonly ManualLogSource log;
    /// <summary>
    /// Keyed by lease Id; the value can be null when Begin declined, and the key is still kept so
    /// the lease is not retried while it stays suspended.
    /// </summary>
    private readonly Dictionary<string, Handle> suspensions = new();
    /// <summary>
    /// Scratch collections reused each tick, so dictionaries are never modified while being
    /// enumerated.
    /// </summary>
    private readonly HashSet<string> seen = new();
    private readonly List<string> removedSuspensions = new();
    private readonly List<GameObject> removed = new();
    private AssetBundle bundle;
    private Material material;
    /// <summary>
    /// Set after the first load attempt, so a missing or unsupported shader is not retried.
    /// </summary>
    private bool probed;
    private bool disposed;
    /// <summary>
    /// The scene and local player the entries belong to; any change clears all entries and handles.
    /// </summary>
    private ZNetScene world;
    private Player character;

    /// <summary>
    /// Becomes Current, replacing any earlier instance, and hooks RenderCamera; Dispose undoes
    /// both.
    /// </summary>
    internal SurfaceGlowSystem(SorceryEffectConfig config, ManualLogSource log) {
        this.config = config;
        this.log    = log;
        Current     = this;
        Camera.onPreCull += RenderCamera;
    }

    internal static SurfaceGlowSystem Current { get; private set; }

    /// <summary>
    /// Walks from source up the parents and returns true only if root is reached before any
    /// Character, ZNetView or ItemDrop. The Character test runs before the root test, so a root
    /// that is itself a Character yields false, while a ZNetView on the root itself is accepted.
    /// </summary>
    internal static bool OwnsSurface(Transform root, Transform source) {
        for (Transform current = source; current; current = current.parent) {
            if (current.GetComponent<Character>()) return false;
            if (current == root) return true;
            if (current.GetComponent<ZNetView>() || current.GetComponent<ItemDrop>()) return false;
        }
        return false;
    }

    /// <summary>
    /// Returns null when disposed, when the target is gone, with no graphics device, or with no
    /// scene or local player. Resume makes a frozen entry live again so the new handle sees current
    /// meshes.
    /// </summary>
    internal Handle Begin(GameObject target) {
        if (disposed || !target || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;
        try {
            CheckWorld();
            if (!world || !character) return null;
            if (!entries.TryGetValue(target, out Entry entry))
                entries.Add(target, entry = new Entry(target));
            entry.Resume();
            return new Handle(this, entry);
        } catch (Exception exception) {
            Fail(exception);
            return null;
        }
    }

    /// <summary>
    /// Missing scene or player counts as a change too: everything is cleared and the null
    /// references are stored, so Begin and TickCore then stop early.
    /// </summary>
    private void CheckWorld() {
        if (!ZNetScene.instance || !Player.m_localPlayer || !ReferenceEquals(world, ZNetScene.instance) ||
            !ReferenceEquals(character, Player.m_localPlayer)) {
            Clear();
            world     = ZNetScene.instance;
            character = Player.m_localPlayer;
        }
    }

    /// <summary>
    /// A lease counts only while suspended, held by a live, non-teleporting player, on an object
    /// whose ZDO is owned by the lease's peer at or above its minimum revision. New counted leases
    /// get a handle once; handles of leases not seen this pass are disposed, then removed in a
    /// second loop.
    /// </summary>
    private void ObserveSuspensions() {
        seen.Clear();
        var network = Abilities.Telekinesis.TelekinesisNetworkManager.Current;
        if (network && network.Ready && world) {
            foreach (var lease in network.Leases.Values) {
                if (lease.Phase != Abilities.Telekinesis.TelekinesisPhase.Suspended) continue;
                var target = world.FindInstance(lease.Object);
                var characterObject = world.FindInstance(lease.Character);
                var player = characterObject ? characterObject.GetComponent<Player>() : null;
                var view = target ? target.GetComponent<ZNetView>() : null;
                if (!player || player.IsDead() || player.IsTeleporting()) continue;
                if (!view || !view.IsValid() || view.GetZDO().GetOwner() != lease.Peer ||
                    view.GetZDO().DataRevision < lease.MinimumRevision) continue;
                seen.Add(lease.Id);
                if (!suspensions.ContainsKey(lease.Id)) suspensions.Add(lease.Id, Begin(target));
            }
        }
        removedSuspensions.Clear();
        foreach (var suspension in suspensions) {
            if (seen.Contains(suspension.Key)) continue;
            suspension.Value?.Dispose();
            removedSuspensions.Add(suspension.Key);
        }
        foreach (var id in removedSuspensions) suspensions.Remove(id);
    }

    /// <summary>
    /// Copies the embedded resource into a byte array because LoadFromMemory takes bytes. The
    /// warning is logged only on the first call, since later calls return the cached result.
    /// </summary>
    private bool EnsureMaterial() {
        if (probed) return material;
        probed = true;
        using (Stream stream = typeof(SurfaceGlowSystem).Assembly.GetManifestResourceStream(
                   "ElbeTec.Assets.surfaceglow")) {
            if (stream != null) {
                using (MemoryStream copy = new MemoryStream()) {
                    stream.CopyTo(copy);
                    bundle = AssetBundle.LoadFromMemory(copy.ToArray());
                }
                var shader = bundle
                    ? bundle.LoadAsset<Shader>("Assets/SurfaceGlow/SurfaceGlow.shader")
                    : null;
                if (shader && shader.isSupported)
                    material = new Material(shader) { name = "UtilitySorcery Surface Glow" };
            }
        }
        if (!material) log.LogWarning("Surface Glow shader unavailable or unsupported; object overlay disabled.");
        return material;
    }

    internal void Tick() {
        if (disposed) return;
        try { TickCore(); } catch (Exception exception) { Fail(exception); }
    }

    /// <summary>
    /// Lifetimes advance on unscaled time, so time scale changes do not alter fades.
    /// </summary>
    private void TickCore() {
        CheckWorld();
        if (!world || !character) return;
        ObserveSuspensions();
        bool ready = config.ObjectOverlayEnabled.Value && EnsureMaterial();
        removed.Clear();
        foreach (var entry in entries) {
            var value = entry.Value;
            value.Life.Tick(Time.unscaledTime, Time.unscaledDeltaTime);
            // A frozen entry outlives its destroyed target because it draws its snapshot; any
            // entry goes once its lifetime finishes.
            if ((!value.Target && !value.Frozen) || value.Life.Finished) {
                value.Dispose();
                removed.Add(entry.Key);
            } else if (!ready && !value.Frozen) value.Clear();
        }
        foreach (var target in removed) entries.Remove(target);
    }

    /// <summary>
    /// Repeats the scene and player check without clearing, so drawing pauses until Tick rebinds.
    /// </summary>
    private void RenderCamera(Camera camera) {
        if (disposed || !camera || !world || !character || !ReferenceEquals(world, ZNetScene.instance) ||
            !ReferenceEquals(character, Player.m_localPlayer) ||
            !config.ObjectOverlayEnabled.Value || !material) return;
        try {
            foreach (var entry in entries.Values) {
                if (!entry.Target && !entry.Frozen) continue;
                if (entry.Life.Alpha > 0f) entry.Draw(material, config, camera);
            }
        } catch (Exception exception) { Fail(exception); }
    }

    /// <summary>
    /// Disposes the whole system, so later Begin calls return null and nothing is drawn again.
    /// </summary>
    private void Fail(Exception error) {
        if (disposed) return;
        log.LogWarning($"Surface Glow disabled after presentation failure; other effects continue: {error}");
        Dispose();
    }

    private void Clear() {
        foreach (var handle in suspensions.Values) handle?.Dispose();
        suspensions.Clear();
        foreach (var entry in entries.Values) entry.Dispose();
        entries.Clear();
    }

    /// <summary>
    /// Unhooks the camera callback before releasing meshes. Unload(true) also destroys assets
    /// loaded from the bundle.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        Camera.onPreCull -= RenderCamera;
        Clear();
        if (material) UnityEngine.Object.Destroy(material);
        if (bundle) bundle.Unload(true);
        material = null;
        bundle   = null;

        if (ReferenceEquals(Current, this)) Current = null;
    }

    /// <summary>
    /// Each handle has its own reason object, so the lifetime counts it apart from other handles on
    /// the same entry.
    /// </summary>
    internal sealed class Handle : IDisposable {
        private readonly SurfaceGlowSystem owner;

        private readonly object reason = new();
        private Entry entry;

        internal Handle(SurfaceGlowSystem owner, Entry entry) {
            this.owner = owner;
            this.entry = entry;
            entry.Life.Begin(reason);
        }

        /// <summary>
        /// The entry is nulled first, making a second End or Dispose a no-op. The snapshot is taken
        /// only when this was the last reason and the overlay is on, so the flash can fade over the
        /// frozen meshes.
        /// </summary>
        internal void End(bool fast = false, bool flash = false) {
            var value = entry;
            entry = null;
            if (value == null || value.Disposed || owner.disposed) return;
            value.Life.End(reason, fast);
            if (flash) {
                value.Life.Flash(Time.unscaledTime);
                if (value.Life.Reasons == 0 && owner.config.ObjectOverlayEnabled.Value)
                    try { value.Freeze(); }
                    catch (Exception exception) { owner.Fail(exception); }
            }
        }

        public void Dispose() { End(); }
    }

    internal sealed class Entry : IDisposable {
        private readonly MaterialPropertyBlock properties = new();
        private readonly List<Surface> surfaces = new();
        private bool built;

        internal Entry(GameObject target) { Target = target; }

        internal readonly GameObject Target;
        internal bool Frozen { get; private set; }
        internal bool Disposed { get; private set; }
        internal readonly SurfaceGlowLifetime Life = new();

        internal void Resume() {
            if (!Frozen) return;
            Clear();
            Frozen = false;
        }

        /// <summary>
        /// Runs once until Clear. Skinned renderers get an owned dynamic mesh to bake poses into;
        /// static ones reference the MeshFilter's shared mesh.
        /// </summary>
        private void Build() {
            if (built || !Target) return;
            built = true;
            foreach (var renderer in Target.GetComponentsInChildren<Renderer>(true)) {
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                if (!OwnsSurface(Target.transform, renderer.transform)) continue;
                Mesh mesh = renderer is SkinnedMeshRenderer skinned
                    ? skinned.sharedMesh
                    : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (!mesh) continue;
                Surface surface = new Surface { Source = renderer, Mesh = mesh, Layer = renderer.gameObject.layer };
                if (renderer is SkinnedMeshRenderer) {
                    surface.Mesh     = new Mesh { name = "SurfaceGlow Skin" };
                    surface.Mesh.MarkDynamic();
                    surface.OwnsMesh = true;
                }
                surfaces.Add(surface);
            }
        }

        /// <summary>
        /// Iterates backwards so RemoveAt keeps the remaining indices valid. Static meshes are
        /// copied with Instantiate and marked owned, so Release destroys the copy and never the
        /// shared asset.
        /// </summary>
        internal void Freeze() {
            Build();
            for (int i = surfaces.Count - 1; i >= 0; i--) {
                Surface surface = surfaces[i];
                var renderer    = surface.Source;
                if (!Visible(renderer)) {
                    Release(surface);
                    surfaces.RemoveAt(i);
                    continue;
                }
                surface.Matrix = renderer.localToWorldMatrix;
                if (renderer is SkinnedMeshRenderer skinned) skinned.BakeMesh(surface.Mesh);
                else {
                    surface.Mesh     = UnityEngine.Object.Instantiate(surface.Mesh);
                    surface.OwnsMesh = true;
                }
            }
            Frozen = true;
        }

        /// <summary>
        /// Alpha is opacity times lifetime alpha, e.g. 0.6 and 0.5 give 0.3. Live entries retake
        /// matrix and mesh for each camera; frozen ones keep their snapshot, except that skinned
        /// renderers still enabled and active rebake and retake their matrix.
        /// </summary>
        internal void Draw(Material material, SorceryEffectConfig config, Camera camera) {
            Build();
            properties.SetFloat(AlphaId, config.ObjectOverlayOpacity.Value * this.Life.Alpha);
            properties.SetFloat(IntensityId, config.ObjectOverlayIntensity.Value);
            properties.SetFloat(PulseId, config.ObjectOverlayPulse.Value);
            foreach (Surface surface in surfaces) {
                if (!Frozen) {
                    if (!Visible(surface.Source) ||
                        !OwnsSurface(Target.transform, surface.Source.transform))
                        continue;
                    surface.Matrix = surface.Source.localToWorldMatrix;
                    if (surface.Source is SkinnedMeshRenderer skinned) skinned.BakeMesh(surface.Mesh);
                    else surface.Mesh = surface.Source.GetComponent<MeshFilter>()?.sharedMesh;
                }
                else if (surface.Source && surface.Source.enabled &&
                         surface.Source.gameObject.activeInHierarchy) {
                    surface.Matrix = surface.Source.localToWorldMatrix;
                    if (surface.Source is SkinnedMeshRenderer skinned) skinned.BakeMesh(surface.Mesh);
                }
                // The MeshFilter or its mesh can disappear after Build, leaving nothing to draw.
                if (!surface.Mesh) continue;
                // One draw per submesh, on the renderer's own layer so camera culling masks apply
                // as they do to the source.
                for (int submesh = 0; submesh < surface.Mesh.subMeshCount; submesh++)
                    Graphics.DrawMesh(surface.Mesh, surface.Matrix, material,
                        surface.Layer, camera, submesh, properties, ShadowCastingMode.Off, false, null,
                        LightProbeUsage.Off);
            }
        }

        /// <summary>
        /// isVisible holds only when some camera rendered the renderer, so off-screen surfaces are
        /// skipped or dropped.
        /// </summary>
        private static bool Visible(Renderer source) {
            return source && source.enabled && !source.forceRenderingOff &&
                   source.gameObject.activeInHierarchy && source.isVisible;
        }

        private static void Release(Surface surface) {
            if (surface.OwnsMesh && surface.Mesh) UnityEngine.Object.Destroy(surface.Mesh);
        }

        /// <summary>
        /// Resetting built lets the next Draw rebuild from the current hierarchy.
        /// </summary>
        internal void Clear() {
            foreach (Surface surface in surfaces) Release(surface);
            surfaces.Clear();
            built = false;
        }

        public void Dispose() {
            Disposed = true;
            Clear();
        }

        /// <summary>
        /// Mesh is the shared asset for live static renderers, or an owned mesh when OwnsMesh is
        /// set.
        /// </summary>
        private sealed class Surface {
            internal Renderer Source;
            internal Mesh Mesh;
            internal Matrix4x4 Matrix;
            internal int Layer;
            internal bool OwnsMesh;
        }
    }
}
