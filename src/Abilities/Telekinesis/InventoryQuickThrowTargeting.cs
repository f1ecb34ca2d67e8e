/*
 * Supports quick throws in four ways: it tracks a single unit taken from an inventory, carries
 * combat-assist settings across the network, and picks, validates and aims at a target character.
 * InventoryRemovalReceipt snapshots a stack and later confirms its removal once.
 * QuickThrowCombatSettings copies config values and serializes them in a fixed field order. On the
 * client, SelectDetailed proposes the best legal, visible character inside the aim cone.
 * ServerTarget rechecks that proposal and stores the reason on the lease. At launch, Aim turns the
 * target into a point, or falls back to the lease's manual aim.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ElbeTec.Core;

namespace ElbeTec.Abilities.Telekinesis
{
    /// <summary>
    /// Snapshots a stack when the throw starts. Unit is the item itself for a stack of one; for
    /// larger stacks it is the Clone() result with its count set to one, e.g. a stack of 5 yields a
    /// Unit with m_stack 1.
    /// </summary>
    internal sealed class InventoryRemovalReceipt
    {
        private readonly Inventory inventory;
        private readonly ItemDrop.ItemData source;
        private readonly int count;
        private readonly bool present;
        internal readonly ItemDrop.ItemData Unit;
        internal bool Committed { get; private set; }
        internal InventoryRemovalReceipt(Inventory inventory, ItemDrop.ItemData source)
        {
            this.inventory = inventory; this.source = source; count = source.m_stack;
            // When the item was absent or had no count, present is false and Confirm can never
            // succeed.
            present = inventory.ContainsItem(source) && count > 0;
            Unit = source;
            if (count > 1) { Unit = source.Clone(); Unit.m_stack = 1; }
        }
        // Returns true only for the exact empty/partial removal and only once.
        internal bool Confirm(Inventory current, Action<ItemDrop.ItemData> publish)
        {
            // Fails for a different inventory, a repeat call, or a presence and count comparison
            // that InventoryQuickThrowRules.Removed rejects. Committed is set before publish, so a
            // call made from inside publish returns false.
            if (!present || Committed || !ReferenceEquals(inventory, current) ||
                !InventoryQuickThrowRules.Removed(inventory.ContainsItem(source), count, source.m_stack)) return false;
            Committed = true;
            publish(Unit);
            return true;
        }
    }
    /// <summary>
    /// Combat-assist values taken from config at throw time; Capture never sets MassScale, so it
    /// stays 1 unless changed elsewhere or read from a package.
    /// </summary>
    internal sealed class QuickThrowCombatSettings
    {
        internal bool Assist, Prediction, Steering, Lift, ImprovedLOS;
        internal float Angle, Range, PredictionTime, SteeringTime, TurnRate, LockRange, LiftHeight, LiftTime, MassScale = 1f;
        internal bool NearMiss, SmallOnly;
        internal float MassInfluence, TotalAngle, CloseDistance, CloseMultiplier, OcclusionGrace;
        internal float Tolerance, MaxTolerance, SmallRadius;
        internal float SteeringResponse => QuickThrowPrediction.SteeringResponse(MassScale, MassInfluence);
        /// <summary>
        /// E.g. TurnRate 90, a mass response of 0.5 and CloseMultiplier 2 give 90 within
        /// CloseDistance and 45 beyond it.
        /// </summary>
        internal float SteeringRate(float distance) => TurnRate * SteeringResponse * (distance <= CloseDistance ? CloseMultiplier : 1f);
        internal static QuickThrowCombatSettings Capture(QuickThrowConfig c) => new QuickThrowCombatSettings { Assist = c.TargetAssistEnabled.Value, Prediction = c.PredictionEnabled.Value, Steering = c.SteeringEnabled.Value, Lift = c.PreLaunchLiftEnabled.Value, ImprovedLOS = c.ImprovedLineOfSightEnabled.Value, Angle = c.TargetAssistAngle.Value, Range = c.TargetAssistRange.Value, PredictionTime = c.MaxPredictionTime.Value, SteeringTime = c.SteeringDuration.Value, TurnRate = c.SteeringMaxTurnRate.Value, LockRange = c.SteeringMaxTargetDistance.Value, LiftHeight = c.PreLaunchLiftHeight.Value, LiftTime = c.PreLaunchLiftDuration.Value, NearMiss = c.NearMissAssistEnabled.Value, SmallOnly = c.NearMissSmallTargetOnly.Value, MassInfluence = c.SteeringMassInfluence.Value, TotalAngle = c.SteeringMaximumTotalAngle.Value, CloseDistance = c.CloseRangeSteeringDistance.Value, CloseMultiplier = c.CloseRangeSteeringMultiplier.Value, OcclusionGrace = c.TargetOcclusionGrace.Value, Tolerance = c.NearMissTolerance.Value, MaxTolerance = c.NearMissMaxTolerance.Value, SmallRadius = c.SmallTargetMaxRadius.Value };
        internal void Write(ZPackage p)
        {
            // ZPackage reads values back by position, so Read must list the same fields with the
            // same types in this exact order; a new field needs both methods changed.
            p.Write(Assist); p.Write(Prediction); p.Write(Steering); p.Write(Lift); p.Write(ImprovedLOS); p.Write(Angle); p.Write(Range); p.Write(PredictionTime); p.Write(SteeringTime); p.Write(TurnRate); p.Write(LockRange); p.Write(LiftHeight); p.Write(LiftTime); p.Write(MassScale); p.Write(NearMiss); p.Write(SmallOnly); p.Write(MassInfluence); p.Write(TotalAngle); p.Write(CloseDistance); p.Write(CloseMultiplier); p.Write(OcclusionGrace); p.Write(Tolerance); p.Write(MaxTolerance); p.Write(SmallRadius);
        }
        internal static QuickThrowCombatSettings Read(ZPackage p) => new QuickThrowCombatSettings { Assist = p.ReadBool(), Prediction = p.ReadBool(), Steering = p.ReadBool(), Lift = p.ReadBool(), ImprovedLOS = p.ReadBool(), Angle = p.ReadSingle(), Range = p.ReadSingle(), PredictionTime = p.ReadSingle(), SteeringTime = p.ReadSingle(), TurnRate = p.ReadSingle(), LockRange = p.ReadSingle(), LiftHeight = p.ReadSingle(), LiftTime = p.ReadSingle(), MassScale = p.ReadSingle(), NearMiss = p.ReadBool(), SmallOnly = p.ReadBool(), MassInfluence = p.ReadSingle(), TotalAngle = p.ReadSingle(), CloseDistance = p.ReadSingle(), CloseMultiplier = p.ReadSingle(), OcclusionGrace = p.ReadSingle(), Tolerance = p.ReadSingle(), MaxTolerance = p.ReadSingle(), SmallRadius = p.ReadSingle() };
    }
    public static class QuickThrowCombatRules
    {
        /// <summary>
        /// A target qualifies when it is not the caster, is alive and may be damaged, and is either
        /// a player under legal PvP or a non-player that is untamed, hostile and a monster.
        /// </summary>
        public static bool Eligible(bool self, bool dead, bool player, bool legalPvp, bool tamed, bool hostile, bool monster, bool damageAllowed)
            => !self && !dead && damageAllowed && (player ? legalPvp : !tamed && hostile && monster);
        /// <summary>
        /// Angles are bucketed to tenths of a degree, so 12.34 and 12.38 both floor to 123 and tie.
        /// The tiny epsilon keeps a product such as 122.9999999 in bucket 123. Ties go to
        /// QuickThrowSelection.Prefer, and negative or non-finite candidates never win.
        /// </summary>
        public static bool Prefer(float angle, float distance, ZDOID id, float bestAngle, float bestDistance, ZDOID bestId)
        {
            if (!TelekinesisBalance.Finite(angle) || angle < 0 || !TelekinesisBalance.Finite(distance) || distance < 0) return false;
            double a = Math.Floor(angle * 10d + 0.00001d), b = Math.Floor(bestAngle * 10d + 0.00001d);
            return a < b || (a == b && QuickThrowSelection.Prefer(distance, id, bestDistance, bestId));
        }
    }
    internal static class QuickThrowCombatTargeting
    {
        /// <summary>
        /// Returns null for a missing character; otherwise the override view when set, else the
        /// character's own component.
        /// </summary>
        internal static ZNetView View(Character target) => target ? (target.m_nViewOverride ? target.m_nViewOverride : target.GetComponent<ZNetView>()) : null;
        internal static Vector3 Center(Character target)
        {
            // Uses the collider's bounds center if a collider exists. A non-finite result, or one
            // 100 units or more from the transform, falls back to GetCenterPoint.
            var c = target.GetCollider(); var p = c ? c.bounds.center : target.GetCenterPoint();
            return TelekinesisThrowMath.Finite(p) && Vector3.Distance(p, target.transform.position) < 100f ? p : target.GetCenterPoint();
        }
        internal static bool Legal(Player player, Character target)
        {
            if (!player || !target || View(target) == null || !View(target).IsValid()) return false;
            var manager = TelekinesisNetworkManager.Current;
            if (!manager || !TelekinesisDamagePolicy.PermittedPrefab(target.gameObject, manager.Config) ||
                !TelekinesisPermissions.Allowed(player.GetPlayerID(), Center(target), Center(target), 0f, true)) return false;
            var playerTarget = target as Player;
            // damageAllowed is always true here. PvP requires both players to have it enabled, and
            // tamed counts either the live flag or the ZDO flag.
            return QuickThrowCombatRules.Eligible(player == target, target.IsDead(), playerTarget, playerTarget && player.IsPVPEnabled() && playerTarget.IsPVPEnabled(),
                target.IsTamed() || View(target).GetZDO().GetBool(ZDOVars.s_tamed, false), !playerTarget && BaseAI.IsEnemy(target, player), target.GetBaseAI() is MonsterAI, true);
        }
        /// <summary>
        /// Every layer except the ignore-raycast layer and water.
        /// </summary>
        private static readonly int Mask = ~Physics.IgnoreRaycastLayer & ~LayerMask.GetMask("Water");
        internal static bool Visible(Vector3 from, Vector3 to, Character player, Character target, Rigidbody source = null)
        {
            var direction = to - from;
            // A non-finite segment, or one shorter than 0.01 units, counts as not visible.
            if (!TelekinesisThrowMath.Finite(direction) || direction.sqrMagnitude < 0.0001f) return false;
            // Any hit that is not the source body, the player or the target blocks the line, so
            // hits on the two characters' own colliders are ignored.
            foreach (var o in Physics.RaycastAll(from, direction.normalized, direction.magnitude, Mask, QueryTriggerInteraction.Ignore))
                if ((!source || o.rigidbody != source) && (!player || o.collider.GetComponentInParent<Character>() != player) && (!target || o.collider.GetComponentInParent<Character>() != target)) return false;
            return true;
        }
        internal static ZDOID Select(Player player, Ray ray, QuickThrowCombatSettings settings)
        {
            // Discards the reason, distance and angle.
            string reason; float distance, angle; return SelectDetailed(player, ray, settings, out reason, out distance, out angle);
        }
        internal static bool VisibleTarget(Vector3 from, Character player, Character target, Rigidbody source, out Vector3 point)
        {
            // Tries three points in order: the center, a chest point 65 percent of the half-height
            // above the bounds center, then the collider point closest to the origin. If none is
            // clear, point is left at the center and the result is false.
            point = Center(target); if (Visible(from, point, player, target, source)) return true;
            var c = target.GetCollider(); if (!c) return false;
            var bounds = c.bounds;
            var chest = bounds.center + Vector3.up * (bounds.extents.y * 0.65f);
            if (Visible(from, chest, player, target, source)) { point = chest; return true; }
            var closest = c.ClosestPoint(from);
            if ((closest - from).sqrMagnitude > 0.0001f && Visible(from, closest, player, target, source)) { point = closest; return true; }
            return false;
        }
        internal static ZDOID SelectDetailed(Player player, Ray ray, QuickThrowCombatSettings settings, out string reason, out float selectedDistance, out float selectedAngle)
        {
            // Reasons reported: NoTarget, OutsideAimCone, TargetNotHostile, TargetOccluded and
            // TargetProposed.
            reason = "NoTarget"; selectedDistance = 0; selectedAngle = 0;
            if (!settings.Assist) return ZDOID.None;
            ZDOID selected = ZDOID.None; float best = float.PositiveInfinity, bestDistance = float.PositiveInfinity;
            foreach (var candidate in Character.GetAllCharacters())
            {
                if (!candidate) continue;
                var point = Center(candidate); var distance = Vector3.Distance(player.transform.position, point);
                // Range is measured from the player's position, not the ray origin.
                if (candidate == player || distance > settings.Range) continue;
                // The cone gets 16 units beyond Range. reason keeps the most telling failure:
                // OutsideAimCone replaces only NoTarget, TargetNotHostile never overwrites
                // TargetOccluded, and TargetOccluded always wins.
                if (!QuickThrowPrediction.InCone(ray.origin, ray.direction, point, settings.Angle, settings.Range + 16f)) { if (reason == "NoTarget") reason = "OutsideAimCone"; continue; }
                if (!Legal(player, candidate)) { if (reason != "TargetOccluded") reason = "TargetNotHostile"; continue; }
                Vector3 visible;
                if (!VisibleTarget(player.GetEyePoint(), player, candidate, null, out visible)) { reason = "TargetOccluded"; continue; }
                float angle = Vector3.Angle(ray.direction, point - ray.origin);
                var id = View(candidate).GetZDO().m_uid;
                // The infinite starting angle makes the first valid candidate win, since
                // Math.Floor of infinity stays infinite.
                if (QuickThrowCombatRules.Prefer(angle, distance, id, best, bestDistance, selected)) { best = angle; bestDistance = distance; selected = id; }
            }
            // With no selection, reason keeps the last failure recorded in the loop.
            if (selected != ZDOID.None) { reason = "TargetProposed"; selectedDistance = bestDistance; selectedAngle = best; }
            return selected;
        }
        internal static Character Find(ZDOID id)
        {
            var o = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            return o ? o.GetComponent<Character>() : null;
        }
        internal static Vector3 NetworkCenter(ZDO zdo)
        {
            var c = Find(zdo.m_uid);
            if (c) return Center(c);
            var p = TelekinesisNetworkObject.Prefab(zdo);
            var col = p ? p.GetComponent<CapsuleCollider>() : null;
            // For an unloaded character, the estimate is the ZDO position plus the rotated capsule
            // center of the prefab, or one unit up when there is no capsule.
            return zdo.GetPosition() + zdo.GetRotation() * (col ? col.center : Vector3.up);
        }

        // A tamed object's persistent ZDO wins over the prefab's faction.
        internal static bool HostilePrefab(Character prefab, ZDO zdo)
        {
            // Only MonsterAI prefabs qualify, and a tamed ZDO never does; an aggravated ZDO is
            // hostile whatever its faction.
            if (!prefab || !prefab.GetComponent<MonsterAI>() || zdo.GetBool(ZDOVars.s_tamed, false)) return false;
            if (zdo.GetBool(ZDOVars.s_aggravated, false)) return true;
            var faction = prefab.m_faction;
            // Otherwise the faction must lie in the enum span from AnimalsVeg to
            // MistlandsMonsters, or equal one further numeric faction value.
            return (faction >= Character.Faction.AnimalsVeg && faction <= Character.Faction.MistlandsMonsters) ||
                faction == (Character.Faction)13;
        }
        internal static bool ServerTarget(TelekinesisLease lease, ZDO caster, bool initial)
        {
            // No proposed target means a manual throw, which always passes.
            if (lease.QuickTarget == ZDOID.None) return true;
            // A target needs captured settings with Assist on, and may not be the caster's own
            // character.
            var settings = lease.Combat; if (settings == null || !settings.Assist || lease.QuickTarget == lease.Character) return Refuse(lease, "ServerTargetRejected");
            var z = ZDOMan.instance.GetZDO(lease.QuickTarget);
            var prefab = TelekinesisNetworkObject.Prefab(z);
            var character = prefab ? prefab.GetComponent<Character>() : null;
            if (z == null) return Refuse(lease, "TargetDataUnavailable");
            if (!prefab) return Refuse(lease, "TargetDataUnavailable");
            if (!character) return Refuse(lease, "TargetNotCharacter");
            float zdoHealth; bool hasZdoHealth = z.GetFloat(ZDOVars.s_health, out zdoHealth);
            var instance = Find(lease.QuickTarget); bool nativeDead = instance && instance.IsDead();
            // liveHealth is NaN when the character is not loaded here, so the decision relies on
            // the ZDO values.
            float liveHealth = instance ? instance.GetHealth() : float.NaN;
            string healthDecision = QuickThrowTargetHealth.Decision(
                instance != null, nativeDead, liveHealth, hasZdoHealth, zdoHealth);
            // Logs only when the decision changes, on the first initial check, or on the first
            // launch-time check while Preparing or Held, so repeated checks do not flood the log.
            if (healthDecision != lease.HealthLastDecision ||
                (initial && !lease.HealthInitialLogged) ||
                (!initial && !lease.HealthLaunchLogged &&
                 (lease.State.Phase == TelekinesisPhase.Preparing ||
                  lease.State.Phase == TelekinesisPhase.Held)))
            {
                if (initial) lease.HealthInitialLogged = true; else lease.HealthLaunchLogged = true;
                lease.HealthLastDecision = healthDecision;
                QuickThrowDiagnostics.Server(lease,
                    "Health target=" + lease.QuickTarget +
                    " source=" + (instance != null ? "Character" : "ZDO") +
                    " hasHealth=" + hasZdoHealth +
                    " zdoHealth=" + (hasZdoHealth ? zdoHealth.ToString() : "missing") +
                    " liveHealth=" + (instance != null ? liveHealth.ToString() : "unavailable") +
                    " nativeDead=" + (instance != null ? nativeDead.ToString() : "unavailable") +
                    " decision=" + healthDecision);
            }
            // Any decision other than TargetConfirmed is refused, with that decision as the
            // reason.
            if (healthDecision != "TargetConfirmed")
                return Refuse(lease, healthDecision);
            if (!TelekinesisDamagePolicy.PermittedPrefab(prefab, TelekinesisNetworkManager.Current.Config)) return Refuse(lease, "TargetNotPermitted");
            if (!TelekinesisPermissions.Allowed(lease.PlayerId, z.GetPosition(), z.GetPosition(), 0f, true)) return Refuse(lease, "TargetProtected");
            // Range is checked only on the initial pass, against the target's network center.
            if (initial && Vector3.Distance(caster.GetPosition(), NetworkCenter(z)) > settings.Range) return Refuse(lease, "OutsideRange");
            var player = Find(lease.Character) as Player;
            // With both characters loaded, the client's Legal check is reused. Otherwise the
            // server falls back to ZDO data: both PvP flags for players, or HostilePrefab for
            // others.
            if (instance && player)
            {
                if (!Legal(player, instance)) return Refuse(lease, "TargetNotHostile");
                Vector3 ignored;
                if (initial && !VisibleTarget(player.GetEyePoint(), player, instance, null, out ignored)) return Refuse(lease, "TargetOccluded");
            }
            else if (character is Player)
            { if (!caster.GetBool(ZDOVars.s_pvp, false) || !z.GetBool(ZDOVars.s_pvp, false)) return Refuse(lease, "TargetNotHostile"); }
            else if (!HostilePrefab(character, z)) return Refuse(lease, "TargetNotHostile");
            // When the caster is not loaded here, occlusion is tested from 1.6 units above the
            // caster's ZDO position.
            if (initial && instance && !player)
            {
                Vector3 ignored;
                if (!VisibleTarget(caster.GetPosition() + Vector3.up * 1.6f, null, instance, null, out ignored)) return Refuse(lease, "TargetOccluded");
            }
            // Launch-time rechecks end here; aim consistency is checked only on the initial pass.
            if (!initial) return true;
            var center = NetworkCenter(z);
            var validationOrigin = caster.GetPosition() + Vector3.up * 1.6f;
            var look = caster.GetVec3(ZDOVars.s_lookTarget, Vector3.zero);
            // The look direction runs from the eye estimate to the stored look target. With no
            // look target it is the caster's forward vector, and both vectors are flattened so
            // that only yaw is compared.
            var currentLook = look == Vector3.zero ? caster.GetRotation() * Vector3.forward : look - validationOrigin;
            var reportedLook = lease.QuickViewDirection;
            if (look == Vector3.zero) { currentLook.y = 0; reportedLook.y = 0; }
            if (!QuickThrowPrediction.InCone(lease.QuickViewOrigin, lease.QuickViewDirection, center, settings.Angle, settings.Range + 16f)) return Refuse(lease, "OutsideAimCone");
            // The reported camera origin must lie within 16 units of the server's eye estimate.
            if (Vector3.Distance(lease.QuickViewOrigin, validationOrigin) > 16f) return Refuse(lease, "CameraOriginMismatch");
            if (!TelekinesisThrowMath.Finite(currentLook) || currentLook.sqrMagnitude < 0.1f) return Refuse(lease, "AimDataUnavailable");
            // The reported direction must be within Angle plus 10 degrees of the current look,
            // e.g. 30 degrees for an Angle of 20; a near-zero reported direction skips this test.
            if (reportedLook.sqrMagnitude > 0.001f && Vector3.Angle(currentLook, reportedLook) > settings.Angle + 10f) return Refuse(lease, "AimMismatch");
            lease.QuickTargetReason = "TargetConfirmed";
            return true;
        }
        private static bool Refuse(TelekinesisLease lease, string reason) { lease.QuickTargetReason = reason; return false; }

        /// <summary>
        /// Returns the launch point: a visible point on the target, led by prediction when enabled.
        /// Every fallback returns QuickAim and records a reason.
        /// </summary>
        internal static UnityEngine.Vector3 Aim(Player player, TelekinesisTargetAdapter source, TelekinesisLease lease, float power)
        {
            var target = Find(lease.QuickTarget);
            if (!target) return ManualAim(lease, source, power, "TargetLost");
            if (!Legal(player, target)) return ManualAim(lease, source, power, "TargetNotHostile");
            Vector3 point = Center(target);
            // A non-positive dot product means the target lies behind the body relative to the
            // original aim, so it counts as passed.
            if (Vector3.Dot(point - source.Body.worldCenterOfMass, lease.QuickAim - source.Body.worldCenterOfMass) <= 0) return ManualAim(lease, source, power, "TargetPassed");
            if (!VisibleTarget(source.Body.worldCenterOfMass, player, target, source.Body, out point)) return ManualAim(lease, source, power, "TargetOccluded");
            if (!lease.Combat.Prediction) { RecordAim(lease, source, power, point, point, 0f, "PredictionDisabled"); return point; }
            // Uses the lease's motion sampler when present, else the raw character velocity.
            var targetVelocity = lease.Motion?.Sample(Center(target), target.GetVelocity(), Time.fixedTime) ?? target.GetVelocity();
            float time; string reason;
            // Gravity enters the solve only when the body uses gravity.
            var result = PredictVisible(source.Body.worldCenterOfMass, source.Body.linearVelocity, power, lease.QuickSpeed, point, targetVelocity, source.Body.useGravity ? Physics.gravity : Vector3.zero, lease.Combat.PredictionTime, true, player, target, source.Body, out time, out reason);
            RecordAim(lease, source, power, point, result, time, reason);
            return result;
        }
        private static void RecordAim(TelekinesisLease lease, TelekinesisTargetAdapter source, float power, Vector3 point, Vector3 predicted, float time, string reason)
        {
            if (lease.Diagnostics == null) return;
            lease.Diagnostics.Launch(point, predicted, time, source.Body.linearVelocity + TelekinesisThrowMath.ImpulseVelocity(source.Body.linearVelocity, predicted - source.Body.worldCenterOfMass, power, lease.QuickSpeed), reason);
        }
        private static Vector3 ManualAim(TelekinesisLease lease, TelekinesisTargetAdapter source, float power, string reason)
        {
            // Reports NoTarget when no target was ever proposed, instead of the specific fallback
            // reason.
            RecordAim(lease, source, power, lease.QuickAim, lease.QuickAim, 0f, lease.QuickTarget == ZDOID.None ? "NoTarget" : reason);
            return lease.QuickAim;
        }
        internal static Vector3 PredictVisible(Vector3 origin, Vector3 velocity, float power, float speed, Vector3 point,
            Vector3 targetVelocity, Vector3 gravity, float horizon, bool launching, Player player, Character target,
            Rigidbody body, out float time, out string reason)
        {
            // Solves with the full horizon, then with a quarter of it, e.g. 1 s then 0.25 s, and
            // keeps the first predicted point with a clear line. If both are blocked, it returns
            // the unpredicted point with time 0 and PredictionOccluded.
            var result = QuickThrowPrediction.Solve(origin, velocity, power, speed, point, targetVelocity, gravity, horizon, launching, out time, out reason);
            if (Visible(origin, result, player, target, body)) return result;
            result = QuickThrowPrediction.Solve(origin, velocity, power, speed, point, targetVelocity, gravity, horizon * 0.25f, launching, out time, out reason);
            if (Visible(origin, result, player, target, body)) return result;
            time = 0; reason = "PredictionOccluded"; return point;
        }
    }
}
