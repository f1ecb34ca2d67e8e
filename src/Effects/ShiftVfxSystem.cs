/*
 * Builds one shared particle material once vanilla prefabs are available, then spawns a short,
 * self-destroying burst of billboard particles for each Shift departure, arrival or defensive
 * pair. The constructor subscribes CreateMaterial to the prefab event. Play does nothing until
 * that material exists, so calls made earlier are dropped without notice. Every burst is parented
 * under a single persistent root object that is created on first play. Material creation and
 * playback each catch their own exceptions and only log a warning, and Dispose unsubscribes,
 * destroys the root, and releases the material and texture.
 */
using System;
using BepInEx.Logging;
using Jotunn.Managers;
using ElbeTec.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace ElbeTec.Effects
{
    /// <summary>
    /// Local-only Shift particles. A dedicated server builds no visual material,
    /// starts no particle system, and failures cannot affect Shift execution.
    /// </summary>
    internal sealed class ShiftVfxSystem : IDisposable
    {
        private readonly ModConfig config;
        private readonly ManualLogSource logger;
        /// <summary>
        /// Material and texture are created together in CreateMaterial and released together by
        /// ReleaseMaterial; while material is null, Play returns at once.
        /// </summary>
        private Material material;
        private Texture2D texture;
        /// <summary>
        /// Persistent root created lazily on the first Play and destroyed in Dispose; each burst is
        /// a child of it.
        /// </summary>
        private GameObject effects;
        /// <summary>
        /// Once set, CreateMaterial and Play return immediately and a second Dispose does nothing.
        /// </summary>
        private bool disposed;

        internal ShiftVfxSystem(ModConfig config, ManualLogSource logger)
        {
            this.config = config;
            this.logger = logger;
            // CreateMaterial runs later, when the event fires; Dispose removes this handler again.
            PrefabManager.OnVanillaPrefabsAvailable += CreateMaterial;
        }

        private static bool Headless
        {
            get
            {
                // True in batch mode, with a null graphics device, or on a running dedicated
                // server; if ZNet.instance does not exist yet, only the first two checks decide.
                return Application.isBatchMode ||
                    SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ||
                    (ZNet.instance && ZNet.instance.IsDedicated());
            }
        }

        private void CreateMaterial()
        {
            // Prevents work after Dispose, a second material if the event fires again, and
            // graphics objects on a machine without rendering.
            if (disposed || material || Headless) return;

            try
            {
                // The default UI canvas material is the template; it must expose _MainTex and
                // _Color because mainTexture and color are assigned below.
                Material template = Canvas.GetDefaultCanvasMaterial();
                if (!template || !template.shader || !template.shader.isSupported ||
                    !template.HasProperty("_MainTex") || !template.HasProperty("_Color"))
                {
                    // Thrown so that the catch below releases any partly built state and logs a
                    // warning.
                    throw new InvalidOperationException(
                        "Native transparent unlit material is unavailable.");
                }

                // A generated soft white alpha texture avoids depending on asset bundle paths
                // while still producing a non-blocky transparent effect.
                const int size = 32;
                texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    name = "ShiftParticleTexture"
                };
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                Color32[] pixels = new Color32[size * size];
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        // Maps each pixel centre into -1..1; with size 32, x = 0 gives 0.5 / 16 -
                        // 1 = -0.96875 and x = 31 gives 0.96875.
                        float dx = (x + 0.5f) / (size * 0.5f) - 1f;
                        float dy = (y + 0.5f) / (size * 0.5f) - 1f;
                        // Diamond distance softens toward the edges while retaining a
                        // luminous centre; Mathf.SmoothStep(0, 1, clamped) is the
                        // smoothstep. No square falloff or square sprite region appears.
                        float diamond = Mathf.Abs(dx) + Mathf.Abs(dy);
                        // At the centre the diamond is about 0.06, so (1 - 0.06) * 4 clamps to 1
                        // and alpha is 255; at diamond 0.875 the input is 0.5, smoothstep gives
                        // 0.5 and alpha is 127; from diamond 1 outward alpha is 0, so only the
                        // outer quarter of the diamond fades.
                        float alpha = Mathf.SmoothStep(0f, 1f,
                            Mathf.Clamp01((1f - diamond) * 4f));
                        pixels[y * size + x] = new Color32(255, 255, 255,
                            (byte)(alpha * 255f));
                    }
                texture.SetPixels32(pixels);
                // Uploads the pixels without mipmaps and makes the texture no longer readable, so
                // its pixels cannot be written again afterwards.
                texture.Apply(false, true);

                // The transparent queue is drawn after opaque geometry.
                material = new Material(template)
                {
                    name = "ShiftParticlesUnlit",
                    mainTexture = texture,
                    color = Color.white,
                    renderQueue = (int)RenderQueue.Transparent
                };
                // unity_GUIZTestMode sets the depth comparison of Unity's default UI shader;
                // LessEqual makes nearer world geometry hide the particles.
                material.SetInt("unity_GUIZTestMode", (int)CompareFunction.LessEqual);
                // Turns off the UI rect-mask and alpha-clip variants, which belong to canvas
                // masking rather than to world particles.
                material.DisableKeyword("UNITY_UI_CLIP_RECT");
                material.DisableKeyword("UNITY_UI_ALPHACLIP");

                logger.LogDebug("Shift VFX uses native transparent shader: " +
                    material.shader.name);
            }
            catch (Exception error)
            {
                // Destroys whatever was built before the failure, so material stays null and every
                // later Play returns early.
                ReleaseMaterial();
                logger.LogWarning("Shift VFX unavailable; gameplay and sound are unaffected: " +
                    error);
            }
        }

        internal void PlayShiftDepartureVfx(Vector3 position)
        {
            // Departure and arrival differ only in the arrival flag, which chooses the object name
            // and scales start speed by 0.85.
            Play(position, false);
        }

        internal void PlayShiftArrivalVfx(Vector3 position)
        {
            Play(position, true);
        }

        internal void PlayDefensive(Vector3 origin, Vector3 destination, bool passive)
        {
            // Passive defensive shifts use multipliers of 1.1 for size and 0.6 for lifetime,
            // active ones use 0.65 and 0.35; the defensive flag also replaces the random gradient
            // with one fixed start colour.
            Play(origin, false, passive ? 1.1f : 0.65f, passive ? 0.6f : 0.35f, true);
            Play(destination, true, passive ? 1.1f : 0.65f, passive ? 0.6f : 0.35f, true);
        }

        private void Play(Vector3 position, bool arrival, float burstScale = 1f,
            float burstLifetime = 1f, bool defensive = false)
        {
            // Checked on every call, so switching ShiftVfxEnabled takes effect at once, and
            // nothing plays before CreateMaterial has succeeded.
            if (disposed || !config.ShiftVfxEnabled.Value || !material || Headless) return;

            // Declared outside the try so that the catch can destroy a half-built instance.
            GameObject instance = null;
            try
            {
                if (!effects)
                {
                    effects = new GameObject("UtilitySorceryShiftVfx");
                    // Keeps the root across scene loads; if it is destroyed anyway, the !effects
                    // check recreates it.
                    UnityEngine.Object.DontDestroyOnLoad(effects);
                }

                instance = new GameObject(arrival ? "ShiftArrivalVfx" : "ShiftDepartureVfx");
                // Stays inactive while its particle modules are set up and is activated just
                // before Play.
                instance.SetActive(false);
                instance.transform.SetParent(effects.transform, false);
                float scale = config.ShiftVfxScale.Value * burstScale;
                // The burst origin sits 0.9 units above the given position.
                instance.transform.position = position + Vector3.up * 0.9f;

                ParticleSystem particles = instance.AddComponent<ParticleSystem>();
                var main = particles.main;
                float lifetimeMultiplier = config.ShiftVfxLifetimeMultiplier.Value *
                    burstLifetime;
                // With a lifetime multiplier of 1, particles live between 1.35 and 1.6 seconds;
                // maximumLifetime also feeds the destroy delay below.
                float maximumLifetime = 1.6f * lifetimeMultiplier;
                main.playOnAwake = false;
                main.loop = false;
                // A non-looping 0.1 second system; every particle comes from the single burst at
                // time 0.
                main.duration = 0.1f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(
                    1.35f * lifetimeMultiplier, maximumLifetime);
                float speedMultiplier = config.ShiftVfxStartSpeedMultiplier.Value *
                    (arrival ? 0.85f : 1f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(
                    0.6f * speedMultiplier, 1.4f * speedMultiplier);
                main.startSize = new ParticleSystem.MinMaxCurve(
                    0.04f * scale, 0.09f * scale);
                // Random start rotation over a full turn, in radians.
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.gravityModifier = 0f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                // ShiftVfxParticleCount caps the number of live particles and also sets the burst
                // size below.
                main.maxParticles = config.ShiftVfxParticleCount.Value;
                Gradient gradient = new Gradient();
                gradient.SetKeys(
                    new[]
                    {
                        new GradientColorKey(new Color(0.541f, 0.169f, 0.886f), 0f),
                        new GradientColorKey(new Color(0.698f, 0.400f, 1.0f), 0.35f),
                        new GradientColorKey(new Color(0.353f, 0.094f, 0.604f), 0.8f),
                        new GradientColorKey(new Color(0.118f, 0.059f, 0.18f), 0.95f)
                    },
                    new[]
                    {
                        new GradientAlphaKey(1f, 0f),
                        new GradientAlphaKey(1f, 1f)
                    });
                // RandomColor picks one colour from the gradient for each particle, so the keys
                // act as a palette rather than as a fade over time.
                main.startColor = new ParticleSystem.MinMaxGradient(gradient)
                {
                    mode = ParticleSystemGradientMode.RandomColor
                };
                if (defensive)
                {
                    // Replaces the gradient with a single fixed colour for defensive bursts.
                    main.startColor = new Color(0.6431373f, 0.45882353f, 1.0f);
                }

                var emission = particles.emission;
                emission.enabled = true;
                // Both continuous rates are zero, so the burst is the only source of particles.
                emission.rateOverTime = 0f;
                emission.rateOverDistance = 0f;
                // The count is cast to short because Burst takes a short.
                emission.SetBursts(new[]
                {
                    new ParticleSystem.Burst(0f, (short)config.ShiftVfxParticleCount.Value)
                });

                var shape = particles.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.35f * scale;
                // The sphere is stretched 1.5 times vertically, giving a column-shaped spawn
                // volume with a base radius of 0.35 times scale.
                shape.scale = new Vector3(1f, 1.5f, 1f);

                var color = particles.colorOverLifetime;
                color.enabled = true;
                Gradient fade = new Gradient();
                // Alpha falls from 1 to 0.8 over the first 30 percent of a particle's life and
                // reaches 0 at its end; it multiplies each particle's start colour.
                fade.SetKeys(
                    new[]
                    {
                        new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f)
                    },
                    new[]
                    {
                        new GradientAlphaKey(1f, 0f),
                        new GradientAlphaKey(0.8f, 0.3f),
                        new GradientAlphaKey(0f, 1f)
                    });
                color.color = new ParticleSystem.MinMaxGradient(fade);

                var size = particles.sizeOverLifetime;
                size.enabled = true;
                // Each particle shrinks linearly to 35 percent of its start size over its life.
                size.size = new ParticleSystem.MinMaxCurve(1f,
                    AnimationCurve.Linear(0f, 1f, 1f, 0.35f));

                ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
                // Every burst shares the single material built in CreateMaterial.
                renderer.sharedMaterial = material;
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                // Shadows and light and reflection probes are all switched off for these unlit
                // billboards.
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

                instance.SetActive(true);
                // The destroy delay is duration + maximum lifetime + 0.15; with both multipliers
                // at 1 that is 0.1 + 1.6 + 0.15 = 1.85 seconds.
                particles.Play();
                // Destroy only this generated instance after its complete lifecycle.
                UnityEngine.Object.Destroy(instance,
                    main.duration + maximumLifetime + 0.15f);
            }
            catch (Exception error)
            {
                // Only the failed instance is removed; the shared root and material remain for
                // later calls.
                if (instance) UnityEngine.Object.Destroy(instance);
                logger.LogWarning("Shift VFX playback failed; gameplay and sound are unaffected: " +
                    error);
            }
        }

        private void ReleaseMaterial()
        {
            // Both fields are nulled after Destroy, so Play and a repeated CreateMaterial treat
            // the material as absent; a second call only finds null fields.
            if (material) UnityEngine.Object.Destroy(material);
            if (texture) UnityEngine.Object.Destroy(texture);
            material = null;
            texture = null;
        }

        public void Dispose()
        {
            // The disposed flag makes repeated calls return early and stops any later
            // CreateMaterial or Play.
            if (disposed) return;
            disposed = true;
            PrefabManager.OnVanillaPrefabsAvailable -= CreateMaterial;
            if (effects)
            {
                // Deactivated first because Destroy only takes effect at the end of the frame;
                // this hides every running burst at once.
                effects.SetActive(false);
                UnityEngine.Object.Destroy(effects);
            }
            effects = null;
            ReleaseMaterial();
        }
    }
}
