/*
 * Supplies world-space particle systems whose built-in emission is off, so particles appear only
 * through the static Emit helper. The first Create lazily builds a shared material and a soft
 * round texture from Unity's default canvas material. If that shader is unsupported, every later
 * Create returns null. Released systems are stopped, deactivated and pooled up to 32 for reuse by
 * Create, and Dispose destroys the pool, material and texture.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace ElbeTec.Effects
{
    internal sealed class SorceryParticles : IDisposable
    {
        private readonly ManualLogSource log;
        private readonly System.Random random = new System.Random();
        private readonly Stack<ParticleSystem> pool = new Stack<ParticleSystem>();
        /// <summary>
        /// Once set, this stays true for the life of the object, so the shader check is not
        /// repeated.
        /// </summary>
        private bool unavailable;
        private Material material;
        private Texture2D texture;

        internal SorceryParticles(ManualLogSource log)
        {
            this.log = log;
        }

        internal ParticleSystem Create(Transform parent, string name)
        {
            if (unavailable)
            {
                return null;
            }
            if (!material)
            {
                Material template = Canvas.GetDefaultCanvasMaterial();
                if (!template || !template.shader || !template.shader.isSupported)
                {
                    unavailable = true;
                    log.LogWarning("Sorcery particles unavailable: native transparent shader is missing.");
                    return null;
                }
                texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
                Color[] pixels = new Color[256];
                for (int y = 0; y < 16; y++)
                {
                    for (int x = 0; x < 16; x++)
                    {
                        // Pixel centres are offset by 7.5 and scaled by 1/8, so the texture edge
                        // sits near distance 1. Corner (0,0) gives a magnitude of about 1.33 and
                        // alpha 0. Pixel (8,8) gives about 0.088 and alpha (0.912)² ≈ 0.83.
                        Vector2 position = (new Vector2(x, y) - new Vector2(7.5f, 7.5f)) / 8f;
                        float distance = position.magnitude;
                        pixels[y * 16 + x] = new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - distance), 2f));
                    }
                }
                texture.SetPixels(pixels);
                // No mipmaps are generated, and the CPU copy of the pixels is released once
                // uploaded.
                texture.Apply(false, true);
                material = new Material(template)
                {
                    mainTexture = texture,
                    color = Color.white,
                    renderQueue = (int)RenderQueue.Transparent
                };
                // The UI shader's depth test is set to LessEqual so scene geometry hides particles
                // behind it, and UI clipping keywords are turned off.
                material.SetInt("unity_GUIZTestMode", (int)CompareFunction.LessEqual);
                material.DisableKeyword("UNITY_UI_CLIP_RECT");
                material.DisableKeyword("UNITY_UI_ALPHACLIP");
            }
            // Pooled entries destroyed elsewhere fail Unity's null check and are discarded until a
            // live one or an empty pool is found.
            while (pool.Count > 0)
            {
                ParticleSystem pooled = pool.Pop();
                if (pooled)
                {
                    pooled.transform.SetParent(parent, false);
                    pooled.gameObject.name = name;
                    pooled.gameObject.SetActive(true);
                    pooled.Clear();
                    pooled.Play();
                    return pooled;
                }
            }
            GameObject gameObject = new GameObject(name);
            // Stays inactive while its modules are configured, then is activated and played at the
            // end.
            gameObject.SetActive(false);
            gameObject.transform.SetParent(parent, false);
            ParticleSystem system = gameObject.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = system.main;
            main.playOnAwake = false;
            main.loop = true;
            main.maxParticles = 128;
            // World simulation leaves emitted particles where they were spawned even when the
            // parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f;
            main.startLifetime = 0.35f;
            main.startSize = 0.045f;
            ParticleSystem.EmissionModule emission = system.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = false;
            Gradient gradient = new Gradient();
            // Alpha rises from 0 to 1 over the first 15% of each particle's life and falls back to
            // 0 at its end.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            ParticleSystem.ColorOverLifetimeModule color = system.colorOverLifetime;
            color.enabled = true;
            color.color = gradient;
            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            gameObject.SetActive(true);
            system.Play();
            return system;
        }

        /// <summary>
        /// Maps NextDouble linearly onto [min, max). For example, min 2, max 4 and a draw of 0.25
        /// give 2.5.
        /// </summary>
        internal float RandomFloat(float min = 0f, float max = 1f)
        {
            return min + ((max - min) * (float)random.NextDouble());
        }

        /// <summary>
        /// A uniform height z and a uniform angle give a uniformly distributed unit vector, with
        /// sqrt(1 − z²) keeping the length at 1.
        /// </summary>
        internal Vector3 RandomDirection()
        {
            float z = RandomFloat(-1f, 1f);
            float angle = RandomFloat(0f, Mathf.PI * 2f);
            float radius = Mathf.Sqrt(1f - (z * z));
            return new Vector3(radius * Mathf.Cos(angle), z, radius * Mathf.Sin(angle));
        }

        /// <summary>
        /// Emits a single particle with explicit parameters, and a missing system is silently
        /// ignored.
        /// </summary>
        internal static void Emit(ParticleSystem system, Vector3 position, Vector3 velocity, Color color, float lifetime, float size)
        {
            if (!system)
            {
                return;
            }
            ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams
            {
                position = position,
                velocity = velocity,
                startColor = color,
                startLifetime = lifetime,
                startSize = size
            };
            system.Emit(emit, 1);
        }

        /// <summary>
        /// Clears live particles and hides the object before pooling. Beyond 32 pooled systems the
        /// object is destroyed instead.
        /// </summary>
        internal void Release(ParticleSystem system)
        {
            if (!system)
            {
                return;
            }
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            system.gameObject.SetActive(false);
            if (pool.Count < 32)
            {
                pool.Push(system);
                return;
            }
            UnityEngine.Object.Destroy(system.gameObject);
        }

        /// <summary>
        /// Only pooled systems are destroyed here, while systems still held by callers are left to
        /// their parents.
        /// </summary>
        public void Dispose()
        {
            foreach (ParticleSystem system in pool)
            {
                if (system)
                {
                    UnityEngine.Object.Destroy(system.gameObject);
                }
            }
            pool.Clear();
            if (material)
            {
                UnityEngine.Object.Destroy(material);
            }
            if (texture)
            {
                UnityEngine.Object.Destroy(texture);
            }
            material = null;
            texture = null;
        }
    }
}
