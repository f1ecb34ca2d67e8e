/*
 * Routes cosmetic ability events to visual effects. AbilityEffectEvents is a static hub: Emit
 * hands each event to every subscriber in turn, and Failure turns a rejected local ability into a
 * Failed event. AbilityVFXController listens for Selected events and plays a particle burst at the
 * player's mark anchor, using a pool of at most 16 particle systems. ImpulseVfx follows
 * projectiles whose ZDO carries the impulse-applied flag and draws a trail behind each one.
 * RecallEffectEvents publishes one start event for a recall and at most one end event after it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using ElbeTec.Abilities;
using UnityEngine;
using ElbeTec.Equipment;
namespace ElbeTec.Effects;

/// <summary>
/// Immutable payload passed to every subscriber; DurationHint defaults to 0 when Emit is not given
/// one.
/// </summary>
internal readonly struct AbilityEffectEvent(AbilityEffectKind kind, Player player, string id,
    Rigidbody body, Guid operationId, float durationHint)
{
    internal readonly AbilityEffectKind Kind = kind; internal readonly Player Player = player;
    internal readonly string AbilityId = id; internal readonly Rigidbody Body = body;
    internal readonly Guid OperationId = operationId; internal readonly float DurationHint = durationHint;
}

internal static class AbilityEffectEvents
{
    internal static ManualLogSource Log;
    internal static event Action<AbilityEffectEvent> Raised;
    /// <summary>
    /// Each subscriber is called on its own through GetInvocationList, so a subscriber that throws
    /// is logged and the rest still run. No event is built when nobody is subscribed.
    /// </summary>
    internal static void Emit(AbilityEffectKind kind, Player player, string id,
        Rigidbody body = null, Guid operationId = default, float durationHint = 0)
    {
        if (Raised == null) return;
        var message = new AbilityEffectEvent(kind, player, id, body, operationId, durationHint);
        foreach (Action<AbilityEffectEvent> consumer in Raised.GetInvocationList())
        {
            try { consumer(message); }
            catch (Exception exception) { Log?.LogWarning("Sorcery cosmetic event failed: " + exception); }
        }
    }

    /// <summary>
    /// Successful and Pending results are ignored. Other rejections are always logged, but only the
    /// local player gets a Failed event, so a rejected remote ability never triggers a local
    /// effect.
    /// </summary>
    internal static void Failure(Player player, string id, AbilityResult result)
    {
        if (result.Success || result.Failure == AbilityFailure.Pending) return;
        Log?.LogDebug("Ability rejected: " + id + "; " + result.Failure + "; " + result.MessageToken);
        if (player && player == Player.m_localPlayer)
            Emit(AbilityEffectKind.Failed, player, id);
    }
}

/// <summary>
/// Subscribes in its constructor. Dispose must be called to unsubscribe and to destroy the pooled
/// burst objects.
/// </summary>
internal sealed class AbilityVFXController : IDisposable
{
    private readonly SorceryParticles particles;
    private readonly SorceryEffectConfig config;
    private readonly SorceryEffectRegistry registry;
    private readonly Transform root;
    private readonly List<ParticleSystem> bursts = new();
    internal AbilityVFXController(SorceryParticles particles, SorceryEffectConfig config,
        SorceryEffectRegistry registry, Transform root)
    {
        this.particles = particles; this.config = config; this.registry = registry; this.root = root;
        AbilityEffectEvents.Raised += OnEvent;
    }

    /// <summary>
    /// Reacts only to Selected events for a player that still exists. A Particles setting of zero
    /// or less suppresses the burst.
    /// </summary>
    private void OnEvent(AbilityEffectEvent message)
    {
        if (message.Kind != AbilityEffectKind.Selected || !message.Player) return;
        SorcerersMarkVisualController controller = message.Player.GetComponent<SorcerersMarkVisualController>();
        Transform anchor = controller?.EffectAnchor;
        if (config.Particles.Value <= 0) return;
        // Uses the mark anchor when the player's mark visual exists, and otherwise the player's
        // centre point.
        Vector3 position = anchor ? anchor.position : message.Player.GetCenterPoint();
        ParticleSystem burst = null;
        // A burst with no live particles is reused first. Otherwise a new one is created while the
        // pool holds fewer than 16; past that, the first entry is recycled, and Clear drops
        // whatever it still shows.
        foreach (ParticleSystem candidate in bursts)
            if (candidate && candidate.particleCount == 0) { burst = candidate; break; }
        if (!burst)
        {
            burst = bursts.Count < 16 ? particles.Create(root, "AbilitySwitchBurst") : bursts[0];
            if (burst && !bursts.Contains(burst)) bursts.Add(burst);
        }
        if (!burst) return;
        burst.Clear();
        burst.Play();
        Color color = registry.Resolve(message.AbilityId)?.Primary ?? Color.white;
        // The count scales with the setting: 0.5 gives 8 particles and 1.25 gives 20.
        int count = Mathf.RoundToInt(16 * config.Particles.Value);
        for (int i = 0; i < count; i++)
            SorceryParticles.Emit(burst, position,
                particles.RandomDirection() * particles.RandomFloat(.25f, .6f), color, .4f, .035f);
    }

    public void Dispose()
    {
        AbilityEffectEvents.Raised -= OnEvent;
        foreach (ParticleSystem burst in bursts)
            if (burst) UnityEngine.Object.Destroy(burst.gameObject);
        bursts.Clear();
    }
}

internal sealed class ImpulseVfx : MonoBehaviour
{
    /// <summary>
    /// Reads Projectile's private hit flag so a trail stops once its projectile has hit.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<Projectile, bool> DidHit =
        HarmonyLib.AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");
    private const int MaximumTracked = 256, MaximumVisible = 64;
    /// <summary>
    /// Per-projectile state. Deadline is 3 seconds after tracking begins, and NextPoll limits ZDO
    /// checks to one every 0.1 seconds until the flight becomes active.
    /// </summary>
    private sealed class Flight
    {
        internal Projectile Projectile; internal ZNetView View; internal Vector3 Previous;
        internal float Deadline, NextPoll; internal bool Active, ShockwaveObserved;
    }

    private readonly List<Flight> flights = new();
    private SorceryParticles particles;
    private ParticleSystem emitter;
    private Color color;
    private ManualLogSource log;
    private bool failed;

    internal void Initialize(ManualLogSource logger, Color palette)
    {
        log = logger; color = palette;
        particles = new SorceryParticles(logger);
    }

    /// <summary>
    /// Ignores null projectiles, duplicates, calls made after a failure, and calls made once 256
    /// flights are tracked. The owner skips a projectile that is not flagged yet. Other peers keep
    /// such a projectile and poll for the flag until the deadline. A flag that is already set
    /// activates the flight at once.
    /// </summary>
    internal void Track(Projectile projectile)
    {
        if (!projectile || failed || flights.Count >= MaximumTracked) return;
        foreach (Flight existing in flights)
            if (existing.Projectile == projectile) return;
        ZNetView view = projectile.GetComponent<ZNetView>();
        if (view && view.IsValid() && view.IsOwner() && !view.GetZDO()
            .GetBool("torrorex.utilitysorcery.zdo.impulse.applied")) return;
        var flight = new Flight { Projectile = projectile, View = view,
            Previous = projectile.transform.position, Deadline = Time.time + 3 };
        if (view && view.IsValid() && view.GetZDO().GetBool("torrorex.utilitysorcery.zdo.impulse.applied"))
            Activate(flight, flight.Previous);
        flights.Add(flight);
    }

    /// <summary>
    /// Creates the emitter on first use and marks activation with a puff of 6 particles.
    /// </summary>
    private void Activate(Flight flight, Vector3 position)
    {
        flight.Active = true; flight.Previous = position; EnsureEmitter();
        for (int i = 0; i < 6; i++)
            SorceryParticles.Emit(emitter, position, particles.RandomDirection() * .3f,
                color, .16f, .075f);
    }

    /// <summary>
    /// Any exception in Tick disables this component for good and drops every flight.
    /// </summary>
    private void Update()
    {
        if (failed || particles == null) return;
        try { Tick(); }
        catch (Exception exception) { failed = true; flights.Clear();
            log.LogWarning("Impulse VFX disabled after failure: " + exception); }
    }

    private void Tick()
    {
        int visible = 0;
        // Iterates backwards so that RemoveAt does not skip the next entry.
        for (int index = flights.Count - 1; index >= 0; index--)
        {
            Flight flight = flights[index];
            if (!flight.Projectile || DidHit(flight.Projectile)) { flights.RemoveAt(index); continue; }
            Vector3 position = flight.Projectile.transform.position;
            if (!flight.Active)
            {
                if (Time.time > flight.Deadline) { flights.RemoveAt(index); continue; }
                if (Time.time < flight.NextPoll) continue;
                flight.NextPoll = Time.time + .1f;
                if (!flight.View) flight.View = flight.Projectile.GetComponent<ZNetView>();
                if (!flight.View || !flight.View.IsValid() ||
                    !flight.View.GetZDO().GetBool("torrorex.utilitysorcery.zdo.impulse.applied"))
                    continue;
                Activate(flight, position);
            }
            // Flights whose network view has gone invalid are dropped, even after they became
            // active.
            if (!flight.View || !flight.View.IsValid()) { flights.RemoveAt(index); continue; }
            // Observation is tried once per frame until it succeeds, and only before the deadline.
            if (!flight.ShockwaveObserved && Time.time <= flight.Deadline)
                flight.ShockwaveObserved = ShockwaveLaunch.Observe(flight.View.GetZDO(), null,
                    ShockwaveAction.ImpulseProjectile);
            // Flights beyond the 64th still record their position, so if they become visible later
            // their trail does not span one long jump.
            if (++visible > MaximumVisible) { flight.Previous = position; continue; }
            // Spaces the points about 0.18 units apart, clamped to between 1 and 6. A move of 0.5
            // units gives ceil(2.78) = 3 points, at one third, two thirds and the full distance.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(flight.Previous, position) / .18f), 1, 6);
            for (int step = 1; step <= steps; step++)
                SorceryParticles.Emit(emitter, Vector3.Lerp(flight.Previous, position, step / (float)steps),
                    Vector3.zero, color, .14f, .035f);
            flight.Previous = position;
        }
    }

    private void EnsureEmitter()
    {
        if (emitter) return;
        emitter = particles.Create(transform, "ImpulseParticles");
        if (emitter)
        {
            ParticleSystem.MainModule main = emitter.main;
            main.maxParticles = 2048;
        }
    }

    /// <summary>
    /// Also runs from OnDestroy. On a repeated call, emitter and particles are already null.
    /// </summary>
    internal void Shutdown()
    {
        flights.Clear();
        if (emitter) { particles?.Release(emitter); emitter = null; }
        particles?.Dispose(); particles = null;
    }

    private void OnDestroy() => Shutdown();
}

/// <summary>
/// Start publishes RecallReturnStarted once and is ignored after the recall has finished. Finish
/// publishes an end event only if Start ran, and never more than once.
/// </summary>
internal sealed class RecallEffectEvents(Action<AbilityEffectKind> publish)
{
    private bool started, finished, transferring;

    internal void Start()
    {
        if (started || finished) return;
        started = true;
        publish(AbilityEffectKind.RecallReturnStarted);
    }

    /// <summary>
    /// While a transfer is pending, Cancel does nothing, so the transfer's own result decides
    /// between Caught and Finished.
    /// </summary>
    internal void BeginTransfer() => transferring = true;

    /// <summary>
    /// A recovered transfer publishes RecallReturnCaught; one that was not recovered publishes
    /// RecallReturnFinished.
    /// </summary>
    internal void Transferred(bool recovered)
    {
        transferring = false;
        Finish(recovered);
    }

    internal void Cancel()
    {
        if (!transferring) Finish(false);
    }

    private void Finish(bool caught)
    {
        if (finished) return;
        finished = true;
        if (started)
            publish(caught ? AbilityEffectKind.RecallReturnCaught
                : AbilityEffectKind.RecallReturnFinished);
    }
}
