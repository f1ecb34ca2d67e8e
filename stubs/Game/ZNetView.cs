// Stand-in for the game's ZNetView, ZNetScene and ZSyncTransform: game objects bound to ZDOs, their RPCs, and the scene that creates and removes them around the local player.
// Prefabs go into ZNetScene.m_prefabs (or m_namedPrefabs, or through AddPrefab); build them inactive or while ZNetView.m_forceDisableInit is set, so they get no ZDO of their own.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    internal static bool m_useInitZDO;
    internal static ZDO m_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    internal ZDO m_zdo;
    private Dictionary<int, RoutedMethodBase> m_functions = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        // A clone starts with its own handler table and no ZDO of the original.
        m_functions = new Dictionary<int, RoutedMethodBase>(m_functions);
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            m_useInitZDO = false;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
            if (!m_zdo.HasOwner()) m_zdo.SetOwner(ZNet.GetUID());
        }
        else
        {
            int prefab = Utils.GetPrefabName(gameObject).GetStableHashCode();
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab);
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    internal void ResetZDO() => m_zdo = null;

    public void ClaimOwnership()
    {
        if (IsValid() && !m_zdo.IsOwner()) m_zdo.SetOwner(ZNet.GetUID());
    }

    // Destroys the object and, when owned, its ZDO.
    public void Destroy()
    {
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V>(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    // Without a target the call goes to the object's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, int methodHash, ZPackage args)
    {
        if (m_functions.TryGetValue(methodHash, out RoutedMethodBase method)) method.Invoke(sender, args);
    }
}

public class ZNetScene : MonoBehaviour
{
    private const int ActiveArea = 2;

    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new();
    public Dictionary<int, GameObject> m_namedPrefabs = new();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new();
    private readonly HashSet<ZDO> m_failed = new();
    private readonly List<ZDO> m_tempNear = new();
    private readonly List<ZDO> m_tempDistant = new();
    private int m_failedAtPrefabCount;

    private void Awake()
    {
        instance = this;
        m_prefabs = new List<GameObject>(m_prefabs);
        m_namedPrefabs = new Dictionary<int, GameObject>(m_namedPrefabs);
        foreach (GameObject prefab in m_prefabs)
            if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Looks in m_namedPrefabs first, then in m_prefabs by name (the host may add prefabs at any time).
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject found) && found) return found;
        foreach (GameObject prefab in m_prefabs)
        {
            if (!prefab || prefab.name.GetStableHashCode() != hash) continue;
            m_namedPrefabs[hash] = prefab;
            return prefab;
        }
        return null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindView(id);
        return view ? view.gameObject : null;
    }

    internal ZNetView FindView(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;
    }

    // Removes the object now and destroys its ZDO when this peer owns it.
    public void Destroy(GameObject go)
    {
        if (!go) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>
    /// This version only measures the zone distance from the player; the game's version also waits
    /// until the zone and the objects in it have been loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => InActiveArea(point);
    public bool OutsideActiveArea(Vector3 point) => !InActiveArea(point);

    // The active area lies around the local player; before there is one, every area counts as active.
    private static bool InActiveArea(Vector3 point)
    {
        Player player = Player.m_localPlayer;
        if (!player) return true;
        Vector2i zone = ZoneSystem.GetZone(point), center = ZoneSystem.GetZone(player.transform.position);
        return Math.Max(Math.Abs(zone.x - center.x), Math.Abs(zone.y - center.y)) <= ActiveArea;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && current == view) m_instances.Remove(zdo);
    }

    internal void RemoveDestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (!view) return;
        view.ResetZDO();
        UnityEngine.Object.Destroy(view.gameObject);
    }

    // Each frame: objects come into being for ZDOs in the active area and go away outside it or when their ZDO is destroyed.
    private void Update()
    {
        if (ZDOMan.instance == null) return;
        int prefabCount = m_prefabs.Count + m_namedPrefabs.Count;
        if (prefabCount != m_failedAtPrefabCount) { m_failed.Clear(); m_failedAtPrefabCount = prefabCount; }
        m_tempNear.Clear();
        // m_tempDistant is never filled, so an object outside the active area is removed even when
        // its ZDO is marked distant, whereas the game also keeps distant objects in a wider ring
        // around the player.
        m_tempDistant.Clear();
        foreach (ZDO zdo in ZDOMan.instance.AllObjects())
            if (InActiveArea(zdo.GetPosition())) m_tempNear.Add(zdo);
        CreateObjects(m_tempNear);
        RemoveObjects(m_tempNear, m_tempDistant);
    }

    private void CreateObjects(List<ZDO> currentNearObjects)
    {
        foreach (ZDO zdo in currentNearObjects)
            if (zdo.IsValid() && !m_instances.ContainsKey(zdo) && !m_failed.Contains(zdo)) CreateObject(zdo);
    }

    private void CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab || !prefab.GetComponent<ZNetView>()) { m_failed.Add(zdo); return; }
        GameObject go;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        try { go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_useInitZDO = false; ZNetView.m_initZDO = null; }
        if (m_instances.ContainsKey(zdo)) return;
        Debug.LogWarning("ZNetScene: " + prefab.name + " did not take its ZDO " + zdo.m_uid);
        m_failed.Add(zdo);
        UnityEngine.Object.Destroy(go);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects);
        keep.UnionWith(currentDistantObjects);
        var prefabs = new HashSet<GameObject>(m_prefabs);
        prefabs.UnionWith(m_namedPrefabs.Values);
        foreach (var pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            ZDO zdo = pair.Key;
            ZNetView view = pair.Value;
            if (!view) { m_instances.Remove(zdo); continue; }
            if (prefabs.Contains(view.gameObject))
            {
                // A prefab that woke while the network ran is no world object: it drops its ZDO.
                m_instances.Remove(zdo);
                view.ResetZDO();
                ZDOMan.instance?.DestroyZDO(zdo);
                continue;
            }
            if (zdo.IsValid() && keep.Contains(zdo)) continue;
            m_instances.Remove(zdo);
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
        }
        m_failed.RemoveWhere(z => !z.IsValid());
    }
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;

    private ZNetView m_nview;
    private Rigidbody m_body;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    // The owner writes the transform to the ZDO; other peers follow it.
    private void LateUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) { SyncNow(); return; }
        ZDO zdo = m_nview.GetZDO();
        // Other peers snap straight to the stored position and rotation each frame, while the
        // game's ZSyncTransform smooths its movement toward them.
        if (m_syncPosition) transform.position = zdo.GetPosition();
        if (m_syncRotation) transform.rotation = zdo.GetRotation();
    }

    public void SyncNow()
    {
        if (!m_nview) m_nview = GetComponent<ZNetView>();
        if (!m_body) m_body = GetComponent<Rigidbody>();
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition)
        {
            zdo.SetPosition(transform.position);
            if (m_body)
            {
                zdo.Set(ZDOVars.s_velHash, m_body.linearVelocity);
                zdo.Set(ZDOVars.s_bodyVelHash, m_body.linearVelocity);
                zdo.Set(ZDOVars.s_bodyAVelHash, m_body.angularVelocity);
            }
        }
        if (m_syncRotation) zdo.SetRotation(transform.rotation);
    }
}
