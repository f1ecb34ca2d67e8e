// Stand-in for the game's audio managers: AudioMan (ambient loops and random ambients), ZSFX and MusicMan.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public bool m_playOnAwake = true;
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_vol = 1f;
    private AudioSource m_audioSource;

    private void Awake() => m_audioSource = GetComponent<AudioSource>();

    private void Start()
    {
        if (m_playOnAwake)
            Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play()
    {
        if (!m_audioSource)
            m_audioSource = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
        if (m_audioClips == null || m_audioClips.Length == 0)
            return;
        m_audioSource.clip = m_audioClips[UnityEngine.Random.Range(0, m_audioClips.Length)];
        m_audioSource.pitch = UnityEngine.Random.Range(m_minPitch, m_maxPitch);
        m_audioSource.volume = m_vol;
        m_audioSource.Play();
    }

    public void Stop()
    {
        if (m_audioSource)
            m_audioSource.Stop();
    }
}

public class AudioMan : MonoBehaviour
{
    [Serializable]
    public class BiomeAmbients
    {
        public string m_name = "";
        public Heightmap.Biome m_biome;
        public float m_forceFadeout = 3f;
        public List<AudioClip> m_randomAmbientClips = new List<AudioClip>();
    }

    public static AudioMan instance;
    private static float s_sfxVolume = 1f;

    public AudioMixer m_masterMixer;
    public AudioMixerGroup m_guiMixer;
    public float m_ambientFadeTime = 2f;
    public float m_randomAmbientInterval = 5f;
    public List<BiomeAmbients> m_randomAmbients = new List<BiomeAmbients>();
    private AudioSource m_ambientLoopSource;
    private AudioSource m_windLoopSource;
    private AudioSource m_oceanAmbientSource;
    private List<ZSFX> m_ambientLavaLoops = new List<ZSFX>();
    private AudioClip m_queuedAmbientLoop;
    private float m_queuedAmbientVol;
    private float m_randomAmbientTimer;

    public static float GetSFXVolume() => s_sfxVolume;

    private void Awake()
    {
        instance = this;
        m_ambientLoopSource = CreateSource("Ambient loop");
        m_windLoopSource = CreateSource("Wind loop");
        m_oceanAmbientSource = CreateSource("Ocean loop");
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private AudioSource CreateSource(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        AudioSource source = go.AddComponent<AudioSource>();
        source.loop = true;
        source.volume = 0f;
        return source;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        UpdateAmbientLoop(dt);
        UpdateRandomAmbient(dt);
        UpdateWindAmbience(dt);
        UpdateOceanAmbiance(dt);
        UpdateLavaAmbient(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueAmbientLoop(AudioClip clip, float vol)
    {
        m_queuedAmbientLoop = clip;
        m_queuedAmbientVol = vol;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAmbientLoop()
    {
        m_queuedAmbientLoop = null;
        m_queuedAmbientVol = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAmbientLoop(float dt)
    {
        AudioSource source = m_ambientLoopSource;
        if (!source)
            return;
        float step = m_ambientFadeTime > 0f ? dt / m_ambientFadeTime : 1f;
        if (source.clip != m_queuedAmbientLoop)
        {
            source.volume = Mathf.MoveTowards(source.volume, 0f, step);
            if (source.volume > 0f && source.isPlaying)
                return;
            source.Stop();
            source.clip = m_queuedAmbientLoop;
            if (source.clip)
                source.Play();
        }
        else if (source.clip)
            source.volume = Mathf.MoveTowards(source.volume, m_queuedAmbientVol, step);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRandomAmbient(float dt)
    {
        m_randomAmbientTimer += dt;
        if (m_randomAmbientTimer < m_randomAmbientInterval)
            return;
        m_randomAmbientTimer = 0f;
        if (!SelectRandomAmbientClip(out AudioClip clip, out float fadeoutDuration) || !clip)
            return;
        var go = new GameObject("Random ambient");
        go.transform.SetParent(transform, false);
        go.AddComponent<AudioSource>();
        ZSFX sfx = go.AddComponent<ZSFX>();
        sfx.m_playOnAwake = false;
        sfx.m_audioClips = new[] { clip };
        sfx.Play();
        Destroy(go, clip.length + fadeoutDuration);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SelectRandomAmbientClip(out AudioClip clip, out float fadeoutDuration)
    {
        clip = null;
        fadeoutDuration = 0f;
        Player player = Player.m_localPlayer;
        if (!player || WorldGenerator.instance == null)
            return false;
        Heightmap.Biome biome = WorldGenerator.instance.GetBiome(player.transform.position);
        // Only one clip list per biome is used here; the game's BiomeAmbients also keeps separate
        // day and night clip lists.
        BiomeAmbients ambients = m_randomAmbients.Find(a => (a.m_biome & biome) != 0);
        if (ambients == null || ambients.m_randomAmbientClips.Count == 0)
            return false;
        clip = ambients.m_randomAmbientClips[UnityEngine.Random.Range(0, ambients.m_randomAmbientClips.Count)];
        fadeoutDuration = ambients.m_forceFadeout;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWindAmbience(float dt)
    {
        // The wind source gets no clip and is never started in this stub, so only its volume
        // moves, toward a fixed 0.5 whenever EnvMan exists; the game's AudioMan plays a wind loop
        // whose volume follows the current wind intensity.
        if (m_windLoopSource)
            m_windLoopSource.volume = Mathf.MoveTowards(m_windLoopSource.volume, EnvMan.instance ? 0.5f : 0f, dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateOceanAmbiance(float dt)
    {
        Player player = Player.m_localPlayer;
        bool ocean = player && WorldGenerator.instance != null &&
                     WorldGenerator.instance.GetBiome(player.transform.position) == Heightmap.Biome.Ocean;
        if (m_oceanAmbientSource)
            m_oceanAmbientSource.volume = Mathf.MoveTowards(m_oceanAmbientSource.volume, ocean ? 1f : 0f, dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateLavaAmbient(float dt)
    {
        m_ambientLavaLoops.RemoveAll(loop => !loop);
        Player player = Player.m_localPlayer;
        bool lava = player && WorldGenerator.instance != null &&
                    WorldGenerator.instance.GetBiome(player.transform.position) == Heightmap.Biome.AshLands;
        if (!lava)
            foreach (ZSFX loop in m_ambientLavaLoops)
                loop.Stop();
    }
}

public class MusicMan : MonoBehaviour
{
    [Serializable]
    public class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips = new AudioClip[0];
        public float m_volume = 1f;
        public float m_fadeInTime = 3f;
        public bool m_loop = true;
        public bool m_resume;
        public bool m_enabled = true;
        public bool m_ambientMusic;
        [NonSerialized] public float m_lastPlayedTime;
        [NonSerialized] public int m_savedPlaybackPos;
    }

    public static MusicMan instance;
    public static float m_masterMusicVolume = 1f;

    public AudioMixerGroup m_musicMixer;
    public List<NamedMusic> m_music = new List<NamedMusic>();
    public float m_currentMusicVolMax = 1f;
    private AudioSource m_musicSource;
    private NamedMusic m_currentMusic;
    private NamedMusic m_queuedMusic;
    private NamedMusic m_lastStartedMusic;
    private bool m_stopMusic;
    private float m_musicFadeTime = 3f;
    private string m_triggeredMusic = "";

    private void Awake()
    {
        instance = this;
        m_musicSource = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
        m_musicSource.volume = 0f;
        if (m_musicMixer)
            m_musicSource.outputAudioMixerGroup = m_musicMixer;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void Update()
    {
        UpdateCurrentMusic();
        UpdateMusic(Time.deltaTime);
    }

    public void TriggerMusic(string name) => m_triggeredMusic = name ?? "";

    // A triggered track starts at once; with nothing playing or queued, the current environment's music starts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCurrentMusic()
    {
        // Here only a triggered name or the current environment's m_music picks the track; the
        // game's MusicMan also chooses music for combat, locations and other situations.
        if (m_triggeredMusic != "")
        {
            string name = m_triggeredMusic;
            m_triggeredMusic = "";
            StartMusic(name);
            return;
        }
        EnvSetup env = EnvMan.instance ? EnvMan.instance.GetCurrentEnvironment() : null;
        if (env != null && env.m_music != "" && m_currentMusic == null && m_queuedMusic == null)
            StartMusic(env.m_music);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartMusic(string name)
    {
        NamedMusic music = m_music.Find(m => m.m_name == name);
        return music != null && StartMusic(music);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartMusic(NamedMusic music)
    {
        if (music == null || !music.m_enabled || music.m_clips == null || music.m_clips.Length == 0)
            return false;
        if (music == m_currentMusic && !m_stopMusic)
            return true;
        m_queuedMusic = music;
        m_stopMusic = false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopMusic()
    {
        m_queuedMusic = null;
        m_stopMusic = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMusic(float dt)
    {
        if (!m_musicSource)
            return;
        bool leaving = m_stopMusic || (m_queuedMusic != null && m_queuedMusic != m_currentMusic);
        if (leaving && m_musicSource.isPlaying && m_musicSource.volume > 0f)
        {
            m_musicSource.volume = Mathf.MoveTowards(m_musicSource.volume, 0f, m_musicFadeTime > 0f ? dt / m_musicFadeTime : 1f);
            return;
        }
        if (leaving)
        {
            if (m_currentMusic != null && m_currentMusic.m_resume)
                m_currentMusic.m_savedPlaybackPos = m_musicSource.timeSamples;
            m_musicSource.Stop();
            m_currentMusic = null;
            m_stopMusic = false;
        }
        if (m_queuedMusic != null)
        {
            NamedMusic music = m_queuedMusic;
            m_queuedMusic = null;
            m_musicSource.clip = music.m_clips[UnityEngine.Random.Range(0, music.m_clips.Length)];
            m_musicSource.loop = music.m_loop;
            m_musicSource.volume = 0f;
            m_musicSource.Play();
            if (music.m_resume)
                m_musicSource.timeSamples = music.m_savedPlaybackPos;
            music.m_lastPlayedTime = Time.time;
            m_musicFadeTime = music.m_fadeInTime;
            m_currentMusic = music;
            m_lastStartedMusic = music;
        }
        if (m_currentMusic == null)
            return;
        if (!m_musicSource.isPlaying && !m_currentMusic.m_loop)
        {
            m_currentMusic = null;
            return;
        }
        float target = m_currentMusic.m_volume * m_currentMusicVolMax * m_masterMusicVolume;
        m_musicSource.volume = Mathf.MoveTowards(m_musicSource.volume, target, m_musicFadeTime > 0f ? dt / m_musicFadeTime : 1f);
    }
}
