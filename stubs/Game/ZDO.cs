// Stand-in for the game's ZDO, ZDOMan and ZDOVars: network objects with typed values, owner and revisions, and the manager that creates, finds and destroys them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }
    public uint DataRevision { get; set; }
    public uint OwnerRevision { get; set; }

    internal bool m_valid = true;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    /// <summary>
    /// Values are kept on the object in one dictionary per value type; the game keeps them in
    /// shared tables outside the ZDO.
    /// </summary>
    private readonly Dictionary<int, int> m_ints = new();
    private readonly Dictionary<int, long> m_longs = new();
    private readonly Dictionary<int, float> m_floats = new();
    private readonly Dictionary<int, string> m_strings = new();
    private readonly Dictionary<int, Vector3> m_vec3s = new();
    private readonly Dictionary<int, Quaternion> m_quats = new();
    private readonly Dictionary<int, byte[]> m_bytes = new();

    internal ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool IsValid() => m_valid;
    public override string ToString() => m_uid.ToString();

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();
    internal void SetOwnerInternal(long uid) => m_owner = uid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    public int GetPrefab() => m_prefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab) return;
        m_prefab = prefab;
        DataRevision++;
    }

    public void SetType(ObjectType type) => Type = type;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        DataRevision++;
    }

    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot)
    {
        if (m_rotation == rot) return;
        m_rotation = rot;
        DataRevision++;
    }

    private void Put<T>(Dictionary<int, T> store, int hash, T value)
    {
        if (store.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        store[hash] = value;
        DataRevision++;
    }

    private static T Take<T>(Dictionary<int, T> store, int hash, T defaultValue) =>
        store.TryGetValue(hash, out T value) ? value : defaultValue;

    public void Set(string name, int value) => Put(m_ints, name.GetStableHashCode(), value);
    public void Set(int hash, int value) => Put(m_ints, hash, value);
    public void Set(string name, bool value) => Put(m_ints, name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(string name, long value) => Put(m_longs, name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(string name, float value) => Put(m_floats, name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(string name, string value) => Put(m_strings, name.GetStableHashCode(), value ?? "");
    public void Set(int hash, string value) => Put(m_strings, hash, value ?? "");
    public void Set(string name, Vector3 value) => Put(m_vec3s, name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => Put(m_vec3s, hash, value);
    public void Set(string name, Quaternion value) => Put(m_quats, name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value) => Put(m_quats, hash, value);
    public void Set(string name, byte[] value) => Put(m_bytes, name.GetStableHashCode(), value ?? Array.Empty<byte>());
    public void Set(int hash, byte[] value) => Put(m_bytes, hash, value ?? Array.Empty<byte>());

    public int GetInt(string name, int defaultValue = 0) => Take(m_ints, name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Take(m_ints, hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetInt(name, defaultValue ? 1 : 0) != 0;
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public long GetLong(string name, long defaultValue = 0L) => Take(m_longs, name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Take(m_longs, hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Take(m_floats, name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Take(m_floats, hash, defaultValue);
    public bool GetFloat(int hash, out float value) => m_floats.TryGetValue(hash, out value);
    public string GetString(string name, string defaultValue = "") => Take(m_strings, name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Take(m_strings, hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Take(m_vec3s, name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Take(m_vec3s, hash, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => Take(m_quats, name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Take(m_quats, hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Take(m_bytes, name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Take(m_bytes, hash, defaultValue);

    // The owner is connection state and stays out; everything else round-trips.
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(Persistent);
        pkg.Write(Distant);
        pkg.Write((int)Type);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        WriteStore(pkg, m_ints, pkg.Write);
        WriteStore(pkg, m_longs, pkg.Write);
        WriteStore(pkg, m_floats, pkg.Write);
        WriteStore(pkg, m_strings, pkg.Write);
        WriteStore(pkg, m_vec3s, pkg.Write);
        WriteStore(pkg, m_quats, pkg.Write);
        WriteStore(pkg, m_bytes, pkg.Write);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        Persistent = pkg.ReadBool();
        Distant = pkg.ReadBool();
        Type = (ObjectType)pkg.ReadInt();
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        ReadStore(pkg, m_ints, pkg.ReadInt);
        ReadStore(pkg, m_longs, pkg.ReadLong);
        ReadStore(pkg, m_floats, pkg.ReadSingle);
        ReadStore(pkg, m_strings, pkg.ReadString);
        ReadStore(pkg, m_vec3s, pkg.ReadVector3);
        ReadStore(pkg, m_quats, pkg.ReadQuaternion);
        ReadStore(pkg, m_bytes, pkg.ReadByteArray);
        DataRevision++;
    }

    private static void WriteStore<T>(ZPackage pkg, Dictionary<int, T> store, Action<T> write)
    {
        pkg.Write(store.Count);
        foreach (var pair in store)
        {
            pkg.Write(pair.Key);
            write(pair.Value);
        }
    }

    private static void ReadStore<T>(ZPackage pkg, Dictionary<int, T> store, Func<T> read)
    {
        store.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            int key = pkg.ReadInt();
            store[key] = read();
        }
    }
}

public class ZDOMan
{
    // The area FindSectorObjects searches: `area` zones around the sector, and `distantArea` more for distant objects.
    public readonly struct SectorArea
    {
        public readonly int Area;
        public readonly int DistantArea;
        public readonly bool DistantOnly;
        public SectorArea(int area, int distantArea, bool distantOnly)
        {
            Area = area;
            DistantArea = distantArea;
            DistantOnly = distantOnly;
        }
    }

    public static ZDOMan instance { get; internal set; }

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private readonly long m_sessionID;
    private uint m_nextUid = 1u;

    internal ZDOMan(long sessionID) => m_sessionID = sessionID;

    internal static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;
    internal IEnumerable<ZDO> AllObjects() => m_objectsByID.Values;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id;
        do id = new ZDOID(m_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id));
        return CreateNewZDO(id, position, prefabHash);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash)
    {
        if (m_objectsByID.ContainsKey(uid)) throw new InvalidOperationException("ZDO " + uid + " already exists");
        var zdo = new ZDO(uid, position);
        zdo.SetOwnerInternal(m_sessionID);
        if (prefabHash != 0) zdo.SetPrefab(prefabHash);
        m_objectsByID.Add(uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    // Only the owner may destroy; the destruction is handled at once, as the server would on receiving it.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        HandleDestroyedZDO(zdo.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid)
    {
        ZDO zdo = GetZDO(uid);
        if (zdo == null) return;
        m_objectsByID.Remove(uid);
        zdo.m_valid = false;
        if (ZNetScene.instance) ZNetScene.instance.RemoveDestroyed(zdo);
    }

    // Every ZDO lives in this process, so there is nothing to send or request.
    public void ForceSendZDO(ZDOID id) { }
    public void ForceSendZDO(long peerID, ZDOID id) { }
    public void RequestZDO(ZDOID id) { }

    /// <summary>
    /// Every object is scanned and tested by the larger of its x and y zone distances, instead of
    /// being read from per-sector lists. For example, with Area 2 and DistantArea 1, an object
    /// flagged Distant that lies 3 zones away is added, but an object 3 zones away without that
    /// flag is not.
    /// </summary>
    public void FindSectorObjects(Vector2i sector, SectorArea area, List<ZDO> sectorObjects)
    {
        int reach = area.Area + area.DistantArea;
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
            int d = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            bool near = d <= area.Area && !area.DistantOnly;
            bool far = zdo.Distant && d <= reach;
            if (near || far) sectorObjects.Add(zdo);
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_pvp = "pvp".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_aggravated = "aggravated".GetStableHashCode();
    public static readonly int s_eventCreature = "eventCreature".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_itemData = "itemData".GetStableHashCode();
    public static readonly int s_leftItem = "leftItem".GetStableHashCode();
    public static readonly int s_rightItem = "rightItem".GetStableHashCode();
    public static readonly int s_lookTarget = "lookTarget".GetStableHashCode();
    public static readonly int s_dodgeinv = "dodgeinv".GetStableHashCode();
    public static readonly int s_velHash = "vel".GetStableHashCode();
    public static readonly int s_bodyVelHash = "body_vel".GetStableHashCode();
    public static readonly int s_bodyAVelHash = "body_avel".GetStableHashCode();
}
