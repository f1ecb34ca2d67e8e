/*
 * Registers a networked, persistent room prefab that carries DreamRoom and DreamContentView, once
 * vanilla prefabs become available. The prefab is built from an empty prefab with its collider,
 * renderer and mesh filter removed, so only the added components remain. The handler unsubscribes
 * itself after its first run, whether it succeeded or not. The builder also creates the room and
 * arena catalogs and disposes them with itself.
 */
using System;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ElbeTec.Dreams;

internal sealed class DreamDungeonBuilder : IDisposable
{
    private readonly ManualLogSource log;
    private readonly DreamRoomCatalog catalog;
    private readonly DreamArenaCatalog arenaCatalog;
    internal DreamDungeonBuilder(ManualLogSource log)
    {
        this.log = log;
        catalog = new DreamRoomCatalog(log);
        arenaCatalog = new DreamArenaCatalog();
        PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    private void Register()
    {
        try
        {
            var root = PrefabManager.Instance.CreateEmptyPrefab("TorrorexUS_DreamRoom", true);
            UnityEngine.Object.DestroyImmediate(root.GetComponent<Collider>());
            UnityEngine.Object.DestroyImmediate(root.GetComponent<Renderer>());
            UnityEngine.Object.DestroyImmediate(root.GetComponent<MeshFilter>());
            var view = root.GetComponent<ZNetView>();
            view.m_persistent = true; view.m_type = ZDO.ObjectType.Solid;
            root.AddComponent<DreamRoom>();
            root.AddComponent<DreamContentView>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(root, false));
            log.LogInfo("[DreamFloor] Registered procedural floor root.");
        }
        catch (Exception e) { log.LogError("[DreamFloor] Root registration failed: " + e); }
        finally { PrefabManager.OnVanillaPrefabsAvailable -= Register; }
    }
    public void Dispose()
    {
        // Also unsubscribes here in case the event never fired before disposal.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        catalog.Dispose();
        arenaCatalog.Dispose();
    }
}
