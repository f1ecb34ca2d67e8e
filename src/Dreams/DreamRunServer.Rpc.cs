/*
 * Handles every dream-run request from clients. Receive authenticates the sender and reads the op,
 * request id, run id and revision. It hands passage and boss-reward ops to their own handlers,
 * then applies a per-sender rate limit and replays the cached reply when a request id repeats.
 * Other ops act on the sender's single journal run and move it through its states: create and
 * enter prepare a floor and send the room, ready activates it, and content ops and checkpoints
 * update it under Store.Transaction. Wake settles a run, next advances it a floor, and finished
 * runs are cleared once the player is back in ordinary space.
 */
namespace ElbeTec.Dreams
{
    using System.Collections.Generic;
    using UnityEngine;

    internal sealed partial class DreamRunServer
    {
        /// <summary>
        /// The response holds the op, request id, encoded run or empty string, room ZDOID or None,
        /// and a diagnostic. It is stored for the sender before sending, so a retry with the same
        /// request id replays exactly these bytes.
        /// </summary>
        private void Reply(long sender, string op, string request, DreamRun run = null,
            ZDO room = null, string diagnostic = "")
        {
            ZPackage response = new(); response.Write(op); response.Write(request);
            response.Write(run == null ? "" : DreamCodec.Encode(run));
            response.Write(room?.m_uid ?? ZDOID.None); response.Write(diagnostic);
            replies[sender] = (request, response.GetArray());
            router.InvokeRoutedRPC(sender, ReplyRpc, response);
        }

        internal void Receive(long sender, ZPackage package)
        {
            // Unauthenticated senders and oversized packages are dropped without a reply.
            if (!Identity(sender, out long player, out ZDO actorZdo) ||
                package.Size() > 6291456) return;
            // Declared outside the try so the catch handlers can see it. They reply only once it
            // holds 32 characters, the length of an "N" format GUID.
            string request = "";
            try
            {
                string op = package.ReadString(); request = package.ReadString();
                string runId = package.ReadString(); int revision = package.ReadInt();
                // Requests whose id is not an "N" format GUID (32 hex digits, no hyphens), or
                // whose run id is longer than 32 characters, are dropped silently.
                if (!System.Guid.TryParseExact(request, "N", out _) ||
                    runId.Length > 32) return;
                // Boss-reward and passage ops skip the general rate limit and the reply cache
                // because they have their own throttles. Passage failures are logged here and
                // never reach the outer catch, so they get no error reply.
                if (op == "bossReward")
                {
                    ReceiveBossReward(sender, player, request, package);
                    return;
                }
                if (op == "passage") { try { ReceivePassage(sender, player,
                        actorZdo, request, runId, revision, package); } catch (System.Exception exception)
                    { log.LogError("[DreamNavigation] Passage persistence/request failed sender=" +
                        sender + ": " + exception); } return; }
                // Accepts at most one new request per sender every 0.05 s, and throttled requests
                // get no reply. The stamp is set before the replay check, so replays count against
                // the limit as well.
                if (rate.TryGetValue(sender, out float limited) && Time.realtimeSinceStartup < limited) return;
                rate[sender] = Time.realtimeSinceStartup + 0.05f;
                if (replies.TryGetValue(sender, out (string Request, byte[] Payload) old) && old.Request == request)
                { router.InvokeRoutedRPC(sender, ReplyRpc, new ZPackage(old.Payload)); return; }
                // Before the store exists, clients are told "wait". They are told "error" once
                // store construction has failed or the catalog reports a failure.
                if (Store == null)
                { Reply(sender, failed || DreamRoomCatalog.Current?.FailureReason != null
                    ? "error" : "wait", request); return; }
                // Only the first journal run of the player is acted on.
                DreamRun run = Store.Journal.runs.Find(r => r.player == player);
                if (op == "hello")
                {
                    // Binds the run to the sender's current connection and suspends it if it was
                    // Active or Entering. All current combat grants are then resent before the
                    // run's status is reported.
                    if (run != null) { run.peer = sender; if (run.state == DreamRunState.Active ||
                        run.state == DreamRunState.Entering) Suspend(run); }
                    foreach (KeyValuePair<string, DreamCombatState.Grant> grant in DreamCombatState.Grants)
                        SendCombat(sender, grant.Key, grant.Value);
                    Reply(sender, run == null ? "none" : (Terminal(run) ? "settle" : "suspended"), request, run);
                    return;
                }
                // Potion and region are admin-only. Region reports the player's slot and position
                // as a diagnostic string.
                if (op == "potion")
                { if (!Admin(sender)) { Reply(sender, "error", request); return; }
                    Reply(sender, "potion", request); return; }
                if (op == "region")
                { if (!Admin(sender)) { Reply(sender, "error", request); return; }
                    DreamAssignment slot = Store.Journal.assignments.Find(a => a.player == player);
                    Reply(sender, "region", request, null, null, slot == null
                        ? "[DreamRun] No region assigned."
                        : "[DreamRun] slot=" + slot.slot + " region=" + (Vector3)slot.position); return; }
                if (op == "create")
                {
                    // Create needs admin rights, an ordinary position, and either no run or a
                    // suspended one. A new run starts Suspended with a fresh id and seed and a
                    // destination 0.15 above the slot. It is prepared before it is journaled, and
                    // its room is ensured whether it is new or existing.
                    if (!Admin(sender) || !DreamTeleportService.Ordinary(actorZdo.GetPosition()) ||
                        (run != null && run.state != DreamRunState.Suspended)) { Reply(sender, "error", request); return; }
                    if (run == null)
                    {
                        DreamAssignment slot = Store.Assign(player);
                        run = new DreamRun { id = System.Guid.NewGuid().ToString("N"),
                            world = Store.Journal.world, player = player, slot = slot.slot,
                            region = slot.position, origin = actorZdo.GetPosition(),
                            destination = (Vector3)slot.position + Vector3.up * 0.15f,
                            seed = System.Guid.NewGuid().GetHashCode(), state = DreamRunState.Suspended, peer = sender };
                        PrepareFloor(run, slot);
                        Store.Transaction(() => Store.Journal.runs.Add(run));
                    }
                    ZDO room = Store.Floors.Ensure(run, Assignment(run));
                    Reply(sender, "created", request, run, room);
                    return;
                }
                if (op == "enter")
                {
                    using DreamLoadProfile.Scope profile = DreamLoadProfile.Measure(
                        "server_entry", true);
                    // After the common header, enter reads the anchor first and then the admin
                    // flag.
                    ZDOID anchor = package.ReadZDOID(); bool admin = package.ReadBool();
                    // Entry is refused until the save boundary is ready, or when the actor is
                    // outside ordinary space, dead, or claims admin without being one.
                    if (!DreamSaveBoundary.Ready || !DreamTeleportService.Ordinary(actorZdo.GetPosition()) ||
                        actorZdo.GetBool(ZDOVars.s_dead) ||
                        actorZdo.GetFloat(ZDOVars.s_health, 0f) <= 0f ||
                        (admin && !Admin(sender)))
                    { Reply(sender, "error", request); return; }
                    // A run waiting to be settled is sent back for settling instead of being
                    // entered again.
                    if (run != null && Terminal(run))
                    { Reply(sender, "settle", request, run); return; }
                    // Non-admin entry needs a Bed prefab anchor within 5 of the character, either
                    // unowned or owned by this player. The first run also needs the permit flag on
                    // the character ZDO.
                    if (!admin)
                    {
                        ZDO bed = ZDOMan.instance.GetZDO(anchor);
                        GameObject prefab = bed == null ? null : ZNetScene.instance.GetPrefab(bed.GetPrefab());
                        if (prefab == null || !prefab.GetComponent<Bed>() || Vector3.Distance(
                                bed.GetPosition(), actorZdo.GetPosition()) > 5f ||
                            (bed.GetLong(ZDOVars.s_owner) != 0L && bed.GetLong(ZDOVars.s_owner) != player) ||
                            (run == null && !actorZdo.GetBool("torrorex.utilitysorcery.zdo.dream.permit")))
                        { Reply(sender, "error", request); return; }
                    }
                    if (run != null && run.state != DreamRunState.Suspended) { Reply(sender, "error", request); return; }
                    // Assign is called even for an existing run, and its slot is used by
                    // PrepareFloor and Ensure below.
                    DreamAssignment slot = Store.Assign(player);
                    // A new run starts Preparing with noEntryItems set, so its first ready must
                    // show an empty inventory.
                    if (run == null) { run = new DreamRun { id = System.Guid.NewGuid().ToString("N"),
                        world = Store.Journal.world, player = player, slot = slot.slot,
                        seed = System.Guid.NewGuid().GetHashCode(), region = slot.position,
                        state = DreamRunState.Preparing, noEntryItems = true }; PrepareFloor(run, slot);
                        Store.Transaction(() => Store.Journal.runs.Add(run)); }
                    // A confirmed run must already have a checkpointed character. The throw
                    // reaches the outer catch, which replies "error".
                    if (run.confirmed && run.character == null)
                        throw new System.InvalidOperationException("Dream checkpoint missing.");
                    run.origin = actorZdo.GetPosition();
                    run.heading = actorZdo.GetRotation().eulerAngles.y;
                    // PrepareFloor runs again even for a run just created; since the layout
                    // exists, it only refreshes the region, destination and placement. The potion
                    // is granted only for a non-admin entry of an unconfirmed run. Combat is
                    // switched off and the run is saved as Entering, so Tick's 60 second stall
                    // limit counts from started.
                    PrepareFloor(run, slot); run.peer = sender; run.started = Time.realtimeSinceStartup;
                    run.request = request; run.potion = !run.confirmed && !admin;
                    run.state = DreamRunState.Entering; SetCombat(run, false); Store.Save();
                    ZDO room = Store.Floors.Ensure(run, slot);
                    // Pushes the room ZDO to the sender along with the reply that names it.
                    ZDOMan.instance.ForceSendZDO(sender, room.m_uid);
                    Reply(sender, "enter", request, run, room);
                    return;
                }
                // Without a run, only "returned" gets an answer ("done"); every other op is
                // dropped.
                if (run == null)
                { if (op == "returned") Reply(sender, "done", request); return; }
                // Ops naming another run id are dropped. Death rebinds the peer before the peer
                // check below, so a death reported from a new connection is accepted.
                if (run.id != runId) return; if (op == "death") run.peer = sender;
                // Returning to ordinary space while suspended is acknowledged without cleaning the
                // floor.
                if (op == "returned" && run.state == DreamRunState.Suspended &&
                    DreamTeleportService.Ordinary(actorZdo.GetPosition()))
                { Reply(sender, "done", request); return; }
                // Every op below is accepted only from the connection currently bound to the run.
                if (run.peer != sender) return;
                // For a finished run, returning from ordinary space cleans the floor and removes
                // the run from the journal. Any other op gets the run back for settling.
                if (Terminal(run))
                {
                    if (op == "returned" && DreamTeleportService.Ordinary(actorZdo.GetPosition()))
                    { Store.Floors.Clean(run); Store.Transaction(() => Store.Journal.runs.Remove(run));
                        Reply(sender, "done", request); }
                    else Reply(sender, "settle", request, run);
                    return;
                }
                // Death does not check the revision. It switches combat off, sets the reward
                // fragments to zero and marks the run DeathPending.
                if (op == "death")
                {
                    SetCombat(run, false);
                    Store.Transaction(() => { run.state = DreamRunState.DeathPending; run.rewardFragments = 0L; });
                    Reply(sender, "settle", request, run);
                    return;
                }
                // Every op below must name the run's current revision.
                if (revision != run.revision) { Reply(sender, "error", request); return; }
                if (op == "combatReady")
                {
                    ZDOID anchor = package.ReadZDOID();
                    // Combat can be enabled only for an active, confirmed run whose root matches
                    // the anchor, with the actor alive and inside the floor with a 2 margin.
                    if (run.state != DreamRunState.Active || !run.confirmed ||
                        !Store.Floors.IsRoot(run, anchor) || !Store.Floors.HasRoot(run) ||
                        !DreamFloorManager.Contains(run, actorZdo.GetPosition(), 2f) ||
                        actorZdo.GetBool(ZDOVars.s_dead) ||
                        actorZdo.GetFloat(ZDOVars.s_health, 0f) <= 0f)
                    { Reply(sender, "error", request); return; }
                    SetCombat(run, true);
                    Reply(sender, "combatActive", request);
                    return;
                }
                // Reads the draft floor, content sequence, checkpoint, next character, item
                // prefab, grid x and y, and quality, in that order.
                if (op == "loot" || op == "sell" || op == "buy" ||
                    op == "upgrade" || op == "repair")
                {
                    int draftFloor = package.ReadInt();
                    int contentSequence = package.ReadInt();
                    long checkpoint = package.ReadLong();
                    DreamCharacterState nextCharacter =
                        DreamCodec.Decode<DreamCharacterState>(package.ReadString());
                    string itemPrefab = package.ReadString();
                    int gridX = package.ReadInt();
                    int gridY = package.ReadInt();
                    int quality = package.ReadInt();
                    if (run.state != DreamRunState.Active || run.floor != draftFloor ||
                        run.content == null || itemPrefab.Length > 128 ||
                        actorZdo.GetBool(ZDOVars.s_dead) ||
                        actorZdo.GetFloat(ZDOVars.s_health, 0f) <= 0f)
                    { Reply(sender, "contentDenied", request); return; }
                    // A Replay admission returns the current run unchanged, so a repeated content
                    // operation has no effect.
                    DreamContentAdmission admission = DreamContentTransactions.Admit(
                        run, draftFloor, contentSequence, checkpoint, request);
                    if (admission == DreamContentAdmission.Replay)
                    { Reply(sender, "content", request, run); return; }
                    // A failed validation throws to the outer catch and replies "error" rather
                    // than "contentDenied".
                    DreamCharacterContext.Validate(nextCharacter);
                    DreamFragments.ValidateInventory(run, nextCharacter);
                    if (admission != DreamContentAdmission.Apply ||
                        !Store.Floors.HasRoot(run) ||
                        !DreamFloorManager.Contains(run, actorZdo.GetPosition(), 1f) ||
                        !DreamFloorManager.Contains(run, nextCharacter.position, 1f))
                    { Reply(sender, "contentDenied", request); return; }
                    // Apply works on a copy, and only a successful apply replaces the journal
                    // entry. The checkpoint advances by one with checked arithmetic, so a client
                    // checkpoint of 7 is stored as 8 and an overflow throws. The request id is
                    // recorded and the sequence increased, so a later request that expects the old
                    // sequence is not admitted.
                    DreamRun candidate = DreamCodec.Copy(run);
                    if (!DreamContentTransactions.Apply(candidate, op, itemPrefab,
                        gridX, gridY, quality, nextCharacter,
                        actorZdo.GetPosition()))
                    { Reply(sender, "contentDenied", request); return; }
                    candidate.character = nextCharacter; candidate.checkpoint = checked(checkpoint + 1L);
                    candidate.content.sequence++; candidate.content.lastOperation = request;
                    candidate.content.operations.Add(request);
                    // The snapshot is given both the original run and the candidate.
                    candidate.objects = Store.Floors.Snapshot(run, candidate);
                    Store.Transaction(() => Store.Journal.runs[
                        Store.Journal.runs.IndexOf(run)] = candidate);
                    Store.Floors.PublishContent(candidate);
                    Reply(sender, "content", request, candidate);
                    return;
                }
                // Plain checkpoints, ready, and admin-only arena or dungeon scheduling share this
                // path, for Active or Entering runs only.
                bool schedule = op == "arena" || op == "dungeon";
                if (op == "checkpoint" || op == "ready" || schedule)
                {
                    DreamPersistenceMetrics.Snapshot beforePersistence =
                        DreamPersistenceMetrics.Capture();
                    if (schedule && (!Admin(sender) || run.state != DreamRunState.Active))
                    { Reply(sender, "error", request); return; }
                    if (run.state != DreamRunState.Active && run.state != DreamRunState.Entering) return;
                    int expectedContent = package.ReadInt();
                    if (expectedContent != (run.content?.sequence ?? 0))
                    {
                        // A plain checkpoint with a stale content sequence is dropped silently;
                        // ready and scheduling ops reply "error".
                        if (op != "checkpoint") Reply(sender, "error", request);
                        return;
                    }
                    long checkpoint = package.ReadLong();
                    DreamCharacterState state = DreamCodec.Decode<DreamCharacterState>(package.ReadString());
                    DreamCharacterContext.Validate(state);
                    DreamFragments.ValidateInventory(run, state);
                    // A first ready of a run created by enter must carry an empty inventory,
                    // unless a character was already saved.
                    if (op == "ready" && run.noEntryItems && !run.confirmed &&
                        run.character == null &&
                        DreamContentTransactions.Decode(state, run.id).NrOfItems() != 0)
                        throw new System.InvalidOperationException(
                            "Weak dream entry requires an empty initial inventory.");
                    // The checkpoint must increase strictly: with 5 stored, a received 5 is
                    // rejected. The position must also be inside the floor with a 2 margin.
                    if (checkpoint <= run.checkpoint ||
                        !DreamFloorManager.Contains(run, state.position, 2f))
                    { if (op == "ready" || schedule) {
                            log.LogWarning("[DreamRun] Ready rejected invalid checkpoint/region; run=" +
                                run.id + " floor=" + run.floor);
                            Reply(sender, "error", request);
                        } return; }
                    if (op == "ready" && !DreamRunRules.AtEntry(run, state.position))
                    {
                        log.LogWarning("[DreamRun] Ready rejected outside accepted entry target; run=" +
                            run.id + " floor=" + run.floor + " checkpoint=" + (Vector3)state.position +
                            " network=" + actorZdo.GetPosition() + " target=" +
                            (Vector3)DreamRunRules.EntryTarget(run));
                        Reply(sender, "error", request);
                        return;
                    }
                    // If the actor's network position has not yet reached the entry target,
                    // nothing is stored and no reply is sent. A later ready that finds it there
                    // goes through.
                    if (op == "ready" && !DreamRunRules.AtEntry(run, actorZdo.GetPosition()))
                    {
                        if (Time.realtimeSinceStartup >= nextEntryDiagnostic)
                        {
                            nextEntryDiagnostic = Time.realtimeSinceStartup + 5f;
                            log.LogWarning("[DreamRun] Ready waiting for network entry position; run=" +
                                run.id + " floor=" + run.floor + " checkpoint=" + (Vector3)state.position +
                                " network=" + actorZdo.GetPosition() + " target=" +
                                (Vector3)DreamRunRules.EntryTarget(run));
                        }
                        return;
                    }
                    using DreamLoadProfile.Scope profile = DreamLoadProfile.Measure(
                        "server_" + op, op == "ready");
                    // One transaction stores the character, checkpoint and object snapshot.
                    // Scheduling also sets the next floor kind with an override. Ready marks the
                    // run Active and confirmed and clears the previous floor, whose objects are
                    // then cleaned.
                    Store.Transaction(() =>
                    { run.character = state; run.checkpoint = checkpoint;
                        run.objects = Store.Floors.Snapshot(run, run);
                        if (schedule)
                        { run.nextFloorKind = op == "arena"
                            ? DreamFloorKind.Arena : DreamFloorKind.Dungeon;
                            run.hasFloorOverride = true; }
                        if (op == "ready")
                        { run.state = DreamRunState.Active; run.confirmed = true;
                            run.previousFloor = null; } });
                    Store.Floors.PublishContent(run);
                    if (op == "ready") { Store.Floors.CleanPrevious(run); Reply(sender, "active", request, run); }
                    else if (schedule) Reply(sender, "scheduled", request, run);
                    if (DreamPreparationProfile.Enabled)
                        log.LogInfo("[DreamCheckpoint] side=server " +
                            beforePersistence.Report());
                    return;
                }
                if (op == "suspend") { Suspend(run); Reply(sender, "suspended", request, run); return; }
                // Wake and next read the admin flag before the anchor, the reverse of enter. They
                // are refused unless the run is active, CanExit allows this op, the actor is
                // alive, and the sender is admin or at the exit. A refused next on an active run
                // answers "nextDenied".
                if (op == "wake" || op == "next")
                {
                    using DreamLoadProfile.Scope transition = DreamLoadProfile.Measure(
                        "server_" + op, true);
                    bool admin = package.ReadBool(); ZDOID anchor = package.ReadZDOID();
                    if (run.state != DreamRunState.Active ||
                        !DreamProgression.CanExit(run.layout, run.content, op == "next") ||
                        actorZdo.GetBool(ZDOVars.s_dead) ||
                        actorZdo.GetFloat(ZDOVars.s_health, 0f) <= 0f ||
                        (admin && !Admin(sender)) || (!admin && !AtExit(run, anchor,
                        actorZdo.GetPosition(), op == "next")))
                    { Reply(sender, op == "next" && run.state == DreamRunState.Active ? "nextDenied" : "error", request); return; }
                    if (op == "wake")
                    {
                        // Wake checks the content sequence and checkpoint the same way as a
                        // checkpoint, and an invalid checkpoint is dropped silently. The fragments
                        // in the decoded inventory become the reward, combat is switched off, and
                        // the run moves to RewardPending.
                        int expectedContent = package.ReadInt();
                        if (expectedContent != (run.content?.sequence ?? 0))
                        { Reply(sender, "error", request); return; }
                        long checkpoint = package.ReadLong();
                        DreamCharacterState wakeCharacter =
                            DreamCodec.Decode<DreamCharacterState>(package.ReadString());
                        DreamCharacterContext.Validate(wakeCharacter);
                        DreamFragments.ValidateInventory(run, wakeCharacter);
                        if (checkpoint <= run.checkpoint ||
                            !DreamFloorManager.Contains(run, wakeCharacter.position, 2f)) return;
                        long amount = DreamFragments.Count(DreamContentTransactions.Decode(
                            wakeCharacter, run.id));
                        SetCombat(run, false);
                        Store.Transaction(() => { run.character = wakeCharacter;
                            run.checkpoint = checkpoint; run.rewardFragments = amount; run.state = DreamRunState.RewardPending; });
                        Reply(sender, "settle", request, run);
                        return;
                    }
                    // Advancing a floor needs a character that has already been checkpointed.
                    if (run.character == null) return;
                    int nextContent = package.ReadInt();
                    if (nextContent != (run.content?.sequence ?? 0))
                    { Reply(sender, "error", request); return; }
                    long nextCheckpoint = package.ReadLong();
                    DreamCharacterState nextCharacter = DreamCodec.Decode<DreamCharacterState>(package.ReadString());
                    DreamCharacterContext.Validate(nextCharacter);
                    DreamFragments.ValidateInventory(run, nextCharacter);
                    if (nextCheckpoint <= run.checkpoint ||
                        !DreamFloorManager.Contains(run, nextCharacter.position, 2f)) return;
                    SetCombat(run, false);
                    // Within one transaction, the current floor is copied with the new character,
                    // checkpoint and object snapshot and kept as previousFloor. The run is then
                    // advanced and its next floor prepared.
                    Store.Transaction(() =>
                    {
                        DreamRun snapshot = DreamCodec.Copy(run);
                        snapshot.character = DreamCodec.Copy(nextCharacter);
                        snapshot.checkpoint = nextCheckpoint;
                        snapshot.objects = Store.Floors.Snapshot(run, snapshot);
                        DreamRunRules.Advance(run, nextCharacter, nextCheckpoint);
                        run.previousFloor = snapshot;
                        PrepareFloor(run, Assignment(run));
                    });
                    // Resetting started makes Tick's 60 second stall limit count from the new
                    // floor.
                    run.started = Time.realtimeSinceStartup;
                    ZDO room = Store.Floors.Ensure(run, Assignment(run));
                    ZDOMan.instance.ForceSendZDO(sender, room.m_uid);
                    Reply(sender, "floor", request, run, room);
                    return;
                }
                if (op == "returned" && run.state == DreamRunState.Suspended &&
                    DreamTeleportService.Ordinary(actorZdo.GetPosition()))
                { Store.Floors.Clean(run); Reply(sender, "done", request); }
            }
            catch (DreamRegionUnavailableException failure)
            { log.LogWarning("[DreamRun] " + failure.Message);
                if (request.Length == 32) Reply(sender, "full", request); }
            catch (System.Exception exception)
            { log.LogError("[DreamRun] Request failed sender=" + sender + ": " + exception);
                if (request.Length == 32) Reply(sender, "error", request); }
        }

        private void ReceivePassage(long sender, long player, ZDO character,
            string request, string runId, int revision, ZPackage package)
        {
            // Passages have their own 512-size cap and a 0.05 s per-sender throttle. A throttled
            // or rejected passage request gets no reply.
            if (Store == null || package.Size() > 512 ||
                (passageRate.TryGetValue(sender, out float limited) &&
                Time.realtimeSinceStartup < limited)) return;
            passageRate[sender] = Time.realtimeSinceStartup + 0.05f;
            DreamRun run = Store.Journal.runs.Find(r => r.player == player);
            int floor = package.ReadInt();
            string passageId = package.ReadString();
            DreamPoint exactSource = package.ReadVector3();
            DreamPoint exactDestination = package.ReadVector3();
            if (passageId.Length > 80 || !DreamPassageState.CanExplore(
                run, sender, player, runId, revision, floor)) return;
            // A passage already explored is accepted without being checked again. A new one also
            // needs combat enabled, a living character and a floor root.
            bool accepted = run.exploredPassages?.Contains(passageId) == true;
            if (!accepted && DreamCombatState.Enabled(run.id, run.floor, run.revision) &&
                !character.GetBool(ZDOVars.s_dead) &&
                character.GetFloat(ZDOVars.s_health, 0f) > 0f &&
                Store.Floors.HasRoot(run))
            {
                // The cached graph is reused only while the revision matches, and is rebuilt
                // otherwise.
                if (!navigation.TryGetValue(runId, out var cached) ||
                    cached.Item1 != revision)
                {
                    cached = (revision, new DreamPassageGraph(run.layout, run.region));
                    navigation[runId] = cached;
                }
                // The player's capsule is clamped to a radius of at least 0.3 and a height of at
                // least 1.8, so a collider radius of 0.25 becomes 0.3. If the prefab or collider
                // is missing, 0.35 and 1.8 are used.
                GameObject prefab = ZNetScene.instance.GetPrefab("Player");
                CapsuleCollider capsule = prefab ? prefab.GetComponent<CapsuleCollider>() : null;
                float radius = capsule ? Mathf.Max(0.3f, capsule.radius) : 0.35f;
                float height = capsule ? Mathf.Max(1.8f, capsule.height) : 1.8f;
                accepted = DreamPassageState.Accept(cached.Item2, passageId,
                    exactSource, exactDestination, DreamFloorPlanner.Sub(
                        character.GetPosition(), run.region), radius, height);
                if (accepted)
                    Store.Transaction(() =>
                    {
                        if (run.exploredPassages == null)
                            run.exploredPassages = new List<string>();
                        run.exploredPassages.Add(passageId);
                    });
            }
            // Once past the early returns, a result is always sent, with the accepted flag set
            // even when the passage is refused.
            ZPackage result = new();
            result.Write("passage"); result.Write(request); result.Write(runId);
            result.Write(revision); result.Write(floor); result.Write(passageId);
            result.Write(accepted);
            router.InvokeRoutedRPC(sender, ReplyRpc, result);
        }

        private void ReceiveBossReward(long sender, long player, string request, ZPackage package)
        {
            if (Store == null || package.Size() > 512) return;
            string id = package.ReadString();
            bool select = package.ReadBool();
            bool acknowledge = package.ReadBool();
            bool unlock = package.ReadBool();
            int skill = package.ReadInt();
            float from = package.ReadSingle();
            int maxedSkill = package.ReadInt();
            (long, int) key = (sender, acknowledge ? 3 : maxedSkill != 0 ? 2 : select ? 1 : 0);
            if (rewardRate.TryGetValue(key, out float limited) &&
                Time.realtimeSinceStartup < limited) return;
            rewardRate[key] = Time.realtimeSinceStartup + 0.05f;
            // An empty id picks the player's first reward that has not been acknowledged.
            DreamBossReward reward = id.Length == 0
                ? Store.Journal.bossRewards?.Find(r => r.player == player && !r.acknowledged)
                : Store.Journal.bossRewards?.Find(r => r.player == player && r.id == id);
            if (reward != null)
            {
                // Maxed replacement, selection and acknowledgement may all apply in one request,
                // in that order, each in its own transaction.
                if (maxedSkill != 0)
                    Store.Transaction(() => DreamBossRewards.ReplaceMaxed(
                        reward, maxedSkill, skill, from));
                if (select && !reward.selected)
                {
                    // An ineligible skill returns without a reply. Skill 0 skips the eligibility
                    // check.
                    if (skill != 0 && !DreamSkillReward.Eligible(
                        (global::Skills.SkillType)skill)) return;
                    Store.Transaction(() => DreamBossRewards.Select(reward, unlock, skill, from));
                }
                if (acknowledge && reward.selected && !reward.acknowledged)
                {
                    // Acknowledgement must repeat the selected skill and unlock flag. The target
                    // is min(100, from + 1), so 42 gives 43 and 99.5 gives 100, and skill 0 gives
                    // 0.
                    if (reward.skill != skill || reward.unlock != unlock) return;
                    Store.Transaction(() => { reward.from = from;
                        reward.target = skill == 0 ? 0f : Mathf.Min(100f, from + 1f);
                        reward.acknowledged = true; });
                }
            }
            // The reply carries the encoded reward, or an empty string when none was found.
            ZPackage result = new();
            result.Write("bossReward"); result.Write(request);
            result.Write(reward == null ? "" : DreamCodec.Encode(reward));
            router.InvokeRoutedRPC(sender, ReplyRpc, result);
        }
    }
}
