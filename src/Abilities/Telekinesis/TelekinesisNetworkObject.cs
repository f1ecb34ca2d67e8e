using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis;

/// <summary>
/// Reads telekinesis objects through the network: the loaded instance of a ZDO as a target
/// adapter, its prefab, extent, mass and item data, and the one authorized way to change owner.
/// </summary>
internal static class TelekinesisNetworkObject
{
    private static readonly Dictionary<ZDOID, TelekinesisTargetAdapter> instances =
        new Dictionary<ZDOID, TelekinesisTargetAdapter>();
    private static readonly Dictionary<int, float> radii = new Dictionary<int, float>();

    /// <summary>
    /// The loaded object as TelekinesisTargets resolves it, or null when it is not loaded or not
    /// a telekinesis target. An adapter is kept while its body and view still hold this ZDO.
    /// </summary>
    internal static TelekinesisTargetAdapter Instance(ZDOID id)
    {
        if (id == ZDOID.None || !ZNetScene.instance) return null;
        if (instances.TryGetValue(id, out TelekinesisTargetAdapter cached) && cached.Body && cached.View &&
            cached.View.IsValid() && cached.View.GetZDO().m_uid == id) return cached;
        instances.Remove(id);
        GameObject loaded = ZNetScene.instance.FindInstance(id);
        Rigidbody body = loaded ? loaded.GetComponent<Rigidbody>() : null;
        TelekinesisTargetAdapter adapter = body ? TelekinesisTargets.Resolve(body) : null;
        if (adapter != null && adapter.View && adapter.View.IsValid() && adapter.View.GetZDO().m_uid == id)
            instances[id] = adapter;
        return adapter;
    }

    internal static GameObject Prefab(ZDO zdo)
    {
        return zdo != null && ZNetScene.instance ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
    }

    /// <summary>
    /// A prefab can be held when it is no character, has one non-kinematic body whose position
    /// and rotation are synced, and TelekinesisTargets resolves it: an item, a log, a ship, a cart
    /// or a registered adapter.
    /// </summary>
    internal static bool Supported(GameObject prefab)
    {
        if (!prefab || prefab.GetComponent<Character>() || !prefab.GetComponent<ZNetView>()) return false;
        Rigidbody body = prefab.GetComponent<Rigidbody>();
        ZSyncTransform sync = prefab.GetComponent<ZSyncTransform>();
        if (!body || body.isKinematic || !sync || !sync.m_syncPosition || !sync.m_syncRotation) return false;
        return TelekinesisTargets.Resolve(body) != null;
    }

    /// <summary>
    /// How far the solid colliders reach from the object's root, which is where its ZDO position
    /// lies. Each collider counts as a sphere around its centre: half the box diagonal, the sphere
    /// radius, half the capsule length or the convex mesh extents, scaled by the largest axis.
    /// </summary>
    internal static float Radius(GameObject prefab)
    {
        if (!prefab) return 0f;
        if (radii.TryGetValue(prefab.GetInstanceID(), out float cached)) return cached;
        float radius = 0f;
        foreach (Collider collider in prefab.GetComponentsInChildren<Collider>())
        {
            if (collider.isTrigger) continue;
            Vector3 center;
            float reach;
            if (collider is BoxCollider box) { center = box.center; reach = box.size.magnitude * 0.5f; }
            else if (collider is SphereCollider sphere) { center = sphere.center; reach = sphere.radius; }
            else if (collider is CapsuleCollider capsule) { center = capsule.center; reach = Mathf.Max(capsule.height * 0.5f, capsule.radius); }
            else if (collider is MeshCollider mesh && mesh.convex && mesh.sharedMesh) { center = mesh.sharedMesh.bounds.center; reach = mesh.sharedMesh.bounds.extents.magnitude; }
            else continue;
            Vector3 scale = collider.transform.lossyScale;
            reach *= Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            radius = Mathf.Max(radius,
                Vector3.Distance(collider.transform.TransformPoint(center), prefab.transform.position) + reach);
        }
        radii[prefab.GetInstanceID()] = radius;
        return radius;
    }

    /// <summary>
    /// Item masses come from the ZDO's item data: the larger of body mass and item weight. Other
    /// objects use the loaded instance's effective mass, which counts cargo and passengers, and
    /// the prefab's body mass when none is loaded. 0 means no mass is known.
    /// </summary>
    internal static float Mass(ZDO zdo, TelekinesisConfig config)
    {
        GameObject prefab = Prefab(zdo);
        Rigidbody body = prefab ? prefab.GetComponent<Rigidbody>() : null;
        if (!body) return 0f;
        if (prefab.GetComponent<ItemDrop>())
        {
            ItemDrop.ItemData item = Item(zdo);
            return item == null ? 0f : Mathf.Max(body.mass, item.GetWeight(-1));
        }
        TelekinesisTargetAdapter loaded = Instance(zdo.m_uid);
        return loaded != null
            ? loaded.EffectiveMass(config.CargoMassMultiplier.Value, config.PassengerMassMultiplier.Value)
            : body.mass;
    }

    /// <summary>
    /// A fresh copy of the item as the ZDO stores it, or null when the prefab is no item.
    /// </summary>
    internal static ItemDrop.ItemData Item(ZDO zdo)
    {
        GameObject prefab = Prefab(zdo);
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop || drop.m_itemData == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        ItemDrop.LoadFromZDO(item, zdo);
        return item;
    }

    /// <summary>
    /// Writes the loaded item's live data into its ZDO and returns the saved item data. Objects
    /// that are no loaded item give no bytes.
    /// </summary>
    internal static byte[] SaveLoadedItem(ZDO zdo)
    {
        GameObject loaded = zdo != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
        ItemDrop item = loaded ? loaded.GetComponent<ItemDrop>() : null;
        if (!item) return Array.Empty<byte>();
        ItemDrop.SaveToZDO(item.m_itemData, zdo);
        return zdo.GetByteArray(ZDOVars.s_itemData, Array.Empty<byte>());
    }

    /// <summary>
    /// The only owner change the ZDO.SetOwner lock lets through while a lease holds the object.
    /// The change is sent at once.
    /// </summary>
    internal static void SetOwner(ZDO zdo, long owner)
    {
        bool previous = TelekinesisNetworkManager.ChangingOwner;
        TelekinesisNetworkManager.ChangingOwner = true;
        try { zdo.SetOwner(owner); }
        finally { TelekinesisNetworkManager.ChangingOwner = previous; }
        ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
    }

    internal static void Clear()
    {
        instances.Clear();
        radii.Clear();
    }
}
