/*
 * Keeps small particle effects on the right hand of nearby living players who have an active
 * recall shot. Shots come from two sources: local ones gathered on each poll, and remote ones that
 * Observe records from network objects, keyed by throw id. Tick runs every frame. Every 0.05
 * seconds it calls Collect to rebuild the set of players who should have an effect, then creates
 * or releases hand systems and emits particles at a rate scaled by config. SyncWorld wipes all
 * state whenever the scene or the local player instance changes. The first exception latches
 * failed and stops the effect until a new instance exists.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using ElbeTec.Abilities.Telekinesis;
using UnityEngine;

namespace ElbeTec.Effects;

internal sealed class RecallHandVfx : IDisposable
{
    internal static RecallHandVfx Current { get; private set; }
    /// <summary>
    /// Caps: at most 32 hand systems and 128 remote shots, and only players within 60 units of the
    /// main camera count as eligible.
    /// </summary>
    private const int MaximumHands = 32; private const int MaximumObserved = 128; private const float MaximumDistance = 60f;
    private readonly SorceryParticles particles; private readonly SorceryEffectConfig config; private readonly Transform root; private readonly Color color;
    /// <summary>
    /// local is refilled on each poll, remote maps a throw id to its latest source object and
    /// marker, and hands maps each player that has an effect to its particle system.
    /// </summary>
    private readonly List<RecallService.Shot> local = new(); private readonly Dictionary<Guid, RemoteShot> remote = new(); private readonly Dictionary<Player, Hand> hands = new();
    /// <summary>
    /// Scratch collections reused across polls so entries are removed only after a dictionary has
    /// been fully enumerated.
    /// </summary>
    private readonly HashSet<Player> wanted = new(); private readonly List<Guid> removedShots = new(); private readonly List<Player> removedHands = new();
    private ZNetScene world; private Player character; private float nextPoll; private bool disposed; private bool failed;
    /// <summary>
    /// Each new instance replaces the static Current.
    /// </summary>
    internal RecallHandVfx(SorceryParticles particles, SorceryEffectConfig config, Transform root, Color color) { this.particles = particles; this.config = config; this.root = root; this.color = color; Current = this; }
    internal void Observe(ZDO source, RecallLeaseMarker marker)
    {
        // Markers owned by this peer are skipped here; local shots reach Collect through
        // RecallWorldTracking instead.
        if (disposed || failed || ZNetScene.instance == null || Player.m_localPlayer == null || marker.Owner == ZNet.GetUID()) return;
        // An update with a lower Kind than the stored marker is ignored, so a throw's kind never
        // moves backwards. New throws past 128 are dropped without notice.
        try { SyncWorld(); if (remote.TryGetValue(marker.Throw, out var shot)) { if (marker.Kind < shot.Marker.Kind) return; shot.Source = source; shot.Marker = marker; } else if (remote.Count < MaximumObserved) remote.Add(marker.Throw, new() { Source = source, Marker = marker }); }
        catch (Exception error) { Fail(error); }
    }
    internal void Tick()
    {
        if (disposed || failed) return;
        try
        {
            SyncWorld(); if (world == null || character == null) return;
            // If effects are disabled, or the amount is NaN, infinite, zero or negative, every
            // hand is released. ReleaseHands also resets nextPoll, so Collect runs at once when
            // effects return.
            var amount = config.Particles.Value; if (RecallService.Current?.Config.EnableVfx.Value != true || float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) { ReleaseHands(); return; }
            // The amount is capped at 2. Polling uses unscaled time, so changes to the time scale
            // do not slow it down.
            amount = Mathf.Min(2f, amount); if (Time.unscaledTime >= nextPoll) { nextPoll = Time.unscaledTime + 0.05f; Collect(); }
            removedHands.Clear();
            foreach (var pair in hands)
            {
                var hand = pair.Value;
                if (!Eligible(hand.Player)) { removedHands.Add(pair.Key); continue; }
                var equipment = hand.Player.GetVisEquipment(); var anchor = equipment != null ? equipment.m_rightHand : null;
                if (anchor == null || hand.System == null) { removedHands.Add(pair.Key); continue; }
                // When the hand bone object changes, the system is reparented to the new bone and
                // its old particles are cleared.
                if (hand.Anchor != anchor) { hand.Anchor = anchor; hand.System.transform.SetParent(anchor, false); hand.System.Clear(); }
                // Fractional accumulator: it adds 32 × amount × deltaTime, with deltaTime capped
                // at 0.05, and the total is capped at 6. For example, amount 1 at 0.016 s per
                // frame adds 0.512, so one particle comes out roughly every second frame.
                hand.Emission = Mathf.Min(6f, hand.Emission + 32f * amount * Mathf.Min(Time.deltaTime, .05f));
                // Only whole particles are emitted, and the remainder carries over to the next
                // frame.
                while (hand.Emission >= 1f) { Emit(hand.System); hand.Emission -= 1f; }
            }
            foreach (var player in removedHands) { Release(hands[player]); hands.Remove(player); }
        }
        catch (Exception error) { Fail(error); }
    }
    /// <summary>
    /// failed is set before Clear runs, so later Tick and Observe calls return at once.
    /// </summary>
    private void Fail(Exception error) { failed = true; Clear(); AbilityEffectEvents.Log?.LogWarning("Recall hand particles disabled after presentation failure; gameplay continues: " + error); }
    private void Collect()
    {
        wanted.Clear(); RecallWorldTracking.CollectActiveShots(local);
        foreach (var shot in local) if (Eligible(shot.Owner)) wanted.Add(shot.Owner);
        removedShots.Clear();
        foreach (var pair in remote)
        {
            // A remote shot is dropped when its source no longer reads as a lease or now holds a
            // different throw id.
            if (!RecallLease.Read(pair.Value.Source, out var marker, false) || marker.Throw != pair.Key) { removedShots.Add(pair.Key); continue; }
            var visual = world.FindInstance(marker.Character); var player = visual != null ? visual.GetComponent<Player>() : null; if (Eligible(player)) wanted.Add(player);
        }
        foreach (var shot in removedShots) remote.Remove(shot);
        // Hands whose player is no longer wanted are released.
        removedHands.Clear(); foreach (var pair in hands) if (!wanted.Contains(pair.Key)) removedHands.Add(pair.Key);
        foreach (var player in removedHands) { Release(hands[player]); hands.Remove(player); }
        foreach (var player in wanted)
        {
            // Players over the cap, or without a hand bone, get no effect this poll and are tried
            // again on the next one.
            if (hands.ContainsKey(player) || hands.Count >= MaximumHands) continue;
            var equipment = player.GetVisEquipment(); var anchor = equipment != null ? equipment.m_rightHand : null; if (anchor == null) continue;
            var system = particles.Create(root, "RecallRightHandParticles"); if (system == null) continue;
            var hand = new Hand { Player = player, Anchor = anchor, System = system }; hands.Add(player, hand);
            // Local simulation space makes the particles follow the hand as it moves.
            var main = system.main; main.simulationSpace = ParticleSystemSimulationSpace.Local; system.transform.SetParent(anchor, false);
            // Each new hand starts with a burst of five particles.
            for (var index = 0; index < 5; index++) Emit(system);
        }
    }
    private static bool Eligible(Player player) { if (player == null || Player.m_localPlayer == null || player.IsDead() || player.IsTeleporting()) return false; var camera = Utils.GetMainCamera(); return camera != null && (player.transform.position - camera.transform.position).sqrMagnitude <= MaximumDistance * MaximumDistance; }
    /// <summary>
    /// The main velocity has a random direction and a length between .035 and .09. The swirl is
    /// that vector turned 90 degrees about the vertical axis, given a small upward part and scaled
    /// by 1.4.
    /// </summary>
    private void Emit(ParticleSystem system) { var up = particles.RandomDirection() * particles.RandomFloat(.035f, .09f); var swirl = new Vector3(-up.z, .02f, up.x) * 1.4f; SorceryParticles.Emit(system, up, swirl, color, particles.RandomFloat(.25f, .4f), particles.RandomFloat(.025f, .045f)); }
    private void SyncWorld() { if (ZNetScene.instance == null || Player.m_localPlayer == null || !ReferenceEquals(world, ZNetScene.instance) || !ReferenceEquals(character, Player.m_localPlayer)) { Clear(); world = ZNetScene.instance; character = Player.m_localPlayer; } }
    /// <summary>
    /// Switching to world space and reparenting to root before the pool release stops the remaining
    /// particles from following the hand. Nulling System prevents a second release.
    /// </summary>
    private void Release(Hand hand) { if (hand.System == null) return; var main = hand.System.main; main.simulationSpace = ParticleSystemSimulationSpace.World; hand.System.transform.SetParent(root, false); particles.Release(hand.System); hand.System = null; }
    private void ReleaseHands() { foreach (var pair in hands) Release(pair.Value); hands.Clear(); wanted.Clear(); nextPoll = 0f; }
    private void Clear() { ReleaseHands(); remote.Clear(); local.Clear(); removedShots.Clear(); removedHands.Clear(); }
    /// <summary>
    /// Dispose is idempotent and clears Current only if Current still points to this instance.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; Clear(); if (ReferenceEquals(Current, this)) Current = null; }
    private sealed class RemoteShot { internal ZDO Source; internal RecallLeaseMarker Marker; }
    /// <summary>
    /// Emission holds the fractional particle count between frames.
    /// </summary>
    private sealed class Hand { internal Player Player; internal Transform Anchor; internal ParticleSystem System; internal float Emission; }
}
