/*
 * Plays the local player's ability sound feedback. The constructor subscribes to
 * AbilityEffectEvents, and events from anyone but the local player are dropped; AbilitySfxState
 * turns each remaining event into a command, which goes to a single feedback source, pooled action
 * and catch voices, a looping hold source, or per-operation recall voices. Tick must run every
 * frame: it applies the configured volumes, fades and clears the hold loop, and drives each recall
 * voice's looping, playback position and envelope from its flight's remaining time. All sources
 * sit on one child GameObject, which Dispose destroys after unsubscribing and resetting. Any
 * exception while handling an event or ticking is logged once and disposes the controller.
 */
namespace ElbeTec.Audio;

using BepInEx.Logging;
using ElbeTec.Abilities.Telekinesis;
using ElbeTec.Core;
using ElbeTec.Effects;
using System;
using UnityEngine;

/// <summary>Local feedback, hold-cycle and recall-flight sound lifecycle.</summary>
internal sealed class AbilitySFXController : IDisposable
{
    /// <summary>
    /// Pool sizes; each pool index comes from its budget or slot set, which are built with the same
    /// counts, so an array and its allocator must stay the same size.
    /// </summary>
    internal const int ActionVoices = 6, CatchVoices = 3, RecallVoices = 4;
    private readonly SorceryAudioRegistry registry;
    private readonly Effects.SorceryEffectConfig config;
    private readonly ManualLogSource log;
    private readonly GameObject sounds;
    private readonly AudioSource feedback, holdSource;
    private readonly AudioSource[] actions = new AudioSource[ActionVoices], catches = new AudioSource[CatchVoices];
    private readonly RecallVoice[] recalls = new RecallVoice[RecallVoices];
    private readonly RecallSfxSlots recallSlots = new(RecallVoices);
    private readonly SfxVoiceBudget actionBudget = new(ActionVoices), catchBudget = new(CatchVoices);
    private readonly AbilitySfxState state = new();
    private readonly SfxGain holdGain = new();
    private Player? localPlayer, holdingPlayer;
    private Rigidbody? heldBody;
    private ZNetView? heldView;
    private float holdStarted, prepareDuration, nextError;
    private bool preparing, stoppingHold, disposed, errorLogged;

    internal AbilitySFXController(SorceryAudioRegistry registry, Effects.SorceryEffectConfig config, GameObject owner, ManualLogSource log)
    {
        this.registry = registry;
        this.config = config;
        this.log = log;
        // Every AudioSource is added to this single child object, so destroying it in Dispose
        // removes them all.
        sounds = new GameObject("SorceryAbilityFeedbackAudio");
        sounds.transform.SetParent(owner.transform, false);
        feedback = CreateSource();
        holdSource = CreateSource();
        holdSource.loop = true;
        for (var i = 0; i < ActionVoices; i++) actions[i] = CreateSource();
        for (var i = 0; i < CatchVoices; i++) catches[i] = CreateSource();
        for (var i = 0; i < RecallVoices; i++) recalls[i] = new() { Source = CreateSource() };
        AbilityEffectEvents.Raised += OnEvent;
    }

    /// <summary>
    /// Sources are fully 2D (spatialBlend 0), with no mixer group, no doppler and all effects and
    /// reverb bypassed, so the sounds play at the same level wherever the listener is.
    /// </summary>
    private AudioSource CreateSource()
    {
        var source = sounds.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 0f;
        source.outputAudioMixerGroup = null;
        source.bypassEffects = source.bypassListenerEffects = source.bypassReverbZones = true;
        source.reverbZoneMix = 0f;
        source.dopplerLevel = 0f;
        source.pitch = 1f;
        return source;
    }

    private void OnEvent(AbilityEffectEvent message)
    {
        // Destroyed players compare false through Unity's object check, so stale events after a
        // character is gone are ignored.
        if (disposed || !message.Player || message.Player != Player.m_localPlayer) return;
        try
        {
            // When the local player changes, all sounds and command state are cleared first, so
            // nothing from the previous character carries over.
            if (localPlayer != message.Player) { Reset(); localPlayer = message.Player; }
            var command = state.Receive(message.Kind, message.AbilityId, message.OperationId);
            if (command == SfxCommand.None) return;
            // The switch sound plays in addition to whatever the command itself does.
            if (message.Kind == AbilityEffectKind.AbilitySwitched) PlayFeedback("ability_switch");
            switch (command)
            {
                case SfxCommand.Hold: case SfxCommand.Prepare: StartHolding(message, command == SfxCommand.Prepare); break;
                // A release fades the hold loop over 0.12 s; an interrupt or launch cuts it
                // faster, over 0.035 s.
                case SfxCommand.Release: StopHolding(0.12f); break;
                case SfxCommand.Interrupt: StopHolding(0.035f); break;
                case SfxCommand.Launch: StopHolding(0.035f); PlayVoice(actions, actionBudget, AbilitySfxState.Sound(message.Kind), config.ImpulseVolume.Value); break;
                case SfxCommand.Feedback:
                    if (message.Kind == AbilityEffectKind.ImpulseCommitted) PlayVoice(actions, actionBudget, "impulse", config.ImpulseVolume.Value);
                    else if (Time.unscaledTime >= nextError) { nextError = Time.unscaledTime + 0.4f; PlayFeedback("ability_error"); }
                    break;
                case SfxCommand.RecallStart: StartRecall(message); break;
                case SfxCommand.RecallCaught: EndRecall(message.OperationId); PlayVoice(catches, catchBudget, "recall_catch", config.RecallCatchVolume.Value); break;
                case SfxCommand.RecallCancel: EndRecall(message.OperationId); break;
            }
        }
        catch (Exception caught) { Report(caught); Dispose(); }
    }

    /// <summary>
    /// There is only one feedback source, so a new feedback sound stops the previous one. It plays
    /// at base volume only.
    /// </summary>
    private void PlayFeedback(string id)
    {
        var clip = registry.Resolve(id);
        if (!feedback || !clip || config.Volume.Value <= 0f) return;
        feedback.Stop();
        feedback.clip = clip;
        feedback.volume = config.Volume.Value;
        feedback.Play();
    }

    /// <summary>
    /// The budget picks a pool index from the current time and clip length, and whatever that
    /// source was playing is stopped. Volume is base times relative, for example 0.8 × 0.5 = 0.4.
    /// </summary>
    private void PlayVoice(AudioSource[] pool, SfxVoiceBudget budget, string id, float relativeVolume)
    {
        var clip = registry.Resolve(id);
        if (!clip || config.Volume.Value <= 0f || relativeVolume <= 0f) return;
        var source = pool[budget.Acquire(Time.unscaledTime, clip.length)];
        source.Stop();
        source.clip = clip;
        source.volume = config.Volume.Value * relativeVolume;
        source.Play();
    }

    private void StartHolding(AbilityEffectEvent message, bool prepare)
    {
        if (!message.Body || !holdSource) return;
        // A repeated event for the same player, body and mode while the loop is not fading is
        // ignored, so the loop does not restart.
        if (holdingPlayer == message.Player && heldBody == message.Body && preparing == prepare && !stoppingHold) return;
        var clip = registry.Resolve(AbilitySfxState.Sound(message.Kind));
        if (!clip) return;
        // Restarting clears the old clip and gain, so a fade-out in progress does not carry into
        // the new hold.
        ClearSource(holdSource);
        holdGain.Clear();
        holdingPlayer = message.Player;
        heldBody = message.Body!;
        heldView = heldBody.GetComponent<ZNetView>();
        preparing = prepare;
        stoppingHold = false;
        holdStarted = Time.unscaledTime;
        // The prepare duration is floored at 0.08 s because it divides elapsed time in TickCore; a
        // hint of 0 gives 0.08.
        prepareDuration = Mathf.Max(0.08f, message.DurationHint);
        holdGain.To(1f, prepare ? 0.08f : 0.12f);
        holdSource.clip = clip;
        // Starts silent; TickCore sets the real volume from the gain each frame.
        holdSource.volume = 0f;
        holdSource.Play();
    }

    private void StopHolding(float seconds)
    {
        // Does nothing when nothing is held or a fade is already running, so a second stop does
        // not change the running fade. The source itself is cleared in TickCore once the gain
        // reaches 0.
        if (!holdingPlayer || stoppingHold) return;
        stoppingHold = true;
        holdGain.To(0f, seconds);
    }

    private void StartRecall(AbilityEffectEvent message)
    {
        var clip = registry.Resolve("recall_flight");
        if (!clip || !message.Body) return;
        var flight = message.Body!.GetComponent<RecallFlight>();
        if (!flight) return;
        // Slots are keyed by operation id. A negative index means no slot was available, and that
        // recall plays no sound.
        var index = recallSlots.Acquire(message.OperationId);
        if (index < 0) return;
        var voice = recalls[index];
        voice.Id = message.OperationId;
        voice.Body = message.Body;
        voice.Flight = flight;
        voice.Retiring = false;
        voice.Envelope = 0f;
        // The flight-time hint is floored at 0.06 s because TickCore divides by it.
        voice.InitialRemaining = Mathf.Max(0.06f, message.DurationHint);
        // A long flight relative to the clip uses a looping bed that starts at QuietStart.
        // Otherwise the clip plays once, starting at the offset that RecallAudioTiming computes
        // from clip length and remaining time.
        voice.Bed = RecallAudioTiming.NeedsBed(clip.length, voice.InitialRemaining);
        voice.Gain.Clear();
        voice.Gain.To(1f, 0.06f);
        voice.Source.clip = clip;
        voice.Source.loop = voice.Bed;
        voice.Source.pitch = 1f;
        voice.Source.volume = 0f;
        // Seconds are converted to samples through the clip's frequency: 0.5 s at 44100 Hz gives
        // 22050.
        voice.Source.timeSamples = Mathf.RoundToInt((voice.Bed
            ? RecallAudioTiming.QuietStart
            : RecallAudioTiming.Offset(clip.length, voice.InitialRemaining)) * clip.frequency);
        voice.Source.Play();
    }

    private void EndRecall(Guid id)
    {
        var index = recallSlots.Find(id);
        // Unknown ids are ignored, and a voice is retired only once.
        if (index >= 0 && !recalls[index].Retiring) Retire(recalls[index]);
    }

    /// <summary>
    /// Retiring fades the gain over 0.04 s; TickCore frees the slot once the gain reaches 0.
    /// </summary>
    private static void Retire(RecallVoice voice) { voice.Retiring = true; voice.Gain.To(0f, 0.04f); }

    internal void Tick()
    {
        // Does nothing after disposal; the owner must call this once per frame.
        if (disposed) return;
        try { TickCore(); }
        catch (Exception caught) { Report(caught); Dispose(); }
    }

    private void TickCore()
    {
        var delta = Time.unscaledDeltaTime;
        var baseVolume = config.Volume.Value;
        // When the local player has changed or is gone, everything is reset and the new player is
        // adopted; this frame does no further work.
        if (localPlayer != Player.m_localPlayer || !localPlayer)
        {
            Reset();
            localPlayer = Player.m_localPlayer;
            return;
        }
        // When the player is not alive (world not ready, not the local owner, dead or
        // teleporting), the one-shot volumes drop to 0, the hold fades out, and recall voices
        // retire.
        var alive = LocalAlive(localPlayer);
        if (feedback) feedback.volume = alive ? baseVolume : 0f;
        // Applies live changes to the volume settings and drops clips from sources that have
        // finished playing.
        UpdateVoices(actions, alive ? baseVolume * config.ImpulseVolume.Value : 0f);
        UpdateVoices(catches, alive ? baseVolume * config.RecallCatchVolume.Value : 0f);
        if (holdSource && holdSource.clip)
        {
            // The hold loop also fades when the held body is destroyed or its network view is
            // invalid or not locally owned.
            if (!alive || !heldBody || heldView == null || !heldView.IsValid() || !heldView.IsOwner())
                if (!stoppingHold) { stoppingHold = true; holdGain.To(0f, 0.035f); }
            // Prepare ramp example: with prepareDuration 0.5 and 0.25 s elapsed, the ratio is 0.5,
            // so volume scales by Lerp(0.65, 1.15, 0.5) = 0.9 and pitch by 1.02.
            var ratio = preparing ? Mathf.Clamp01((Time.unscaledTime - holdStarted) / prepareDuration) : 1f;
            holdSource.volume = baseVolume * config.HoldVolume.Value * holdGain.Tick(delta)
                * (preparing ? Mathf.Lerp(0.65f, 1.15f, ratio) : 1f);
            holdSource.pitch = preparing ? Mathf.Lerp(1f, 1.04f, ratio) : 1f;
            // Once the fade reaches 0, the hold is cleared; with the clip now null, this block is
            // skipped on later frames.
            if (stoppingHold && holdGain.Value <= 0f)
            {
                ClearSource(holdSource);
                holdingPlayer = null;
                heldBody = null;
                heldView = null;
            }
        }
        foreach (var voice in recalls)
        {
            // An empty id marks a free recall slot.
            if (voice.Id == Guid.Empty) continue;
            if (!voice.Retiring && (!alive || !voice.Body || !voice.Flight || !voice.Flight!.enabled))
                Retire(voice);
            // Retiring voices keep their last envelope, so the fade-out starts from the level they
            // had.
            var envelope = voice.Envelope;
            if (!voice.Retiring)
            {
                envelope = 1f;
                var remaining = voice.Flight!.AudioSecondsRemaining;
                var clip = voice.Source.clip;
                if (voice.Bed)
                {
                    // Once the remaining time is short enough that no bed is needed, the voice
                    // switches to a single play starting at the computed offset.
                    if (!RecallAudioTiming.NeedsBed(clip.length, remaining))
                    {
                        voice.Bed = false;
                        voice.Source.loop = false;
                        voice.Source.timeSamples = Mathf.RoundToInt(RecallAudioTiming.Offset(clip.length, remaining) * clip.frequency);
                    }
                    else
                    {
                        // The bed loops by hand inside the quiet region: the playhead jumps from
                        // QuietEnd back to QuietStart, and BedGain shapes the level at the current
                        // position.
                        var seconds = voice.Source.timeSamples / (float)clip.frequency;
                        if (seconds >= RecallAudioTiming.QuietEnd)
                        {
                            seconds = RecallAudioTiming.QuietStart;
                            voice.Source.timeSamples = Mathf.RoundToInt(seconds * clip.frequency);
                        }
                        envelope = RecallAudioTiming.BedGain(seconds);
                    }
                }
                // Louder as the flight completes: with 1 s left of an initial 2 s, the factor is
                // Lerp(0.65, 1, 0.5) = 0.825.
                envelope *= Mathf.Lerp(0.65f, 1f, 1f - Mathf.Clamp01(remaining / voice.InitialRemaining));
                voice.Envelope = envelope;
            }
            voice.Source.volume = baseVolume * config.RecallVolume.Value * voice.Gain.Tick(delta) * envelope;
            // The slot is freed only after the fade-out has fully reached 0.
            if (voice.Retiring && voice.Gain.Value <= 0f) ClearRecall(voice);
        }
    }

    private static bool LocalAlive(Player player)
        => PlayerAuthority.IsWorldReady && PlayerAuthority.IsLocalOwner(player)
        && !player.IsDead() && !player.IsTeleporting();

    /// <summary>
    /// Applies the given volume to every source in the pool.
    /// </summary>
    private static void UpdateVoices(AudioSource[] voices, float volume)
    {
        foreach (var voice in voices)
        {
            if (!voice) continue;
            voice.volume = volume;
            if (voice.clip && !voice.isPlaying) voice.clip = null;
        }
    }

    private static void ClearSource(AudioSource? source)
    {
        if (!source) return;
        source.Stop();
        source.clip = null;
    }

    /// <summary>
    /// Returns the voice to its free state (Guid.Empty) and gives its slot back to recallSlots.
    /// </summary>
    private void ClearRecall(RecallVoice voice)
    {
        ClearSource(voice.Source);
        voice.Gain.Clear();
        recallSlots.Release(voice.Id);
        voice.Id = Guid.Empty;
        voice.Body = null;
        voice.Flight = null;
    }

    /// <summary>
    /// Stops and clears every source, the command state and the error throttle. Used when the
    /// player changes and on Dispose.
    /// </summary>
    private void Reset()
    {
        ClearSource(holdSource);
        holdGain.Clear();
        holdingPlayer = null;
        heldBody = null;
        heldView = null;
        ClearSource(feedback);
        foreach (var voice in actions) ClearSource(voice);
        foreach (var voice in catches) ClearSource(voice);
        foreach (var voice in recalls) ClearRecall(voice);
        state.Clear();
        nextError = 0f;
    }

    private void Report(Exception error)
    {
        // Only the first failure is logged.
        if (errorLogged) return;
        errorLogged = true;
        log.LogWarning("Sorcery SFX failed; gameplay is unaffected: " + error);
    }

    public void Dispose()
    {
        // Safe to call twice; events are unsubscribed before the reset, so no handler runs during
        // teardown.
        if (disposed) return;
        disposed = true;
        AbilityEffectEvents.Raised -= OnEvent;
        Reset();
        if (sounds) UnityEngine.Object.Destroy(sounds);
    }

    /// <summary>
    /// Per-operation recall state. The Source is assigned once in the constructor and reused for
    /// every recall.
    /// </summary>
    private sealed class RecallVoice
    {
        internal AudioSource? Source;
        internal Guid Id;
        internal Rigidbody? Body;
        internal RecallFlight? Flight;
        internal float InitialRemaining, Envelope;
        internal bool Bed, Retiring;
        internal readonly SfxGain Gain = new();
    }
}
