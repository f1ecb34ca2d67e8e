/*
 * Holds a local player in place during a dream teleport and decides when the destination is fit to
 * arrive at. Protect freezes the player's rigidbody, turns off gravity and the ability controller,
 * and cancels other transitions; Begin then records the target, room and deadline and starts the
 * game's teleport. While the teleport runs, Gate keeps the private teleport timer at or below 2.1
 * until Ready reports the destination usable, and Ready caches its answer for 0.2 seconds and
 * keeps the blocking reason. Room arrivals are compared with the run, floor and revision last
 * passed to Expect. Release restores the saved physics and ability state, while Cancel only ends
 * the flight.
 */
using HarmonyLib;
using ElbeTec.Abilities;
using ElbeTec.Abilities.Telekinesis;
using ElbeTec.Core;
using UnityEngine;

namespace ElbeTec.Dreams;

internal sealed class DreamTeleportService
{
    /// <summary>
    /// Harmony references to private Player teleport fields, written directly by Begin, Gate and
    /// Cancel.
    /// </summary>
    static readonly AccessTools.FieldRef<Player, bool> teleporting = AccessTools.FieldRefAccess<Player, bool>("m_teleporting");
    static readonly AccessTools.FieldRef<Player, float> timer = AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");
    static readonly AccessTools.FieldRef<Player, float> cooldown = AccessTools.FieldRefAccess<Player, float>("m_teleportCooldown");
    internal readonly DreamCandleFade CandleFade = new();
    internal Player Player;
    internal bool Protected;
    internal bool InFlight;
    internal bool ToRoom;
    internal Vector3 Target;
    internal ZDOID Room;
    internal float Deadline;
    /// <summary>
    /// Last reason a readiness check failed, or "ready"; Begin resets it to "not-checked".
    /// </summary>
    internal string ReadinessBlocker { get; private set; } = "not-checked";
    /// <summary>
    /// Saved by Protect and written back by Release.
    /// </summary>
    bool oldGravity;
    RigidbodyConstraints oldConstraints;
    Rigidbody body;
    AbilityController abilities;
    bool abilitiesEnabled;
    /// <summary>
    /// Time of the next allowed readiness check and its cached result, used by Ready to throttle
    /// work.
    /// </summary>
    float nextReadyCheck;
    bool lastReady;
    string expectedRun;
    int expectedFloor;
    int expectedRevision;
    /// <summary>
    /// Stopwatch timestamp of the profiled attempt; zero means profiling is off or the outcome is
    /// already logged.
    /// </summary>
    long profileStarted;
    double readinessWork;
    int readinessChecks;
    /// <summary>
    /// -1 means the milestone has not been reached yet; each is set once, in milliseconds since the
    /// start.
    /// </summary>
    double areaReadyAfter = -1;
    double geometryReadyAfter = -1;
    double spawnReadyAfter = -1;

    void FinishProfile(string outcome)
    {
        // Keeps the log to one line per attempt; Begin calls this with "retargeted" so an
        // unfinished earlier attempt is reported before a new one starts.
        if (profileStarted == 0) return;
        UnityEngine.Debug.Log("[DreamTeleport] outcome=" + outcome +
            " to_room=" + ToRoom +
            " elapsed_ms=" + DreamLoadProfile.Number(DreamLoadProfile.Elapsed(profileStarted)) +
            " area_ready_after_ms=" + DreamLoadProfile.Number(areaReadyAfter) +
            " geometry_ready_after_ms=" + DreamLoadProfile.Number(geometryReadyAfter) +
            " spawn_ready_after_ms=" + DreamLoadProfile.Number(spawnReadyAfter) +
            " readiness_work_ms=" + DreamLoadProfile.Number(readinessWork) +
            " checks=" + readinessChecks);
        profileStarted = 0;
    }

    internal void Expect(DreamRun run)
    {
        expectedRun = run.id; expectedFloor = run.floor; expectedRevision = run.revision;
    }

    internal void Protect(Player player)
    {
        // A repeat call for the same player does nothing, so the saved gravity and constraints are
        // not overwritten with the frozen values; a different player first has the old one
        // released.
        if (Protected && Player == player) return;
        if (Protected) Release();
        Player = player;
        body = player.GetComponent<Rigidbody>();
        oldGravity = body.useGravity;
        oldConstraints = body.constraints;
        body.constraints = RigidbodyConstraints.FreezeAll;
        Protected = true;
        DreamGameplayRestrictions.Refresh();
        body.useGravity = false;
        body.linearVelocity = Vector3.zero;
        player.StopMovement();
        if (InventoryGui.instance && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        HoldAbilities();
        SuspensionService.Current?.ReleaseForTransition(player);
        RecallWorldTracking.ReleaseForTransition(player);
        // Searches inactive objects too, so any recall flight owned by this player is cancelled.
        foreach (var flight in UnityEngine.Object.FindObjectsByType<RecallFlight>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (flight.Owner == player) flight.Cancel();
    }

    internal bool Begin(Player player, Vector3 target, Quaternion rotation, ZDOID room, bool toRoom, float timeout)
    {
        // Only the local owner is moved; protection is not applied otherwise.
        if (!PlayerAuthority.IsLocalOwner(player)) return false;
        Protect(player);
        FinishProfile("retargeted");
        Target = target;
        Room = room;
        ToRoom = toRoom;
        profileStarted = DreamPreparationProfile.Enabled ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        readinessWork = 0; readinessChecks = 0;
        areaReadyAfter = geometryReadyAfter = spawnReadyAfter = -1;
        Deadline = Time.realtimeSinceStartup + timeout;
        ReadinessBlocker = "not-checked"; nextReadyCheck = 0; lastReady = false;
        teleporting(player) = false; cooldown(player) = 2f;
        // If the game refuses the teleport, the player stays protected with InFlight false and the
        // caller has to release them.
        if (!player.TeleportTo(target, rotation, true)) return false;
        InFlight = true;
        return true;
    }

    /// <summary>
    /// Null for ordinary targets, when no scene exists, or while the room instance is not loaded.
    /// </summary>
    internal string GeometryFailure
    {
        get
        {
            if (!ToRoom || !ZNetScene.instance) return null;
            var instance = ZNetScene.instance.FindInstance(Room);
            return instance
                ? instance.GetComponent<DreamRoom>()?.FailureReason
                : null;
        }
    }

    internal bool Ready(bool refresh = false)
    {
        // Example: a check at 10.0 s sets the next to 10.2 s, so a call at 10.1 s returns the
        // cached result; refresh forces a new check.
        if (!refresh && Time.realtimeSinceStartup < nextReadyCheck) return lastReady;
        nextReadyCheck = Time.realtimeSinceStartup + 0.2f;
        var started = profileStarted != 0 ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        lastReady = CheckReadiness();
        if (started != 0)
        {
            readinessWork += DreamLoadProfile.Elapsed(started);
            readinessChecks++;
            // Records the first time the destination was ready, only while profiling.
            if (lastReady && spawnReadyAfter < 0)
                spawnReadyAfter = DreamLoadProfile.Elapsed(profileStarted);
        }
        return lastReady;
    }

    bool CheckReadiness()
    {
        // Area loading is checked first, so every later blocker implies the area is ready.
        if (!Player || !ZNetScene.instance || !ZNetScene.instance.IsAreaReady(Target))
            return Blocked("player-or-area");
        if (profileStarted != 0 && areaReadyAfter < 0)
            areaReadyAfter = DreamLoadProfile.Elapsed(profileStarted);

        if (ToRoom)
        {
            var instance = ZNetScene.instance.FindInstance(Room);
            var room = instance ? instance.GetComponent<DreamRoom>() : null;
            if (!room || !room.Ready || room.FailureReason != null)
                return Blocked("floor-not-ready");
            // The room becomes ready at its prepared stage; an active activator
            // must also wait until current physical preparation completes.
            if (!room.Data.GetBool("torrorex.utilitysorcery.zdo.dream.complete", false)) return Blocked("floor-incomplete");
            // A same-frame object recycler may retain the logical instance while
            // its outgoing identity is inactive. Retry, but never recover or
            // accept a floor after the target run/floor/revision changes.
            if (!room.isActiveAndEnabled || room.Data.GetString("torrorex.utilitysorcery.zdo.dream.run", "") != expectedRun
                || room.Layout.floor != expectedFloor || room.PreparedRevision != expectedRevision
                || room.Data.GetInt("torrorex.utilitysorcery.zdo.dream.floor", 0) != expectedFloor
                || room.Data.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0) != expectedRevision)
                return Blocked("floor-identity");
            // Marks when the room passed its readiness and identity checks, before arena and
            // landing checks.
            if (profileStarted != 0 && geometryReadyAfter < 0)
                geometryReadyAfter =
                    DreamLoadProfile.Elapsed(profileStarted);
            if (room.Layout.kind == DreamFloorKind.Arena && !ArenaGeometryReady(instance, room))
                return Blocked("arena-geometry");
            // Casting from one unit above the target over three units means support on the "piece"
            // layer must lie within two units below the target.
            if (!Physics.Raycast(Target + Vector3.up, Vector3.down, out var hit, 3f,
                LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore))
                return Blocked("support-missing");
            // The support must belong to this same room and be no steeper than a normal with y of
            // 0.7, about 46 degrees.
            if (hit.collider.GetComponentInParent<DreamRoom>() != room || hit.normal.y < 0.7f)
                return Blocked("support-foreign-or-steep");
            if (!Clear(Target)) return Blocked("landing-obstructed");
            ReadinessBlocker = "ready";
            return true;
        }
        // Ordinary targets must sit close to ground: the supported point is lifted 0.15 above the
        // hit, so the target must be within 0.3 of that.
        if (!SafeSurface(Target, out var safe) || Vector3.Distance(Target, safe) >= 0.3f)
            return Blocked("ordinary-surface");
        ReadinessBlocker = "ready";
        return true;
    }

    bool Blocked(string reason)
    {
        ReadinessBlocker = reason;
        return false;
    }

    /// <summary>
    /// Any disabled collider or inactive object under the room instance blocks arrival.
    /// </summary>
    static bool ArenaGeometryReady(GameObject instance, DreamRoom room)
    {
        foreach (var collider in instance.GetComponentsInChildren<Collider>(true))
            if (!collider.enabled || !collider.gameObject.activeInHierarchy)
                return false;
        return DreamRegionOccupancy.LocalGeometryClear(room);
    }

    /// <summary>Ordinary gravity and ledge support checked only at surface-entry generation.</summary>
    internal static bool SafeSurface(Vector3 near, out Vector3 safe)
    {
        safe = near;
        return ZNetScene.instance && ZNetScene.instance.IsAreaReady(near) && SupportedSurface(near, out safe);
    }

    /// <summary>Valid ground support independent of temporary terminal area occupancy.</summary>
    internal static bool SupportedSurface(Vector3 near, out Vector3 safe)
    {
        safe = near;
        // Casting from three above over eight units accepts surfaces from three above to five
        // below; hits on characters or rigidbodies are rejected.
        if (!Physics.Raycast(near + Vector3.up * 3f, Vector3.down, out var hit, 8f,
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"),
            QueryTriggerInteraction.Ignore) || hit.normal.y < 0.7f ||
            hit.collider.GetComponentInParent<Character>() || hit.rigidbody)
            return false;
        safe = hit.point + Vector3.up * 0.15f;
        return Clear(safe);
    }

    /// <summary>
    /// Uses the local player's capsule, else the player prefab's; radius is at least 0.3 and height
    /// at least 1.8, with 0.35 by 1.8 when no capsule is found.
    /// </summary>
    internal static (float radius, float height) Body()
    {
        var source = Player.m_localPlayer ? Player.m_localPlayer.gameObject
            : ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player") : null;
        var capsule = source ? source.GetComponent<CapsuleCollider>() : null;
        return (capsule ? System.Math.Max(0.3f, capsule.radius) : 0.35f,
            capsule ? System.Math.Max(1.8f, capsule.height) : 1.8f);
    }

    internal static bool Clear(Vector3 point)
    {
        var (radius, height) = Body();
        // Example with radius 0.35 and height 1.8: sphere centres at 0.37 and 1.45 above the
        // point, so the capsule spans 0.02 to 1.8 and ignores contact right at floor level.
        return !Physics.CheckCapsule(ClearanceFoot(point, radius),
            point + Vector3.up * (height - radius),
            radius, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"),
            QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Bottom center of physical body space for an explicit safe center; metal
    /// lower skin and gameplay/support tolerance do not make it obstructed.
    /// </summary>
    internal static Vector3 ClearanceFoot(Vector3 point, float radius) =>
        point + Vector3.up * (radius + 0.02f);

    /// <summary>
    /// Called repeatedly; retries holding abilities in case the controller was missing at protect
    /// time.
    /// </summary>
    internal void Tick()
    {
        if (Protected) HoldAbilities();
        // Zero residual independent motion while the engine is waiting.
        if (Protected && body && !InFlight) body.linearVelocity = Vector3.zero;
    }

    void HoldAbilities()
    {
        // Abilities are taken over only once per protection; Release clears the reference so the
        // next protection saves a fresh state.
        if (abilities || !Player) return;
        abilities = Player.GetComponent<AbilityController>();
        if (!abilities) return;
        abilitiesEnabled = abilities.enabled;
        abilities.enabled = false;
    }

    internal static Vector3 Fallback()
    {
        // Uses the start temple icon when the zone system knows it, otherwise a fixed point high
        // above the origin.
        if (ZoneSystem.instance && ZoneSystem.instance.GetLocationIcon("StartTemple", out var temple))
            return temple + new Vector3(4f, 1f, 0f);
        return new Vector3(4f, 50f, 0f);
    }

    /// <summary>
    /// Rejects NaN and coordinates outside the horizontal and vertical bounds below.
    /// </summary>
    internal static bool Ordinary(Vector3 p) =>
        !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) &&
        Mathf.Abs(p.x) < 9900f && Mathf.Abs(p.z) < 9900f && p.y > -50f && p.y < 1000f;

    internal void Gate(Player player, float dt)
    {
        // Only acts on the protected player while this service's flight is active and the game
        // reports a teleport.
        if (!Protected || Player != player || !InFlight || !player.IsTeleporting()) return;
        // Passes the timer value as it will be after this frame's delta.
        DreamRunManager.Current?.BeforeTeleportMove(player, timer(player) + dt);
        if (body) body.useGravity = false;
        // Holds the timer at 2.1 while the destination is not ready, so the teleport cannot
        // progress past that point; Ready's cache limits the cost per frame.
        if (!Ready() && timer(player) > 2.1f) timer(player) = 2.1f;
    }

    /// <summary>
    /// Physics state is restored only if the rigidbody still exists.
    /// </summary>
    internal void Release()
    {
        CandleFade.Clear();
        FinishProfile("released");
        if (body)
        {
            body.useGravity = oldGravity;
            body.constraints = oldConstraints;
        }
        if (abilities) abilities.enabled = abilitiesEnabled;
        abilities = null;
        Protected = false; InFlight = false; Player = null; body = null;
        DreamGameplayRestrictions.Refresh();
    }

    /// <summary>
    /// Ends the flight but keeps protection; Release is still needed to restore gravity,
    /// constraints and abilities.
    /// </summary>
    internal void Cancel()
    {
        CandleFade.Clear();
        FinishProfile("cancelled");
        // Cancellation owns the outgoing full-bright transition; a stale seed must
        // not restore an active dream envelope over restored ordinary night state.
        DreamAtmosphereController.RestoreCurrent();
        if (Player && InFlight) teleporting(Player) = false;
        InFlight = false;
    }
}
