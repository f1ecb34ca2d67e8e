/*
 * Checks that a built dream arena is physically playable, and remembers which layouts have already
 * passed geometry validation. DreamArenaTraversal.Validate is a coroutine that works in stages. It
 * matches the five perimeter box colliders to the layout's perimeter volumes and samples a 53 by
 * 53 floor grid with raycasts and player-sized capsule checks. It then flood-fills walkable cells
 * from the spawn to each marker and sweeps a capsule along the entry-to-exit line, recording the
 * first problem in Failure. DreamArenaValidationCache keeps up to 64 encoded layouts per run key
 * for 300 seconds, so unchanged layouts skip DreamArenaPlanner.ValidateGeometry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace ElbeTec.Dreams
{
    internal sealed class DreamArenaTraversal
    {
        /// <summary>
        /// Holds the message of the first failed check; callers read it after the coroutine ends,
        /// since the enumerator itself only yields null.
        /// </summary>
        internal string Failure { get; private set; }

        internal System.Collections.IEnumerator Validate(DreamRoom room, DreamArenaGeometry geometry,
                                                        DreamPreparationProfile profile)
        {
            // Exactly five box colliders are expected, matched by index to
            // room.Layout.arena.perimeter.
            if (geometry.Surface == null || !geometry.Surface.enabled || geometry.Barriers.Count != 5)
            {
                Failure = "Missing arena surface or perimeter colliders.";
                yield break;
            }
            using (profile.Measure(DreamStage.ArenaValidation))
            {
                for (int b = 0; b < geometry.Barriers.Count; b++)
                {
                    DreamVolume v = room.Layout.arena.perimeter[b];
                    BoxCollider col = geometry.Barriers[b];
                    // Each barrier must be a solid collider with no Renderer, whose local center
                    // and size match the midpoint and extent of its layout volume within .001.
                    if (col == null || !col.enabled || col.isTrigger ||
                        col.GetComponent<Renderer>() != null ||
                        Vector3.Distance(col.center, ((Vector3)v.min + (Vector3)v.max) * .5f) > .001f ||
                        Vector3.Distance(col.size, (Vector3)v.max - (Vector3)v.min) > .001f)
                    {
                        Failure = "Incorrect physical arena perimeter.";
                        yield break;
                    }
                    // The ray runs from 8 units above the room origin toward the barrier's world
                    // center and must hit this collider within 100 units.
                    Vector3 origin = room.transform.position + Vector3.up * 8f;
                    Vector3 approach = (room.transform.TransformPoint(col.center) - origin).normalized;
                    if (!profile.ColliderRaycast(col, new Ray(origin, approach), 100f))
                    {
                        Failure = "Arena perimeter collider does not block its approach.";
                        yield break;
                    }
                }
            }
            CapsuleCollider c = Player.m_localPlayer == null ? null :
                Player.m_localPlayer.GetComponent<CapsuleCollider>();
            // Capsule dimensions come from the local player's world-scaled collider, clamped to at
            // least .35 radius and 1.8 height, or .5 and 1.9 when there is no player.
            float r = c == null ? .5f : Mathf.Max(.35f, c.radius *
                Mathf.Abs(c.transform.lossyScale.x));
            float h = c == null ? 1.9f : Mathf.Max(1.8f, c.height *
                Mathf.Abs(c.transform.lossyScale.y));
            int mask = LayerMask.GetMask("piece", "Default", "static_solid",
                                         "Default_small", "terrain");
            // 53 cells per side at 2-unit spacing cover room-local x and z from -52 to 52; Index
            // maps (-26,-26) to 0 and (26,26) to 2808.
            int N = 53;
            bool[] walk = new bool[N * N];
            float[] heights = new float[walk.Length];
            for (int sz = -26; sz <= 26; sz++)
            {
                using (profile.Measure(DreamStage.ArenaValidation))
                {
                    for (int sx = -26; sx <= 26; sx++)
                    {
                        Vector3 local = new Vector3(sx * 2f,
                            geometry.Terrain.Height(sx * 2f, sz * 2f), sz * 2f);
                        // The ray starts 1.5 above the layout's terrain height and reaches 3
                        // units, so support is found within 1.5 on either side of that height.
                        Vector3 worldLocal = room.transform.TransformPoint(local) + Vector3.up * 1.5f;
                        if (!profile.Raycast(worldLocal, Vector3.down, out RaycastHit hit,
                                             3f, mask, QueryTriggerInteraction.Ignore))
                        {
                            Failure = "Missing arena support at " + local;
                            yield break;
                        }
                        // A hit outside this room fails; a hit on another collider of this room
                        // leaves the cell unwalkable with height 0 instead.
                        if (hit.collider.GetComponentInParent<DreamRoom>() != room)
                        {
                            Failure = "Foreign geometry on arena surface at " + local;
                            yield break;
                        }
                        if (hit.collider != geometry.Surface)
                            continue;
                        // A normal y below .87 rejects slopes steeper than about 29.5 degrees, and
                        // the hit must lie within .04 of the predicted terrain height.
                        if (hit.normal.y < .87f || Mathf.Abs(hit.point.y - worldLocal.y + 1.5f) > .04f)
                        {
                            Failure = "Unsafe arena triangle at " + local;
                            yield break;
                        }
                        Vector3 origin = hit.point + Vector3.up * .12f;
                        int i = Index(sx, sz);
                        heights[i] = origin.y;
                        // A cell is walkable when a capsule standing .12 above the hit overlaps
                        // nothing on the masked layers.
                        walk[i] = !profile.CheckCapsule(origin + Vector3.up * r,
                                                       origin + Vector3.up * (h - r),
                                                       r, mask, QueryTriggerInteraction.Ignore);
                        // Every cell within 7 grid steps of the centre must be clear; sx=4, sz=5
                        // gives 41 and is checked, while sx=5, sz=5 gives 50 and is not.
                        if (sx * sx + sz * sz <= 49 && !walk[i])
                        {
                            Failure = "Central arena platform is obstructed at " + local;
                            yield break;
                        }
                    }
                }
                // Yielding after each even row, 27 of the 53, spreads sampling over frames; each
                // row's Measure scope closes before the yield.
                if ((sz & 1) == 0)
                {
                    profile.ObserveFrame();
                    yield return null;
                }
            }
            using (profile.Measure(DreamStage.Connectivity))
            {
                DreamPoint spawn = room.Layout.spawn;
                // The spawn snaps to the nearest cell, and Math.Round sends halves to even: x=5
                // gives 2.5 and cell 2, while x=7 gives 3.5 and cell 4.
                int sx0 = (int)Math.Round(spawn.x / 2f), sz0 = (int)Math.Round(spawn.z / 2f);
                int start = Index(sx0, sz0);
                if (!walk[start])
                {
                    Failure = "Arena entry has no capsule clearance.";
                    yield break;
                }
                bool[] reached = new bool[walk.Length];
                var queue = new Queue<int>();
                reached[start] = true;
                queue.Enqueue(start);
                // Breadth-first fill over four neighbours, stepping only onto walkable cells whose
                // height differs from the current cell by less than 1.1.
                while (queue.Count > 0)
                {
                    int current = queue.Dequeue();
                    // current is a raw array index, so x and z here are 0-based, unlike the
                    // -26..26 coordinates passed to Index.
                    int x = current % N, z = current / N;
                    Visit(x - 1, z); Visit(x + 1, z);
                    Visit(x, z - 1); Visit(x, z + 1);
                    void Visit(int nx, int nz)
                    {
                        if (nx < 0 || nz < 0 || nx >= N || nz >= N) return;
                        int i = nz * N + nx;
                        if (!reached[i] && walk[i] &&
                            Math.Abs(heights[i] - heights[current]) < 1.1f)
                        {
                            reached[i] = true;
                            queue.Enqueue(i);
                        }
                    }
                }
                // Each marker needs a reached cell within 2.5 of its position, measured at height
                // 0; the outer loop condition ends the scan after the inner break.
                foreach (DreamArenaMarker marker in room.Layout.arena.markers)
                {
                    bool found = false;
                    for (int z = -26; z <= 26 && !found; z++)
                    for (int x = -26; x <= 26; x++)
                    {
                        if (reached[Index(x, z)] && DreamArenaPlanner.Distance(marker.position,
                            DreamFloorPlanner.P(x * 2f, 0f, z * 2f)) < 2.5f)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found) { Failure = "Unreachable arena marker: " + marker.kind; yield break; }
                }
            }
            using (profile.Measure(DreamStage.ExitValidation))
            {
                // The capsule sweeps from 43 units south of the room origin, 83 units forward to
                // z=+40; any hit records the failure.
                Vector3 exit = room.transform.position + new Vector3(0f, .12f, -43f);
                if (Physics.CapsuleCast(exit + Vector3.up * r, exit + Vector3.up * (h - r), r,
                    Vector3.forward, 83f, mask, QueryTriggerInteraction.Ignore))
                    Failure = "The continuous entry-to-exit approach is blocked.";
            }
        }

        internal static int Index(int x, int z) { return (z + 26) * 53 + x + 26; }
    }

    /// <summary>
    /// Entries are keyed by world, player, run id, revision and floor, and hold the encoded layout
    /// plus the Stopwatch timestamp of the last geometry validation that passed.
    /// </summary>
    internal static class DreamArenaValidationCache
    {
        internal const int Capacity = 64;
        internal const double LifetimeSeconds = 300d;
        internal static int Count { get { return entries.Count; } }
        private sealed class Entry { internal string content; internal long validated; }
        private static readonly Dictionary<string, Entry> entries =
            new Dictionary<string, Entry>();
        private static readonly List<string> expired = new List<string>();

        internal static void Clear()
        {
            entries.Clear();
            expired.Clear();
        }

        /// <summary>
        /// ValidateStructure runs on every call before the lookup; only the geometry check is
        /// skipped, for a fresh entry with identical encoded content.
        /// </summary>
        internal static void Validate(DreamRun run)
        {
            DreamFloorLayout layout = run.layout;
            DreamArenaPlanner.ValidateStructure(layout);
            string content = DreamCodec.Encode(layout);
            string key = run.world + ":" + run.player + ":" + run.id + ":" +
                         run.revision + ":" + run.floor;
            long now = Stopwatch.GetTimestamp();
            // Expired keys are collected into a reused list and removed afterwards, because
            // removing from a Dictionary while enumerating it throws.
            expired.Clear();
            foreach (KeyValuePair<string, Entry> item in entries)
            {
                // Tick differences divided by Stopwatch.Frequency give seconds; an entry 300 or
                // more seconds old is dropped.
                double age = (now - item.Value.validated) / (double)Stopwatch.Frequency;
                if (age >= LifetimeSeconds) expired.Add(item.Key);
            }
            foreach (string obsolete in expired) entries.Remove(obsolete);
            Entry e;
            if (entries.TryGetValue(key, out e) &&
                e.content == content &&
                (now - e.validated) / (double)Stopwatch.Frequency < LifetimeSeconds)
            {
                DreamPersistenceMetrics.Reused++;
                return;
            }
            // If ValidateGeometry throws, nothing is stored for this key, so the next call
            // validates again.
            DreamArenaPlanner.ValidateGeometry(layout, null);
            // A new key at 64 entries evicts the one with the smallest timestamp, while an
            // existing key is overwritten without eviction.
            if (!entries.ContainsKey(key) && entries.Count >= Capacity)
            {
                string oldest = null;
                long oldestTime = long.MaxValue;
                foreach (KeyValuePair<string, Entry> item in entries)
                    if (item.Value.validated < oldestTime)
                    {
                        oldest = item.Key;
                        oldestTime = item.Value.validated;
                    }
                entries.Remove(oldest);
            }
            // Storing replaces any older content and restarts the 300-second lifetime from now.
            entries[key] = new Entry { content = content, validated = now };
        }
    }
}
