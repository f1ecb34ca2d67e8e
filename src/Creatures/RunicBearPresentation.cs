/*
 * Draws one Runic Bear's client-side effects: particles at its paws, an ambient loop, and the
 * stone ring attack. Combat code passes StoneRingState snapshots to Show. Show spawns stone copies
 * for each new cast id, bursts particles at stones that just stopped, and starts launch feedback.
 * Update then moves the stones, bobbing before launch and flying along StoneRingRules.Position
 * after it, fades the hold loop, and emits particles at most every 0.05 s. Ring audio sits on its
 * own anchor object, so it can finish fading after the ring is cleared. A static set of
 * ambient-playing bears scales each bear's ambient volume by how many are audible.
 */
using System;
using System.Collections.Generic;
using ElbeTec.Audio;
using ElbeTec.Effects;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ElbeTec.Creatures;

internal sealed class RunicBearPresentation : MonoBehaviour
{
    /// <summary>
    /// Bears that currently own an ambient source; UpdateAmbient counts them to set loudness.
    /// </summary>
    private static readonly HashSet<RunicBearPresentation> Ambiences = new();
    private readonly RunicBearRingSoundState soundState = new();
    /// <summary>
    /// Multiplier of 1/√(audible bears), refreshed every 0.5 s.
    /// </summary>
    private float ambientGain = 1f;
    private ParticleSystem particles;
    private GameObject[] stones;
    private AudioSource sound;
    private AudioSource loop;
    private AudioSource ambient;
    /// <summary>
    /// Fade factor for the hold loop, from 0 to 1.
    /// </summary>
    private float loopEnvelope;
    private bool fadingLoop;
    /// <summary>
    /// Set when the ring is gone but its loop may still fade out; Update releases the audio once it
    /// is silent.
    /// </summary>
    private bool finishingAudio;
    private float nextAudioBudget;
    private GameObject audioAnchor;
    private Character bear;
    private ZNetView view;
    private Transform[] paws;
    private StoneRingState ring;
    private long castId;
    /// <summary>
    /// Bitmask of stones already stopped at the previous Show; bit i stands for stone i.
    /// </summary>
    private int previousStopped;
    private float nextEmission;

    private void Start()
    {
        EnsureReady();
    }

    private void OnEnable()
    {
        // Start handles first setup, so OnEnable repeats it only for a component that was set up
        // before.
        if (bear)
        {
            EnsureReady();
        }
    }

    /// <summary>
    /// Fetches components, the particle system (capped at 512 particles) and paw bones on first
    /// use, then refreshes the ambient loop. Returns false without particles, as on a headless
    /// client, or without the stone template.
    /// </summary>
    private bool EnsureReady()
    {
        if (RunicBearContent.Current?.Particles == null)
        {
            return false;
        }
        if (!bear)
        {
            bear = GetComponent<Character>();
        }
        if (!view)
        {
            view = GetComponent<ZNetView>();
        }
        if (!particles)
        {
            particles = RunicBearContent.Current.Particles.Create(
                transform, "RunicBearTelekinesis");
            if (particles)
            {
                ParticleSystem.MainModule main = particles.main;
                main.maxParticles = 512;
            }
        }
        if (paws == null)
        {
            List<Transform> found = new(4);
            foreach (Transform transform in GetComponentsInChildren<Transform>(true))
            {
                // If no bone matches, paws stays an empty array, and the non-null check stops the
                // search from running again.
                if (transform.name == "Back_Foot.L" || transform.name == "Back_Foot.R" ||
                    transform.name == "Front_Foot.L" || transform.name == "Front_Foot.R")
                {
                    found.Add(transform);
                }
            }
            paws = found.ToArray();
        }
        UpdateAmbient(RunicBearContent.Current);
        return particles && RunicBearContent.Current.Stone;
    }

    private void EnsureRingAudio()
    {
        if (!sound)
        {
            // The anchor is a separate object, placed at the ring center on each new cast.
            audioAnchor = new GameObject("RunicBearRingAudio");
            sound = audioAnchor.AddComponent<AudioSource>();
            Setup(sound, false);
            loop = audioAnchor.AddComponent<AudioSource>();
            Setup(loop, true);
        }
    }

    /// <summary>
    /// Sources are 3D with linear falloff from 2 m to 30 m and start silent; callers set the
    /// volume.
    /// </summary>
    private static void Setup(AudioSource source, bool isLoop)
    {
        source.playOnAwake = false;
        source.loop = isLoop;
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = 30f;
        source.volume = 0f;
    }

    internal bool Show(StoneRingState state)
    {
        // When the state is not accepted, a phase-0 state for this cast or a newer one clears the
        // ring. It finishes gracefully only if launch is set and every stone stopped; for 8 stones
        // that mask is (1<<8)−1 = 255.
        if (!soundState.Observe(state.Id, state.Phase, state.Launch, RunicBearCombat.Now))
        {
            if (state.Phase == 0 && (ring == null || state.Id >= castId))
            {
                ClearRing(true, state.Launch > 0d && state.Stopped == (1 << state.Starts.Length) - 1);
            }
            return false;
        }
        if (!EnsureReady())
        {
            return false;
        }
        if (state.Id != castId)
        {
            // A new cast drops the old stones and cuts the old audio at once, without closing the
            // sound state.
            ClearRing(false);
            castId = state.Id;
            ring = state;
            EnsureRingAudio();
            audioAnchor.transform.position = state.Center;
            stones = new GameObject[state.Starts.Length];
            for (int i = 0; i < stones.Length; i++)
            {
                stones[i] = UnityEngine.Object.Instantiate(
                    RunicBearContent.Current.Stone,
                    state.Starts[i], Random.rotation);
                stones[i].SetActive(true);
            }
            // The hold loop plays only while charging or before launch time, starting at envelope
            // 0 so it fades in.
            if (state.Phase == 1 || RunicBearCombat.Now < state.Launch)
            {
                AudioClip hold = RunicBearContent.Current.Audio.Resolve("runic_bear_cast_hold");
                if (hold)
                {
                    loop.clip = hold;
                    loopEnvelope = 0f;
                    fadingLoop = false;
                    loop.Play();
                }
            }
        }
        // Keeps only bits that just turned on; for example, previous 0b0101 and current 0b0111
        // give 0b0010, so only stone 1 bursts.
        int hit = state.Stopped & ~previousStopped;
        if (hit != 0)
        {
            Play("runic_bear_hit");
            for (int i = 0; i < stones.Length; i++)
            {
                if ((hit & (1 << i)) != 0 && stones[i])
                {
                    for (int n = 0; n < 18; n++)
                    {
                        SorceryParticles.Emit(particles, state.Ends[i], Random.insideUnitSphere,
                            RunicBearContent.Current.Palette.Flash, 0.4f, 0.09f);
                    }
                }
            }
        }
        previousStopped = state.Stopped;
        ring = state;
        LaunchFeedback();
        return true;
    }

    /// <summary>
    /// Once launch time has passed, the hold loop starts fading. The launch sound plays only when
    /// soundState.Launch allows it.
    /// </summary>
    private void LaunchFeedback()
    {
        if (ring == null || ring.Phase != 2 || RunicBearCombat.Now < ring.Launch)
        {
            return;
        }
        fadingLoop = true;
        if (soundState.Launch(ring.Phase, ring.Launch, RunicBearCombat.Now))
        {
            Play("runic_bear_launch");
        }
    }

    private void Update()
    {
        RunicBearContent content = RunicBearContent.Current;
        // Missing content, a dead bear or an invalid net view tears everything down.
        if (content?.Particles == null || !bear || bear.IsDead() || !view || !view.IsValid())
        {
            Shutdown();
            return;
        }
        UpdateAmbient(content);
        // The ring is cleared when the ring is turned off in config, when the bear staggers, or
        // once the ring is older than MaxPresentationAge.
        if (ring != null && (!content.Config.StoneRingEnabled.Value || bear.IsStaggering()))
        {
            ClearRing();
        }
        if (ring != null && (RunicBearCombat.Now - ring.Began > StoneRingRules.MaxPresentationAge || !view || !view.IsValid()))
        {
            ClearRing();
        }
        bool launching = ring != null && ring.Phase == 2 && RunicBearCombat.Now >= ring.Launch;
        LaunchFeedback();
        if (sound)
        {
            sound.volume = content.Config.RingSoundVolume.Value;
        }
        if (loop)
        {
            // The envelope takes 0.18 s to go from 0 to 1 or back; at 0 while fading, the loop
            // source is destroyed.
            loopEnvelope = Mathf.MoveTowards(loopEnvelope, fadingLoop ? 0f : 1f,
                Time.deltaTime / 0.18f);
            loop.volume = loopEnvelope * content.Config.RingSoundVolume.Value;
            if (fadingLoop && loopEnvelope <= 0f)
            {
                loop.Stop();
                Destroy(loop);
                loop = null;
            }
        }
        // A finishing ring frees its anchor only after the loop is gone and the one-shot source
        // has gone quiet.
        if (finishingAudio && !loop && (!sound || !sound.isPlaying))
        {
            ReleaseRingAudio();
        }
        if (stones != null)
        {
            for (int i = 0; i < stones.Length; i++)
            {
                if (stones[i])
                {
                    // A stone is shown until it stops, and after launch only until Lifetime has
                    // passed since launch.
                    bool active = (ring.Stopped & (1 << i)) == 0 &&
                        (!launching || RunicBearCombat.Now - ring.Launch <
                            ring.Lifetime);
                    stones[i].SetActive(active);
                    if (active)
                    {
                        // Before launch, stones bob ±0.035 m at 3 rad/s, each offset by its index;
                        // every shown stone also spins at 25°/s.
                        Vector3 position = launching
                            ? StoneRingRules.Position(
                                ring.Starts[i], ring.Center,
                                RunicBearCombat.Now - ring.Launch, ring.Speed)
                            : ring.Starts[i] + Vector3.up *
                                Mathf.Sin(Time.time * 3f + i) * 0.035f;
                        stones[i].transform.position = position;
                        stones[i].transform.Rotate(Vector3.up,
                            25f * Time.deltaTime, Space.World);
                    }
                }
            }
        }
        if (Time.time < nextEmission)
        {
            return;
        }
        // Particle emission runs at most 20 times a second, however high the frame rate.
        nextEmission = Time.time + 0.05f;
        // Paw particles appear when passive effects are on or a ring is active, and are larger
        // during a ring.
        if (content.Config.PassiveVFXEnabled.Value || ring != null)
        {
            foreach (Transform foot in paws)
            {
                if (foot)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        SorceryParticles.Emit(particles, foot.position +
                            Random.insideUnitSphere * 0.08f,
                            Vector3.up * Random.Range(0.12f, 0.3f),
                            content.Palette.Primary, 0.55f, ring == null ? 0.06f : 0.09f);
                    }
                }
            }
        }
        if (stones != null)
        {
            foreach (GameObject stone in stones)
            {
                if (!stone || !stone.activeSelf)
                {
                    continue;
                }
                // Each visible stone gets three rising particles and one flash per tick.
                for (int i = 0; i < 3; i++)
                {
                    SorceryParticles.Emit(particles, stone.transform.position +
                        Random.insideUnitSphere * 0.18f, Vector3.up * 0.12f,
                        content.Palette.Primary, 0.45f, 0.12f);
                }
                SorceryParticles.Emit(particles, stone.transform.position, Vector3.zero,
                    content.Palette.Flash, 0.25f, 0.075f);
            }
        }
    }

    private void Play(string id)
    {
        // Nothing plays when the clip or the one-shot source is missing; the volume is refreshed
        // before each shot.
        AudioClip clip = RunicBearContent.Current?.Audio?.Resolve(id);
        if (clip && sound)
        {
            sound.volume = RunicBearContent.Current.Config.RingSoundVolume.Value;
            sound.PlayOneShot(clip);
        }
    }

    private void UpdateAmbient(RunicBearContent content)
    {
        if (!bear || bear.IsDead() || !view || !view.IsValid())
        {
            return;
        }
        // Turning ambient sound off destroys the source and removes this bear from the shared
        // count.
        if (!content.Config.AmbientSoundEnabled.Value)
        {
            if (ambient)
            {
                ambient.Stop();
                Destroy(ambient);
                ambient = null;
            }
            Ambiences.Remove(this);
            return;
        }
        if (!ambient)
        {
            AudioClip clip = content.Audio?.Resolve("runic_bear_ambient");
            if (!clip)
            {
                return;
            }
            ambient = gameObject.AddComponent<AudioSource>();
            Setup(ambient, true);
            ambient.clip = clip;
            // Starting at a random offset keeps nearby bears' loops from playing in step.
            ambient.time = Random.value * clip.length;
            ambient.Play();
            Ambiences.Add(this);
        }
        // Every 0.5 s, counts ambient sources that are playing above zero volume within
        // AmbientSoundDistance of the local player, or of this bear without one. Four audible
        // bears give a gain of 1/√4 = 0.5.
        if (Time.time >= nextAudioBudget)
        {
            nextAudioBudget = Time.time + 0.5f;
            Vector3 listener = Player.m_localPlayer
                ? Player.m_localPlayer.transform.position
                : transform.position;
            int audible = 0;
            foreach (RunicBearPresentation candidate in Ambiences)
            {
                if (candidate && candidate.ambient && candidate.ambient.volume > 0f &&
                    Vector3.Distance(candidate.transform.position, listener) <
                        content.Config.AmbientSoundDistance.Value)
                {
                    audible++;
                }
            }
            ambientGain = 1f / Mathf.Sqrt(Mathf.Max(1, audible));
        }
        ambient.maxDistance = content.Config.AmbientSoundDistance.Value;
        ambient.volume = content.Config.AmbientSoundVolume.Value * ambientGain;
    }

    internal void ClearRing()
    {
        ClearRing(true);
    }

    /// <summary>
    /// Removes the stones and ring. When closing with finish, or while an earlier finish is still
    /// fading, the audio keeps fading; otherwise it is released at once.
    /// </summary>
    private void ClearRing(bool close, bool finish = false)
    {
        // Read before ring is nulled, so a later close keeps an earlier fade going instead of
        // cutting it.
        bool alreadyFinishing = finishingAudio && ring == null;
        if (stones != null)
        {
            foreach (GameObject stone in stones)
            {
                if (stone)
                {
                    Destroy(stone);
                }
            }
        }
        if (close)
        {
            soundState.Close();
        }
        stones = null;
        ring = null;
        previousStopped = 0;
        if (close && (finish || alreadyFinishing))
        {
            finishingAudio = true;
            fadingLoop = true;
        }
        else
        {
            ReleaseRingAudio();
        }
    }

    private void ReleaseRingAudio()
    {
        if (sound)
        {
            sound.Stop();
        }
        if (loop)
        {
            loop.Stop();
        }
        if (audioAnchor)
        {
            Destroy(audioAnchor);
        }
        audioAnchor = null;
        sound = null;
        loop = null;
        loopEnvelope = 0f;
        fadingLoop = false;
        finishingAudio = false;
    }

    /// <summary>
    /// Calls ReleaseRingAudio after ClearRing, which also cuts any fade still running, then returns
    /// the particle system to the shared pool.
    /// </summary>
    internal void Shutdown()
    {
        ClearRing();
        ReleaseRingAudio();
        Ambiences.Remove(this);
        if (particles)
        {
            RunicBearContent.Current?.Particles?.Release(particles);
        }
        particles = null;
        if (ambient)
        {
            ambient.Stop();
            Destroy(ambient);
            ambient = null;
        }
    }

    private void OnDisable()
    {
        // Both OnDisable and OnDestroy call Shutdown; each step checks its state first, so a
        // second call does nothing harmful.
        Shutdown();
    }

    private void OnDestroy()
    {
        Shutdown();
    }
}
