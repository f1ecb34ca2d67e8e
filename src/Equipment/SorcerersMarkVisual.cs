/*
 * Builds and drives a client-side floating rune quad that hovers near a player's upper torso.
 * SorcerersMarkVisualAssets binds the settings and, once vanilla prefabs are available, creates a
 * shared unlit material, a unit quad mesh and an inactive template holding two child planes and a
 * SorcerersMarkVisual component. ConfigureInstance must run on each spawned copy: it initializes
 * the component, attaches passive indicators and picks a rune texture from the owner's selected
 * ability. Every LateUpdate the component recomputes position, scale, camera-facing rotation and
 * the colours of both planes from config entries read live, so reloaded values take effect on the
 * next frame.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using ElbeTec.Effects;
using ElbeTec.Progression;

namespace ElbeTec.Equipment;

/// <summary>
/// Client-local placement and appearance settings for the Sorcerer's Mark, an unlit two-layer rune quad.
/// </summary>
internal sealed class SorcerersMarkVisualConfig
{
    private const string Section = "SorcerersMarkVisual";

    /// <summary>Default rune tint, pale blue.</summary>
    internal static readonly Color DefaultMarkTint = new(0.60f, 0.85f, 1f, 1f);
    internal ConfigEntry<float> MarkOffsetX { get; } // Upper-torso local X: negative is left.
    internal ConfigEntry<float> MarkOffsetY { get; } // Upper-torso local Y: positive is up.
    internal ConfigEntry<float> MarkOffsetZ { get; } // Upper-torso local Z: negative is behind the character.
    internal ConfigEntry<float> MarkScale { get; } // Uniform multiplier for rune, glow and cast pulse.
    internal Vector3 Offset => new(MarkOffsetX.Value, MarkOffsetY.Value, MarkOffsetZ.Value);
    internal ConfigEntry<Vector3> Rotation { get; }
    internal ConfigEntry<float> Size { get; }
    internal ConfigEntry<Color> Color { get; }
    internal ConfigEntry<float> GlowOpacity { get; }
    internal ConfigEntry<float> GlowScale { get; }
    internal ConfigEntry<float> BobAmplitude { get; }
    internal ConfigEntry<float> BobPeriod { get; }
    internal ConfigEntry<float> PulseStrength { get; }

    /// <summary>
    /// The three offsets, Rotation and Color are bound without an AcceptableValueRange, so any
    /// value is accepted for them; the other float entries are clamped to their ranges.
    /// </summary>
    internal SorcerersMarkVisualConfig(ConfigFile file)
    {
        // These defaults put the glyph above the left shoulder; every value is client-local and
        // applies live after config reload.
        MarkOffsetX = file.Bind(Section, "OffsetX", -0.38f,
            "Metres along upper-torso local X: negative is left. Client-local; applies live after config reload.");
        MarkOffsetY = file.Bind(Section, "OffsetY", 0.19f,
            "Metres along upper-torso local Y: positive is up. Default places the rune above the left shoulder.");
        MarkOffsetZ = file.Bind(Section, "OffsetZ", -0.12f,
            "Metres along upper-torso local Z: negative is behind the character, toward the usual third-person camera.");
        MarkScale = file.Bind(Section, "Scale", 1f, new ConfigDescription(
            "Rune size multiplier, including glow and cast pulses. Applies live after config reload.",
            new AcceptableValueRange<float>(0.1f, 5f)));
        Rotation = file.Bind(Section, "Rotation", Vector3.zero, "Euler degrees relative to the camera-facing rune plane.");
        Size = Number(file, "Size", 0.15f, 0.03f, 0.5f, "Rune plane size in metres.");
        Color = file.Bind(Section, "Color", DefaultMarkTint, "Rune tint and main opacity (RGBA). Pale blue by default.");
        GlowOpacity = Number(file, "GlowOpacity", 0.12f, 0f, 0.5f, "Faint enlarged rune opacity; no Bloom or PointLight required.");
        GlowScale = Number(file, "GlowScale", 1.18f, 1f, 1.5f, "Glow plane size relative to the main rune.");
        BobAmplitude = Number(file, "BobAmplitude", 0.015f, 0f, 0.05f, "Floating amplitude in metres along the upper-torso attachment's local up axis.");
        BobPeriod = Number(file, "BobPeriod", 2.5f, 0.5f, 10f, "Floating/pulse cycle in seconds.");
        PulseStrength = Number(file, "PulseStrength", 0.08f, 0f, 0.25f, "Relative glow opacity variation, without flashes.");
    }

    /// <summary>
    /// Binds a float entry under Section, limited to min through max.
    /// </summary>
    private static ConfigEntry<float> Number(ConfigFile file, string key, float value, float min, float max, string help)
        => file.Bind(Section, key, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max)));
}

/// <summary>
/// Per-instance driver for one spawned mark; it expects the RuneQuad and Glow children built by
/// SorcerersMarkVisualAssets.AddPlane.
/// </summary>
[DisallowMultipleComponent]
internal sealed class SorcerersMarkVisual : MonoBehaviour
{
    private static readonly int TextureId = Shader.PropertyToID("_MainTex");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private SorcerersMarkVisualConfig config;
    private MarkAbilityReactionConfig reactionConfig;
    private AbilityVisualReactionState reaction;
    private Player owner;
    private MarkVisualController state;
    private SorceryEffectConfig effects;
    private Texture2D activeTexture;
    private Renderer rune;
    private Renderer glow;
    private Transform glowTransform;
    /// <summary>
    /// One block serves both renderers: the rune colour is written and applied first, then the same
    /// block is rewritten with the glow colour.
    /// </summary>
    private MaterialPropertyBlock properties;
    private bool visible = true;
    /// <summary>
    /// Captured once in Initialize; every frame's offset, bob and scale are applied relative to
    /// these, so they never accumulate.
    /// </summary>
    private Vector3 basePosition;
    private Vector3 baseScale;
    private Quaternion baseRotation;

    /// <summary>
    /// A renderer shows only while visible is set and a texture is assigned; passive indicators
    /// follow the same flag.
    /// </summary>
    internal void SetVisible(bool value)
    {
        visible = value;
        if (rune)
            rune.enabled = visible && activeTexture != null;
        if (glow)
            glow.enabled = visible && activeTexture != null;
        PassiveIndicators?.Render(visible);
    }

    internal PassiveEffectOrbitController PassiveIndicators { get; private set; }

    /// <summary>
    /// Any earlier controller is disposed first, so calling this again replaces it rather than
    /// leaving two.
    /// </summary>
    internal void InitializePassiveIndicators(PassiveIndicatorConfig settings, SorceryParticles particles)
    {
        PassiveIndicators?.Dispose();
        PassiveIndicators = new PassiveEffectOrbitController(transform, settings, particles);
    }

    /// <summary>
    /// Must run before SetRune, which uses rune, glow and properties set here.
    /// </summary>
    internal void Initialize(SorcerersMarkVisualConfig settings, MarkAbilityReactionConfig reactionConfig = null,
        Player owner = null, AbilityVisualReactionState reaction = null, MarkVisualController state = null,
        SorceryEffectConfig effects = null)
    {
        name = "SorcerersMarkVisual";
        config = settings;
        this.reactionConfig = reactionConfig;
        this.owner = owner;
        this.reaction = reaction;
        this.state = state;
        this.effects = effects;
        // Find returns null when a child name is absent, and the GetComponent call on it then
        // throws.
        rune = transform.Find("RuneQuad").GetComponent<Renderer>();
        glowTransform = transform.Find("Glow");
        glow = glowTransform.GetComponent<Renderer>();
        properties = new MaterialPropertyBlock();
        basePosition = transform.localPosition;
        baseScale = transform.localScale;
        baseRotation = transform.localRotation;
        UpdateAppearance();
    }

    /// <summary>
    /// A null texture hides both planes but leaves the previous texture in the property block.
    /// </summary>
    internal void SetRune(Texture2D texture)
    {
        // Skips work only when both the texture and the enabled state already match; a visibility
        // change alone still passes.
        if (activeTexture == texture && rune.enabled == (visible && texture != null)) return;
        activeTexture = texture;
        rune.enabled = glow.enabled = visible && texture != null;
        if (texture != null)
            properties.SetTexture(TextureId, texture);
        UpdateAppearance();
    }

    /// <summary>
    /// Divides each component by the parent's absolute world scale, floored at 0.0001 to avoid
    /// dividing by zero. Example: parent lossyScale (2,2,2) turns X offset -0.38 into local -0.19,
    /// which is still 0.38 m left in world space.
    /// </summary>
    private static Vector3 WithoutBoneScale(Vector3 value, Vector3 scale)
        => new(value.x / Mathf.Max(0.0001f, Mathf.Abs(scale.x)),
            value.y / Mathf.Max(0.0001f, Mathf.Abs(scale.y)),
            value.z / Mathf.Max(0.0001f, Mathf.Abs(scale.z)));

    private void LateUpdate()
    {
        UpdateAppearance();
        PassiveIndicators?.Render(visible);
    }

    private void UpdateAppearance()
    {
        // Does nothing until Initialize has supplied config and renderers.
        if (config is null || !rune || !glow) return;

        AbilityVisualReactionFrame frame = default;
        if (reaction is not null)
        {
            // A missing or disabled reaction config, or a dead owner, clears the reaction and
            // leaves frame at its default.
            if (reactionConfig is null || !reactionConfig.Enabled.Value || owner && owner.IsDead())
                reaction.Clear();
            else
                frame = reaction.Sample(Time.time);
        }
        float weight = frame.Weight;

        // Oscillates at PulseSpeed cycles per second, scaled by PulseScale and the reaction
        // weight; it is zero without a reaction config.
        float pulse = reactionConfig == null ? 0f
            : Mathf.Sin(Time.time * Mathf.PI * 2f * reactionConfig.PulseSpeed.Value)
              * reactionConfig.PulseScale.Value * weight;
        // Sine with a period of BobPeriod seconds, floored at 0.5 s; with 2.5 s the mark completes
        // one bob every 2.5 s.
        float bob = Mathf.Sin(Time.time * (Mathf.PI * 2f / Mathf.Max(0.5f, config.BobPeriod.Value)));
        Vector3 parentScale = transform.parent ? transform.parent.lossyScale : Vector3.one;
        // Offset and bob are divided by parent scale so config values stay in metres whatever the
        // bone scale.
        transform.localPosition = basePosition + WithoutBoneScale(config.Offset + Vector3.up * (bob * config.BobAmplitude.Value), parentScale);
        // The mesh is 1 unit square, so baseScale 1, Size 0.15, Scale 1 and pulse 0 give a 0.15 m
        // rune; pulse 0.1 makes it 0.165 m.
        transform.localScale = WithoutBoneScale(baseScale * (config.Size.Value * config.MarkScale.Value * (1f + pulse)), parentScale);
        Camera activeCamera = Utils.GetMainCamera();
        // When a main camera is found the mark copies its rotation to face it; otherwise it falls
        // back to parent rotation times the captured base rotation.
        transform.rotation = activeCamera
            ? activeCamera.transform.rotation * Quaternion.Euler(config.Rotation.Value)
            : (transform.parent ? transform.parent.rotation : Quaternion.identity) * baseRotation
              * Quaternion.Euler(config.Rotation.Value);

        // A MarkVisualController overrides the tint entirely; otherwise the configured tint blends
        // toward the reaction colour by weight.
        Color color = state != null ? state.Color(Time.time)
            : Color.Lerp(config.Color.Value, frame.ActiveColor, weight);
        float brightness = effects == null ? 1f
            : effects.BaseBrightness.Value * (state?.VisualBrightness(Time.time,
                effects.HoldBrightness.Value) ?? 1f);
        // Multiplies all four components, so brightness also scales alpha before the configured
        // alpha is applied again below.
        color *= brightness;
        color.a *= config.Color.Value.a;
        properties.SetColor(ColorId, color);
        rune.SetPropertyBlock(properties);
        // Equals 1 at weight 0 and reaches GlowMultiplier at weight 1.
        float glowMultiplier = reactionConfig == null ? 1f
            : Mathf.Lerp(1f, reactionConfig.GlowMultiplier.Value, weight);
        // Example with alpha 1, GlowOpacity 0.12, bob at its peak 1, PulseStrength 0.08 and no
        // reaction: 0.12 × 1.08 = 0.1296.
        color.a *= config.GlowOpacity.Value * (1f + bob * config.PulseStrength.Value)
            * glowMultiplier * (1f + pulse);
        properties.SetColor(ColorId, color);
        glow.SetPropertyBlock(properties);
        // Local to the mark, so the glow size multiplies on top of the mark's own scale.
        glowTransform.localScale = Vector3.one * config.GlowScale.Value;
    }

    internal void ReleasePassiveIndicators()
    {
        PassiveIndicators?.Dispose();
        PassiveIndicators = null;
    }

    /// <summary>
    /// Clearing on disable keeps reaction state from carrying over while the mark is hidden.
    /// </summary>
    private void OnDisable() => reaction?.Clear();

    /// <summary>
    /// Disposes passive indicators and drops every reference held by the component.
    /// </summary>
    private void OnDestroy()
    {
        ReleasePassiveIndicators();
        reaction = null;
        reactionConfig = null;
        owner = null;
        state = null;
        effects = null;
        properties?.Clear();
        properties = null;
        config = null;
        activeTexture = null;
        rune = null;
        glow = null;
        glowTransform = null;
    }
}

/// <summary>Client prefab ownership and native GUI Unlit rune quad; absent from dedicated servers.</summary>
internal sealed class SorcerersMarkVisualAssets : IDisposable
{
    /// <summary>
    /// Reads the live config value on each access.
    /// </summary>
    internal Color DefaultColor => settings.Color.Value;

    /// <summary>
    /// Pushes current settings to the controller on every existing player, skipping destroyed
    /// players and players without one.
    /// </summary>
    internal void ApplyConfiguration()
    {
        foreach (Player player in Player.GetAllPlayers())
            if (player)
                player.GetComponent<SorcerersMarkVisualController>()?.ApplyConfiguration();
    }

    private readonly ManualLogSource logger;
    private readonly SorcerersMarkVisualConfig settings;
    internal SorceryEffectRegistry Effects { get; }
    internal SorceryEffectConfig EffectSettings { get; }
    internal MarkAbilityReactionConfig ReactionSettings { get; }
    internal MarkRuneManager Runes { get; }
    internal SorceryPersistence Progression { get; }
    internal PassiveIndicatorConfig PassiveSettings { get; }
    internal SorceryParticles PassiveParticles { get; }
    private GameObject markTemplate;
    private Material material;
    private Mesh mesh;

    /// <summary>
    /// Only binds settings and subscribes CreateRune; the template does not exist until that event
    /// fires.
    /// </summary>
    internal SorcerersMarkVisualAssets(ManualLogSource logger, ConfigFile config, SorceryPersistence progression,
        SorceryEffectRegistry effects, SorceryEffectConfig effectSettings)
    {
        this.logger = logger;
        Progression = progression;
        Effects = effects;
        EffectSettings = effectSettings;
        Runes = new MarkRuneManager(logger);
        settings = new SorcerersMarkVisualConfig(config);
        PassiveSettings = new PassiveIndicatorConfig(config);
        PassiveParticles = new SorceryParticles(logger);
        ReactionSettings = new MarkAbilityReactionConfig(config);
        PrefabManager.OnVanillaPrefabsAvailable += CreateRune;
    }

    /// <summary>
    /// Returns the template only for this exact id, and null until CreateRune has succeeded,
    /// including on dedicated servers.
    /// </summary>
    public GameObject GetPrefab(string id) => id == "TorrorexUS_SorcerersMarkVisual" ? markTemplate : null;

    /// <summary>
    /// Instances without a SorcerersMarkVisual are left untouched; Initialize runs before SetRune,
    /// which depends on it.
    /// </summary>
    internal void ConfigureInstance(GameObject instance, Player owner = null,
        AbilityVisualReactionState reaction = null, MarkVisualController state = null)
    {
        SorcerersMarkVisual visual = instance.GetComponent<SorcerersMarkVisual>();
        if (visual)
        {
            visual.Initialize(settings, ReactionSettings, owner, reaction, state, EffectSettings);
            visual.InitializePassiveIndicators(PassiveSettings, PassiveParticles);
            visual.SetRune(Runes.Resolve(Progression.SelectedAbility(owner)));
        }
    }

    private void CreateRune()
    {
        // Skips when already built, when there is no graphics device, or on a dedicated server.
        if (markTemplate || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null
            || ZNet.instance && ZNet.instance.IsDedicated())
            return;
        try
        {
            // The texture resolved for no ability becomes the material's main texture; the log
            // prints "unavailable" when it is missing.
            Texture2D baseRune = Runes.Resolve(null);
            Material source = Canvas.GetDefaultCanvasMaterial();
            // Any failed check throws into the catch below, which abandons the visual.
            if (!source || !source.shader || !source.shader.isSupported
                || !source.HasProperty("_MainTex") || !source.HasProperty("_Color"))
                throw new InvalidOperationException("Native transparent canvas shader is unavailable.");
            // A copy of the default canvas material, so these changes do not alter UI rendering.
            material = new Material(source)
            {
                name = "SorcerersMarkT1Unlit",
                mainTexture = baseRune,
                renderQueue = (int)RenderQueue.Transparent
            };
            // Sets depth testing to LessEqual so scene geometry in front of the rune hides it.
            material.SetInt("unity_GUIZTestMode", (int)CompareFunction.LessEqual);
            material.DisableKeyword("UNITY_UI_CLIP_RECT");
            material.DisableKeyword("UNITY_UI_ALPHACLIP");
            material.color = Color.white;
            // Four vertices spanning a centred 1 by 1 square in the XY plane, so transform scale
            // equals size in metres.
            mesh = new Mesh
            {
                name = "SorcerersMarkRuneQuad",
                vertices = new[] { new Vector3(-0.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) },
                uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) },
                colors = new[] { Color.white, Color.white, Color.white, Color.white },
                triangles = new[] { 0, 2, 1, 0, 3, 2 }
            };
            mesh.RecalculateBounds();
            // Passing true releases the CPU-side copy, so the mesh cannot be edited afterwards.
            mesh.UploadMeshData(true);
            markTemplate = new GameObject("TorrorexUS_SorcerersMarkVisual");
            // Inactive so the template neither renders nor runs LateUpdate; only configured copies
            // do.
            markTemplate.SetActive(false);
            // Keeps the template alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(markTemplate);
            AddPlane("RuneQuad", Vector3.zero, 1);
            // The glow sits 0.001 along local Z with sorting order 0, below the rune's order 1.
            AddPlane("Glow", new Vector3(0, 0, .001f), 0);
            markTemplate.AddComponent<SorcerersMarkVisual>();
            logger.LogInfo($"Created Sorcerer's Mark rune visual; base texture={(baseRune ? baseRune.name : "unavailable")}; shader={material.shader.name}");
        }
        catch (Exception error)
        {
            // Partial resources are destroyed and the handler unsubscribed, so creation is not
            // retried on later events.
            ReleaseResources();
            logger.LogWarning("Focus rune visual unavailable; gameplay is unaffected: " + error);
            PrefabManager.OnVanillaPrefabsAvailable -= CreateRune;
        }
    }

    /// <summary>
    /// Both planes share the one mesh and material; shadows and light and reflection probes are
    /// turned off.
    /// </summary>
    private void AddPlane(string name, Vector3 position, int order)
    {
        GameObject plane = new(name);
        plane.transform.SetParent(markTemplate.transform, false);
        plane.transform.localPosition = position;
        plane.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = plane.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.sortingOrder = order;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
    }

    /// <summary>
    /// Also disposes the rune manager, so textures it resolved are released too.
    /// </summary>
    private void ReleaseResources()
    {
        if (markTemplate) UnityEngine.Object.Destroy(markTemplate);
        if (material) UnityEngine.Object.Destroy(material);
        Runes.Dispose();
        if (mesh) UnityEngine.Object.Destroy(mesh);
        markTemplate = null; material = null; mesh = null;
    }

    /// <summary>
    /// Unsubscribes first so the event cannot rebuild the template after resources are released.
    /// </summary>
    public void Dispose()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= CreateRune;
        ReleaseResources();
        PassiveParticles.Dispose();
    }
}
