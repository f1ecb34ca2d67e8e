/*
 * Builds and holds the local geometry for one dream floor from a layout stored on the room's
 * networked ZDO. Update polls until the ZDO is marked complete and the room catalog is ready, then
 * decodes and validates the layout and starts a coroutine. Dungeon floors spawn rooms, tunnels,
 * seals, caps and exits in frame-budgeted batches; arena floors run an arena builder and then a
 * traversal check. On success the room becomes Ready and takes its run's entry in a static map,
 * hiding the room it replaces. Any failure, interruption or identity change destroys the new
 * content and leaves the room permanently failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ElbeTec.Dreams
{
    public sealed class DreamRoom : MonoBehaviour
    {
        /// <summary>
        /// Run id to the room registered for it. Entries are written only when a preparation
        /// succeeds, and a room removes its own entry on destroy only if it is still the one
        /// registered.
        /// </summary>
        private static readonly Dictionary<string, DreamRoom> Loaded = new Dictionary<string, DreamRoom>();
        internal ZDO Data { get; private set; }
        internal DreamFloorLayout Layout { get; private set; }
        internal bool Ready { get; private set; }
        /// <summary>
        /// Revision read from the ZDO when the layout was decoded; enemies and IdentityChanged
        /// compare against it.
        /// </summary>
        internal int PreparedRevision { get; private set; }
        internal string FailureReason { get; private set; }
        /// <summary>
        /// Raw layout string kept so IdentityChanged can detect a rewritten layout during
        /// preparation.
        /// </summary>
        private string preparedLayout;
        /// <summary>
        /// Once set, failed is terminal: Update never retries this room.
        /// </summary>
        private bool failed;
        private bool preparing;
        private Coroutine preparationRoutine;
        private IEnumerator preparation;
        /// <summary>
        /// Stopwatch timestamp from the first Update that saw a complete ZDO, set once, so catalog
        /// waiting counts toward the preparation profile.
        /// </summary>
        private long preparationStarted;
        /// <summary>
        /// exitContent caches the last content string ExitAvailable decoded, and challengeComplete
        /// holds its result.
        /// </summary>
        private string runId, exitContent;
        private bool challengeComplete;
        /// <summary>
        /// Measurement rooms are built synchronously by Measurement and are skipped by Update.
        /// </summary>
        private bool measurement;

        /// <summary>
        /// The null check matters because Dictionary throws on a null key; the Unity truthiness
        /// test turns a destroyed room into null.
        /// </summary>
        internal static DreamRoom ForRun(string id) { return id != null && Loaded.TryGetValue(id, out DreamRoom room) && room ? room : null; }
        internal static bool EnemyGeometryReady(ZDO enemy)
        {
            // Ready only when a live, enabled, prepared room is registered for the enemy's run and
            // both the room's prepared floor and revision and its current ZDO values equal the
            // enemy's.
            return Loaded.TryGetValue(enemy.GetString("torrorex.utilitysorcery.zdo.dream.run", ""), out DreamRoom room)
                && room && room.isActiveAndEnabled
                && room.Ready && room.Data != null && room.Data.GetBool("torrorex.utilitysorcery.zdo.dream.complete", false)
                && room.Data.GetString("torrorex.utilitysorcery.zdo.dream.run", "") == enemy.GetString("torrorex.utilitysorcery.zdo.dream.run", "")
                && room.Layout.floor == enemy.GetInt("torrorex.utilitysorcery.zdo.dream.floor", 0)
                && room.PreparedRevision == enemy.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0)
                && room.Data.GetInt("torrorex.utilitysorcery.zdo.dream.floor", 0) == enemy.GetInt("torrorex.utilitysorcery.zdo.dream.floor", 0)
                && room.Data.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0) == enemy.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0);
        }

        private void OnDestroy()
        {
            // The identity check on removal keeps a destroyed older room from evicting a newer
            // room registered for the same run.
            CancelPreparation();
            if (runId != null && Loaded.TryGetValue(runId, out var loaded) && loaded == this) Loaded.Remove(runId);
        }
        /// <summary>
        /// Disabling includes being hidden by a newer room; the stopped coroutine's finally block
        /// then rejects this room as interrupted.
        /// </summary>
        private void OnDisable() => CancelPreparation();
        private bool HasNewerLoaded()
        {
            // Only a different, live room with a strictly higher ZDO revision counts; equal
            // revisions do not.
            return runId != null && Loaded.TryGetValue(runId, out var current)
                && current && current != this && current.Data != null && Data != null
                && current.Data.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0) > Data.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0);
        }

        private void CancelPreparation()
        {
            // StopCoroutine alone would not run the iterator's finally block. Disposing the
            // suspended iterator runs it, which clears the preparation fields and rejects the
            // room.
            if (!preparing) return;
            IEnumerator active = preparation;
            if (preparationRoutine != null) StopCoroutine(preparationRoutine);
            (active as IDisposable)?.Dispose();
        }

        private void Update()
        {
            // Polled every frame until the room is ready, failed, busy preparing or a measurement
            // host.
            if (Ready || failed || preparing || measurement) return;
            ZNetView view = GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            Data = view.GetZDO();
            if (!Data.GetBool("torrorex.utilitysorcery.zdo.dream.complete", false)) return;
            if (preparationStarted == 0L) preparationStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                DreamRoomCatalog catalog = DreamRoomCatalog.Current;
                catalog?.Poll();
                if (catalog?.FailureReason != null) throw new InvalidOperationException(catalog.FailureReason);
                // A missing or still-loading catalog just retries next frame; a catalog failure
                // becomes this room's failure.
                if (catalog?.Ready != true) return;
                runId = Data.GetString("torrorex.utilitysorcery.zdo.dream.run", "");
                // A registered room with a higher revision makes this one stale, so it fails and
                // hides itself. An equal or lower revision proceeds and may replace the registered
                // room.
                if (Loaded.TryGetValue(runId, out DreamRoom existing) && existing
                    && existing.Data.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0) > Data.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0))
                {
                    failed = true;
                    gameObject.SetActive(false);
                    return;
                }
                using (DreamLoadProfile.Measure("floor_decode_validate", false))
                {
                    preparedLayout = Data.GetString("torrorex.utilitysorcery.zdo.dream.layout", "");
                    PreparedRevision = Data.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0);
                    Layout = DreamCodec.Decode<DreamFloorLayout>(preparedLayout);
                    DreamFloorPlanner.Validate(Layout);
                }
                // The decoded layout must describe the same floor as the ZDO's floor key.
                if (Layout.floor != Data.GetInt("torrorex.utilitysorcery.zdo.dream.floor", 0)) throw new InvalidOperationException("Mismatched floor layout.");
                var profile = new DreamPreparationProfile(Layout, "floor", false, preparationStarted);
                // preparing is set before StartCoroutine because the iterator runs synchronously
                // to its first yield. If it ends there, its finally block already reset preparing
                // and the routine handle. The check below then avoids storing a handle to a
                // finished coroutine.
                preparing = true;
                preparation = Layout.kind == DreamFloorKind.Arena ? PrepareArena(catalog, profile) : PrepareDungeon(catalog, profile);
                Coroutine running = StartCoroutine(preparation);
                if (preparing) preparationRoutine = running;
            }
            catch (Exception error)
            {
                // Any decode, validation or catalog error here is terminal for this room.
                failed = true;
                FailureReason = error.Message;
                Debug.LogError("[UtilitySorcery DreamFloor] Floor geometry unavailable: " + error);
            }
        }

        /// <summary>
        /// Steps BuildGeometry under a hidden container, as many steps per frame as the budget
        /// allows. It then adds atmosphere, plus navigation when not running as a dedicated server,
        /// rechecks identity and shows the content. Finally it checks the region before
        /// registering.
        /// </summary>
        private IEnumerator PrepareDungeon(DreamRoomCatalog catalog, DreamPreparationProfile profile)
        {
            GameObject content = new GameObject("Dream dungeon geometry");
            content.transform.SetParent(transform, false);
            content.SetActive(false);
            IEnumerator build = BuildGeometry(catalog, profile, content.transform);
            bool completed = false;
            try
            {
                while (true)
                {
                    // A fresh budget each frame; the inner loop advances the build until it ends
                    // or the budget reports exhausted.
                    var budget = new DreamFrameBudget(true);
                    bool advanced;
                    do
                    {
                        // yield break still runs the finally block, so a build error also destroys
                        // the partial content.
                        try { advanced = build.MoveNext(); }
                        catch (Exception error) { RejectDungeon(error); yield break; }
                    }
                    while (advanced && !budget.Exhausted);
                    // Still advancing means the budget ran out mid-build: record the frame and
                    // resume next frame.
                    if (advanced) { profile.ObserveFrame(); yield return null; continue; }
                    try
                    {
                        using (profile.Measure(DreamStage.Atmosphere)) content.AddComponent<DreamAtmosphereController>().Prepare(this);
                        if (ZNet.instance && !ZNet.instance.IsDedicated()) content.AddComponent<DreamNavigationController>().Prepare(this);
                        if (HasNewerLoaded()) throw new InvalidOperationException("A newer floor completed during dungeon preparation.");
                        if (IdentityChanged()) throw new InvalidOperationException("Floor identity changed during dungeon preparation.");
                        content.SetActive(true);
                        // Transforms are synced after activation so the region check runs against
                        // the just-shown geometry's current positions.
                        using (profile.Measure(DreamStage.Sync)) Physics.SyncTransforms();
                        using (profile.Measure(DreamStage.Region)) if (!DreamRegionOccupancy.LocalGeometryClear(this)) throw new InvalidOperationException("Foreign geometry occupies dream region.");
                    }
                    catch (Exception error) { RejectDungeon(error); yield break; }
                    // The dungeon path hides the previously registered room only after its own
                    // checks pass.
                    if (DreamRoom.Loaded.TryGetValue(runId, out DreamRoom oldRoom) && oldRoom && oldRoom != this) oldRoom.gameObject.SetActive(false);
                    Ready = true;
                    DreamRoom.Loaded[runId] = this;
                    completed = true;
                    yield break;
                }
            }
            finally { FinishPreparation(); }

            // Runs on every exit: success, rejection, exception or disposal from
            // CancelPreparation. Without completion the content is destroyed. If nothing rejected
            // the room yet, as when cancelled by disable or destroy, it is rejected as
            // interrupted.
            void FinishPreparation()
            {
                (build as IDisposable)?.Dispose();
                if (!completed)
                {
                    content.SetActive(false);
                    Destroy(content);
                }
                if (!completed && !failed) RejectDungeon(new InvalidOperationException("Dungeon preparation was interrupted."));
                preparing = false;
                preparationRoutine = null;
                preparation = null;
                profile.ObserveFrame();
                profile.Finish(completed);
            }
        }

        /// <summary>
        /// Runs two stages in order, passing each stage's yielded values straight to Unity: the
        /// arena build, then traversal validation. The room registered for the run is captured up
        /// front. Before validation it is hidden and transforms are synced, so validation runs
        /// without the old arena present.
        /// </summary>
        private IEnumerator PrepareArena(DreamRoomCatalog catalog, DreamPreparationProfile profile)
        {
            GameObject content = null;
            DreamArenaGeometry builder = null;
            IEnumerator[] stages = null;
            bool hidPrevious = false;
            Loaded.TryGetValue(runId, out DreamRoom previous);
            bool replaced = false;
            DreamArenaTraversal traversal = null;
            try
            {
                content = new GameObject("Dream arena geometry");
                content.transform.SetParent(transform, false);
                builder = content.AddComponent<DreamArenaGeometry>();
                traversal = new DreamArenaTraversal();
                stages = new IEnumerator[]
                {
                    builder.Build(this, DreamArenaCatalog.Current, catalog, profile),
                    traversal.Validate(this, builder, profile)
                };
                for (int phaseIndex = 0; phaseIndex < stages.Length; phaseIndex++)
                {
                    if (phaseIndex == 1)
                    {
                        if (previous && previous != this)
                        {
                            hidPrevious = true;
                            previous.gameObject.SetActive(false);
                        }
                        using (profile.Measure(DreamStage.Sync)) Physics.SyncTransforms();
                    }
                    while (true)
                    {
                        bool advanced;
                        try { advanced = stages[phaseIndex].MoveNext(); }
                        catch (Exception error) { RejectArena(error); yield break; }
                        if (!advanced) break;
                        profile.ObserveFrame();
                        yield return stages[phaseIndex].Current;
                    }
                }
                // Traversal reports problems through Failure rather than throwing, so it is
                // checked after both stages end.
                if (traversal.Failure != null) { RejectArena(new InvalidOperationException(traversal.Failure)); yield break; }
                if (HasNewerLoaded()) { RejectArena(new InvalidOperationException("A newer floor completed during arena preparation.")); yield break; }
                try
                {
                    using (profile.Measure(DreamStage.Atmosphere)) content.AddComponent<DreamAtmosphereController>().Prepare(this);
                    if (IdentityChanged()) throw new InvalidOperationException("Floor identity changed during arena preparation.");
                }
                catch (Exception error) { RejectArena(error); yield break; }
                Ready = true;
                Loaded[runId] = this;
                replaced = true;
                traversal = null;
                yield break;
            }
            finally
            {
                FinishPreparation();
            }

            // On any exit without success it releases the builder's resources and destroys the
            // content. It re-shows the hidden previous room only if no newer room was registered
            // meanwhile.
            void FinishPreparation()
            {
                if (stages != null)
                    foreach (IEnumerator stage in stages) (stage as IDisposable)?.Dispose();
                if (!replaced)
                {
                    if (content)
                    {
                        content.SetActive(false);
                        if (builder) builder.ReleaseResources();
                        Destroy(content);
                    }
                    if (hidPrevious && previous && previous != this && !HasNewerLoaded()) previous.gameObject.SetActive(true);
                    if (!failed) RejectArena(new InvalidOperationException("Arena preparation was interrupted."));
                }
                preparing = false;
                preparationRoutine = null;
                preparation = null;
                profile.Finish(replaced);
            }
        }

        /// <summary>
        /// True when the room's ZDO is no longer the complete record of the run, floor, revision
        /// and layout that preparation started from.
        /// </summary>
        private bool IdentityChanged()
        {
            // Also true when the view became invalid or now holds a different ZDO object than the
            // one captured in Update.
            var currentView = GetComponent<ZNetView>();
            return !currentView || !currentView.IsValid() || currentView.GetZDO() != Data
                || !Data.GetBool("torrorex.utilitysorcery.zdo.dream.complete", false) || Data.GetString("torrorex.utilitysorcery.zdo.dream.run", "") != runId
                || Data.GetInt("torrorex.utilitysorcery.zdo.dream.floor", 0) != Layout.floor || Data.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0) != PreparedRevision
                || Data.GetString("torrorex.utilitysorcery.zdo.dream.layout", "") != preparedLayout;
        }

        private void RejectArena(Exception error)
        {
            // Setting failed stops Update from retrying and stops FinishPreparation from logging a
            // second, interrupted rejection.
            failed = true;
            FailureReason = error.Message;
            Debug.LogError("[UtilitySorcery DreamArena] Floor rejected: " + error);
        }

        private void RejectDungeon(Exception error)
        {
            // Same as RejectArena apart from the log prefix.
            failed = true;
            FailureReason = error.Message;
            Debug.LogError("[UtilitySorcery DreamFloor] Floor rejected: " + error);
        }

        /// <summary>
        /// Yields once per room, per parent link and per cap, so PrepareDungeon can split the work
        /// across frames. Exits are placed in the final step. The generator number selects the
        /// layout rules: below 3 adds tunnels and seals, 10 and above uses exit props, and below 9
        /// offsets exits outward.
        /// </summary>
        private IEnumerator BuildGeometry(DreamRoomCatalog catalog, DreamPreparationProfile profile, Transform into)
        {
            Material material = PrefabManager.Instance.GetPrefab("wood_floor")
                .GetComponentInChildren<Renderer>(true).sharedMaterial;
            foreach (DreamPlacement placement in Layout.rooms)
            {
                using (profile.Measure(DreamStage.Rooms))
                {
                    GameObject instance = catalog.Instantiate(placement.room, into, Layout.catalog);
                    instance.transform.localPosition = (Vector3)placement.position;
                    // turn counts quarter turns, so turn 3 becomes 270 degrees.
                    instance.transform.localRotation = Quaternion.Euler(0f, placement.turn * 90f, 0f);
                }
                yield return null;
            }
            if (Layout.generator < 3)
            {
                // Starts at 1 because each later room links to the earlier room at its parent
                // index, and room 0 has none.
                for (int r = 1; r < Layout.rooms.Count; r++)
                {
                    using (profile.Measure(DreamStage.Rooms))
                    {
                        DreamPlacement child = Layout.rooms[r],
                            parent = Layout.rooms[child.parent];
                        DreamPoint point = DreamFloorPlanner.Port(parent, child.parentPort);
                        // Quarter-turn sum wrapped to 0 through 3; parent turn 3 with port outward
                        // 2 gives 5 % 4 = 1, so 90 degrees.
                        int yaw = (parent.turn + DreamFloorPlanner.Definition(parent.room).ports[child.parentPort].outward) % 4;
                        GameObject tunnel = Instantiate(catalog.Adapter, into, false);
                        tunnel.transform.localPosition = (Vector3)point; tunnel.transform.localRotation = Quaternion.Euler(0f, yaw * 90f, 0f);
                        // Both ends of the link get seals around the tunnel opening.
                        Frame(into, child, child.port, material);
                        Frame(into, parent, child.parentPort, material);
                    }
                    yield return null;
                }
            }
            foreach (DreamCap cap in Layout.caps)
            {
                using (profile.Measure(DreamStage.Caps))
                {
                    DreamPlacement placement = DreamEndCaps.Placement(Layout.rooms[cap.room], cap.port, Layout.catalog, cap.template);
                    GameObject instance = catalog.Instantiate(placement.room, into, Layout.catalog);
                    instance.transform.localPosition = (Vector3)placement.position;
                    instance.transform.localRotation = Quaternion.Euler(0f, placement.turn * 90f, 0f);
                }
                yield return null;
            }
            using (profile.Measure(DreamStage.Exits))
            {
                // From generator 10 the exits are props placed at the layout's points and yaws;
                // the wake prop appears only on milestone floors.
                if (Layout.generator >= 10)
                {
                    DreamExitPresentation.Prop(Layout.nextProp, into, Layout.next, Layout.nextYaw, true);
                    if (DreamProgression.Milestone(Layout.floor))
                        DreamExitPresentation.Prop(Layout.wakeProp, into, Layout.wake, Layout.wakeYaw, false);
                    yield break;
                }
                // outward is local +X rotated by the exit room's turn; it only offsets exits for
                // generators below 9.
                DreamPlacement exit = Layout.rooms[Layout.exit]; Vector3 outward = (Vector3)DreamFloorPlanner.Rotate(DreamFloorPlanner.P(1f, 0f, 0f), exit.turn);
                int yaw = (exit.turn + DreamFloorPlanner.Definition(exit.room).ports[exit.port].outward) % 4;
                var portal = Instantiate(catalog.Vegvisir, into, false);
                portal.name = "Dream next floor";
                // Below generator 9 the portal is pushed 0.65 along outward, and the wake totem
                // 0.85; later generators use the stored points unchanged.
                portal.transform.localPosition = (Vector3)Layout.next + (Layout.generator < 9 ? outward * 0.65f : Vector3.zero);
                // Below generator 9 the portal faces opposite the exit port, e.g. yaw 1 gives (1 +
                // 2) % 4 = 3, so 270 degrees. Otherwise nextYaw is used directly as degrees.
                portal.transform.localRotation = Quaternion.Euler(0f, Layout.generator < 9 ? ((yaw + 2) % 4) * 90f : Layout.nextYaw, 0f);
                portal.AddComponent<DreamNextFloor>();
                if (DreamProgression.Milestone(Layout.floor)) DreamWakeTotem.Create(into, (DreamPoint)((Vector3)Layout.wake + (Layout.generator < 9 ? outward * 0.85f : Vector3.zero)), Layout.generator < 9 ? 0f : Layout.wakeYaw);
            }
        }

        /// <summary>
        /// Builds a layout synchronously in one call at a world position, with no ZDO. The
        /// measurement flag keeps Update from starting its own preparation. On error the host is
        /// destroyed immediately and the exception rethrown; on success the caller owns the host.
        /// </summary>
        internal static DreamRoom Measurement(DreamFloorLayout layout, Vector3 position, DreamPreparationProfile profile)
        {
            var host = new GameObject("Dream profiling geometry"); host.transform.position = position;
            DreamRoom room = host.AddComponent<DreamRoom>(); room.measurement = true; room.Layout = layout;
            try
            {
                IEnumerator build = room.BuildGeometry(DreamRoomCatalog.Current, profile, host.transform);
                try { while (build.MoveNext()) { } } finally { (build as IDisposable)?.Dispose(); }
                return room;
            }
            catch { UnityEngine.Object.DestroyImmediate(host); throw; }
        }

        /// <summary>
        /// A tunnel 6.1 long along local +Z, centred at z = 3, so it spans -0.05 to 6.05. The
        /// floor's top sits at y = 0 and the ceiling's underside at 3.5. Walls at x = ±1.4 with
        /// 0.25 thickness leave inner faces at ±1.275.
        /// </summary>
        internal static GameObject CreateAdapter(Transform parent)
        {
            Material material = PrefabManager.Instance.GetPrefab("wood_floor")
                .GetComponentInChildren<Renderer>(true).sharedMaterial;
            GameObject adapter = new GameObject("TorrorexUS_DreamTransition");
            adapter.transform.SetParent(parent, false);
            Block(adapter.transform, "Floor", new Vector3(0f, -0.125f, 3f), new Vector3(3f, .25f, 6.1f), material);
            Block(adapter.transform, "Ceiling", new Vector3(0f, 3.625f, 3f), new Vector3(3f, .25f, 6.1f), material);
            Block(adapter.transform, "Wall", new Vector3(-1.4f, 1.75f, 3f), new Vector3(.25f, 3.5f, 6.1f), material);
            Block(adapter.transform, "Wall", new Vector3(1.4f, 1.75f, 3f), new Vector3(.25f, 3.5f, 6.1f), material);
            return adapter;
        }

        /// <summary>
        /// Seals the gap between a room's wall and the 2.5 wide, 3.5 high tunnel opening at a port.
        /// Panels are placed in the port's frame, with the opening spanning x -1.25 to 1.25 and y 0
        /// to 3.5.
        /// </summary>
        private void Frame(Transform into, DreamPlacement room, int port, Material material)
        {
            DreamRoomDefinition definition = DreamFloorPlanner.Definition(room.room); DreamPort dockPort = definition.ports[port];
            GameObject frame = new GameObject("Dream portal frame");
            void Panel(float left, float right, float bottom, float top)
            {
                // Degenerate panels, 0.01 or less in either size, are skipped.
                if (right - left <= 0.01f || top - bottom <= 0.01f) return;
                Block(frame.transform, "Seal", new Vector3((left + right) / 2f, (bottom + top) / 2f, 0f),
                    new Vector3(right - left, top - bottom, 0.25f), material);
            }
            frame.transform.SetParent(into, false);
            frame.transform.localPosition = (Vector3)DreamFloorPlanner.Port(room, port);
            frame.transform.localRotation = Quaternion.Euler(0f, (room.turn + dockPort.outward) * 90f, 0f);
            var corners = new List<DreamPoint>();
            // The room's four footprint corners are moved so the port point is the origin and
            // unrotated by the port's outward turn. Their x range gives the wall width on each
            // side of the opening.
            foreach (int x in new[] { -1, 1 }) foreach (int z in new[] { -1, 1 })
                corners.Add(DreamFloorPlanner.Rotate(DreamFloorPlanner.Sub(DreamFloorPlanner.P(x * definition.size.x / 2f, 0f, z * definition.size.z / 2f), dockPort.point), -dockPort.outward));
            float minX = float.MaxValue, maxX = float.MinValue;
            foreach (DreamPoint corner in corners) { minX = Mathf.Min(minX, corner.x); maxX = Mathf.Max(maxX, corner.x); }
            // Heights are relative to the port; size.y 8 with port y -4 gives floor 0 and top 8,
            // so the panel below the opening is skipped.
            float floor = -definition.size.y / 2f - dockPort.point.y, top = definition.size.y / 2f - dockPort.point.y;
            // Left and right of the opening, then above it up to the top and below it down to the
            // floor.
            Panel(minX, -1.25f, floor, top); Panel(1.25f, maxX, floor, top); Panel(-1.25f, 1.25f, 3.5f, top); Panel(-1.25f, 1.25f, floor, 0f);
        }

        private static GameObject Block(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
        {
            // A unit cube scaled to size, so it keeps its primitive collider and shares the given
            // material on the piece layer.
            GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            block.name = name; block.layer = LayerMask.NameToLayer("piece");
            block.transform.SetParent(parent, false);
            block.transform.localPosition = position; block.transform.localScale = scale;
            block.GetComponent<Renderer>().sharedMaterial = material;
            return block;
        }

        internal bool Interact(Player player, bool next, DreamWakeTotem totem = null,
            DreamCandle candle = null)
        {
            DreamRunManager manager = DreamRunManager.Current;
            // The room must be prepared and must match the active run manager's current run, floor
            // and revision.
            if (!Ready || !manager || !manager.Active
                || Data.GetString("torrorex.utilitysorcery.zdo.dream.run", "") != manager.RunId
                || Data.GetInt("torrorex.utilitysorcery.zdo.dream.floor", 0) != manager.Floor
                || Data.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0) != manager.Revision)
                return false;
            // next picks the next-floor point, otherwise the wake point; it is converted from
            // layout space to world space for the 3.5 distance check.
            Vector3 target = transform.TransformPoint((Vector3)(next ? Layout.next : Layout.wake));
            if (Vector3.Distance(player.transform.position, target) > 3.5f) return false;
            if (!manager.CanUseContent || !ExitAvailable(next)) return false;
            manager.UseExit(next, Data.m_uid, totem, candle);
            return true;
        }

        internal bool ExitAvailable(bool next)
        {
            // Non-arena floors check exits without content. Arena floors decode the content string
            // only when it changes and cache the result, and an empty string means the challenge
            // is not complete.
            if (Layout == null || Data == null) return false;
            if (Layout.kind != DreamFloorKind.Arena)
                return DreamProgression.CanExit(Layout, null, next);
            string encoded = Data.GetString("torrorex.utilitysorcery.zdo.dream.content", "");
            if (encoded != exitContent)
            {
                challengeComplete = encoded.Length > 0
                    && DreamProgression.CanExit(
                        Layout, DreamCodec.Decode<DreamFloorContent>(encoded), true);
                exitContent = encoded;
            }
            // A completed arena always allows the next exit, but the wake exit only on milestone
            // floors.
            return challengeComplete && (next || DreamProgression.Milestone(Layout.floor));
        }
    }
}
