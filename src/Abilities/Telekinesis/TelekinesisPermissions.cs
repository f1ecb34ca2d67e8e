using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis;

/// <summary>
/// Build permission for moving and hitting with telekinesis. Wards are read from their ZDOs, not
/// from loaded instances, so the host can judge remote players far from itself. A ward blocks a
/// player who is neither its creator nor on its permitted list, while it is enabled.
/// </summary>
internal static class TelekinesisPermissions
{
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects =
        AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
    /// <summary>
    /// Ward radius per prefab hash, 0 for prefabs that are no ward.
    /// </summary>
    private static readonly Dictionary<int, float> radii = new Dictionary<int, float>();
    private static readonly List<ZDO> wards = new List<ZDO>();
    private static float nextScan = float.NegativeInfinity;

    internal static void Initialize()
    {
        Clear();
    }

    internal static void Clear()
    {
        radii.Clear();
        wards.Clear();
        nextScan = float.NegativeInfinity;
    }

    /// <summary>
    /// For a move, the whole path from from to to, widened by radius, must stay clear of wards
    /// the player may not use. For a hit, only the two points themselves are checked. Player id 0
    /// is permitted nowhere that a ward covers.
    /// </summary>
    internal static bool Allowed(long player, Vector3 from, Vector3 to, float radius = 0f, bool hit = false)
    {
        if (ZDOMan.instance == null || !ZNetScene.instance) return true;
        // The ward list is rebuilt at most once a second of real time.
        if (Time.realtimeSinceStartup >= nextScan) Scan();
        foreach (ZDO ward in wards)
        {
            if (!ward.IsValid() || !ward.GetBool("enabled", false) || Permitted(ward, player)) continue;
            Vector3 center = ward.GetPosition();
            float reach = Radius(ward.GetPrefab()) + Mathf.Max(0f, radius);
            float distance = hit
                ? Mathf.Min(Vector3.Distance(center, from), Vector3.Distance(center, to))
                : Vector3.Distance(center, Closest(from, to, center));
            if (distance < reach) return false;
        }
        return true;
    }

    private static bool Permitted(ZDO ward, long player)
    {
        if (player == 0L) return false;
        if (ward.GetLong("creator", 0L) == player) return true;
        int count = ward.GetInt("permitted", 0);
        for (int i = 0; i < count; i++)
            if (ward.GetLong(TelekinesisNetworkIds.WardPlayerPrefix + i, 0L) == player) return true;
        return false;
    }

    private static Vector3 Closest(Vector3 from, Vector3 to, Vector3 point)
    {
        Vector3 path = to - from;
        float length = path.sqrMagnitude;
        return length < 0.000001f ? from : from + path * Mathf.Clamp01(Vector3.Dot(point - from, path) / length);
    }

    private static void Scan()
    {
        nextScan = Time.realtimeSinceStartup + 1f;
        wards.Clear();
        foreach (ZDO zdo in Objects(ZDOMan.instance).Values)
            if (zdo != null && Radius(zdo.GetPrefab()) > 0f) wards.Add(zdo);
    }

    private static float Radius(int prefab)
    {
        if (radii.TryGetValue(prefab, out float radius)) return radius;
        GameObject template = ZNetScene.instance.GetPrefab(prefab);
        PrivateArea area = template ? template.GetComponent<PrivateArea>() : null;
        radius = area ? Mathf.Max(0f, area.m_radius) : 0f;
        radii[prefab] = radius;
        return radius;
    }
}
