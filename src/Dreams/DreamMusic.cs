/*
 * Takes over the game's MusicMan while a dream run applies music. It streams a one-shot intro and
 * a seamless loop from OGG files beside the assembly, a campfire harp WAV, and soft-referenced
 * native clips for safe rooms. Each frame it picks which of these should play and drives MusicMan
 * through private fields and methods reached with Harmony. Update starts and polls the loads, and
 * Select, also run from the UpdateCurrentMusic prefix, chooses intro, loop or a safe-room track
 * and queues or stops it. While DreamMusicPlayback reports ownership, the patches swallow other
 * start and stop calls unless the issuing flag marks them as this controller's own, and the
 * mixer's ducking parameter is held at zero; once the native player has stopped after a dream,
 * ownership is dropped, ducking restored and the clips released.
 */
namespace ElbeTec.Dreams;

using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

internal sealed class DreamMusicController : MonoBehaviour
{
    /// <summary>
    /// Harmony references into MusicMan's private state; Select and Detach read and overwrite these
    /// directly instead of going through native selection.
    /// </summary>
    private static readonly AccessTools.FieldRef<MusicMan, MusicMan.NamedMusic> CurrentMusic = AccessTools.FieldRefAccess<MusicMan, MusicMan.NamedMusic>("m_currentMusic");
    private static readonly AccessTools.FieldRef<MusicMan, MusicMan.NamedMusic> QueuedMusic = AccessTools.FieldRefAccess<MusicMan, MusicMan.NamedMusic>("m_queuedMusic");
    private static readonly AccessTools.FieldRef<MusicMan, MusicMan.NamedMusic> LastMusic = AccessTools.FieldRefAccess<MusicMan, MusicMan.NamedMusic>("m_lastStartedMusic");
    private static readonly AccessTools.FieldRef<MusicMan, AudioSource> Source = AccessTools.FieldRefAccess<MusicMan, AudioSource>("m_musicSource");
    private static readonly AccessTools.FieldRef<MusicMan, bool> StopRequested = AccessTools.FieldRefAccess<MusicMan, bool>("m_stopMusic");
    private static readonly AccessTools.FieldRef<MusicMan, float> FadeTime = AccessTools.FieldRefAccess<MusicMan, float>("m_musicFadeTime");
    /// <summary>
    /// Delegate for the private StartMusic(NamedMusic); the blocking patch lets calls through it
    /// pass only while issuing is true.
    /// </summary>
    private static readonly Func<MusicMan, MusicMan.NamedMusic, bool> StartNative =
        AccessTools.MethodDelegate<Func<MusicMan, MusicMan.NamedMusic, bool>>(
            AccessTools.Method(typeof(MusicMan), "StartMusic", [typeof(MusicMan.NamedMusic)]));
    /// <summary>
    /// Delegate for the private StopMusic; KeepLooping lets it run while owned only when issuing is
    /// true.
    /// </summary>
    private static readonly Action<MusicMan> StopNative =
        AccessTools.MethodDelegate<Action<MusicMan>>(
            AccessTools.Method(typeof(MusicMan), "StopMusic"));

    /// <summary>
    /// Written into MusicMan's fade time before every start or stop this controller issues, and
    /// used as each track's fade-in.
    /// </summary>
    internal const float FadeSeconds = 2.5f;
    /// <summary>
    /// Resolved by BeginRequest against the folder that holds this assembly.
    /// </summary>
    internal const string IntroFile = "Audio/the_northern_path_intro.ogg";
    internal const string TrackFile = "Audio/the_northern_path_seamless_loop.ogg";
    private const string DuckParameter = "Music_ontop_ducking";
    /// <summary>
    /// The single registered controller the static patches consult; set by Initialize and OnEnable,
    /// cleared in OnDisable.
    /// </summary>
    private static DreamMusicController current;

    private BepInEx.Logging.ManualLogSource log;
    private readonly DreamMusicPlayback playback = new();
    private MusicMan owner;
    private MusicMan.NamedMusic track;
    private MusicMan.NamedMusic introTrack;
    /// <summary>
    /// Native encounter clips keyed by asset string; safeTracks reuses the same keys, plus the harp
    /// path, once a clip is ready.
    /// </summary>
    private readonly Dictionary<string, SoftReferenceableAssets.SoftReference<AudioClip>> safeClips =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, MusicMan.NamedMusic> safeTracks = new(StringComparer.Ordinal);
    private readonly DreamSafeRoomMusicState safeRoom = new();
    /// <summary>
    /// Set when native clips are still missing after safeDeadline, which stops further checks until
    /// ReleaseClip.
    /// </summary>
    private bool safeFailed;
    private float safeDeadline;
    private AudioClip clip;
    private AudioClip introClip;
    private AudioClip campfireClip;
    private UnityWebRequest request;
    private UnityWebRequest introRequest;
    private UnityWebRequest campfireRequest;
    /// <summary>
    /// attempted limits BeginLoad to once per session; failed marks intro or loop unusable and
    /// keeps attempted set, so a failed load is not retried until ResetSession.
    /// </summary>
    private bool attempted;
    private bool failed;
    private bool campfireFailed;
    /// <summary>
    /// True while this controller calls into MusicMan, so its own StartMusic and StopMusic calls
    /// get past the blocking patches.
    /// </summary>
    private bool issuing;
    /// <summary>
    /// Ducking state: whether the parameter is being held, on which mixer, and the value to put
    /// back.
    /// </summary>
    private bool ownsDuck;
    private float duckBaseline;
    private AudioMixer duckMixer;

    /// <summary>
    /// True only while a dream run exists and reports that its music applies.
    /// </summary>
    private bool Active => DreamRunManager.Current && DreamRunManager.Current.MusicApplies;

    internal void Initialize(BepInEx.Logging.ManualLogSource logger)
    {
        this.log = logger;
        current = this;
    }

    private void OnEnable()
    {
        // Re-registers after a disable only once Initialize has supplied a logger.
        if (this.log != null) current = this;
    }

    private void Update()
    {
        // Nothing runs until Initialize has set the logger.
        if (this.log == null) return;
        // Without a live network and scene, or on a dedicated server, everything is torn down each
        // frame.
        if (!ZNet.instance || !ZNetScene.instance || ZNet.instance.IsDedicated())
        {
            this.ResetSession();
            return;
        }
        // A replaced MusicMan instance must be let go before Select attaches to the new one.
        if (this.owner && MusicMan.instance != this.owner) this.Detach();
        if (this.Active && !this.attempted) this.BeginLoad();
        this.PollLoad();
        if (MusicMan.instance) this.Select(MusicMan.instance);
    }

    private void BeginLoad()
    {
        this.attempted = true;
        // Each native asset ID must parse or loading throws; a repeated asset string would also
        // make Add throw.
        foreach (string asset in DreamEncounterMusic.Assets)
        {
            if (!SoftReferenceableAssets.AssetID.TryParse(asset, out var id))
                throw new InvalidOperationException("Invalid native dream music asset ID.");
            var clip = new SoftReferenceableAssets.SoftReference<AudioClip>(id);
            clip.LoadAsync();
            this.safeClips.Add(asset, clip);
        }
        // Native clips get 15 real-time seconds before Select gives up on the missing ones.
        this.safeDeadline = Time.realtimeSinceStartup + 15f;
        this.request = BeginRequest(TrackFile, AudioType.OGGVORBIS, out string error);
        // A missing intro or loop file marks dream music failed; a missing harp only disables
        // campfire music.
        if (error != null) Fail(error);
        this.introRequest = BeginRequest(IntroFile, AudioType.OGGVORBIS, out error);
        if (error != null) Fail(error);
        this.campfireRequest = BeginRequest(
            "Audio/dream_campfire_harp.wav",
            AudioType.WAV,
            out error);
        if (error != null) FailCampfire(error);
    }

    private static UnityWebRequest BeginRequest(string relativePath, AudioType type, out string error)
    {
        error = null;
        string path = Path.Combine(Path.GetDirectoryName(typeof(DreamMusicController).Assembly.Location),
            relativePath);
        if (!File.Exists(path))
        {
            error = "missing local file: " + path;
            return null;
        }
        UnityWebRequest loading = null;
        try
        {
            // The file path becomes a file URI; the clip streams instead of decoding fully, and
            // the request times out after 15 seconds.
            loading = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type);
            loading.timeout = 15;
            ((DownloadHandlerAudioClip)loading.downloadHandler).streamAudio = true;
            loading.SendWebRequest();
            return loading;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException
            or UnauthorizedAccessException or IOException)
        {
            // On these exceptions the partly built request is disposed and null returned, with the
            // message as the error.
            error = e.Message;
            loading?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Returns true with the clip once a request succeeds; while the request is null or still
    /// running it returns false with no error. Once done, the finally block disposes the request
    /// and nulls the field whatever the outcome, so each request reports only once.
    /// </summary>
    private static bool PollRequest(ref UnityWebRequest loading, out AudioClip loaded, out string error)
    {
        loaded = null;
        error = null;
        if (loading == null || !loading.isDone) return false;
        try
        {
            if (loading.result != UnityWebRequest.Result.Success)
            {
                error = loading.error ?? "Audio request failed";
                return false;
            }
            loaded = DownloadHandlerAudioClip.GetContent(loading);
            // A clip that is missing or already failed is destroyed and reported as a decoder
            // error.
            if (!loaded || loaded.loadState == AudioDataLoadState.Failed)
            {
                error = "Audio decoder rejected the track";
                if (loaded) UnityEngine.Object.Destroy(loaded);
                loaded = null;
                return false;
            }
            return true;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or UnityException)
        {
            error = "Audio loading failed: " + e.Message;
            if (loaded) UnityEngine.Object.Destroy(loaded);
            loaded = null;
            return false;
        }
        finally
        {
            loading.Dispose();
            loading = null;
        }
    }

    /// <summary>
    /// Polls the three file requests; each completes once, either becoming a NamedMusic or
    /// recording a failure.
    /// </summary>
    private void PollLoad()
    {
        if (PollRequest(ref this.request, out var loaded, out var error))
        {
            this.clip = loaded;
            this.clip.name = "UtilitySorcery.Dreams.TheNorthernPath";
            // Loop track: looping, resumable, at volume 0.75.
            this.track = new MusicMan.NamedMusic
            {
                m_name = this.clip.name,
                m_clips = [this.clip],
                m_volume = 0.75f,
                m_fadeInTime = FadeSeconds,
                m_loop = true,
                m_resume = true,
                m_enabled = true,
                m_ambientMusic = false
            };
        }
        if (error != null) Fail(error);

        if (PollRequest(ref this.introRequest, out loaded, out error))
        {
            this.introClip = loaded;
            this.introClip.name = "UtilitySorcery.Dreams.TheNorthernPath.Intro";
            // Marked looping like the main track, but the UpdateMusic postfix turns looping off on
            // the source while this clip plays, so the intro ends once.
            this.introTrack = new MusicMan.NamedMusic
            {
                m_name = this.introClip.name,
                m_clips = [this.introClip],
                m_volume = 0.75f,
                m_fadeInTime = FadeSeconds,
                m_loop = true,
                m_resume = true,
                m_enabled = true,
                m_ambientMusic = false
            };
        }
        if (error != null) Fail(error);
        if (PollRequest(ref this.campfireRequest, out loaded, out error))
        {
            this.campfireClip = loaded;
            this.campfireClip.name = "UtilitySorcery.Dreams.CampfireHarp";
            // The harp is filed under its path in safeTracks, so safe-room selection finds it the
            // same way as a native clip, at volume 0.5.
            this.safeTracks.Add("Audio/dream_campfire_harp.wav", new MusicMan.NamedMusic
            {
                m_name = this.campfireClip.name,
                m_clips = [this.campfireClip],
                m_volume = 0.5f,
                m_fadeInTime = FadeSeconds,
                m_loop = true,
                m_resume = true,
                m_enabled = true,
                m_ambientMusic = false
            });
        }
        if (error != null) FailCampfire(error);
    }

    private void FailCampfire(string reason)
    {
        // Only the first failure is logged; later ones just keep the flag set.
        if (!this.campfireFailed)
            this.log.LogWarning("[DreamMusic] Campfire harp unavailable; campfire rooms retain the dungeon track: "
                + reason);
        this.campfireFailed = true;
    }

    private void Fail(string reason)
    {
        // Logs once; a failed intro or loop later makes Select report the startup path as not
        // ready.
        if (!this.failed) this.log.LogWarning(
            "[DreamMusic] The Northern Path unavailable; dungeon music will remain silent: " + reason);
        this.failed = true;
    }

    /// <summary>
    /// Disposes and clears any request still in flight.
    /// </summary>
    private void DisposeRequest()
    {
        this.request?.Dispose();
        this.request = null;
        this.introRequest?.Dispose();
        this.introRequest = null;
        this.campfireRequest?.Dispose();
        this.campfireRequest = null;
    }

    /// <summary>
    /// Chooses and drives the dream track on the given MusicMan. Called from Update and from the
    /// UpdateCurrentMusic prefix, so it can run twice in one frame.
    /// </summary>
    private void Select(MusicMan music)
    {
        // Switching to another MusicMan first detaches from the previous one.
        if (this.owner != music)
        {
            this.Detach();
            this.owner = music;
        }

        // Streamed clips can fail after loading, so these checks repeat on every call.
        if (this.clip && this.clip.loadState == AudioDataLoadState.Failed)
            this.Fail("OGG streaming failed");
        if (this.introClip && this.introClip.loadState == AudioDataLoadState.Failed)
            this.Fail("Intro OGG streaming failed");
        if (this.campfireClip && this.campfireClip.loadState == AudioDataLoadState.Failed)
            this.FailCampfire("WAV streaming failed");
        // Builds a safe track for each native clip as it finishes loading; if any is still missing
        // once the deadline passes, checking stops and a single warning is logged.
        if (!this.safeFailed)
        {
            bool unavailable = false;
            foreach (var asset in this.safeClips)
            {
                if (this.safeTracks.ContainsKey(asset.Key)) continue;
                if (asset.Value.IsLoaded && asset.Value.Asset)
                {
                    this.safeTracks.Add(asset.Key, new MusicMan.NamedMusic
                    {
                        m_name = "UtilitySorcery.Dreams.Safe." + asset.Key,
                        m_clips = [asset.Value.Asset],
                        m_volume = 0.5f,
                        m_fadeInTime = FadeSeconds,
                        m_loop = true,
                        m_resume = true,
                        m_enabled = true,
                        m_ambientMusic = false
                    });
                }
                else unavailable = true;
            }
            if (unavailable && Time.realtimeSinceStartup >= this.safeDeadline)
            {
                this.safeFailed = true;
                this.log.LogWarning("[DreamMusic] Native encounter clip unavailable; affected safe rooms retain the dungeon track.");
            }
        }

        // The safe-room state receives the run id only while music applies, so leaving the dream
        // passes null.
        DreamRunManager run = DreamRunManager.Current;
        var display = run ? run.DisplayRun : null;
        DreamEncounterKind? kind = DreamSafeRoom.TryLocal(out _, out var local) ? local.kind : null;
        DreamEncounterKind? safeKind = this.safeRoom.Update(
            this.Active && display != null ? display.id : null,
            display?.revision ?? 0,
            kind,
            Time.realtimeSinceStartup);
        AudioSource source = Source(music);
        // Default choice is the intro until it completes, then the loop; a loaded safe-room track
        // overrides it, except the harp after its load failed.
        MusicMan.NamedMusic desired = this.playback.IntroCompleted ? this.track : this.introTrack;
        string safeAsset = safeKind.HasValue ? DreamEncounterMusic.Asset(safeKind.Value) : null;
        if (safeAsset != null
            && (safeAsset != "Audio/dream_campfire_harp.wav" || !this.campfireFailed)
            && this.safeTracks.TryGetValue(safeAsset, out var safeTrack))
            desired = safeTrack;
        // startupTrack marks the intro/loop path, the only one that takes part in the intro
        // handoff.
        bool startupTrack = desired != null
            && (ReferenceEquals(desired, this.track) || ReferenceEquals(desired, this.introTrack));
        // The intro counts as finished only after its clip was seen playing on the source and has
        // since stopped with no stop pending.
        bool introFinished = this.playback.AdvanceIntro(this.Active,
            source && this.introClip && source.clip == this.introClip,
            source && source.isPlaying,
            StopRequested(music));
        // Chosen again because AdvanceIntro may have just completed the intro.
        if (startupTrack)
            desired = this.playback.IntroCompleted ? this.track : this.introTrack;
        // Hands over from intro to loop by swapping the clip on the source and recording the loop
        // as current and last started, without going through StartNative; skipped while another
        // track is queued or the loop is unusable.
        if (introFinished && startupTrack && QueuedMusic(music) is null
            && !this.failed && this.clip)
        {
            source.clip = this.clip;
            source.loop = true;
            source.Play();
            CurrentMusic(music) = this.track;
            LastMusic(music) = this.track;
        }
        // The intro/loop path is ready only with both clips loaded and no failure; otherwise
        // Playing turns false and native music is stopped, leaving dungeon music silent.
        bool ready = desired != null && (!startupTrack || !this.failed && this.clip && this.introClip);
        bool stopped = CurrentMusic(music) is null
            && QueuedMusic(music) is null
            && (!source || !source.isPlaying);
        // Without ownership, ducking is restored and all clips released; ReleaseClip clears
        // attempted unless failed, so the next dream starts a fresh load.
        if (!this.playback.Update(this.Active, ready, stopped))
        {
            this.RestoreDuck();
            this.ReleaseClip();
            return;
        }
        this.SuppressEventDuck(music);
        // issuing is reset in finally, so an exception cannot leave the blocking patches open.
        this.issuing = true;
        try
        {
            if (this.playback.Playing)
            {
                bool currentMatches = ReferenceEquals(CurrentMusic(music), desired);
                bool queued = ReferenceEquals(QueuedMusic(music), desired);
                // Example: current is the loop and another track is queued, giving CancelPending,
                // which clears the queue and stop flag; neither current nor queued matches, giving
                // Queue.
                DreamMusicSelection selection = DreamMusicPlayback.Select(
                    currentMatches, queued, QueuedMusic(music) is not null, StopRequested(music));
                if (selection == DreamMusicSelection.CancelPending)
                {
                    QueuedMusic(music) = null;
                    StopRequested(music) = false;
                }
                else if (selection == DreamMusicSelection.Queue)
                {
                    // Before the native start, a last-started record that already names the
                    // desired track is cleared, and the intro's last-played time is stamped with
                    // the current time.
                    if (ReferenceEquals(LastMusic(music), desired))
                        LastMusic(music) = null;
                    if (ReferenceEquals(desired, this.introTrack))
                        this.introTrack.m_lastPlayedTime = Time.time;
                    FadeTime(music) = FadeSeconds;
                    StartNative(music, desired);
                }
            }
            else
            {
                // Still owned but not playing: StopNative is issued on each call, with the fade
                // time set, until playback sees the native player stopped.
                FadeTime(music) = FadeSeconds;
                StopNative(music);
            }
        }
        finally { this.issuing = false; }
    }

    /// <summary>
    /// Holds the ducking parameter at zero while owned. The first reading becomes the baseline; a
    /// later non-zero reading replaces it, since other code has set the parameter since.
    /// </summary>
    private void SuppressEventDuck(MusicMan music)
    {
        AudioMixer mixer = music.m_musicMixer ? music.m_musicMixer.audioMixer : null;
        // A different mixer means the previous one is restored first.
        if (mixer != this.duckMixer) this.RestoreDuck();
        if (!mixer || !mixer.GetFloat(DuckParameter, out float value)) return;
        if (!this.ownsDuck)
        {
            this.duckMixer = mixer;
            this.duckBaseline = value;
            this.ownsDuck = true;
        }
        else if (Mathf.Abs(value) > .001f) this.duckBaseline = value;
        mixer.SetFloat(DuckParameter, 0f);
    }

    /// <summary>
    /// Puts the baseline back only if the parameter still reads zero, so a value set elsewhere is
    /// left alone; ownership is dropped either way.
    /// </summary>
    private void RestoreDuck()
    {
        if (this.ownsDuck && this.duckMixer
            && this.duckMixer.GetFloat(DuckParameter, out float value)
            && Mathf.Abs(value) < .001f)
            this.duckMixer.SetFloat(DuckParameter, this.duckBaseline);
        this.ownsDuck = false;
        this.duckMixer = null;
    }

    /// <summary>
    /// Drops every request and loaded clip and the MusicMan references to them, then resets
    /// safe-room and campfire state; the source is cleared before the clips are destroyed.
    /// </summary>
    private void ReleaseClip()
    {
        this.DisposeRequest();
        if (this.owner)
        {
            var source = Source(this.owner);
            if (source && this.IsOurClip(source.clip)) source.clip = null;
            if (LastMusic(this.owner) is not null
                && (ReferenceEquals(LastMusic(this.owner), this.track)
                    || ReferenceEquals(LastMusic(this.owner), this.introTrack)
                    || this.safeTracks.ContainsValue(LastMusic(this.owner))))
                LastMusic(this.owner) = null;
        }
        if (this.clip) UnityEngine.Object.Destroy(this.clip);
        if (this.introClip) UnityEngine.Object.Destroy(this.introClip);
        if (this.campfireClip) UnityEngine.Object.Destroy(this.campfireClip);
        this.clip = this.introClip = this.campfireClip = null;
        this.track = this.introTrack = null;
        this.safeTracks.Clear();
        foreach (var clip in this.safeClips.Values) clip.Release();
        this.safeClips.Clear();
        this.safeFailed = false;
        this.safeRoom.Clear();
        this.campfireFailed = false;
        if (!this.failed) this.attempted = false;
    }

    /// <summary>
    /// True for the loop, intro and harp clips and any loaded native safe clip.
    /// </summary>
    private bool IsOurClip(AudioClip value)
    {
        if (!value) return false;
        if (ReferenceEquals(value, this.clip) || ReferenceEquals(value, this.introClip)
            || ReferenceEquals(value, this.campfireClip)) return true;
        foreach (var safeClip in this.safeClips.Values)
            if (safeClip.IsLoaded && ReferenceEquals(value, safeClip.Asset)) return true;
        return false;
    }

    /// <summary>
    /// When owned, stops native music and the source and clears the current track, with issuing set
    /// so StopMusic gets past KeepLooping. Any of our clips left on the source and a last-started
    /// reference to our tracks are cleared too; loaded clips are kept.
    /// </summary>
    private void Detach()
    {
        if (this.owner && this.playback.Owned)
        {
            this.issuing = true;
            try
            {
                StopNative(this.owner);
                var source = Source(this.owner);
                if (source) source.Stop();
                CurrentMusic(this.owner) = null;
            }
            finally { this.issuing = false; }
        }
        if (this.owner)
        {
            var source = Source(this.owner);
            if (source && this.IsOurClip(source.clip))
            {
                source.Stop();
                source.clip = null;
            }
            if (LastMusic(this.owner) is not null
                && (ReferenceEquals(LastMusic(this.owner), this.track)
                    || ReferenceEquals(LastMusic(this.owner), this.introTrack)
                    || this.safeTracks.ContainsValue(LastMusic(this.owner))))
                LastMusic(this.owner) = null;
        }
        this.RestoreDuck();
        this.playback.Clear();
        this.safeRoom.Clear();
        this.owner = null;
    }

    /// <summary>
    /// Full teardown that also clears failed, so the next dream retries loading.
    /// </summary>
    internal void ResetSession()
    {
        this.Detach();
        this.ReleaseClip();
        this.attempted = this.failed = false;
    }

    /// <summary>
    /// Static entry for resetting the registered controller, if any.
    /// </summary>
    internal static void ResetCurrent()
    {
        if (current) current.ResetSession();
    }

    private void OnDisable()
    {
        this.ResetSession();
        if (current == this) current = null;
    }

    private void OnDestroy() => this.OnDisable();

    /// <summary>
    /// The patches act only for the registered, enabled controller attached to this MusicMan while
    /// its playback reports ownership.
    /// </summary>
    private static bool Owns(MusicMan music)
        => current && current.isActiveAndEnabled && ReferenceEquals(current.owner, music) && current.playback.Owned;

    [HarmonyPatch(typeof(MusicMan), "UpdateCurrentMusic")]
    private static class SelectDream
    {
        /// <summary>
        /// Runs Select first, then skips native selection while owned.
        /// </summary>
        private static bool Prefix(MusicMan __instance)
        {
            if (!current || !current.isActiveAndEnabled) return true;
            current.Select(__instance);
            return !Owns(__instance);
        }
    }

    [HarmonyPatch(typeof(MusicMan), "StartMusic", new[] { typeof(string) })]
    private static class BlockNamedSelection
    {
        // While owned, native StartMusic calls not issued here are reported as succeeding but
        // skipped.
        private static bool Prefix(MusicMan __instance, ref bool __result)
        {
            if (!Owns(__instance) || current.issuing) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(MusicMan), "StartMusic", new[] { typeof(MusicMan.NamedMusic) })]
    private static class BlockOtherTracks
    {
        // Same rule for starts by NamedMusic, which also covers StartNative outside issuing.
        private static bool Prefix(MusicMan __instance, ref bool __result)
        {
            if (!Owns(__instance) || current.issuing) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(MusicMan), "StopMusic")]
    private static class KeepLooping
    {
        /// <summary>
        /// StopMusic runs only when not owned or when issued by this controller.
        /// </summary>
        private static bool Prefix(MusicMan __instance) => !Owns(__instance) || current.issuing;
    }

    [HarmonyPatch(typeof(MusicMan), "UpdateMusic")]
    private static class IgnoreWorldMusicVolumes
    {
        /// <summary>
        /// Saves the volume cap in __state and lifts it to 1 while owned; the postfix restores it
        /// in every case.
        /// </summary>
        private static void Prefix(MusicMan __instance, out float __state)
        {
            __state = __instance.m_currentMusicVolMax;
            if (Owns(__instance)) __instance.m_currentMusicVolMax = 1f;
        }

        private static void Postfix(MusicMan __instance, float __state)
        {
            __instance.m_currentMusicVolMax = __state;
            if (!Owns(__instance)) return;
            var source = Source(__instance);
            // While the intro clip is on the source it is set not to loop, so it ends and
            // AdvanceIntro can see it stop.
            if (source && current.introClip && source.clip == current.introClip)
                source.loop = false;
        }
    }
}

/// <summary>
/// Ownership and intro state with no Unity calls: Owned says whether the controller holds MusicMan,
/// Playing whether dream music should sound, IntroCompleted whether the loop has taken over.
/// </summary>
internal sealed class DreamMusicPlayback
{
    /// <summary>
    /// Set once the intro was seen playing, so an intro that has not started yet is not taken for a
    /// finished one.
    /// </summary>
    private bool introStarted;

    internal bool Owned { get; private set; }
    internal bool Playing { get; private set; }
    internal bool IntroCompleted { get; private set; }

    internal bool AdvanceIntro(bool active, bool introAttached, bool sourcePlaying, bool transitioning)
    {
        // Leaving the dream resets the intro, so the next dream starts with it again.
        if (!active)
        {
            this.introStarted = this.IntroCompleted = false;
            return false;
        }
        if (this.IntroCompleted || !introAttached) return false;
        if (sourcePlaying) this.introStarted = true;
        if (!this.introStarted || sourcePlaying || transitioning) return false;
        this.IntroCompleted = true;
        return true;
    }

    /// <summary>
    /// Active gives ownership, playing only when ready. Inactive stops playing but keeps ownership
    /// until the native player has stopped, so the fade-out is still driven here. Returns
    /// ownership.
    /// </summary>
    internal bool Update(bool active, bool ready, bool nativeStopped)
    {
        if (active)
        {
            this.Owned = true;
            this.Playing = ready;
        }
        else
        {
            this.Playing = false;
            if (nativeStopped) this.Owned = false;
        }
        return this.Owned;
    }

    internal static DreamMusicSelection Select(
        bool currentMatches,
        bool queuedMatches,
        bool hasQueued,
        bool stopping)
    {
        // Pending means a stop request, or a queued track other than the desired one.
        bool pending = stopping || hasQueued && !queuedMatches;
        if (currentMatches && pending) return DreamMusicSelection.CancelPending;
        return currentMatches || queuedMatches
            ? DreamMusicSelection.Keep
            : DreamMusicSelection.Queue;
    }

    internal void Clear()
    {
        // Resets everything when the controller detaches.
        this.Owned = this.Playing = this.introStarted = this.IntroCompleted = false;
    }
}
