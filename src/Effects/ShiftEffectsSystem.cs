/*
 * Holds the shift audio and VFX subsystems and connects them to player emitters through the static
 * ShiftEffectsEmitter.System, which the constructor sets. Emit and EmitDefensive run on the local
 * owner and broadcast. Play, PlayDefensive and PlaySound run when an emitter receives a message
 * and render the effect locally. PlayCreatureShift plays directly without any network call.
 * Exceptions in the broadcast paths and in the Mark reactions are logged instead of thrown.
 * Dispose detaches and destroys every emitter, then disposes both subsystems.
 */
using System;
using ElbeTec.Abilities;
using ElbeTec.Abilities.Shift;
using ElbeTec.Audio;
using ElbeTec.Core;
using ElbeTec.Equipment;
using UnityEngine;

namespace ElbeTec.Effects;

internal sealed class ShiftEffectsSystem : IDisposable
{
    private readonly ModConfig config;
    private readonly AbilityRegistry abilities;
    private readonly global::BepInEx.Logging.ManualLogSource logger;
    private readonly ShiftAudioSystem audio;
    private readonly ShiftVfxSystem vfx;
    private bool disposed;
    /// <summary>
    /// Recomputed on each read from the balance table with fixed arguments.
    /// </summary>
    internal float MaximumShiftRange => AbilityBalance.Calculate("shift", null, 100, 0f, 18f).Range;
    /// <summary>
    /// Largest of the active distance and both passive distances, or 10 when no defensive service
    /// or config exists. For example, active 6 with passive 4 and 8 gives 8.
    /// </summary>
    internal float MaximumDefensiveRange => DefensiveShiftService.Current?.Config is { } c ? Mathf.Max(c.ActiveDefensiveShiftDistance.Value, Mathf.Max(c.PassiveDefensiveShiftMinDistance.Value, c.PassiveDefensiveShiftMaxDistance.Value)) : 10f;
    internal ShiftEffectsSystem(ModConfig config, global::BepInEx.Logging.ManualLogSource logger, AbilityRegistry abilities)
    { this.config = config; this.abilities = abilities; this.logger = logger; audio = new(config, logger); vfx = new(config, logger); ShiftEffectsEmitter.System = this; }
    internal void AttachPlayer(Player player)
    {
        try { if (!disposed) ShiftEffectsEmitter.Attach(player); }
        catch (Exception error) { logger.LogWarning("Shift effects receiver unavailable; gameplay is unaffected: " + error); }
    }
    internal void Emit(Player player, Vector3 origin, Vector3 destination, bool arrivalSound = false)
    {
        try
        {
            // Only the local owner broadcasts; Attach can also return null, and then nothing is
            // sent.
            if (disposed || !PlayerAuthority.IsLocalOwner(player)) return;
            ShiftEffectsEmitter.Attach(player)?.Broadcast(origin, destination, arrivalSound);
        }
        catch (Exception error) { logger.LogWarning("Shift effects event failed; cast succeeded: " + error); }
    }
    internal void PlaySound(Vector3 origin) { if (!disposed) audio.PlayShift(origin); }
    internal void EmitDefensive(Player player, Vector3 origin, Vector3 destination, bool passive)
    {
        try { if (!disposed && PlayerAuthority.IsLocalOwner(player)) ShiftEffectsEmitter.Attach(player)?.BroadcastDefensive(origin, destination, passive); }
        catch (Exception error) { logger.LogWarning("Defensive Shift effects failed; gameplay succeeded: " + error); }
    }
    internal void PlayDefensive(Player player, Vector3 origin, Vector3 destination, bool passive)
    {
        // Sound and VFX play outside the try, so only the Mark reaction is guarded. A passive
        // shift also flashes the Mark before the ability visual starts.
        if (disposed) return; audio.PlayShift(origin); vfx.PlayDefensive(origin, destination, passive);
        try { if (passive && player != null) player.GetComponent<SorcerersMarkVisualController>()?.FlashPassiveShift(); if (player != null && abilities.TryGet("shift", out var ability)) player.GetComponent<SorcerersMarkVisualController>()?.StartInstantAbilityVisual(ability.Definition); }
        catch (Exception error) { logger.LogWarning("Defensive Shift Mark reaction failed: " + error); }
    }
    internal void PlayCreatureShift(Vector3 origin, Vector3 destination)
    { if (disposed) return; audio.PlayShift(origin); vfx.PlayShiftDepartureVfx(origin); vfx.PlayShiftArrivalVfx(destination); }
    internal void Play(Player player, Vector3 origin, Vector3 destination)
    {
        if (disposed) return;
        audio.PlayShift(origin); vfx.PlayShiftDepartureVfx(origin); vfx.PlayShiftArrivalVfx(destination);
        try { if (player != null && abilities.TryGet("shift", out var ability)) player.GetComponent<SorcerersMarkVisualController>()?.StartInstantAbilityVisual(ability.Definition); }
        catch (Exception error) { logger.LogWarning("Mark ability reaction failed; Shift succeeded: " + error); }
    }
    public void Dispose()
    {
        // The static link is cleared only if it still points to this instance.
        if (disposed) return; disposed = true; if (ReferenceEquals(ShiftEffectsEmitter.System, this)) ShiftEffectsEmitter.System = null;
        // Inactive objects are included, so every emitter gets unregistered and destroyed.
        foreach (var emitter in UnityEngine.Object.FindObjectsByType<ShiftEffectsEmitter>(FindObjectsInactive.Include, FindObjectsSortMode.None)) { emitter.Detach(); UnityEngine.Object.Destroy(emitter); }
        audio.Dispose(); vfx.Dispose();
    }
}
