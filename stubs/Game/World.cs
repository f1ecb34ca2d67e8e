// Stand-in for the game's world queries: Vector2i, Heightmap (biomes), WorldGenerator, ZoneSystem (zones, ground height, water level, global keys, locations) and GlobalKeys.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + ", " + y + ")";
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
}

public enum GlobalKeys
{
    DeathSkillsReset
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = Meadows | Swamp | Mountain | BlackForest | Plains | AshLands | DeepNorth | Ocean | Mistlands
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public Biome m_biome = Biome.Meadows;
    public float m_width = 64f;

    private void OnEnable() => s_heightmaps.Add(this);

    private void OnDisable() => s_heightmaps.Remove(this);

    public bool IsPointInside(Vector3 point)
    {
        Vector3 center = transform.position;
        float half = m_width * 0.5f;
        return Mathf.Abs(point.x - center.x) <= half && Mathf.Abs(point.z - center.z) <= half;
    }

    /// <summary>
    /// The point is ignored and the whole tile reports its one m_biome; the game's heightmap varies
    /// the biome across the tile.
    /// </summary>
    public Biome GetBiome(Vector3 point) => m_biome;

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
            if (heightmap && heightmap.IsPointInside(point))
                return heightmap;
        return null;
    }

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap heightmap = FindHeightmap(point);
        return heightmap ? heightmap.GetBiome(point) : Biome.None;
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance { get; private set; }

    public Heightmap.Biome m_defaultBiome = Heightmap.Biome.Meadows;

    public static void Initialize() => instance = new WorldGenerator();

    /// <summary>
    /// The biome here comes from whichever enabled Heightmap covers the point, falling back to
    /// m_defaultBiome; the game's generator derives it from world coordinates and the world seed,
    /// without looking at scene objects.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 point)
    {
        Heightmap.Biome biome = Heightmap.FindBiome(point);
        return biome != Heightmap.Biome.None ? biome : m_defaultBiome;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;

    // The sea's surface: altitudes (as the spawn rows' limits) are measured above it.
    public float m_waterLevel = Floating.c_waterLevel;
    public Dictionary<string, Vector3> m_locationIcons = new Dictionary<string, Vector3>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake()
    {
        instance = this;
        if (WorldGenerator.instance == null)
            WorldGenerator.Initialize();
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public float GetGroundHeight(Vector3 p) => GetGroundHeight(p, out float height) ? height : 0f;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        int terrain = LayerMask.NameToLayer("terrain");
        bool found = false;
        height = 0f;
        float nearest = float.PositiveInfinity;
        foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(p.x, 10000f, p.z), Vector3.down, 20000f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            if ((hit.collider is TerrainCollider || hit.collider.gameObject.layer == terrain) && hit.distance < nearest)
            {
                nearest = hit.distance;
                height = hit.point.y;
                found = true;
            }
        return found;
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString().ToLowerInvariant());

    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key.ToString().ToLowerInvariant());

    public bool GetLocationIcon(string name, out Vector3 pos) => m_locationIcons.TryGetValue(name, out pos);
}
