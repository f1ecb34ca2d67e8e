/*
 * Builds a set of dream-room geometry templates from the game's dungeon room prefabs and hands out
 * clones of them. Poll is meant to run every frame. It waits for DungeonDB, starts async loads of
 * every listed prefab, then checks each prefab against its expected definition and projects a copy
 * into a hidden container. That work is spread over frames by a frame budget. Templates are kept
 * per catalog version (1 legacy, 2 current) under "version:id" keys, and Instantiate works only
 * once Ready is set; any error in Poll marks the catalog failed for good. DreamRoomProjection
 * decides, per transform, whether a node is kept, using a deterministic hash for chance-based
 * spawns.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using SoftReferenceableAssets;
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace ElbeTec.Dreams
{
    internal sealed class DreamRoomCatalog : IDisposable
    {
        readonly ManualLogSource log;
        /// <summary>
        /// One soft reference per distinct room id, shared by both catalog versions, so each asset
        /// is loaded once.
        /// </summary>
        readonly Dictionary<string, SoftReference<GameObject>> references = new Dictionary<string, SoftReference<GameObject>>();
        /// <summary>
        /// Prepared templates under the container, keyed by Key(id, version).
        /// </summary>
        readonly Dictionary<string, GameObject> geometry = new Dictionary<string, GameObject>();
        readonly Dictionary<string, int> colliderCounts = new Dictionary<string, int>();
        /// <summary>
        /// Work list for preparation; prepared is the index of the next entry, so stopping on the
        /// budget resumes where it left off.
        /// </summary>
        readonly List<(DreamRoomDefinition Def, int Version)> pending = new List<(DreamRoomDefinition Def, int Version)>();
        GameObject container;
        bool requested, failed;
        float deadline;
        long loadStarted;
        int prepared;
        int polledFrame = -1;
        /// <summary>
        /// Starts at -2 so frameCount can't equal completedFrame + 1 before loading finishes.
        /// </summary>
        int completedFrame = -2;
        internal static DreamRoomCatalog Current { get; private set; }
        internal double LoadWaitMs { get; private set; }
        internal double PreparationMs { get; private set; }
        internal double TotalMs { get; private set; }
        internal double WorstFrameMs { get; private set; }
        internal bool Ready { get; private set; }
        internal string FailureReason { get; private set; }
        internal GameObject Vegvisir { get; private set; }
        internal GameObject Adapter { get; private set; }

        internal DreamRoomCatalog(ManualLogSource log)
        {
            this.log = log;
            Current = this;
        }
        static string Key(string id, int version) => version + ":" + id;
        internal static bool LegacyProjection(int catalog) => catalog == 1;
        internal void Poll()
        {
            // Frame time is sampled while loading and on the one frame after completion, since
            // unscaledDeltaTime there reflects the frame in which preparation finished.
            if (requested && !failed && (!Ready || Time.frameCount == completedFrame + 1))
                WorstFrameMs = Math.Max(WorstFrameMs, Time.unscaledDeltaTime * 1000.0);
            // The polledFrame guard makes extra calls within one frame no-ops, so the budget is
            // spent at most once per frame.
            if (Ready || failed || !DungeonDB.instance || polledFrame == Time.frameCount)
                return;
            polledFrame = Time.frameCount;
            try
            {
                if (!requested)
                {
                    List<DungeonDB.RoomData> rooms = DungeonDB.GetRooms();
                    // An empty room list means the dungeon data isn't populated yet; requested
                    // stays false and the next frame retries.
                    if (rooms.Count == 0)
                        return;
                    loadStarted = Stopwatch.GetTimestamp();
                    // Legacy entries get projection 1, current rooms and end caps projection 2;
                    // the same id may appear in both.
                    pending.AddRange(DreamCatalogData.Legacy.Rooms.Concat(DreamCatalogData.Legacy.EndCaps).Select(d => (d, 1)));
                    pending.AddRange(DreamCatalogData.Current.Rooms.Concat(DreamEndCaps.Catalog).Select(d => (d, 2)));
                    // Only the first definition for each id chooses which prefab is loaded.
                    foreach (DreamRoomDefinition def in pending.Select(p => p.Def).GroupBy(d => d.id).Select(g => g.First()))
                    {
                        // SingleOrDefault throws if two rooms share the prefab name, and a missing
                        // one throws the allowlist error; both land in the catch and fail the
                        // catalog.
                        SoftReference<GameObject> reference = (rooms.SingleOrDefault(r => r.m_prefab.Name == def.prefab) ?? throw new InvalidOperationException("Missing allowlisted room: " + def.id)).m_prefab;
                        reference.LoadAsync();
                        references.Add(def.id, reference);
                    }
                    requested = true;
                    // The 20-second real-time limit is checked only while some load is still
                    // pending.
                    deadline = Time.realtimeSinceStartup + 20f;
                }
                if (references.Values.Any(r => !r.IsLoaded))
                {
                    if (Time.realtimeSinceStartup > deadline)
                        throw new InvalidOperationException("Native room SoftReference load timed out.");
                    return;
                }
                if (!container)
                {
                    // The container is created once, so LoadWaitMs records the first frame on
                    // which all loads were done.
                    LoadWaitMs = (Stopwatch.GetTimestamp() - loadStarted) * 1000.0 / Stopwatch.Frequency;
                    container = new GameObject("UtilitySorcery Dream geometry catalog");
                    container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(container);
                }
                long prepareStarted = Stopwatch.GetTimestamp();
                DreamFrameBudget budget = new DreamFrameBudget(true);
                // Each pass prepares one entry and increments prepared before the budget check, so
                // every Poll finishes at least one entry and none is repeated.
                while (prepared < pending.Count)
                {
                    (DreamRoomDefinition def, int projection) = pending[prepared];
                    GameObject asset = references[def.id].Asset;
                    if (!asset)
                        throw new InvalidOperationException("Loaded native room asset unavailable: " + def.id);
                    Room room = asset.GetComponent<Room>();
                    // Parsed as (def.kind == EndCap) != room.m_endCap, so a mismatched end-cap
                    // flag fails; the theme check needs one shared bit, not equality.
                    if (!room || def.kind == DreamRoomKind.EndCap != room.m_endCap || room.m_size.x != def.size.x || room.m_size.y != def.size.y || room.m_size.z != def.size.z || (room.m_theme & def.theme) == 0)
                        throw new InvalidOperationException("Native room metadata changed: " + def.id);
                    // Sorting by name with ordinal comparison lines index i up with def.ports[i]
                    // regardless of hierarchy order.
                    RoomConnection[] ports = room.GetConnections().OrderBy(c => c.name, StringComparer.Ordinal).ToArray();
                    if (ports.Length != def.ports.Length)
                        throw new InvalidOperationException("Native room ports changed: " + def.id);
                    for (int i = 0; i < ports.Length; i++)
                    {
                        Vector3 point = asset.transform.InverseTransformPoint(ports[i].transform.position);
                        Vector3 outward = asset.transform.InverseTransformDirection(ports[i].transform.forward);
                        // Compared in the asset's local space: a port passes within 0.02 units,
                        // with its reversed forward within about 2.6 degrees (dot 0.999) of the
                        // expected outward direction, and the same type.
                        if (Vector3.Distance(point, def.ports[i].point) > .02f || Vector3.Dot(-outward, DreamFloorPlanner.Direction(def.ports[i].outward)) < .999f || ports[i].m_type != def.ports[i].type)
                            throw new InvalidOperationException("Native portal changed: " + def.id);
                    }
                    // The last flag is false only for projection 1, so the same asset can be
                    // projected differently per version.
                    GameObject preparedCopy = DreamGeometry.Project(asset.transform, container.transform, false, false, true, !LegacyProjection(projection));
                    // Stored under Key, e.g. id "a" at projection 2 gives "2:a"; Dictionary.Add
                    // throws if a pending entry repeats an id within one version.
                    colliderCounts.Add(Key(def.id, projection), DreamGeometry.RequireColliders(preparedCopy, false));
                    geometry.Add(Key(def.id, projection), preparedCopy);
                    prepared++;
                    if (DreamPreparationProfile.Enabled)
                        log.LogInfo("[DreamProjection] projection=" + projection + " id=" + def.id + " objects=" + preparedCopy.GetComponentsInChildren<Transform>(true).Length + " meshes=" + preparedCopy.GetComponentsInChildren<MeshRenderer>(true).Length + " colliders=" + preparedCopy.GetComponentsInChildren<Collider>(true).Length + " lights=" + preparedCopy.GetComponentsInChildren<Light>(true).Length);
                    if (budget.Exhausted)
                    {
                        // Time spent so far is accumulated before yielding to the next frame.
                        PreparationMs += (Stopwatch.GetTimestamp() - prepareStarted) * 1000.0 / Stopwatch.Frequency;
                        return;
                    }
                }
                // Reached only after every pending entry is prepared; a missing prefab fails the
                // whole catalog.
                GameObject vegvisir = PrefabManager.Instance.GetPrefab("Vegvisir_Bonemass");
                if (!vegvisir)
                    throw new InvalidOperationException("Native Vegvisir_Bonemass prefab unavailable.");
                Vegvisir = DreamExitPresentation.Rune(DreamGeometry.Project(vegvisir.transform, container.transform, true, false, true, false), container.transform);
                Adapter = DreamRoom.CreateAdapter(container.transform);
                DreamGeometry.RequireColliders(Vegvisir, false);
                DreamGeometry.RequireColliders(Adapter, false);
                PreparationMs += (Stopwatch.GetTimestamp() - prepareStarted) * 1000.0 / Stopwatch.Frequency;
                TotalMs = DreamLoadProfile.Elapsed(loadStarted);
                completedFrame = Time.frameCount;
                // Ready is set after all templates, Vegvisir and Adapter exist, so Instantiate
                // never sees a half-built catalog.
                Ready = true;
                log.LogInfo("[DreamFloor] Loaded " + DreamCatalogData.Current.Rooms.Length + " native room templates (" + DreamFloorPlanner.Catalog.Length + " for new floors) and " + DreamEndCaps.Catalog.Length + " native endcaps; geometry catalog " + 3 + " ready (historical v1 retained).");
                if (DreamPreparationProfile.Enabled)
                    log.LogInfo("[DreamCatalog] templates=" + prepared + " load_wait_ms=" + DreamLoadProfile.Number(LoadWaitMs) + " prepare_work_ms=" + DreamLoadProfile.Number(PreparationMs) + " total_ms=" + DreamLoadProfile.Number(DreamLoadProfile.Elapsed(loadStarted)));
            }
            catch (Exception ex)
            {
                // failed is never reset, so Poll returns early from then on and Instantiate keeps
                // throwing with this reason.
                failed = true;
                FailureReason = ex.Message;
                log.LogError("[DreamFloor] Catalog unavailable; entry stays closed: " + ex);
            }
        }
        internal GameObject Instantiate(string id, Transform parent, int version)
        {
            // Any version other than 1 maps to projection 2.
            string key = Key(id, LegacyProjection(version) ? 1 : 2);
            if (!Ready || !geometry.TryGetValue(key, out GameObject template) || !template)
                throw new InvalidOperationException("Native room template unavailable: " + key + "; " + FailureReason);
            GameObject instance = UnityEngine.Object.Instantiate(template, parent, false);
            try
            {
                if (!instance)
                    throw new InvalidOperationException("Incomplete native room collision geometry: " + key);
                return instance;
            }
            catch
            {
                if (instance)
                {
                    // Deactivated first because Destroy takes effect only at the end of the frame.
                    instance.SetActive(false);
                    UnityEngine.Object.Destroy(instance);
                }
                throw;
            }
        }
        public void Dispose()
        {
            // Destroying the container removes everything placed under it.
            if (container)
                UnityEngine.Object.Destroy(container);
            // Releases the loads started in Poll.
            foreach (SoftReference<GameObject> reference in references.Values)
                reference.Release();
            references.Clear();
            geometry.Clear();
            colliderCounts.Clear();
            // Clears the static handle only if no newer catalog has taken it in its constructor.
            if (ReferenceEquals(Current, this))
                Current = null;
        }
    }
    internal static class DreamRoomProjection
    {
        /// <summary>
        /// FNV-1a style 32-bit hash over the path's UTF-16 chars, so a given path always gets the
        /// same result. For example, chance 25 gives a threshold of 2500, so roughly a quarter of
        /// paths pass; chance 0 or below never passes.
        /// </summary>
        internal static bool DecorativeChoice(string stablePath, float chance)
        {
            uint hash = 2166136261u;
            foreach (char c in stablePath)
                hash = (hash ^ c) * 16777619u;
            return chance >= 100f || (chance > 0f && hash % 10000u < chance * 100f);
        }
        internal static bool Include(Transform node, bool root)
        {
            // Content behaviours other than RandomSpawn, physics bodies and effect areas are
            // dropped.
            if (node.GetComponents<MonoBehaviour>().Any(c => c && DreamGeometry.IsContent(c.GetType().Name) && !(c is RandomSpawn)))
                return false;
            if (node.GetComponent<Rigidbody>() || node.GetComponent<EffectArea>())
                return false;
            RandomSpawn spawn = node.GetComponent<RandomSpawn>();
            // Nodes without RandomSpawn are kept once they pass the checks above.
            if (!spawn)
                return true;
                // Spawns depending on an off-object, dungeon theme, biome, lava or an elevation
                // range are dropped rather than evaluated.
                if (spawn.m_OffObject || spawn.m_dungeonRequireTheme != 0 || spawn.m_requireBiome != 0 || spawn.m_notInLava || spawn.m_minElevation > -10000 || spawn.m_maxElevation < 10000)
                    return false;
            if (spawn.m_chanceToSpawn >= 100f)
                return true;
                string prefab = node.name;
                // Strips a trailing " (...)" suffix, e.g. "CastleKit_groundtorch (3)" becomes
                // "CastleKit_groundtorch".
                int suffixStart = prefab.LastIndexOf(" (", StringComparison.Ordinal);
                if (suffixStart >= 0 && prefab.EndsWith(")", StringComparison.Ordinal))
                    prefab = prefab.Substring(0, suffixStart);
                // Partial-chance spawns are rolled only for these three prefabs; all others are
                // dropped.
                if (prefab != "CastleKit_groundtorch" && prefab != "CastleKit_groundtorch_green" && prefab != "waterflow")
                    return false;
                string stablePath = node.name;
                // The path runs through every ancestor up to the scene root and keeps the node's
                // full name, e.g. "Room/Props/waterflow (1)", so the roll depends on hierarchy
                // position.
                for (Transform parent = node.parent; parent; parent = parent.parent)
                    stablePath = parent.name + "/" + stablePath;
            return DecorativeChoice(stablePath, spawn.m_chanceToSpawn);
        }
    }
}
