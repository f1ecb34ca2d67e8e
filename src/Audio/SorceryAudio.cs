/*
 * Client-side audio for the sorcery abilities. AbilitySfxState turns ability effect events into
 * sound commands and drops repeats for the same operation. The voice and recall slot pools,
 * SfxGain and RecallAudioTiming handle scheduling and ramp math. ShiftAudioSystem and
 * SorceryAudioRegistry load embedded WAV data through WavPcm16 into Unity clips, and a failed load
 * leaves a null clip that turns the sound off instead of throwing. TranceAudioController fades a
 * looping ambience, prepared by TranceAudioLoop, in and out while the trance screen is open. At
 * the same strength it ducks the world SFX mixer parameter and the master music volume, and it
 * restores each only if nothing else has changed it since.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using ElbeTec.Effects;
using ElbeTec.Core;
using ElbeTec.UI;
using UnityEngine;
using UnityEngine.Audio;

namespace ElbeTec.Audio
{
    /// <summary>
    /// Turns each ability effect event into one SfxCommand. For telekinesis events that carry an
    /// operation id, it remembers which phase bits have already sounded, so a repeated or late
    /// event for the same operation stays silent.
    /// </summary>
    internal sealed class AbilitySfxState
    {
        /// <summary>
        /// Most operation ids kept at once. When the table is full, the id first received earliest
        /// is evicted, so an evicted operation's events are accepted again.
        /// </summary>
        const int ReceiptLimit = 256;

        /// <summary>
        /// Phase bits per operation: 1 for hold or prepare, 2 for launch or impulse, 4 for recall
        /// start, 8 for recall end (caught or cancelled).
        /// </summary>
        readonly Dictionary<Guid, int> receipts = new();
        /// <summary>
        /// Order in which ids were first added. An id is enqueued only on first insert and dequeued
        /// only on eviction, so this queue and receipts always hold the same ids.
        /// </summary>
        readonly Queue<Guid> order = new();

        /// <summary>
        /// Failed and Selected are answered for every ability before the telekinesis filter.
        /// Example for operation X: Grabbed sets bit 1 and returns Hold, and Thrown sets bit 2 and
        /// returns Launch. A late QuickPreparing for X is then blocked by bit 2 and returns None.
        /// </summary>
        internal SfxCommand Receive(AbilityEffectKind kind, string ability, Guid operation)
        {
            if (kind == AbilityEffectKind.Failed) return SfxCommand.Feedback;
            if (kind == AbilityEffectKind.Selected) return SfxCommand.Interrupt;
            if (ability != "telekinesis") return SfxCommand.None;
            switch (kind)
            {
                case AbilityEffectKind.Grabbed:
                    // Hold is refused once bit 1 or bit 2 is set. Grabbed and QuickPreparing share
                    // bit 1, so only the first of them sounds, and neither sounds after a launch.
                    return Accept(operation, 1, 2) ? SfxCommand.Hold : SfxCommand.None;
                case AbilityEffectKind.QuickPreparing:
                    return Accept(operation, 1, 2) ? SfxCommand.Prepare : SfxCommand.None;
                // Release and interrupt are not deduplicated; every such event produces its
                // command.
                case AbilityEffectKind.Released: return SfxCommand.Release;
                case AbilityEffectKind.Deactivated:
                case AbilityEffectKind.Interrupted: return SfxCommand.Interrupt;
                case AbilityEffectKind.Thrown:
                case AbilityEffectKind.QuickThrown:
                    // Thrown, QuickThrown and ImpulseCommitted all claim bit 2, so only the first
                    // of them sounds for an operation.
                    return Accept(operation, 2) ? SfxCommand.Launch : SfxCommand.None;
                case AbilityEffectKind.ImpulseCommitted:
                    return Accept(operation, 2) ? SfxCommand.Feedback : SfxCommand.None;
                case AbilityEffectKind.RecallReturnStarted:
                    // Recall kinds need a real id: an empty Guid returns None here, although
                    // Accept would let it through. Recall start is blocked once bit 8 records the
                    // recall's end.
                    return operation != Guid.Empty && Accept(operation, 4, 8) ? SfxCommand.RecallStart : SfxCommand.None;
                case AbilityEffectKind.RecallCaught:
                    // Caught and Cancelled share bit 8, so a recall ends at most once.
                    return operation != Guid.Empty && Accept(operation, 8) ? SfxCommand.RecallCaught : SfxCommand.None;
                case AbilityEffectKind.RecallCancelled:
                    return operation != Guid.Empty && Accept(operation, 8) ? SfxCommand.RecallCancel : SfxCommand.None;
            }
            return SfxCommand.None;
        }

        /// <summary>
        /// Accepts and records bit only if neither bit nor any blockedBy bit is already stored. An
        /// empty id is never recorded and is always accepted. Example: stored 1, bit 2 gives 1
        /// &amp; 2 = 0, so 3 is stored and true is returned; a repeat gives 3 &amp; 2 ≠ 0 and
        /// returns false.
        /// </summary>
        bool Accept(Guid operation, int bit, int blockedBy = 0)
        {
            if (operation == Guid.Empty) return true;
            if (receipts.TryGetValue(operation, out var received))
            {
                if ((received & (bit | blockedBy)) != 0) return false;
                receipts[operation] = received | bit;
                return true;
            }
            // Evicts before adding, so the table never grows past ReceiptLimit.
            if (receipts.Count >= ReceiptLimit) receipts.Remove(order.Dequeue());
            receipts.Add(operation, bit);
            order.Enqueue(operation);
            return true;
        }

        /// <summary>
        /// Gives the registry sound id for a kind, or null for kinds without a clip of their own,
        /// such as Released, Interrupted or RecallCancelled. SorceryAudioRegistry.Resolve returns
        /// null for a null id.
        /// </summary>
        internal static string Sound(AbilityEffectKind kind)
        {
            switch (kind)
            {
                case AbilityEffectKind.Thrown: return "telekinesis_throw";
                case AbilityEffectKind.QuickThrown: return "quick_throw_launch";
                case AbilityEffectKind.ImpulseCommitted: return "impulse";
                case AbilityEffectKind.Grabbed: return "telekinesis_loop";
                case AbilityEffectKind.QuickPreparing: return "quick_throw_prepare";
                case AbilityEffectKind.RecallReturnStarted: return "recall_flight";
                case AbilityEffectKind.RecallCaught: return "recall_catch";
                case AbilityEffectKind.Failed: return "ability_error";
                case AbilityEffectKind.Selected: return "ability_switch";
            }
            return null;
        }

        /// <summary>
        /// Forgets every receipt, so later events for operations already seen can sound again.
        /// </summary>
        internal void Clear()
        {
            receipts.Clear();
            order.Clear();
        }
    }

    /// <summary>
    /// Fixed pool of voice slots. Each slot stores when its sound ends and a stamp of when it was
    /// last taken.
    /// </summary>
    internal sealed class SfxVoiceBudget
    {
        readonly double[] ends;
        readonly long[] age;
        /// <summary>
        /// Grows with every acquisition, so a larger age means the slot was taken more recently.
        /// </summary>
        long sequence;

        internal SfxVoiceBudget(int count)
        {
            ends = new double[count];
            age = new long[count];
        }

        /// <summary>
        /// Takes the first slot whose sound has ended, otherwise steals the slot taken longest ago.
        /// Slot 0 is written even when no slot is free, so count must be at least 1. Example with
        /// ends {5,3}, ages {4,7} and now 4: slot 0 is still busy, slot 1 ended at 3, so slot 1 is
        /// returned.
        /// </summary>
        internal int Acquire(double now, double duration)
        {
            var slot = 0;
            for (var i = 0; i < ends.Length; i++)
            {
                if (ends[i] <= now) { slot = i; break; }
                if (age[i] < age[slot]) slot = i;
            }
            ends[slot] = now + duration;
            age[slot] = ++sequence;
            return slot;
        }
    }

    /// <summary>
    /// Gives each recall operation one of a fixed number of slots. Guid.Empty marks a free slot,
    /// which is why empty ids are refused.
    /// </summary>
    internal sealed class RecallSfxSlots
    {
        readonly Guid[] operations;
        internal RecallSfxSlots(int count) => operations = new Guid[count];
        /// <summary>
        /// Returns -1 for an empty or unknown id.
        /// </summary>
        internal int Find(Guid id) => id == Guid.Empty ? -1 : Array.IndexOf(operations, id);

        /// <summary>
        /// Returns -1 when the id is empty, already holds a slot, or every slot is taken; otherwise
        /// returns the first free index.
        /// </summary>
        internal int Acquire(Guid id)
        {
            if (id == Guid.Empty || Find(id) >= 0) return -1;
            var slot = Array.IndexOf(operations, Guid.Empty);
            if (slot >= 0) operations[slot] = id;
            return slot;
        }

        /// <summary>
        /// Does nothing for an id that holds no slot.
        /// </summary>
        internal void Release(Guid id)
        {
            var slot = Find(id);
            if (slot >= 0) operations[slot] = Guid.Empty;
        }
    }

    /// <summary>
    /// Moves Value linearly toward a target at a constant rate per second, which To sets.
    /// </summary>
    internal sealed class SfxGain
    {
        float target;
        float rate;

        internal float Value { get; private set; }

        internal void To(float value, float seconds)
        {
            target = value;
            // The rate is chosen so the current distance is covered in exactly the given seconds;
            // zero or negative seconds make the next Tick jump straight to the target. Example:
            // Value 0.2 and To(1, 0.4) give a rate of 2 per second, and Tick(0.1) returns 0.4.
            rate = seconds > 0 ? Math.Abs(target - Value) / seconds : float.MaxValue;
        }

        internal float Tick(float seconds)
        {
            // A negative step counts as zero, and clamping to target means the value never
            // overshoots it.
            var amount = Math.Max(0f, seconds) * rate;
            Value = Value < target ? Math.Min(target, Value + amount) : Math.Max(target, Value - amount);
            return Value;
        }

        /// <summary>
        /// Resets to silence with no pending ramp.
        /// </summary>
        internal void Clear() => Value = target = rate = 0;
    }

    /// <summary>
    /// Times in seconds within the recall flight clip. Climax sits 0.12 s before the clip ends.
    /// BedGain is 0 outside QuietStart..QuietEnd, ramps over QuietFade at each edge, and is 1
    /// between. Example: position .27 gives min(.5, 10.75) = .5.
    /// </summary>
    internal static class RecallAudioTiming
    {
        internal const float QuietStart = .25f;
        internal const float QuietEnd = .70f;
        internal const float QuietFade = .04f;
        internal static float Climax(float length) => Math.Max(0, length - .12f);
        /// <summary>
        /// Start offset that makes the climax land when the remaining time runs out, with remaining
        /// floored at 0.06 s. Example: length 2 and remaining 1 give 1.88 − 1 = .88. When remaining
        /// exceeds the climax, the offset is 0.
        /// </summary>
        internal static float Offset(float length, float remaining) =>
            Math.Max(0, Climax(length) - Math.Max(.06f, remaining));
        /// <summary>
        /// True when the remaining time would put the start offset before QuietStart.
        /// </summary>
        internal static bool NeedsBed(float length, float remaining) =>
            remaining > Climax(length) - QuietStart;
        internal static float BedGain(float position) =>
            Math.Max(0, Math.Min(1, Math.Min((position - QuietStart) / QuietFade, (QuietEnd - position) / QuietFade)));
    }

    /// <summary>
    /// Loads the embedded shift sound once on clients and plays it as a positioned 3D one-shot. Any
    /// load failure leaves clip null, which only turns the sound off.
    /// </summary>
    internal sealed class ShiftAudioSystem : IDisposable
    {
        readonly ModConfig config;
        readonly ManualLogSource logger;
        AudioClip clip;
        GameObject sounds;
        bool disposed;

        internal ShiftAudioSystem(ModConfig config, ManualLogSource logger)
        {
            this.config = config;
            this.logger = logger;
            // Dedicated servers and batch mode skip loading, so clip stays null and PlayShift
            // returns early.
            if (ZNet.instance && ZNet.instance.IsDedicated() || Application.isBatchMode) return;
            try
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ElbeTec.Assets.shift.wav");
                using var data = new MemoryStream();
                if (stream == null) throw new InvalidDataException("Embedded shift.wav is missing.");
                stream.CopyTo(data);
                var pcm = WavPcm16.Decode(data.ToArray());
                // Frame count is the interleaved sample count divided by the channel count.
                clip = AudioClip.Create("UtilitySorceryShift", pcm.Samples.Length / pcm.Channels, pcm.Channels, pcm.SampleRate, false);
                if (!clip.SetData(pcm.Samples, 0))
                    throw new InvalidOperationException("AudioClip.SetData rejected Shift PCM.");
                logger.LogInfo("Loaded Shift sound: " +
                               pcm.SampleRate + " Hz, channels=" + pcm.Channels);
            }
            catch (Exception exception)
            {
                // Destroys a clip that was created but rejected, so it does not leak.
                if (clip) UnityEngine.Object.Destroy(clip);
                clip = null;
                logger.LogWarning("Shift audio unavailable; teleport gameplay is unaffected: " + exception);
            }
        }

        internal void PlayShift(Vector3 origin)
        {
            // Config values are read on every call, so changes apply to the next sound.
            if (disposed || !clip || !config.ShiftSoundEnabled.Value ||
                Application.isBatchMode || ZNet.instance && ZNet.instance.IsDedicated()) return;
            try
            {
                PlaySpatialSound(clip, origin, config.ShiftSoundVolume.Value,
                    config.ShiftSoundPitch.Value, config.ShiftSoundMinDistance.Value,
                    config.ShiftSoundMaxDistance.Value);
            }
            catch (Exception exception)
            {
                logger.LogWarning("Shift sound playback failed: " + exception);
            }
        }

        void PlaySpatialSound(AudioClip sound, Vector3 position,
            float volume, float pitch, float min, float max)
        {
            // Every one-shot hangs under one persistent root, created on first use, so Dispose can
            // remove any that are still playing at once.
            if (!sounds)
            {
                sounds = new GameObject("UtilitySorceryOneShotSounds");
                UnityEngine.Object.DontDestroyOnLoad(sounds);
            }
            var gameObject = new GameObject("ShiftSound");
            gameObject.transform.SetParent(sounds.transform, false);
            gameObject.transform.position = position;
            try
            {
                var source = gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                // No mixer group, with effects and reverb bypassed, sends the sound dry to the
                // listener.
                source.outputAudioMixerGroup = null;
                source.bypassEffects = true;
                source.bypassListenerEffects = true;
                source.bypassReverbZones = true;
                source.reverbZoneMix = 0;
                source.clip = sound;
                source.spatialBlend = 1;
                source.volume = volume;
                source.pitch = pitch;
                source.minDistance = min;
                // Keeps maxDistance at least minDistance for linear rolloff.
                source.maxDistance = Mathf.Max(min, max);
                source.rolloffMode = AudioRolloffMode.Linear;
                source.dopplerLevel = 0;
                source.Play();
                // Lifetime is the clip length divided by pitch, with pitch floored at .25 so a
                // tiny pitch cannot give a huge lifetime, plus 0.1 s. Example: a 1.2 s clip at
                // pitch 1.5 lives .9 s.
                UnityEngine.Object.Destroy(gameObject, sound.length / Mathf.Max(.25f, pitch) + .1f);
            }
            catch { UnityEngine.Object.Destroy(gameObject); throw; }
        }

        public void Dispose()
        {
            // Set first so a later PlayShift returns early instead of rebuilding the root.
            disposed = true;
            if (sounds)
            {
                // Deactivating silences children at once, since Destroy takes effect later.
                sounds.SetActive(false);
                UnityEngine.Object.Destroy(sounds);
            }
            if (clip) UnityEngine.Object.Destroy(clip);
            sounds = null; clip = null;
        }
    }

    /// <summary>
    /// Accepts a shift sound request only when the sender is nonzero and matches the owner, every
    /// coordinate and the range are finite, the range is positive, and the origin lies within
    /// range·2 + 10 of the character. Example: range 20 gives limit 50, so a distance of 40 (1600 ≤
    /// 2500) passes.
    /// </summary>
    public static class ShiftSoundValidation
    {
        public static bool Accept(long sender, long owner, Vector3 origin,
            Vector3 character, float range)
        {
            if (sender == 0L || sender != owner || !Finite(origin.x) || !Finite(origin.y) ||
                !Finite(origin.z) || !Finite(character.x) || !Finite(character.y) ||
                !Finite(character.z) || !Finite(range) || range <= 0) return false;
            var dx = origin.x - character.x; var dy = origin.y - character.y; var dz = origin.z - character.z;
            var limit = range * 2 + 10;
            // Compares squared distances, which avoids a square root.
            return dx * dx + dy * dy + dz * dz <= limit * limit;
        }
        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Owns loaded clips by id, plus aliases that point at registered clip ids. An id may appear in
    /// only one of the two maps.
    /// </summary>
    internal sealed class SorceryAudioRegistry : IDisposable
    {
        readonly ManualLogSource log;
        readonly Dictionary<string, AudioClip> clips = new(StringComparer.Ordinal);
        readonly Dictionary<string, string> aliases = new(StringComparer.Ordinal);

        internal SorceryAudioRegistry(ManualLogSource log) => this.log = log;

        internal void Register(string id, string resource = null,
            Func<Pcm16AudioData, float[]> prepare = null)
        {
            if (clips.ContainsKey(id) || aliases.ContainsKey(id))
                throw new InvalidOperationException("Duplicate sorcery sound: " + id);
            AudioClip clip = null;
            try
            {
                // A null resource registers the id with a null clip: it resolves to null but still
                // reserves the id and can be an alias target.
                if (resource == null)
                    log.LogDebug("Sorcery sound has no asset yet: " + id);
                else
                    using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                    {
                        if (source == null) throw new FileNotFoundException("Embedded audio is missing: " + resource);
                        using var data = new MemoryStream();
                        source.CopyTo(data);
                        var pcm = WavPcm16.Decode(data.ToArray());
                        // prepare may return a different array, and the clip length is taken from
                        // that array.
                        var samples = prepare != null ? prepare(pcm) : pcm.Samples;
                        clip = AudioClip.Create(id, samples.Length / pcm.Channels,
                            pcm.Channels, pcm.SampleRate, false);
                        if (!clip.SetData(samples, 0))
                            throw new InvalidDataException("AudioClip rejected PCM: " + id);
                        log.LogInfo("Loaded sorcery audio: " + id);
                    }
            }
            catch (Exception exception)
            {
                if (clip) UnityEngine.Object.Destroy(clip);
                clip = null;
                log.LogWarning("Sorcery sound unavailable: " + id + "; " + exception.Message);
            }
            // Added even after a failure, so the id stays reserved and aliases to it stay valid.
            clips.Add(id, clip);
        }

        /// <summary>
        /// Creates a mono clip, so the sample count is the frame count.
        /// </summary>
        internal void RegisterGenerated(string id, float[] samples, int sampleRate)
        {
            if (clips.ContainsKey(id) || aliases.ContainsKey(id))
                throw new InvalidOperationException("Duplicate sorcery sound: " + id);
            AudioClip clip = null;
            try
            {
                clip = AudioClip.Create(id, samples.Length, 1, sampleRate, false);
                if (!clip.SetData(samples, 0))
                    throw new InvalidDataException("AudioClip rejected generated PCM: " + id);
                log.LogInfo("Generated temporary sorcery audio: " + id);
            }
            catch (Exception exception)
            {
                if (clip) UnityEngine.Object.Destroy(clip);
                clip = null;
                log.LogWarning("Generated sorcery sound unavailable: " + id + "; " + exception.Message);
            }
            clips.Add(id, clip);
        }

        internal void RegisterAlias(string id, string clipId)
        {
            if (clips.ContainsKey(id) || aliases.ContainsKey(id))
                throw new InvalidOperationException("Duplicate sorcery sound: " + id);
            // The target must be a clip id, not another alias, so resolution is always a single
            // hop.
            if (!clips.ContainsKey(clipId))
                throw new InvalidOperationException("Sorcery alias target is not registered: " + clipId);
            aliases.Add(id, clipId);
        }

        /// <summary>
        /// Ids that are not aliases are returned unchanged.
        /// </summary>
        internal string ClipId(string id) => aliases.TryGetValue(id, out var clip) ? clip : id;

        /// <summary>
        /// Returns null for a null id, an unknown id, or an id whose load failed.
        /// </summary>
        internal AudioClip Resolve(string id) =>
            id != null && clips.TryGetValue(ClipId(id), out var clip) ? clip : null;

        /// <summary>
        /// Destroys every loaded clip and empties both maps, so ids can be registered again.
        /// </summary>
        public void Dispose()
        {
            foreach (var clip in clips.Values)
                if (clip) UnityEngine.Object.Destroy(clip);
            clips.Clear();
            aliases.Clear();
        }
    }
    /// <summary>
    /// While a trance runs and the screen is open, fades in a looping ambience. The same smoothed
    /// strength ducks world SFX and music, and both are restored when the fade ends.
    /// </summary>
    internal sealed class TranceAudioController : MonoBehaviour
    {
        /// <summary>
        /// Exposed mixer parameter, in decibels, holding the world SFX level.
        /// </summary>
        const string WorldVolumeParameter = "SfxVol";
        SorceryUI screen;
        SorceryAudioRegistry registry;
        AudioSource source;
        ConfigEntry<bool> ambientEnabled;
        ConfigEntry<float> volume;
        ConfigEntry<float> transitionSeconds;
        ConfigEntry<float> worldVolume;
        ConfigEntry<float> musicVolume;
        ManualLogSource log;
        AudioMixer mixer;
        AudioMan routedAudio;
        AudioMixerGroup guiGroup;
        bool warnedRouting;
        bool reportPlayback;
        float reportAt;
        /// <summary>
        /// baselineDb is the level before ducking and appliedDb is the last value written. A
        /// reading that differs from appliedDb means something else changed the level.
        /// </summary>
        float baselineDb;
        float appliedDb;
        float blend;
        bool active;
        /// <summary>
        /// True while SfxVol is being ducked and must be restored.
        /// </summary>
        bool ownsVolume;
        bool warnedMixer;
        MusicMan musicOwner;
        /// <summary>
        /// Music counterparts of the baseline and last-written value, tracked on the static master
        /// music volume.
        /// </summary>
        float musicBaseline;
        float musicApplied;
        bool ownsMusic;

        /// <summary>
        /// Binds the config, then loads the ambience through the registry with crossfade and
        /// normalization. If the clip is missing, the component disables itself and never
        /// subscribes to trance events.
        /// </summary>
        internal void Initialize(SorceryUI screen, ConfigFile config, ManualLogSource log)
        {
            this.screen = screen; this.log = log;
            ambientEnabled = config.Bind("TranceAudio", "Enabled", true,
                "Enable client-local trance ambience and world/music attenuation.");
            volume = config.Bind("TranceAudio", "Volume", .12f,
                new ConfigDescription("Quiet whisper volume relative to the native GUI sound channel.", new AcceptableValueRange<float>(0, 1)));
            transitionSeconds = config.Bind("TranceAudio", "TransitionSeconds", 1.5f,
                new ConfigDescription("Fade-in, fade-out and world/music-volume transition duration.", new AcceptableValueRange<float>(1, 2)));
            worldVolume = config.Bind("TranceAudio", "WorldVolume", .55f,
                new ConfigDescription("Fraction of world SFX volume retained in trance; GUI sounds are unchanged.", new AcceptableValueRange<float>(.05f, 1)));
            musicVolume = config.Bind("TranceAudio", "MusicVolume", .2f,
                new ConfigDescription("Fraction of game music volume retained in trance; 1 disables attenuation.", new AcceptableValueRange<float>(0, 1)));
            registry = new SorceryAudioRegistry(log);
            registry.Register("trance_ambient",
                "ElbeTec.Assets.trance_ambient.wav",
                pcm => TranceAudioLoop.Normalize(TranceAudioLoop.Prepare(pcm.Samples,
                    pcm.Channels, pcm.SampleRate, TranceAudioLoop.CrossfadeSeconds)));
            var clip = registry.Resolve("trance_ambient");
            if (!clip) { enabled = false; return; }
            var child = new GameObject("SorceryTranceMenuAudio");
            child.transform.SetParent(transform, false);
            source = child.AddComponent<AudioSource>();
            source.playOnAwake = false; source.loop = true; source.clip = clip;
            source.spatialBlend = 0f; source.dopplerLevel = 0f; source.volume = 0f;
            // Plays while the listener is paused; priority 32 ranks above Unity's default of 128.
            source.ignoreListenerPause = true; source.priority = 32;
            source.bypassEffects = true; source.bypassListenerEffects = true;
            source.bypassReverbZones = true; source.reverbZoneMix = 0f;
            screen.TranceStarted += Enter;
            screen.TranceEnded += Exit;
        }

        void Enter(Player player)
        {
            // Ignored when the component is disabled, for example when there is no clip.
            if (!isActiveAndEnabled) return;
            active = true;
            reportPlayback = true;
            // Schedules one diagnostic log just after the fade-in should have finished.
            reportAt = Time.unscaledTime + transitionSeconds.Value + .1f;
        }
        void Exit() => active = false;

        void LateUpdate()
        {
            // Without a source, only releases any ducking still held.
            if (!source) { RestoreWorld(); RestoreMusic(); return; }
            if (!screen) active = false;
            var wantsActive = active && screen && screen.IsOpen && ambientEnabled.Value;
            var audioMan = AudioMan.instance;
            // Called every frame, so a replaced AudioMan is picked up; the result scales the
            // source volume.
            var listenerAttenuation = RouteMenuAudio(audioMan);
            // Restarts from silence; blend keeps its current value, so the fade resumes where it
            // was.
            if (wantsActive && !source.isPlaying) { source.volume = 0f; source.Play(); }
            // Uses unscaled time, so the fade runs while paused. Example: transition 1.5 s and a
            // 0.05 s frame step blend by 1/30.
            blend = Mathf.MoveTowards(blend, wantsActive ? 1 : 0,
                Time.unscaledDeltaTime / transitionSeconds.Value);
            var strength = Mathf.SmoothStep(0, 1, blend);
            source.volume = volume.Value * strength * listenerAttenuation;
            DuckWorld(audioMan ? audioMan.m_masterMixer : null, strength);
            DuckMusic(strength);
            // Stops only once fully faded out.
            if (blend == 0 && source.isPlaying) source.Stop();
            if (reportPlayback && Time.unscaledTime >= reportAt)
            {
                reportPlayback = false;
                if (wantsActive)
                    log.LogInfo("Trance ambience: playing=" + source.isPlaying +
                                "; sample=" + source.timeSamples +
                                "; volume=" + source.volume +
                                "; route=" + (guiGroup ? guiGroup.name : "direct GUI-volume fallback") +
                                "; listenerVolume=" + AudioListener.volume +
                                "; listenerPaused=" + AudioListener.pause);
            }
        }

        /// <summary>
        /// Caches the GUI group per AudioMan, preferring m_guiMixer and otherwise the first master
        /// group whose name contains "gui". Returns 1 when routed, since the mixer then applies GUI
        /// volume. Otherwise it converts GuiVol from dB to a linear factor, returning 0 at or below
        /// -80 dB or when unreadable. Example: -6 dB gives about 0.50.
        /// </summary>
        float RouteMenuAudio(AudioMan audio)
        {
            if (!audio) return 0;
            if (routedAudio != audio)
            {
                routedAudio = audio;
                guiGroup = audio.m_guiMixer;
                if (!guiGroup && audio.m_masterMixer)
                    foreach (var group in audio.m_masterMixer.FindMatchingGroups(string.Empty))
                        if (group && group.name.IndexOf("gui", StringComparison.OrdinalIgnoreCase) >= 0)
                        { guiGroup = group; break; }
            }
            if (source.outputAudioMixerGroup != guiGroup) source.outputAudioMixerGroup = guiGroup;
            if (guiGroup) return 1;
            if (!warnedRouting)
            {
                warnedRouting = true;
                log.LogWarning("Trance GUI mixer group unavailable; using a non-spatial dry source with native GuiVol attenuation.");
            }
            if (!audio.m_masterMixer || !audio.m_masterMixer.GetFloat("GuiVol", out var db) || db <= -80f) return 0;
            return Mathf.Clamp01(Mathf.Pow(10, db / 20f));
        }

        /// <summary>
        /// Converts the retained fraction to dB: target = baseline + 20·log10(lerp(1, worldVolume,
        /// strength)), floored at -80. Example: baseline 0 dB, worldVolume .55 and strength 1 give
        /// about -5.19 dB.
        /// </summary>
        void DuckWorld(AudioMixer current, float strength)
        {
            // Releases the old mixer when AudioMan now holds a different one.
            if (mixer != current) RestoreWorld();
            if (strength <= 0) { RestoreWorld(); return; }
            if (!current) return;
            if (!ownsVolume)
            {
                // The first ducking frame captures the baseline; without the parameter exposed,
                // ducking is skipped.
                if (!current.GetFloat(WorldVolumeParameter, out baselineDb))
                {
                    if (!warnedMixer) { warnedMixer = true; log.LogWarning("Trance world attenuation unavailable: SfxVol was not exposed by the native mixer."); }
                    return;
                }
                mixer = current; appliedDb = baselineDb; ownsVolume = true;
            }
            if (!mixer.GetFloat(WorldVolumeParameter, out var value)) return;
            // An outside change becomes the new baseline, so restoring does not revert it.
            if (Mathf.Abs(value - appliedDb) > .01f) baselineDb = value;
            var target = Mathf.Max(-80, baselineDb + 20 * Mathf.Log10(Mathf.Lerp(1, worldVolume.Value, strength)));
            // Skips tiny writes; a rejected write releases ownership.
            if (Mathf.Abs(target - value) > .001f && !mixer.SetFloat(WorldVolumeParameter, target))
                { RestoreWorld(); return; }
            appliedDb = target;
        }

        /// <summary>
        /// Writes the baseline back only if the parameter still holds our last value, and always
        /// drops ownership.
        /// </summary>
        void RestoreWorld()
        {
            if (ownsVolume && mixer && mixer.GetFloat(WorldVolumeParameter, out var current) &&
                Mathf.Abs(current - appliedDb) <= .01f)
                mixer.SetFloat(WorldVolumeParameter, baselineDb);
            ownsVolume = false; mixer = null;
        }

        /// <summary>
        /// Same pattern as DuckWorld, but linear and tied to one MusicMan instance. Example:
        /// baseline .8, musicVolume .2 and strength .5 give .8 · .6 = .48.
        /// </summary>
        void DuckMusic(float strength)
        {
            var instance = MusicMan.instance;
            if (musicOwner != instance) RestoreMusic();
            if (strength <= 0) { RestoreMusic(); return; }
            if (!instance) return;
            if (!ownsMusic)
            {
                musicOwner = instance;
                musicBaseline = musicApplied = MusicMan.m_masterMusicVolume;
                ownsMusic = true;
            }
            var current = MusicMan.m_masterMusicVolume;
            if (Mathf.Abs(current - musicApplied) > .000001f) musicBaseline = current;
            musicApplied = musicBaseline * Mathf.Lerp(1, musicVolume.Value, strength);
            MusicMan.m_masterMusicVolume = musicApplied;
        }

        /// <summary>
        /// Restores only for the same instance and an unchanged value.
        /// </summary>
        void RestoreMusic()
        {
            if (ownsMusic && musicOwner && MusicMan.instance == musicOwner &&
                Mathf.Abs(MusicMan.m_masterMusicVolume - musicApplied) <= .000001f)
                MusicMan.m_masterMusicVolume = musicBaseline;
            ownsMusic = false; musicOwner = null;
        }

        /// <summary>
        /// Stops the loop at once with no fade and restores both volumes. Resetting blend makes the
        /// next trance fade in from silence.
        /// </summary>
        void OnDisable()
        {
            active = false; blend = 0;
            if (source) { source.Stop(); source.volume = 0f; }
            RestoreMusic(); RestoreWorld();
        }

        void OnDestroy()
        {
            // Unsubscribes so the screen no longer calls into a destroyed component.
            if (screen != null) { screen.TranceStarted -= Enter; screen.TranceEnded -= Exit; }
            OnDisable();
            if (source) UnityEngine.Object.Destroy(source.gameObject);
            registry?.Dispose();
        }
    }

    /// <summary>
    /// Prepares the ambience samples so the clip loops without a click.
    /// </summary>
    internal static class TranceAudioLoop
    {
        internal const float CrossfadeSeconds = .6f;

        /// <summary>
        /// Scales the samples in place so the peak reaches 0.8, with gain capped at 8. Silence is
        /// returned unchanged, and NaN or infinite samples throw. Example: peak .2 gives gain 4;
        /// peak .05 is capped at gain 8, giving peak .4.
        /// </summary>
        internal static float[] Normalize(float[] samples)
        {
            if (samples == null) throw new ArgumentNullException("samples");
            var peak = 0f;
            foreach (var sample in samples)
            {
                if (float.IsNaN(sample) || float.IsInfinity(sample))
                    throw new ArgumentException("Invalid PCM sample.");
                peak = Math.Max(peak, Math.Abs(sample));
            }
            if (peak <= 0f) return samples;
            var gain = Math.Min(8f, .8f / peak);
            for (var i = 0; i < samples.Length; i++) samples[i] *= gain;
            return samples;
        }

        /// <summary>
        /// Builds a new looping array. Crossfade frames = rate·seconds, capped at a third of the
        /// frames, and fewer than 2 returns a copy. Example: 48000 Hz and .6 s give 28800 frames,
        /// so a 480000-frame clip becomes 451200 frames.
        /// </summary>
        internal static float[] Prepare(float[] samples, int channels, int rate, float seconds)
        {
            if (samples == null) throw new ArgumentNullException("samples");
            if (channels < 1 || channels > 2 || rate < 1 || samples.Length % channels != 0 ||
                float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds < 0)
                throw new ArgumentException("Invalid loop audio format.");
            var frames = samples.Length / channels;
            var crossfade = (int)Math.Min(frames / 3, Math.Round((double)rate * seconds));
            if (crossfade < 2) return (float[])samples.Clone();
            // The section between head and tail goes first, and the tail blended into the head
            // fills the end.
            var result = new float[(frames - crossfade) * channels];
            var middle = frames - crossfade * 2;
            Array.Copy(samples, crossfade * channels, result, 0, middle * channels);
            for (var frame = 0; frame < crossfade; frame++)
            {
                // Smoothstep from 0 to 1 inclusive. The last blended frame equals head frame
                // crossfade−1, and result[0] is frame crossfade, so wrapping continues the
                // waveform.
                var blend = (float)frame / (crossfade - 1);
                blend = blend * blend * (3f - 2f * blend);
                for (var channel = 0; channel < channels; channel++)
                    result[(middle + frame) * channels + channel] =
                        samples[(frames - crossfade + frame) * channels + channel] * (1f - blend) +
                        samples[frame * channels + channel] * blend;
            }
            return result;
        }
    }

    /// <summary>
    /// Decoded interleaved float samples with their channel count and rate; consumers divide
    /// Samples.Length by Channels to get frames.
    /// </summary>
    public sealed class Pcm16AudioData
    {
        public float[] Samples { get; }
        public int Channels { get; }
        public int SampleRate { get; }

        internal Pcm16AudioData(float[] samples, int channels, int rate)
        {
            Samples = samples;
            Channels = channels;
            SampleRate = rate;
        }
    }
}
