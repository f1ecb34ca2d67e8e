// Stand-in for the game's natural creature spawning: SpawnSystem with its SpawnData rows and SpawnSystemList holders.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        /// <summary>
        /// The stub never reads m_spawnRadiusMin, m_spawnRadiusMax, m_minTilt, m_maxTilt,
        /// m_minLevel or m_maxLevel. Points are picked anywhere within m_spawnRadius with no slope
        /// check, and creatures keep their prefab's level. The game uses these fields for
        /// placement, terrain tilt and creature level.
        /// </summary>
        public float m_spawnRadiusMin;
        public float m_spawnRadiusMax;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTilt;
        public float m_maxTilt = 35f;
        public bool m_huntPlayer;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public float m_updateInterval = 4f;
    public float m_spawnRadius = 50f;
    private readonly Dictionary<SpawnData, DateTime> m_lastSpawn = new Dictionary<SpawnData, DateTime>();
    private readonly List<ZDO> m_nearby = new List<ZDO>();
    private ZNetView m_nview;
    private float m_timer;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval)
            return;
        m_timer = 0f;
        if (m_nview && (!m_nview.IsValid() || !m_nview.IsOwner()))
            return;
        DateTime now = ZNet.instance ? ZNet.instance.GetTime() : DateTime.Now;
        foreach (SpawnSystemList list in m_spawnLists)
            if (list)
                UpdateSpawnList(list.m_spawners, now, false, "b_");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners, string salt)
    {
        CollectNearby();
        bool night = EnvMan.instance && EnvMan.instance.IsNight();
        foreach (SpawnData critter in spawners)
        {
            if (!critter.m_enabled || (night ? !critter.m_spawnAtNight : !critter.m_spawnAtDay))
                continue;
            if (m_lastSpawn.TryGetValue(critter, out DateTime last) && (currentTime - last).TotalSeconds < critter.m_spawnInterval)
                continue;
            m_lastSpawn[critter] = currentTime;
            if (GetNrOfZDOInstances(critter.m_prefab, m_nearby, eventSpawners) >= critter.m_maxSpawned)
                continue;
            if (UnityEngine.Random.value * 100f > critter.m_spawnChance)
                continue;
            if (!FindSpawnPoint(critter, out Vector3 point))
                continue;
            if (critter.m_spawnDistance > 0f && HaveInstanceInRange(critter.m_prefab, point, critter.m_spawnDistance))
                continue;
            int group = UnityEngine.Random.Range(critter.m_groupSizeMin, critter.m_groupSizeMax + 1);
            for (int i = 0; i < group; i++)
            {
                Vector3 spot = i == 0 ? point : point + RandomOffset(critter.m_groupRadius);
                if (ZoneSystem.instance)
                    spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                Spawn(critter, spot, eventSpawners);
            }
        }
    }

    /// <summary>
    /// Gathers ZDOs only from loaded scene objects within twice m_spawnRadius. The game's spawner
    /// collects them from the surrounding zone sectors through the ZDO manager.
    /// </summary>
    private void CollectNearby()
    {
        m_nearby.Clear();
        foreach (ZNetView view in FindObjectsByType<ZNetView>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            if (view && view.IsValid() && Vector3.Distance(view.transform.position, transform.position) <= m_spawnRadius * 2f)
                m_nearby.Add(view.GetZDO());
    }

    private static Vector3 RandomOffset(float radius)
    {
        float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        float distance = radius * Mathf.Sqrt(UnityEngine.Random.value);
        return new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
    }

    private bool FindSpawnPoint(SpawnData critter, out Vector3 point)
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            point = transform.position + RandomOffset(m_spawnRadius);
            if (ZoneSystem.instance)
                point.y = ZoneSystem.instance.GetGroundHeight(point);
            // Altitude is the height above the water level.
            float altitude = point.y - (ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : Floating.c_waterLevel);
            if (altitude < critter.m_minAltitude || altitude > critter.m_maxAltitude)
                continue;
            if (WorldGenerator.instance != null && (WorldGenerator.instance.GetBiome(point) & critter.m_biome) == 0)
                continue;
            return true;
        }
        point = Vector3.zero;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        GameObject spawned = UnityEngine.Object.Instantiate(critter.m_prefab, spawnPoint, rotation);
        BaseAI ai = spawned.GetComponent<BaseAI>();
        if (ai is MonsterAI monster && critter.m_huntPlayer)
            monster.SetHuntPlayer(true);
        ZNetView view = spawned.GetComponent<ZNetView>();
        if (eventSpawner && view && view.IsValid())
            view.GetZDO().Set(ZDOVars.s_eventCreature, true);
    }

    public static int GetNrOfZDOInstances(GameObject prefab, List<ZDO> zdos, bool eventsOnly)
    {
        if (!prefab)
            return 0;
        int hash = prefab.name.GetStableHashCode();
        int count = 0;
        foreach (ZDO zdo in zdos)
            if (zdo != null && zdo.GetPrefab() == hash && (!eventsOnly || zdo.GetBool(ZDOVars.s_eventCreature)))
                count++;
        return count;
    }

    private static bool HaveInstanceInRange(GameObject prefab, Vector3 centerPoint, float minDistance)
    {
        if (!prefab)
            return false;
        foreach (BaseAI ai in BaseAI.BaseAIInstances)
            if (ai && Utils.GetPrefabName(ai.gameObject) == prefab.name && Utils.DistanceXZ(ai.transform.position, centerPoint) < minDistance)
                return true;
        return false;
    }
}
