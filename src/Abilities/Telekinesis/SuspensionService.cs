/*
 * Keeps objects picked up with Telekinesis suspended near the local player, each one holding back
 * a fixed reserve from the player's maximum concentration. Adopt stores an object's offset in the
 * player's flat heading frame. On every physics step, Tick moves the object to the player's
 * position plus that offset rotated by a smoothed heading. Tick releases an entry when its network
 * lease, ZDO ownership, item snapshot, permission or range check fails. ApplyReserve lowers the
 * maximum and publishes limit data on the player's ZDO, which PublishedLimit validates when read
 * back. Initialize must run first, since FixedUpdate does nothing while Config is null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using BepInEx.Logging;
using ElbeTec.Core;
using ElbeTec.Skills;
using ElbeTec.Progression;

namespace ElbeTec.Abilities.Telekinesis
{
    /// <summary>
    /// Server-bound settings under the "Suspension" section; the float settings go through Bind, so
    /// each has a fixed acceptable range.
    /// </summary>
    internal sealed class SuspensionConfig
    {
        internal readonly BepInEx.Configuration.ConfigEntry<bool> Enabled;
        internal readonly BepInEx.Configuration.ConfigEntry<int> UnlockCost;
        internal readonly BepInEx.Configuration.ConfigEntry<float> ActivationHoldSeconds;
        internal readonly BepInEx.Configuration.ConfigEntry<float> OutOfRangeTimeoutSeconds;
        internal readonly BepInEx.Configuration.ConfigEntry<float> OutOfRangeWarningInterval;
        internal readonly BepInEx.Configuration.ConfigEntry<float> AimToleranceDegrees;
        internal SuspensionConfig(BepInEx.Configuration.ConfigFile file)
        {
            Enabled = ConfigBindings.Server(file, "Suspension", "Enabled", true, "Enable Suspension.");
            UnlockCost = ConfigBindings.Server(file, "Suspension", "UnlockCost", 5, new BepInEx.Configuration.ConfigDescription("Weightless Dust required to learn Suspension.", new BepInEx.Configuration.AcceptableValueRange<int>(1, 100)));
            ActivationHoldSeconds = Bind(file, "ActivationHoldSeconds", 0.7f, 0.1f, 5f, "Ability key hold duration in seconds.");
            OutOfRangeTimeoutSeconds = Bind(file, "OutOfRangeTimeoutSeconds", 10f, 1f, 60f, "Continuous time outside Telekinesis range before release.");
            OutOfRangeWarningInterval = Bind(file, "OutOfRangeWarningInterval", 1f, 1f, 60f, "Minimum interval between shared range warnings.");
            AimToleranceDegrees = Bind(file, "AimToleranceDegrees", 6f, 0f, 20f, "Selection tolerance around visible object surfaces.");
        }
        private static BepInEx.Configuration.ConfigEntry<float> Bind(BepInEx.Configuration.ConfigFile file, string key, float value, float min, float max, string description) { return ConfigBindings.Server(file, "Suspension", key, value, new BepInEx.Configuration.ConfigDescription(description, new BepInEx.Configuration.AcceptableValueRange<float>(min, max))); }
    }

    internal static class SuspensionRules
    {
        /// <summary>
        /// Checks run in priority order. An ordinary hold suspends even while a session exists, and
        /// an existing session blocks both release and quick throw. For example, disabled with no
        /// session, an aimed own object and quick throw available gives QuickThrow.
        /// </summary>
        internal static SuspensionHoldAction HoldAction(bool enabled, bool ordinaryHeld, bool hasSession, bool ownAimed, bool quickAvailable)
        {
            if (enabled && ordinaryHeld) return SuspensionHoldAction.Suspend;
            if (hasSession) return SuspensionHoldAction.None;
            if (enabled && ownAimed) return SuspensionHoldAction.Release;
            return quickAvailable ? SuspensionHoldAction.QuickThrow : SuspensionHoldAction.None;
        }
        /// <summary>
        /// Counts whole reserves that fit in the maximum, for example 100 / 18 = 5.55, floored to
        /// 5. A non-finite input, a negative maximum or a non-positive reserve gives 0. The
        /// division runs in double and is capped at int.MaxValue before the cast.
        /// </summary>
        internal static int Capacity(float maximum, float reserve) { if (!TelekinesisBalance.Finite(maximum) || !TelekinesisBalance.Finite(reserve) || maximum < 0f || reserve <= 0f) return 0; return (int)Math.Min(int.MaxValue, Math.Floor((double)maximum / reserve)); }
        /// <summary>
        /// Clamps the count into [0, Capacity] before subtracting, so the result never goes below
        /// zero. For example, maximum 100, reserve 18 and count 7 gives min(7, 5) = 5, so 100 - 90
        /// = 10.
        /// </summary>
        internal static float AvailableMaximum(float maximum, float reserve, int count) { return Math.Max(0f, maximum - reserve * Math.Min(Math.Max(0, count), Capacity(maximum, reserve))); }
        /// <summary>
        /// outsideSince uses -1 to mean inside range. The first outside call stamps the current
        /// time, and expiry needs the whole timeout to pass without a return to range. With timeout
        /// 10, outside since 3.0 and now 13.0, this returns true; coming back inside resets the
        /// stamp.
        /// </summary>
        internal static bool RangeExpired(bool outside, float now, float timeout, ref float outsideSince)
        {
            if (!outside) { outsideSince = -1f; return false; }
            if (outsideSince < 0f) outsideSince = now;
            return now - outsideSince >= timeout;
        }
    }

    /// <summary>
    /// The last initialized instance is exposed as Current. All entries belong to one owner player
    /// at a time.
    /// </summary>
    internal sealed class SuspensionService : MonoBehaviour
    {
        /// <summary>
        /// Entries are kept in adoption order, so the ReleaseAt(0) loops always drop the oldest
        /// suspension first.
        /// </summary>
        private readonly List<Entry> entries = new List<Entry>();
        private TelekinesisConfig telekinesis;
        private SorceryPersistence progression;
        private SorceryAwakeningService awakening;
        private SkillService skills;
        private ManualLogSource log;
        private Player owner;
        /// <summary>
        /// Player position from the previous tick; Tick releases everything if the player moves
        /// more than 20 units between ticks.
        /// </summary>
        private Vector3 previousPlayerPosition;
        /// <summary>
        /// capacity is the sanitized maximum from the last ApplyReserve call, and Prepare and Adopt
        /// read this cached value. The other two fields are realtimeSinceStartup stamps used for
        /// throttling.
        /// </summary>
        private float capacity, nextWarning, nextRecalculate;
        /// <summary>
        /// Set once by Shutdown and never cleared, so a stopped service stays inert.
        /// </summary>
        private bool stopped;
        internal static SuspensionService Current { get; private set; }
        internal SuspensionConfig Config { get; private set; }
        /// <summary>
        /// Sets Current and subscribes to progression and both Enabled settings; Shutdown removes
        /// the same handlers.
        /// </summary>
        internal void Initialize(SuspensionConfig config, TelekinesisConfig physicsConfig, SorceryPersistence persistence, SorceryAwakeningService awakening, SkillService skills, ManualLogSource log) { Config = config; telekinesis = physicsConfig; progression = persistence; this.awakening = awakening; this.skills = skills; this.log = log; Current = this; progression.Changed += Changed; config.Enabled.SettingChanged += ConfigChanged; telekinesis.Enabled.SettingChanged += ConfigChanged; }
        /// <summary>
        /// Every condition must hold; when this turns false, Changed and Tick release all entries.
        /// </summary>
        internal bool Enabled(Player player) { return !stopped && Config.Enabled.Value && telekinesis.Enabled.Value && PlayerAuthority.IsWorldReady && PlayerAuthority.IsLocalOwner(player) && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() && !player.IsAttached() && progression.IsAwakened(player) && progression.AbilityAssigned(player, "telekinesis") && progression.ModifierEnabled(player, "telekinesis", "suspension"); }
        /// <summary>
        /// For the owner, this is the concentration currently held back. For example, capacity 100,
        /// reserve 18 and 2 entries gives 100 - 64 = 36. Any other player gets 0.
        /// </summary>
        internal float ReservedConcentration(Player player) { if (owner != player) return 0f; return capacity - SuspensionRules.AvailableMaximum(capacity, Reserve(player), entries.Count); }
        private float Reserve(Player player) { return AbilityBalanceRuntime.Get(player, "telekinesis", "suspension").Reserve; }
        /// <summary>
        /// The smaller of the balance's object cap and the number of reserves that fit in the given
        /// maximum.
        /// </summary>
        private int Limit(Player player, float maximum) { return Math.Min(AbilityBalanceRuntime.Get(player, "telekinesis", "suspension").MaxSuspendedObjects, SuspensionRules.Capacity(maximum, Reserve(player))); }
        /// <summary>
        /// Reads the values another peer wrote in ApplyReserve. Returns 0 unless the availability
        /// flag is set and the power and learned level are valid. The limit must also equal the
        /// balance result for that power, the reserve must lie in 16..20 and the limit in 1..11.
        /// The result is then capped by capacity: a limit of 4 with capacity 50 and reserve 18
        /// gives min(4, 2) = 2.
        /// </summary>
        internal static int PublishedLimit(ZDO character)
        {
            if (character == null || !character.GetBool("torrorex.utilitysorcery.zdo.telekinesis.suspension_available")) return 0;
            float reserve = character.GetFloat("torrorex.utilitysorcery.zdo.telekinesis.suspension_reserve");
            int limit = character.GetInt("torrorex.utilitysorcery.zdo.telekinesis.suspension_limit");
            int power = character.GetInt("torrorex.utilitysorcery.zdo.telekinesis.suspension_power", -1);
            if (!TelekinesisPowerState.Valid(power, character.GetInt("torrorex.utilitysorcery.zdo.telekinesis.suspension_learned_level", -1)) || limit != AbilityBalance.Calculate("telekinesis", "suspension", power, 0f, 18f).MaxSuspendedObjects) return 0;
            if (!TelekinesisBalance.Finite(reserve) || reserve < 16f || reserve > 20f || limit < 1 || limit > 11) return 0;
            return Math.Min(limit, SuspensionRules.Capacity(character.GetFloat("torrorex.utilitysorcery.zdo.telekinesis.suspension_capacity"), reserve));
        }
        /// <summary>
        /// Enabled plus the requirement that Telekinesis is the currently selected ability.
        /// </summary>
        internal bool Available(Player player) { return Enabled(player) && progression.SelectedAbility(player) == "telekinesis"; }
        internal float Level(Player player) { return PlayerAuthority.IsLocalOwner(player) ? skills.GetLevel(player, "telekinesis") : 0f; }
        /// <summary>
        /// Only reacts for the local player. When the ability is no longer enabled, it releases
        /// everything and then asks the awakening service to recalculate.
        /// </summary>
        private void Changed(Player player)
        {
            if (player != Player.m_localPlayer) return;
            if (!Enabled(player)) ReleaseAll();
            awakening.Recalculate(player);
        }
        /// <summary>
        /// A toggle of either Enabled setting takes the same path as a progression change.
        /// </summary>
        private void ConfigChanged(object sender, EventArgs args) { Changed(Player.m_localPlayer); }
        /// <summary>
        /// Takes the player's maximum and returns it reduced by the reserves in use. A non-finite
        /// or negative maximum becomes 0. The limit is 0 when the ability is disabled or another
        /// player owns the entries, which releases all of them. The ZDO values are then refreshed
        /// for other peers.
        /// </summary>
        internal void ApplyReserve(Player player, ref float maximum)
        {
            if (!PlayerAuthority.IsLocalOwner(player)) return;
            bool enabled = Enabled(player);
            capacity = TelekinesisBalance.Finite(maximum) ? Mathf.Max(0f, maximum) : 0f;
            int limit = enabled && (owner == null || owner == player) ? Limit(player, capacity) : 0;
            while (entries.Count > limit) ReleaseAt(0);
            maximum = SuspensionRules.AvailableMaximum(capacity, Reserve(player), entries.Count);
            ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
            int power = AbilityBalanceRuntime.Power(player, "telekinesis", "suspension");
            int learned = AbilityBalanceRuntime.LearnedLevel(player, "telekinesis", "suspension");
            // Compares first so unchanged values cause no ZDO writes and no forced send on every
            // call; any single difference rewrites all six values.
            if (zdo.GetInt("torrorex.utilitysorcery.zdo.telekinesis.suspension_power", -1) != power || zdo.GetInt("torrorex.utilitysorcery.zdo.telekinesis.suspension_learned_level", -1) != learned || zdo.GetBool("torrorex.utilitysorcery.zdo.telekinesis.suspension_available") != enabled || zdo.GetFloat("torrorex.utilitysorcery.zdo.telekinesis.suspension_capacity", -1f) != capacity || zdo.GetFloat("torrorex.utilitysorcery.zdo.telekinesis.suspension_reserve", -1f) != Reserve(player) || zdo.GetInt("torrorex.utilitysorcery.zdo.telekinesis.suspension_limit") != AbilityBalanceRuntime.Get(player, "telekinesis", "suspension").MaxSuspendedObjects)
            { zdo.Set("torrorex.utilitysorcery.zdo.telekinesis.suspension_power", power); zdo.Set("torrorex.utilitysorcery.zdo.telekinesis.suspension_learned_level", learned); zdo.Set("torrorex.utilitysorcery.zdo.telekinesis.suspension_available", enabled); zdo.Set("torrorex.utilitysorcery.zdo.telekinesis.suspension_capacity", capacity); zdo.Set("torrorex.utilitysorcery.zdo.telekinesis.suspension_reserve", Reserve(player)); zdo.Set("torrorex.utilitysorcery.zdo.telekinesis.suspension_limit", AbilityBalanceRuntime.Get(player, "telekinesis", "suspension").MaxSuspendedObjects); ZDOMan.instance?.ForceSendZDO(zdo.m_uid); }
        }
        /// <summary>
        /// Makes room for one new suspension by releasing the oldest entries until the count is
        /// below the limit. With limit 3 and 3 entries, one is released. A limit of 0 releases
        /// every entry and returns false.
        /// </summary>
        internal bool Prepare(Player player)
        {
            if (!Available(player)) return false;
            awakening.Recalculate(player);
            int limit = Limit(player, capacity);
            while (entries.Count > 0 && entries.Count >= limit) ReleaseAt(0);
            awakening.Recalculate(player);
            return limit > 0;
        }
        /// <summary>
        /// Rejects an unavailable player, a target that cannot follow, a duplicate id or a full
        /// list. Adopting for a different player first releases all entries of the previous owner.
        /// </summary>
        internal bool Adopt(Player player, string id, TelekinesisTargetAdapter target, TelekinesisPhysicsController physics, long networkOwner)
        {
            if (!Available(player) || !target.CanFollow(player) || entries.Exists(value => value.Id == id)) return false;
            awakening.Recalculate(player);
            if (entries.Count >= Limit(player, capacity)) return false;
            if (owner != player) { ReleaseAll(); owner = player; }
            // Resets the jump baseline when the list starts empty, so a stale position cannot trip
            // the 20-unit release check in Tick.
            if (entries.Count == 0) previousPlayerPosition = player.transform.position;
            Quaternion initial = Heading(player);
            // The offset is stored in heading-local space through the inverse of the initial
            // heading. When the heading later turns, the destination swings around the player.
            entries.Add(new Entry { Id = id, Target = target, Physics = physics, Owner = networkOwner, ItemSnapshot = new TelekinesisItemImpact(target), Heading = initial, Offset = Quaternion.Inverse(initial) * (target.Body.worldCenterOfMass - player.transform.position), PreviousPosition = target.Body.position });
            awakening.Recalculate(player);
            return true;
        }
        internal bool HasAimed(Player player) { return FindAimed(player) >= 0; }
        /// <summary>
        /// The lease must be Suspended and match this peer and character. The entry must be
        /// controllable with its item unchanged, its ZDO must be the leased object, and its network
        /// owner must be the one recorded at adoption.
        /// </summary>
        internal bool CanReclaim(Player player, string id)
        {
            if (owner != player || !Available(player)) return false;
            TelekinesisLease lease = TelekinesisNetworkManager.Current ? TelekinesisNetworkManager.Current.Get(id) : null; if (lease == null || lease.Phase != TelekinesisPhase.Suspended || lease.Peer != ZNet.GetUID() || lease.Character != player.GetZDOID()) return false;
            Entry entry = entries.Find(value => value.Id == id); return entry != null && entry.Target.CanControl(player) && entry.ItemSnapshot.Unchanged && entry.Target.View.GetZDO().m_uid == lease.Object && entry.Target.View.GetZDO().GetOwner() == entry.Owner;
        }
        /// <summary>
        /// Removes the entry without calling Release on the network manager, so the lease is left
        /// in place.
        /// </summary>
        internal void CompleteReclaim(Player player, string id) { if (owner != player) return; int index = entries.FindIndex(value => value.Id == id); if (index < 0) return; entries.RemoveAt(index); awakening.Recalculate(player); }
        internal bool ReleaseAimed(Player player)
        {
            int index = FindAimed(player); if (index < 0) return false; ReleaseAt(index); awakening.Recalculate(player); return true;
        }
        /// <summary>
        /// Picks the suspended entry with the smallest aim angle, breaking ties by distance.
        /// Returns -1 when no entry scores or the player is not the available owner.
        /// </summary>
        private int FindAimed(Player player)
        {
            if (player != owner || !Available(player)) return -1; int index = -1; float angle = float.PositiveInfinity, distance = float.PositiveInfinity;
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i]; TelekinesisLease lease = TelekinesisNetworkManager.Current ? TelekinesisNetworkManager.Current.Get(entry.Id) : null;
                if (lease == null || lease.Phase != TelekinesisPhase.Suspended || lease.Peer != ZNet.GetUID() || !entry.Target.CanFollow(player) || !SuspensionTargeting.Score(player, entry.Target, Config.AimToleranceDegrees.Value, out float candidate, out float range)) continue;
                if (candidate < angle || candidate == angle && range < distance) { index = i; angle = candidate; distance = range; }
            }
            return index;
        }
        /// <summary>
        /// Uses the horizontal part of the player's forward vector and falls back to world forward
        /// when that part is nearly zero, as when looking straight up or down.
        /// </summary>
        private static Quaternion Heading(Player player) { Vector3 flat = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up); return Quaternion.LookRotation(flat.sqrMagnitude > 0.001f ? flat : Vector3.forward, Vector3.up); }
        /// <summary>
        /// Any exception in Tick releases every entry instead of leaving objects half-controlled.
        /// </summary>
        private void FixedUpdate()
        {
            if (Config == null || stopped) return;
            try { Tick(); }
            catch (Exception error) { log.LogError("Suspension following failed; releasing objects: " + error); ReleaseAll(); awakening.Recalculate(owner); }
        }
        private void Tick()
        {
            // Recalculation is throttled to every 0.2 s of real time. The count is checked again
            // afterwards because the recalculation may have changed the entries.
            if (entries.Count == 0) return; Player local = Player.m_localPlayer;
            if (Time.realtimeSinceStartup >= nextRecalculate) { nextRecalculate = Time.realtimeSinceStartup + 0.2f; awakening.Recalculate(local); }
            if (entries.Count == 0) return;
            TelekinesisNetworkManager network = TelekinesisNetworkManager.Current;
            // All entries are released together if the local player changed, the ability is
            // disabled, the network is missing or not ready, or the player jumped more than 20
            // units since the last tick.
            if (local != owner || !Enabled(owner) || !network || !network.Ready || Vector3.Distance(owner.transform.position, previousPlayerPosition) > 20f) { ReleaseAll(); awakening.Recalculate(owner); return; }
            previousPlayerPosition = owner.transform.position; int power = AbilityBalanceRuntime.Power(owner, "telekinesis", null); float range = telekinesis.Range(power); float now = Time.realtimeSinceStartup; bool outsideAny = false; bool removed = false;
            // Iterates backwards so RemoveAt and ReleaseAt inside the loop do not skip entries.
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                Entry entry = entries[i]; TelekinesisTargetAdapter target = entry.Target; TelekinesisLease lease = network.Get(entry.Id);
                // A Held lease with a resume order has been taken back into holding, so the entry
                // is dropped without releasing that lease.
                if (lease != null && lease.Phase == TelekinesisPhase.Held && lease.ResumeOrder > 0) { entries.RemoveAt(i); removed = true; continue; }
                // A lease that is missing, no longer Suspended or stale past the network timeout
                // releases the entry. So do a lost follow ability, a changed item, a swapped ZDO
                // or network owner, or a move since last tick that permissions disallow.
                if (lease == null || lease.Phase != TelekinesisPhase.Suspended || now - lease.Updated > telekinesis.NetworkTimeout.Value || !target.CanFollow(owner) || !entry.ItemSnapshot.Unchanged || target.View.GetZDO().m_uid != lease.Object || target.View.GetZDO().GetOwner() != entry.Owner || !TelekinesisPermissions.Allowed(owner.GetPlayerID(), entry.PreviousPosition, target.Body.position, lease.Radius, false)) { ReleaseAt(i); removed = true; continue; }
                entry.PreviousPosition = target.Body.position; bool outside = target.DistanceTo(owner.transform.position) > range; if (SuspensionRules.RangeExpired(outside, now, Config.OutOfRangeTimeoutSeconds.Value, ref entry.OutsideSince)) { ReleaseAt(i); removed = true; continue; }
                outsideAny |= outside;
                // Framerate-independent smoothing: at a fixed step of 0.02 s, the heading moves 1
                // - e^-0.12 ≈ 11% toward the current heading each step.
                entry.Heading = Quaternion.Slerp(entry.Heading, Heading(owner), 1f - Mathf.Exp(-6f * Time.fixedDeltaTime)); Vector3 destination = owner.transform.position + entry.Heading * entry.Offset;
                // Permission is checked from the current body position to the destination, and a
                // failed physics application also releases the entry.
                if (!TelekinesisPermissions.Allowed(owner.GetPlayerID(), target.Body.position, destination, lease.Radius, false) || !entry.Physics.TryApplyAt(destination, power, Time.fixedDeltaTime)) { ReleaseAt(i); removed = true; continue; }
            }
            // One shared warning for all out-of-range entries, spaced by the warning interval.
            if (outsideAny && now >= nextWarning) { nextWarning = now + Config.OutOfRangeWarningInterval.Value; ElbeTec.Effects.AbilityEffectEvents.Failure(owner, "telekinesis", AbilityResult.Failed(AbilityFailure.InvalidTarget, null)); }
            if (removed) awakening.Recalculate(owner);
        }
        /// <summary>
        /// Removes the entry from the list before releasing its lease on the network manager, when
        /// one exists.
        /// </summary>
        private void ReleaseAt(int index)
        {
            Entry entry = entries[index]; entries.RemoveAt(index); if (TelekinesisNetworkManager.Current) TelekinesisNetworkManager.Current.Release(entry.Id);
        }
        private void ReleaseAll() { while (entries.Count > 0) ReleaseAt(0); }
        internal void ReleaseForTransition(Player player) { if (owner == player) ReleaseAll(); }
        /// <summary>
        /// Idempotent because of the stopped flag; it releases everything and unhooks the handlers
        /// that Initialize added.
        /// </summary>
        internal void Shutdown()
        {
            if (stopped) return; stopped = true; ReleaseAll();
            if (progression != null) progression.Changed -= Changed;
            if (Config != null) { Config.Enabled.SettingChanged -= ConfigChanged; telekinesis.Enabled.SettingChanged -= ConfigChanged; }
            awakening?.Recalculate(Player.m_localPlayer); if (Current == this) Current = null;
        }
        /// <summary>
        /// Only shuts down after Initialize has run, since before that Config is null.
        /// </summary>
        private void OnDisable() { if (Config != null) Shutdown(); }
        private void OnDestroy() { Shutdown(); }

        /// <summary>
        /// Owner is the network owner recorded at adoption, and OutsideSince starts at the -1
        /// "inside range" sentinel.
        /// </summary>
        private sealed class Entry
        {
            internal string Id; internal TelekinesisTargetAdapter Target; internal TelekinesisItemImpact ItemSnapshot; internal TelekinesisPhysicsController Physics; internal long Owner;
            internal Vector3 Offset, PreviousPosition; internal Quaternion Heading; internal float OutsideSince = -1f;
        }
    }

    internal static class SuspensionTargeting
    {
        /// <summary>
        /// Raycast mask that skips the Ignore Raycast and Water layers.
        /// </summary>
        private static readonly int Mask = ~Physics.IgnoreRaycastLayer & ~LayerMask.GetMask("Water");
        /// <summary>
        /// For each eligible collider, projects the collider's bounds center onto the camera's
        /// center ray and skips colliders behind the camera. It takes the collider's closest point
        /// to that ray point and measures the angle from the ray. The smallest visible angle within
        /// tolerance wins, with ties going to the nearer point.
        /// </summary>
        internal static bool Score(Player player, TelekinesisTargetAdapter target, float tolerance, out float angle, out float distance)
        {
            angle = distance = float.PositiveInfinity; Camera camera = Utils.GetMainCamera(); if (!camera || !target.Body) return false;
            Ray ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f));
            foreach (Collider collider in target.ShapeColliders)
            {
                if (!collider || !collider.enabled || collider.isTrigger || !collider.gameObject.activeInHierarchy || Array.IndexOf(target.Bodies, collider.attachedRigidbody) < 0 || !TelekinesisGeometry.SupportsClosest(collider)) continue;
                float center = Vector3.Dot(collider.bounds.center - ray.origin, ray.direction); if (center <= 0f) continue;
                Vector3 point = collider.ClosestPoint(ray.GetPoint(center)); Vector3 delta = point - ray.origin; float candidate = Vector3.Angle(ray.direction, delta);
                if (candidate > tolerance || candidate > angle || (candidate == angle && delta.magnitude >= distance) || !Visible(player, target, ray.origin, point)) continue;
                angle = candidate; distance = delta.magnitude;
            }
            return !float.IsPositiveInfinity(angle);
        }
        /// <summary>
        /// The ray stops 0.03 short of the surface point, so the target's own surface does not
        /// count as a blocker. Any hit that is neither the player nor one of the target's bodies
        /// hides the point.
        /// </summary>
        private static bool Visible(Player player, TelekinesisTargetAdapter target, Vector3 origin, Vector3 point)
        {
            Vector3 delta = point - origin;
            foreach (RaycastHit hit in Physics.RaycastAll(origin, delta.normalized, Mathf.Max(0f, delta.magnitude - 0.03f), Mask, QueryTriggerInteraction.Ignore))
                if (hit.collider.GetComponentInParent<Player>() != player && Array.IndexOf(target.Bodies, hit.rigidbody) < 0) return false;
            return true;
        }
    }
}
