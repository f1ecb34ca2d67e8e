// Stand-in for the game's dungeon room data: DungeonDB (rooms from the soft-referenced asset registry), Room, RoomConnection and RandomSpawn.
using System;
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

public class DungeonDB : MonoBehaviour
{
    public class RoomData
    {
        public SoftReference<GameObject> m_prefab;
        public Room.Theme m_theme;
    }

    public static DungeonDB instance;
    private readonly List<RoomData> m_rooms = new List<RoomData>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public static List<RoomData> GetRooms()
    {
        if (!instance)
            return new List<RoomData>();
        if (instance.m_rooms.Count == 0)
            instance.CollectRooms();
        return instance.m_rooms;
    }

    private void CollectRooms()
    {
        foreach (KeyValuePair<AssetID, UnityEngine.Object> asset in AssetRegistry.All)
            if (asset.Value is GameObject prefab && prefab.GetComponent<Room>() is Room room && room)
                m_rooms.Add(new RoomData { m_prefab = new SoftReference<GameObject>(asset.Key), m_theme = room.m_theme });
    }
}

public class Room : MonoBehaviour
{
    [Flags]
    public enum Theme
    {
        None = 0,
        Crypt = 1,
        SunkenCrypt = 2,
        Cave = 4,
        ForestCrypt = 8
    }

    public Vector3Int m_size = new Vector3Int(8, 4, 8);
    public Theme m_theme = Theme.Crypt;
    public bool m_entrance;
    public bool m_endCap;

    public RoomConnection[] GetConnections() => GetComponentsInChildren<RoomConnection>(true);
}

public class RoomConnection : MonoBehaviour
{
    public string m_type = "";
    public bool m_entrance;
}

/// <summary>
/// Only holds settings: nothing here rolls m_chanceToSpawn or toggles m_OffObject, which the game's
/// RandomSpawn does when the object is placed.
/// </summary>
public class RandomSpawn : MonoBehaviour
{
    public GameObject m_OffObject;
    public float m_chanceToSpawn = 50f;
    public Room.Theme m_dungeonRequireTheme;
    public Heightmap.Biome m_requireBiome;
    public bool m_notInLava;
    public float m_minElevation = -10000f;
    public float m_maxElevation = 10000f;
}
