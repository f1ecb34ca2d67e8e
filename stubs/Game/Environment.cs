// Stand-in for the game's weather and presentation scripts: EnvMan, EnvSetup, Thunder, Fireplace, ClutterSystem, InstanceRenderer and small effect behaviours.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public Color m_ambColorNight = Color.black;
    public Color m_fogColorNight = Color.black;
    public Color m_fogColorSunNight = Color.black;
    public float m_fogDensityNight = 0.01f;
    public Color m_sunColorNight = Color.black;
    public float m_lightIntensityNight = 1f;
    public float m_sunAngle = 60f;
    public float m_windMin;
    public float m_windMax = 1f;
    public AudioClip m_ambientLoop;
    public float m_ambientVol = 0.3f;
    // The name of the music MusicMan plays in this environment ("" for none).
    public string m_music = "";
    public GameObject m_envObject;
    public GameObject[] m_psystems = new GameObject[0];
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public Light m_dirLight;
    public MeshRenderer m_clouds;
    public MeshRenderer m_rainClouds;
    public MeshRenderer m_rainCloudsDownside;
    public float m_dayLengthSec = 1200f;
    public string m_debugEnv = "";
    private float m_dayFraction = 0.3f;
    private string m_forceEnv = "";
    private EnvSetup m_currentEnv;
    private GameObject m_currentEnvObject;
    private GameObject[] m_currentPSystems;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>
    /// The day advances on local frame time here, while the game derives it from the shared network
    /// time.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_dayLengthSec > 0f)
            m_dayFraction = (m_dayFraction + Time.deltaTime / m_dayLengthSec) % 1f;
    }

    /// <summary>
    /// Picks only the debug or forced environment, else keeps the current one or the first in the
    /// list; the game chooses by biome and weather over time.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        string wanted = m_debugEnv != "" ? m_debugEnv : m_forceEnv;
        EnvSetup env = wanted != "" ? GetEnv(wanted) : m_currentEnv ?? (m_environments.Count > 0 ? m_environments[0] : null);
        if (env != null && env != m_currentEnv)
            SetEnv(env);
    }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    private EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);

    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";

    public bool IsNight() => m_dayFraction < 0.25f || m_dayFraction > 0.75f;

    public void SkipToMorning() => m_dayFraction = 0.26f;

    private void SetEnv(EnvSetup env)
    {
        m_currentEnv = env;
        if (m_currentEnvObject)
            Destroy(m_currentEnvObject);
        if (m_currentPSystems != null)
            foreach (GameObject system in m_currentPSystems)
                if (system)
                    Destroy(system);
        m_currentEnvObject = env.m_envObject ? Instantiate(env.m_envObject, transform) : null;
        m_currentPSystems = new GameObject[env.m_psystems.Length];
        for (int i = 0; i < env.m_psystems.Length; i++)
            m_currentPSystems[i] = env.m_psystems[i] ? Instantiate(env.m_psystems[i], transform) : null;
        if (AudioMan.instance)
        {
            if (env.m_ambientLoop)
                AudioMan.instance.QueueAmbientLoop(env.m_ambientLoop, env.m_ambientVol);
            else
                AudioMan.instance.StopAmbientLoop();
        }
    }
}

public class Thunder : MonoBehaviour
{
    public float m_intervalMin = 10f;
    public float m_intervalMax = 30f;
    public GameObject m_thunderEffect;
    private float m_timer;

    private void Start() => m_timer = UnityEngine.Random.Range(m_intervalMin, m_intervalMax);

    private void Update()
    {
        m_timer -= Time.deltaTime;
        if (m_timer > 0f)
            return;
        m_timer = UnityEngine.Random.Range(m_intervalMin, m_intervalMax);
        DoThunder();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoThunder()
    {
        if (m_thunderEffect)
            Instantiate(m_thunderEffect, transform.position, Quaternion.identity);
    }
}

public class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
}

/// <summary>
/// Only lists clutter and places none, unlike the game's system, which scatters grass and other
/// clutter around the player.
/// </summary>
public class ClutterSystem : MonoBehaviour
{
    [Serializable]
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
    }

    public static ClutterSystem instance;
    public List<Clutter> m_clutter = new List<Clutter>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }
}

public class InstanceRenderer : MonoBehaviour
{
    public Mesh m_mesh;
    public Material m_material;
    public Vector3 m_scale = Vector3.one;
}

public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f;
    public float m_flickerSpeed = 10f;
    private Light m_light;
    private float m_baseIntensity;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light)
            m_baseIntensity = m_light.intensity;
    }

    private void Update()
    {
        if (m_light)
            m_light.intensity = m_baseIntensity * (1f + m_flickerIntensity * Mathf.Sin(Time.time * m_flickerSpeed));
    }
}

/// <summary>
/// Empty here, so the object keeps its own rotation; the game's Billboard turns it toward the
/// camera.
/// </summary>
public class Billboard : MonoBehaviour
{
}

public class EffectFade : MonoBehaviour
{
}

public class CamShaker : MonoBehaviour
{
}

public class LineConnect : MonoBehaviour
{
}

public class Vegvisir : MonoBehaviour
{
}
