/*
 * Renders telekinesis shockwaves as thin tori packed into one dynamic mesh with a single renderer,
 * with a fixed block of vertices for each slot of ShockwaveState. Play admits a local event into
 * the shared state. LateUpdate polls the telekinesis network every 0.05 s for other peers'
 * launched objects, advances the state, builds resources lazily and rewrites every slot's vertices
 * in Draw. Resources belong to the current scene and local player: CheckWorld tears them down
 * whenever either changes, and an exception sets failed and frees everything until such a change.
 * Initialize must run first, since both entry points return while config is null.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace ElbeTec.Effects;
internal sealed class TelekinesisShockwaveVfx : MonoBehaviour
{
    /// <summary>
    /// VerticesPerWave is (Segments + 1) * (Sides + 1) = 41 * 9 = 369. The extra row and column
    /// repeat the seam vertices, which the quad indexing in CreateBatch relies on, so changing
    /// Segments or Sides means updating it too.
    /// </summary>
    private const int Segments = 40, Sides = 8, AtlasSize = 64, VerticesPerWave = 369;
    private const string SourcePrefab = "vfx_StaffShield", SourceMaterial = "staff_shield_shard", DistortionShader = "Custom/Distortion";
    internal static TelekinesisShockwaveVfx Current { get; private set; }
    private SorceryEffectConfig config;
    private ManualLogSource log;
    /// <summary>
    /// Slot table shared by Play, LateUpdate and Draw; Draw maps slot i to the vertex block
    /// starting at i * 369.
    /// </summary>
    private readonly ShockwaveState state = new ShockwaveState();
    private ZNetScene world;
    private Player character;
    private GameObject batch;
    private Mesh mesh;
    private MeshRenderer renderer;
    private Material high, low;
    private Texture2D albedo, normals;
    private Vector3[] vertices, vertexNormals;
    private Vector4[] tangents;
    private Vector2[] uv;
    private float[] ringCos, ringSin, tubeCos, tubeSin;
    /// <summary>
    /// probed stops repeated searches for the High material until Clear resets it; failed blocks
    /// all work after an exception until CheckWorld sees a new scene or player.
    /// </summary>
    private bool probed, failed;
    /// <summary>
    /// Unscaled time before which ObserveThrows is not called again.
    /// </summary>
    private float nextRemote;

    /// <summary>
    /// Must be called before the component does anything, because Play and LateUpdate both return
    /// while config is null.
    /// </summary>
    internal void Initialize(SorceryEffectConfig settings, ManualLogSource logger)
    {
        config = settings;
        log = logger;
        Current = this;
    }

    /// <summary>
    /// Admits one shockwave event and makes sure the mesh exists; drawing happens in the next
    /// LateUpdate. The event is dropped when config disables the effect, when no local player or
    /// scene exists, on the null graphics device, without a main camera, or when state.Admit
    /// returns a negative value.
    /// </summary>
    internal void Play(ShockwaveEvent message)
    {
        if (failed || config == null || !ShockwaveState.Enabled(config.ShockwaveEnabled.Value, config.ShockwaveQuality.Value, config.ShockwaveIntensity.Value)
            || !Player.m_localPlayer || !ZNetScene.instance || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            return;
        try
        {
            // Runs before Admit so a change of scene or player clears stale slots before the new
            // event is stored, not after.
            CheckWorld();
            Camera camera = Utils.GetMainCamera();
            if (!camera || state.Admit(message, camera.transform.position, Time.unscaledTime) < 0)
                return;
            EnsureResources();
        }
        catch (Exception error) { Disable(error); }
    }

    /// <summary>
    /// Per-frame driver. Order matters: CheckWorld first, then throttled remote polling, then Tick
    /// to advance the slots, then resources, material choice and Draw.
    /// </summary>
    private void LateUpdate()
    {
        if (config == null)
            return;
        try
        {
            CheckWorld();
            if (failed || !world || !character)
                return;
            // When config disables the effect, slots still tick and GPU objects are freed, but
            // Clear(false) uses state.Cancel instead of state.Clear.
            if (!ShockwaveState.Enabled(config.ShockwaveEnabled.Value, config.ShockwaveQuality.Value, config.ShockwaveIntensity.Value))
            {
                state.Tick(Time.unscaledTime);
                Clear(false);
                return;
            }
            if (Time.unscaledTime >= nextRemote)
            {
                // Limits polling to one pass per 0.05 s (about 20 per second) regardless of frame
                // rate.
                nextRemote = Time.unscaledTime + 0.05f;
                ObserveThrows();
            }
            state.Tick(Time.unscaledTime);
            bool active = false;
            // Stops at the first active slot; with none, the batch is hidden but stays allocated.
            foreach (ShockwaveState.Slot slot in state.Slots) { active |= slot.Active; if (active) break; }
            if (!active)
            {
                if (batch)
                    batch.SetActive(false);
                return;
            }
            EnsureResources();
            if (!batch)
                return;
            // The High material is used only when ShockwaveState.Mode returns High for the
            // configured quality and the probed material; otherwise the UI-based fallback is used.
            // A null selection, such as an unsupported fallback shader, skips drawing.
            Material selected = ShockwaveState.Mode(config.ShockwaveQuality.Value, high) == ShockwaveQuality.High ? high : low;
            if (!selected)
                return;
            renderer.sharedMaterial = selected;
            Draw();
        }
        catch (Exception error) { Disable(error); }
    }

    /// <summary>
    /// With the scene or player missing, everything is cleared. With instances different from the
    /// stored ones, resources are cleared, failed is lifted and ShockwaveLaunch is reset, so a
    /// failure lasts until that change.
    /// </summary>
    private void CheckWorld()
    {
        if (!ZNetScene.instance || !Player.m_localPlayer)
        {
            Clear();
            world = null;
            character = null;
            return;
        }
        if (ReferenceEquals(world, ZNetScene.instance) && ReferenceEquals(character, Player.m_localPlayer))
            return;
        Clear();
        failed = false;
        ShockwaveLaunch.Reset();
        world = ZNetScene.instance;
        character = Player.m_localPlayer;
    }

    /// <summary>
    /// Each lease not owned by this client's UID and in the Launched or Settling phase is resolved
    /// to its scene instance. If that instance has a valid ZNetView, its ZDO and lease id go to
    /// ShockwaveLaunch.Observe as Throw or QuickThrow; objects not instantiated locally are
    /// skipped.
    /// </summary>
    private void ObserveThrows()
    {
        var network = Abilities.Telekinesis.TelekinesisNetworkManager.Current;
        if (!network || !network.Ready)
            return;
        foreach (var lease in network.Leases.Values)
            if (lease.Peer != ZNet.GetUID() && (lease.Phase == Abilities.Telekinesis.TelekinesisPhase.Launched || lease.Phase == Abilities.Telekinesis.TelekinesisPhase.Settling))
            {
                GameObject target = world.FindInstance(lease.Object);
                ZNetView view = target ? target.GetComponent<ZNetView>() : null;
                if (view && view.IsValid())
                    ShockwaveLaunch.Observe(view.GetZDO(), lease.Id, lease.Quick ? ShockwaveAction.QuickThrow : ShockwaveAction.Throw);
            }
    }

    /// <summary>
    /// Creates the batch on demand. Only at High quality does it search the vfx_StaffShield prefab,
    /// once, for a shard material whose supported Custom/Distortion shader exposes all five
    /// required properties. The first match is cloned into high, reusing the albedo atlas from
    /// CreateBatch, which must therefore run first. Without a match high stays null and a warning
    /// is logged.
    /// </summary>
    private void EnsureResources()
    {
        if (!batch)
            CreateBatch();
        if (config.ShockwaveQuality.Value == ShockwaveQuality.High && !probed)
        {
            probed = true;
            GameObject prefab = world.GetPrefab(SourcePrefab);
            if (prefab)
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                    foreach (Material source in renderer.sharedMaterials)
                        if (source && source.name == SourceMaterial && source.shader && source.shader.name == DistortionShader && source.shader.isSupported
                            && source.HasProperty("_NormalTex") && source.HasProperty("_RefractionIntensity") && source.HasProperty("_NormalScale") && source.HasProperty("_DepthFade") && source.HasProperty("_WaveVel"))
                        {
                            high = new Material(source) { name = "UtilitySorcery Shockwave Distortion" };
                            normals = CreateAtlas(true);
                            high.SetTexture("_MainTex", albedo);
                            high.SetTextureScale("_MainTex", Vector2.one);
                            high.SetTextureOffset("_MainTex", Vector2.zero);
                            high.SetTexture("_NormalTex", normals);
                            high.SetTextureScale("_NormalTex", Vector2.one);
                            high.SetTextureOffset("_NormalTex", Vector2.zero);
                            high.SetFloat("_RefractionIntensity", 0.045f);
                            high.SetFloat("_NormalScale", 0.60f);
                            high.SetFloat("_WaveVel", 0f);
                            high.SetFloat("_DepthFade", 0.15f);
                            high.SetFloat("_Metallic", 0f);
                            high.SetFloat("_Glossiness", 0f);
                            high.SetColor("_Color", new Color(0.96f, 0.985f, 1f, 0.55f));
                            // Turns off the additive per-light forward pass for the clone.
                            high.SetShaderPassEnabled("FORWARDADD", false);
                            log.LogInfo("Shockwave High: cloned vfx_StaffShield/staff_shield_shard (Custom/Distortion); one batched renderer. Live refraction still requires visual validation.");
                            return;
                        }
            log.LogWarning("Shockwave: supported native staff_shield_shard distortion material unavailable; High uses Low imitation (no background refraction).");
        }
    }

    /// <summary>
    /// Builds the fade atlas, the fallback material, the per-vertex arrays, the ring and tube sine
    /// tables and a fixed index buffer covering every slot. It then adds a hidden child object with
    /// one MeshRenderer that uses no shadows or probes. Index data never changes afterwards; Draw
    /// only rewrites vertex attributes.
    /// </summary>
    private void CreateBatch()
    {
        albedo = CreateAtlas(false);
        Material source = Canvas.GetDefaultCanvasMaterial();
        if (source && source.shader && source.shader.isSupported)
        {
            // LessEqual depth-tests the UI material against the scene.
            low = new Material(source) { name = "UtilitySorcery Shockwave Fallback", mainTexture = albedo, color = new Color(0.65f, 0.85f, 1f, 0.13f), renderQueue = (int)RenderQueue.Transparent };
            low.SetInt("unity_GUIZTestMode", (int)CompareFunction.LessEqual);
            low.DisableKeyword("UNITY_UI_CLIP_RECT");
            low.DisableKeyword("UNITY_UI_ALPHACLIP");
        }
        // The arrays are sized for Capacity slots (369 * 16 = 5904 vertices). Draw indexes by slot,
        // so state.Slots must not hold more than Capacity.
        vertices = new Vector3[VerticesPerWave * ShockwaveState.Capacity]; vertexNormals = new Vector3[vertices.Length]; tangents = new Vector4[vertices.Length]; uv = new Vector2[vertices.Length];
        ringCos = new float[Segments + 1]; ringSin = new float[Segments + 1]; tubeCos = new float[Sides + 1]; tubeSin = new float[Sides + 1];
        // Tables hold Segments + 1 and Sides + 1 entries, so the last entry repeats angle 2π and
        // matches the duplicated seam vertices.
        for (int index = 0; index <= Segments; index++)
        {
            float angle = index * Mathf.PI * 2f / Segments;
            ringCos[index] = Mathf.Cos(angle);
            ringSin[index] = Mathf.Sin(angle);
        }
        for (int index = 0; index <= Sides; index++)
        {
            float angle = index * Mathf.PI * 2f / Sides;
            tubeCos[index] = Mathf.Cos(angle);
            tubeSin[index] = Mathf.Sin(angle);
        }
        int[] triangles = new int[Segments * Sides * 6 * ShockwaveState.Capacity]; int write = 0;
        for (int wave = 0; wave < ShockwaveState.Capacity; wave++)
            for (int segment = 0; segment < Segments; segment++)
                for (int side = 0; side < Sides; side++)
                {
                    // Each grid quad splits into two triangles. For wave 0, segment 0, side 0, a =
                    // 0 and b = 9, giving triangles (0, 9, 1) and (1, 9, 10); wave 1 starts at
                    // vertex 369.
                    int a = wave * VerticesPerWave + segment * (Sides + 1) + side, b = a + Sides + 1;
                    triangles[write++] = a; triangles[write++] = b; triangles[write++] = a + 1;
                    triangles[write++] = a + 1; triangles[write++] = b; triangles[write++] = b + 1;
                }
        mesh = new Mesh { name = "UtilitySorcery Batched Shockwaves" };
        // Draw uploads all vertex attributes every frame.
        mesh.MarkDynamic();
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        batch = new GameObject("UtilitySorcery Shockwaves (16 pooled slots)");
        batch.transform.SetParent(transform, false);
        batch.AddComponent<MeshFilter>().sharedMesh = mesh;
        renderer = batch.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        batch.SetActive(false);
    }

    /// <summary>
    /// Builds a 64×64 linear texture whose rows (u) run strength from 0 to 1 and whose columns (v)
    /// go once around the tube. The fade version stores strength in alpha. The normal version tilts
    /// the normal along x by sin(angle) * 0.65 * strength, packed from [-1, 1] into [0, 1]. Draw
    /// picks the row from gain, so one texture serves every fade level.
    /// </summary>
    private static Texture2D CreateAtlas(bool normal)
    {
        Color[] pixels = new Color[AtlasSize * AtlasSize];
        for (int u = 0; u < AtlasSize; u++) for (int v = 0; v < AtlasSize; v++)
        {
            float radial = u / (float)(AtlasSize - 1), radians = v / (float)(AtlasSize - 1) * Mathf.PI * 2f;
            float y = Mathf.Sin(radians) * 0.65f * radial;
            pixels[u * AtlasSize + v] = normal ? new Color(y * .5f + .5f, .5f, Mathf.Sqrt(1f - y * y) * .5f + .5f, 1f) : new Color(1f, 1f, 1f, radial);
        }
        Texture2D texture = new Texture2D(AtlasSize, AtlasSize, TextureFormat.RGBA32, false, true) { name = normal ? "Shockwave radial normal atlas" : "Shockwave fade atlas", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        texture.SetPixels(pixels);
        // Passing true frees the CPU-side pixel copy after upload.
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Inactive or distant slots collapse onto the camera position with a uv on atlas row 0, whose
    /// alpha is 0, so their triangles are degenerate and invisible. Each active slot becomes a
    /// torus around message.Position with its axis along message.Direction. Bounds grow to enclose
    /// every drawn torus, and the batch is hidden if none was drawn.
    /// </summary>
    private void Draw()
    {
        Camera camera = Utils.GetMainCamera();
        if (!camera)
        {
            batch.SetActive(false);
            return;
        }
        // Placeholder only; the first drawn wave replaces it so the camera position never
        // stretches the bounds.
        Bounds bounds = new Bounds(camera.transform.position, Vector3.zero);
        bool first = true;
        for (int index = 0; index < state.Slots.Length; index++)
        {
            ShockwaveState.Slot slot = state.Slots[index];
            int offset = index * VerticesPerWave;
            // Waves more than 60 m from the camera are not drawn.
            if (!slot.Active || (slot.Event.Position - camera.transform.position).sqrMagnitude > ShockwaveState.MaximumDistance * ShockwaveState.MaximumDistance)
            {
                for (int inactive = 0; inactive < VerticesPerWave; inactive++)
                {
                    vertices[offset + inactive] = camera.transform.position;
                    uv[offset + inactive] = new Vector2(0f, .5f / AtlasSize);
                }
                continue;
            }
            ShockwaveEvent message = slot.Event;
            ShockwaveProfile profile = ShockwaveProfile.For(message.Action);
            float elapsed = Time.unscaledTime - slot.Started;
            float scale = ShockwaveState.Clamp(message.Scale, 0.1f, 3f);
            // Ring radius is the profile radius, times its expansion curve at this age, times the
            // event scale clamped to 0.1–3.
            float minor = profile.Radius * profile.Expansion(elapsed) * scale;
            // Tube thickness shrinks linearly from 0.07 to 0.035 over profile.Duration before
            // scaling; at scale 2 and half the duration it is (0.035 + 0.0175) * 2 = 0.105.
            float tube = (0.035f + 0.035f * (1f - elapsed / profile.Duration)) * scale;
            // Event intensity and config intensity are each clamped to 0–2 and the product to 0–1;
            // for example 0.8 * 1.5 * 1 = 1.2 becomes 1.
            float gain = ShockwaveState.Clamp(profile.Gain(elapsed) * ShockwaveState.Clamp(message.Intensity, 0f, 2f) * ShockwaveState.Clamp(config.ShockwaveIntensity.Value, 0f, 2f), 0f, 1f);
            // Maps gain to the centre of an atlas row: gain 0 gives 0.5/64 (row 0) and gain 1
            // gives 63.5/64 (row 63).
            float radialV = (gain * (AtlasSize - 1) + .5f) / AtlasSize;
            // The ring lies in local XY with local forward as its axis; the rotation turns forward
            // onto the event direction.
            Quaternion rotation = Quaternion.FromToRotation(Vector3.forward, message.Direction.normalized);
            for (int segment = 0; segment <= Segments; segment++)
                for (int side = 0; side <= Sides; side++)
                {
                    int vertex = offset + segment * (Sides + 1) + side;
                    Vector3 ringUnit = new Vector3(ringCos[segment], ringSin[segment], 0.0f);
                    // Point on the torus: the ring radius plus the tube's in-plane offset, plus
                    // the tube's other component along the axis. Normal and tangent follow the
                    // tube's radial and angular directions.
                    vertices[vertex] = message.Position + rotation * (ringUnit * (minor + tubeCos[side] * tube) + Vector3.forward * (tubeSin[side] * tube));
                    vertexNormals[vertex] = rotation * (ringUnit * tubeCos[side] + Vector3.forward * tubeSin[side]);
                    Vector3 tangent = rotation * (-ringUnit * tubeSin[side] + Vector3.forward * tubeCos[side]);
                    tangents[vertex] = new Vector4(tangent.x, tangent.y, tangent.z, 1f);
                    // u runs around the tube through the centres of the 64 columns; uv does not
                    // change along the ring.
                    uv[vertex] = new Vector2((side / (float)Sides * (AtlasSize - 1) + .5f) / AtlasSize, radialV);
                }
            // A cube extent of ring plus tube radius covers the torus for any direction.
            Vector3 extent = Vector3.one * (minor + tube);
            if (first)
            {
                bounds = new Bounds(message.Position, extent * 2f);
                first = false;
            }
            else
            {
                bounds.Encapsulate(message.Position - extent);
                bounds.Encapsulate(message.Position + extent);
            }
        }
        mesh.vertices = vertices;
        mesh.normals = vertexNormals;
        mesh.tangents = tangents;
        mesh.uv = uv;
        mesh.bounds = bounds;
        // first is still true when no wave was drawn.
        batch.SetActive(!first);
    }

    /// <summary>
    /// Latches the failure, frees all resources and forwards the exception to
    /// ShockwaveLaunch.Failure.
    /// </summary>
    private void Disable(Exception error)
    {
        failed = true;
        Clear();
        ShockwaveLaunch.Failure(error);
    }

    /// <summary>
    /// Destroys every Unity object the component created and nulls all arrays, so the next
    /// EnsureResources rebuilds from scratch and probes the High material again.
    /// </summary>
    private void Clear(bool forgetReceipts = true)
    {
        if (forgetReceipts)
            state.Clear();
        else
            state.Cancel();
        // Destroy takes effect only at the end of the frame, so the batch is deactivated first to
        // stop it rendering in the meantime.
        if (batch) { batch.SetActive(false); Destroy(batch); }
        if (mesh) Destroy(mesh);
        if (high) Destroy(high);
        if (low) Destroy(low);
        if (albedo) Destroy(albedo);
        if (normals) Destroy(normals);
        batch = null; mesh = null; renderer = null; high = null; low = null; albedo = null; normals = null; vertices = null; vertexNormals = null; tangents = null; uv = null; ringCos = null; ringSin = null; tubeCos = null; tubeSin = null;
        probed = false;
    }
    /// <summary>
    /// Detaching config stops LateUpdate. Current is unregistered only if no newer instance has
    /// replaced it. OnDestroy calls this as well, so it can run twice.
    /// </summary>
    internal void Shutdown()
    {
        Clear();
        config = null;
        if (ReferenceEquals(Current, this)) Current = null;
        ShockwaveLaunch.Reset();
    }
    private void OnDestroy() => Shutdown();
}
