// Stand-in for the game's ZNet, ZNetPeer and ZRoutedRpc: one process is both the server and the local client; RPCs loop back to the local handlers.
// Host start: `ZNet.StartLocalServer(hostGameObject)` adds ZNet (which creates ZDOMan and ZRoutedRpc) and ZNetScene to the host object;
// the host then puts its prefabs into `ZNetScene.instance.m_prefabs` (or calls AddPrefab). Destroying the host object ends the session.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    private static readonly DateTime s_epoch = new DateTime(1, 1, 1).AddHours(1);
    private readonly List<ZNetPeer> m_peers = new();
    private long m_worldUID;

    public static ZNet StartLocalServer(GameObject host)
    {
        if (!host.GetComponent<ZNet>()) host.AddComponent<ZNet>();
        if (!host.GetComponent<ZNetScene>()) host.AddComponent<ZNetScene>();
        return instance;
    }

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan(System.Random.Shared.NextInt64(1L, long.MaxValue));
        ZRoutedRpc.instance = new ZRoutedRpc();
        m_worldUID = "StandInWorld".GetStableHashCode() & 0x7fffffffL;
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public bool IsAdmin(long uid) => uid == GetUID();
    public long GetWorldUID() => m_worldUID;
    public DateTime GetTime() => s_epoch + TimeSpan.FromTicks((long)(Time.time * (double)TimeSpan.TicksPerSecond));

    public ZDOID LocalPlayerCharacterID => Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None;

    // No other peer joins this process: the local host is not one of its own peers.
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => IsServer() ? null : m_peers.Find(p => p.m_server);
}

public class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
    public ZDOID m_characterID;
    public bool m_server;
    public bool IsReady() => true;
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance { get; internal set; }

    private readonly Dictionary<int, RoutedMethodBase> m_functions = new();

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V>(f);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetUID(), ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    // Delivered at once to the handlers of this process (it is the server and the only peer);
    // the arguments are serialised and read back, so a handler gets a copy as over the wire.
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        long self = GetUID();
        if (targetPeerID != Everybody && targetPeerID != self) return;
        var pkg = new ZPackage();
        RpcArgs.Write(pkg, parameters);
        var args = new ZPackage(pkg.GetArray());
        int hash = methodName.GetStableHashCode();
        try
        {
            if (targetZDO.IsNone())
            {
                if (m_functions.TryGetValue(hash, out RoutedMethodBase method)) method.Invoke(self, args);
            }
            else
            {
                ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindView(targetZDO) : null;
                if (view) view.HandleRoutedRPC(self, hash, args);
            }
        }
        catch (Exception e)
        {
            // A receiver's failure does not reach the sender over the network; it is logged.
            Debug.LogError("RPC " + methodName + " failed: " + e);
        }
    }

    private static long GetUID() => ZNet.GetUID();
}
