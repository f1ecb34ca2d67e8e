/*
 * Drives a deer's cosmetic effects: passive violet particles around its body and head, a looping
 * 3D ambient sound, and the burst played when a shift RPC arrives. Awake registers the shift
 * handler. Start and later re-enables build the particle system, find the head and add the audio
 * source. Update emits particles at random, applies volume and distance settings live, and shuts
 * everything down while the content is gone or the deer is dead or invalid. Shutdown, also called
 * from OnDisable and OnDestroy, releases the particle system and removes the audio source.
 */
using BepInEx;
using ElbeTec.Effects;
using System;
using System.IO;
using UnityEngine;

namespace ElbeTec.Creatures
{
    internal sealed class RunicDeerPresentation : MonoBehaviour
    {
        private static readonly Color Violet = new(0.6431373f, 0.45882353f, 1f);
        private ZNetView view;
        private Character deer;
        private Transform head;
        private ParticleSystem particles;
        private AudioSource audioSource;
        private float nextParticles;
        private float nextShift;
        private bool started;

        /// <summary>
        /// Raised once when the ambient loop starts, with the clip key, the position and the sound
        /// distance. Exceptions thrown by subscribers are caught and logged.
        /// </summary>
        internal static event Action<string, Vector3, float> SoundRequested;

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            deer = GetComponent<Character>();
            if (view && view.IsValid()) view.Register<Vector3, Vector3>("torrorex.utilitysorcery.rpc.runic_deer.shift.v1", ReceiveShift);
        }

        private void Start()
        {
            started = true;
            InitializePresentation();
        }

        private void OnEnable()
        {
            // Unity calls OnEnable before Start, so this guard skips the first enable. It rebuilds
            // only after an OnDisable has shut things down.
            if (started) InitializePresentation();
        }

        private void InitializePresentation()
        {
            RunicDeerContent content = RunicDeerContent.Current;
            if (content == null || !deer || deer.IsDead() || !view || !view.IsValid()) return;
            // The particle system is created once and reused while the reference is still set.
            if (content.Particles != null && !particles)
            {
                particles = content.Particles.Create(transform, "RunicDeerPassive");
            }
            // Takes the first transform named "head" in any letter case. If there is none, head
            // stays null and Update uses an estimated point.
            foreach (Transform child in GetComponentsInChildren<Transform>())
            {
                if (string.Equals(child.name, "head", StringComparison.OrdinalIgnoreCase)) { head = child; break; }
            }
            AudioClip clip = content.Audio?.Resolve("runic_deer_ambient");
            // Audio setup is skipped when a source already exists or the clip can't be resolved.
            if (audioSource || !clip) return;
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.loop = true;
            audioSource.spatialBlend = 1f;
            audioSource.dopplerLevel = 0f;
            // Linear rolloff fades the sound from 1 m out to the configured sound distance.
            audioSource.rolloffMode = AudioRolloffMode.Linear;
            audioSource.minDistance = 1f;
            audioSource.maxDistance = content.Config.SoundDistance.Value;
            audioSource.volume = content.Config.SoundVolume.Value;
            audioSource.clip = clip;
            audioSource.Play();
            try { SoundRequested?.Invoke("runic_deer_ambient", transform.position, content.Config.SoundDistance.Value); }
            catch (Exception exception) { content.Log.LogWarning("Runic Deer audio subscriber failed: " + exception.Message); }
        }

        private void Update()
        {
            RunicDeerContent content = RunicDeerContent.Current;
            if (content == null || !deer || deer.IsDead() || !view || !view.IsValid())
            {
                // This runs every frame while the deer is invalid. Shutdown does nothing once
                // everything is released.
                Shutdown();
                return;
            }
            // Checked every 0.2 s with a chance of intensity*0.4. Intensity 1 gives 40 percent,
            // about two bursts a second, and any intensity of 2.5 or more fires every check.
            if (content.Particles != null && Time.time >= nextParticles)
            {
                nextParticles = Time.time + 0.2f;
                float intensity = content.Config.ParticleIntensity.Value;
                if (content.Particles.RandomFloat(0f, 1f) < intensity * 0.4f)
                {
                    SorceryParticles.Emit(particles, deer.GetCenterPoint() + content.Particles.RandomDirection() * deer.GetRadius(),
                        Vector3.up * 0.06f, Violet, 1.2f, 0.025f);
                    // Without a head transform, the second puff comes from 0.5 m ahead of and 0.4
                    // m above the body center.
                    Vector3 center = head ? head.position : deer.GetCenterPoint() + transform.forward * 0.5f + Vector3.up * 0.4f;
                    SorceryParticles.Emit(particles, center + content.Particles.RandomDirection() * 0.25f, Vector3.up * 0.08f, Violet, 1.4f, 0.03f);
                }
            }
            if (audioSource)
            {
                // Re-read every frame so changed settings take effect without a respawn.
                audioSource.maxDistance = content.Config.SoundDistance.Value;
                audioSource.volume = content.Config.SoundVolume.Value;
            }
        }

        private void ReceiveShift(long sender, Vector3 origin, Vector3 destination)
        {
            RunicDeerContent content = RunicDeerContent.Current;
            // Ignored when the content is missing, within 0.15 s of the last accepted shift, or
            // when ShiftEffectsValidation.Accept turns down the sender, owner, endpoints and
            // position with a limit of 10.
            if (content == null || !view || !view.IsValid() || Time.time < nextShift
                || !ShiftEffectsValidation.Accept(sender, view.GetZDO().GetOwner(), origin, destination,
                    view.GetZDO().GetPosition(), 10f)) return;
            nextShift = Time.time + 0.15f;
            if (content.Particles != null)
            {
                // Twelve particles burst about 1 m above the point the deer left.
                for (int index = 0; index < 12; ++index)
                {
                    SorceryParticles.Emit(particles, origin + Vector3.up + content.Particles.RandomDirection() * 0.5f,
                        content.Particles.RandomDirection() * 0.4f, Violet, 0.35f, 0.06f);
                }
            }
            content.ShiftEffects.PlayCreatureShift(origin, destination);
        }

        internal void Shutdown()
        {
            // The reference is cleared even when no content is left to take the system back.
            if (particles) RunicDeerContent.Current?.Particles?.Release(particles);
            particles = null;
            if (!audioSource) return;
            audioSource.Stop();
            audioSource.clip = null;
            Destroy(audioSource);
            audioSource = null;
        }

        private void OnDisable() { Shutdown(); }

        private void OnDestroy()
        {
            Shutdown();
            // Unregistering the shift handler undoes the registration made in Awake.
            if (view) view.Unregister("torrorex.utilitysorcery.rpc.runic_deer.shift.v1");
        }
    }
}
