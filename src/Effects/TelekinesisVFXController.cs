/*
 * Drives the particle and surface-glow effects for one body held by telekinesis. The constructor
 * takes a stream and a trail system from SorceryParticles and starts a glow overlay on the body.
 * Tick, called per frame, emits a preparing sparkle, a wobbling particle line from the mark anchor
 * to the body, or a short trail after a throw. End or QuickEnd starts the ending phase, Finished
 * turns true 0.9 s later, and Dispose releases everything once.
 */
using System;
using ElbeTec.Equipment;
using UnityEngine;

namespace ElbeTec.Effects;

internal sealed class TelekinesisVFXController : IDisposable
{
    private readonly SorceryParticles particles;
    private readonly SorceryEffectConfig config;
    private readonly AbilityEffectDefinition palette;
    private readonly Player player;
    private readonly SorcerersMarkVisualController mark;
    private readonly ParticleSystem stream, trail;
    private readonly Rigidbody body;
    /// <summary>
    /// GetParticles fills at most 128 entries, so only that many stream particles are moved per
    /// frame.
    /// </summary>
    private readonly ParticleSystem.Particle[] buffer = new ParticleSystem.Particle[128];
    private float started, endedAt, emission;
    private bool ending, thrown, disposed;
    private readonly bool preparing;
    private SurfaceGlowSystem.Handle overlay;
    internal Rigidbody Body => body;
    internal bool Finished => ending && Time.time >= endedAt + 0.9f;

    internal TelekinesisVFXController(Player player, Rigidbody body, SorceryParticles particles, SorceryEffectConfig config, AbilityEffectDefinition palette, Transform root, bool preparing = false)
    {
        this.particles = particles;
        this.body = body;
        this.config = config;
        this.palette = palette;
        this.player = player;
        this.preparing = preparing;
        mark = player.GetComponent<SorcerersMarkVisualController>();
        started = Time.time;
        // If any acquisition throws, what was obtained is released and the exception rethrown, so
        // no half-built controller is returned.
        try
        {
            stream = particles.Create(root, "TelekinesisStream");
            trail = particles.Create(root, "TelekinesisThrowTrail");
            overlay = SurfaceGlowSystem.Current?.Begin(body.gameObject);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs once. A thrown stream is cleared at once; a dropped one keeps its particles with at
    /// most 0.25 s left, so it fades quickly.
    /// </summary>
    internal void End(bool wasThrown)
    {
        if (ending) return;
        ending = true;
        thrown = wasThrown;
        endedAt = Time.time;
        overlay?.End(wasThrown, false);
        overlay = null;
        if (stream)
            if (thrown)
                stream.Clear();
            else
            {
                int count = stream.GetParticles(buffer);
                for (int index = 0; index < count; index++) buffer[index].remainingLifetime = Mathf.Min(0.25f, buffer[index].remainingLifetime);
                stream.SetParticles(buffer, count);
            }
    }
    /// <summary>
    /// Ending the overlay with the quick flag first leaves it null, so End does not end it again.
    /// </summary>
    internal void QuickEnd()
    {
        overlay?.End(true, true);
        overlay = null;
        End(true);
        if (trail && body)
            for (int index = 0; index < 12; index++) SorceryParticles.Emit(trail, body.worldCenterOfMass, Vector3.zero, palette.Primary, 0.2f, 0.08f);
    }

    internal void Tick()
    {
        if (!body)
        {
            End(false);
            return;
        }
        if (!player || player.IsDead()) End(false);
        // Ramps from 0 to 1 over the first 0.3 s.
        float fade = ending ? 1f - Mathf.Clamp01((Time.time - endedAt) / 0.25f) : Mathf.Clamp01((Time.time - started) / 0.3f);
        if (preparing && !ending && trail)
        {
            // emission carries fractions between frames: 25 per second at Particles 1 and 60 fps
            // adds about 0.42, so one particle every two or three frames, capped at 8 per frame.
            emission += Time.deltaTime * 25f * config.Particles.Value;
            int bursts = Mathf.Min(8, Mathf.FloorToInt(emission));
            emission -= bursts;
            for (int index = 0; index < bursts; index++) SorceryParticles.Emit(trail, body.worldCenterOfMass, Vector3.up * 0.2f, palette.Primary, 0.15f, 0.035f);
        }
        if (!preparing && !ending && stream && player)
        {
            Transform anchor = mark ? mark.EffectAnchor : null;
            Vector3 origin = anchor ? anchor.position : player.GetCenterPoint(), target = body.worldCenterOfMass;
            // Beyond 80 m the rest of Tick is skipped, so the stream neither emits nor moves that
            // frame.
            if (Vector3.Distance(origin, target) > 80f) return;
            emission += Time.deltaTime * 28f * config.Particles.Value * fade;
            int bursts = Mathf.Min(8, Mathf.FloorToInt(emission));
            emission -= bursts;
            for (int index = 0; index < bursts; index++)
                SorceryParticles.Emit(stream, origin, Vector3.zero, Color.Lerp(palette.Primary, palette.Secondary, particles.RandomFloat(0f, 1f) * 0.35f), 0.55f, particles.RandomFloat(0.025f, 0.045f));
            int count = stream.GetParticles(buffer);
            Vector3 direction = target - origin, perpendicular = Vector3.Cross(direction.normalized, Vector3.up).normalized;
            for (int index = 0; index < count; index++)
            {
                // progress goes from 0 to 1 over each particle's life. The particle slides from
                // origin to target while circling the line at radius 0.045 * sin(progress * π),
                // zero at both ends; randomSeed % 100 offsets its phase.
                float progress = 1f - buffer[index].remainingLifetime / buffer[index].startLifetime;
                float phase = progress * 12f + buffer[index].randomSeed % 100;
                buffer[index].position = Vector3.Lerp(origin, target, progress) + (perpendicular * Mathf.Sin(phase) + Vector3.up * Mathf.Cos(phase)) * (0.045f * Mathf.Sin(progress * Mathf.PI));
            }
            stream.SetParticles(buffer, count);
        }
        if (ending && thrown && trail && Time.time < endedAt + 0.45f)
        {
            emission += Time.deltaTime * 35f * config.Particles.Value;
            int bursts = Mathf.Min(8, Mathf.FloorToInt(emission));
            emission -= bursts;
            // Trail particles drift against the body's motion at 12% of its velocity.
            Vector3 drift = -body.linearVelocity * 0.12f;
            for (int index = 0; index < bursts; index++) SorceryParticles.Emit(trail, body.worldCenterOfMass, drift, palette.Primary, 0.35f, 0.04f);
        }
    }

    /// <summary>
    /// Guarded by disposed, so a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        overlay?.Dispose();
        overlay = null;
        particles.Release(stream);
        particles.Release(trail);
    }
}
