/*
 * Runs one thrown telekinesis flight on the local owner's side and turns its contacts into impact
 * reports. Initialize registers the handler for each thrown body, raises speed limits and switches
 * on continuous collision detection. It then attaches a relay per body, and the relays feed native
 * collisions back through NativeCollision, ContinueDeferred and Separated. Each physics step,
 * FixedUpdate rechecks validity, optionally sphere-sweeps the path, tests for near contact with a
 * quick-throw target, ends stalled flights and passes the launch and steering impulses to the
 * relays. Every exit goes through Stop, which releases the network lease, restores physics and
 * destroys the handler. TelekinesisImpactStop freezes a hit body in place, and
 * TelekinesisItemImpact detects whether a thrown item drop was altered mid-flight.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using ElbeTec.Core;
using ElbeTec.Progression;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis {
    internal sealed class TelekinesisImpactHandler : MonoBehaviour {
        /// <summary>
        /// Maps every body in flight to the handler that owns it, so a body can belong to only one
        /// session at a time; entries are removed in OnDestroy.
        /// </summary>
        private static readonly Dictionary<Rigidbody, TelekinesisImpactHandler> flights = new Dictionary<Rigidbody, TelekinesisImpactHandler>();
        /// <summary>
        /// Layers the manual sphere sweep tests against; triggers are excluded by the query itself.
        /// </summary>
        private static readonly int SweepMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
        private Player player;
        private AbilityController controller;
        private TelekinesisTargetAdapter target;
        private TelekinesisConfig config;
        private TelekinesisItemImpact item;
        private TelekinesisCollisionRelay[] relays;
        private readonly TelekinesisContactLedger contacts = new TelekinesisContactLedger();
        /// <summary>
        /// Fixed buffer for the sweep; a result that fills all 32 slots is treated as overflow,
        /// because the nearest hit may be missing.
        /// </summary>
        private readonly RaycastHit[] sweepHits = new RaycastHit[32];
        private ZDOID objectId;
        private long ownerId;
        private float mass;
        private float startedAt;
        private float slowTime;
        private float impulseFixedTime;
        /// <summary>
        /// Floor for the sweep radius; Initialize only ever grows it from an item's own colliders.
        /// </summary>
        private float sweepRadius = 0.03f;
        private bool active;
        private bool large;
        private bool stopping;
        private bool restored;
        private bool forceSweep;
        /// <summary>
        /// Reason reported when the flight ends; steps overwrite it as they classify what happened.
        /// </summary>
        private string outcome = "FlightEnded";
        private QuickThrowSteering steering;
        private TelekinesisLease quick;
        private QuickThrowPathSample previousPath;
        private bool pathReady;
        private bool awaitingNear;
        private bool awaitingResult;
        private bool creatureStopped;
        private UnityEngine.CollisionDetectionMode[] previousModes;
        private float[] previousSpeedLimits;
        private float[] appliedSpeedLimits;
        /// <summary>
        /// Number of bodies whose detection mode and speed limit were already changed, so
        /// RestorePhysics reverts only those even if Initialize throws partway through.
        /// </summary>
        private int modesSaved;
        private Vector3 pendingImpulse;

        internal Guid SessionId { get; private set; }
        internal bool IsItem => item?.IsItem ?? false;

        /// <summary>
        /// Returns null for a destroyed or missing body, as well as for one that is not in flight.
        /// </summary>
        internal static TelekinesisImpactHandler Find(Rigidbody body) => (bool)body && flights.TryGetValue(body, out TelekinesisImpactHandler value) ? value : null;

        /// <summary>
        /// Must run once, right after the component is added; until it finishes, active is false
        /// and every callback returns early. It throws if any body already belongs to another
        /// flight, leaving earlier bodies registered for OnDestroy to clean up.
        /// </summary>
        internal void Initialize(
            Player player, TelekinesisTargetAdapter target, TelekinesisConfig config, float mass, Guid sessionId,
            Vector3 impulse, bool forceSweep = false, TelekinesisLease quick = null)
        {
            this.player = player;
            this.forceSweep = forceSweep;
            this.controller = player.GetComponent<AbilityController>();
            this.target = target;
            this.config = config;
            this.mass = mass;
            this.quick = quick;
            // Steering exists only for quick throws that have a target and steering enabled;
            // everywhere else steering is null and contributes a zero impulse.
            if (quick != null && quick.Combat.Steering && quick.QuickTarget != ZDOID.None) {
                this.steering = new QuickThrowSteering(player, target, quick, quick.Combat.MassScale);
            }
            SessionId = sessionId;
            item = new TelekinesisItemImpact(target);
            objectId = target.View.GetZDO().m_uid;
            ownerId = target.View.GetZDO().GetOwner();
            large = target.IsLargeProjectile;
            // For items, the sweep radius becomes the largest value derived from any enabled,
            // non-trigger collider attached to the main body, so the sweep roughly matches the
            // item's real size.
            if (item.IsItem) {
                foreach (Collider shape in target.Body.GetComponentsInChildren<Collider>()) {
                    if (shape.enabled && !shape.isTrigger && shape.attachedRigidbody == target.Body) {
                        this.sweepRadius = Mathf.Max(this.sweepRadius, TelekinesisThrowMath.SweepRadius(shape.bounds.extents));
                    }
                }
            }
            startedAt = Time.time;
            // Recorded so FixedUpdate can tell the launch step apart from later steps; the pending
            // impulse is applied only on the step whose fixedTime equals this value.
            impulseFixedTime = Time.fixedTime;
            this.pendingImpulse = impulse;
            relays = new TelekinesisCollisionRelay[target.Bodies.Length];
            this.previousModes = new CollisionDetectionMode[target.Bodies.Length];
            this.previousSpeedLimits = new float[target.Bodies.Length];
            this.appliedSpeedLimits = new float[target.Bodies.Length];
            // Quick throws use their own speed; other throws take a limit from the player's
            // telekinesis power.
            float quickLimit = quick != null
                ? quick.QuickSpeed
                : config.ThrowSpeedLimit(AbilityBalanceRuntime.Power(player, "telekinesis"));
            for (int i = 0; i < relays.Length; i++) {
                Rigidbody body = target.Bodies[i];
                if (Find(body)) {
                    throw new InvalidOperationException("Body already has a Telekinesis projectile session.");
                }
                previousModes[i] = body.collisionDetectionMode;
                previousSpeedLimits[i] = body.maxLinearVelocity;
                // The applied limit never lowers a body's existing limit. For example, a previous
                // limit of 50 and a quick limit of 30 keeps 50.
                appliedSpeedLimits[i] = Mathf.Max(previousSpeedLimits[i], quickLimit);
                // Updated before the body is changed, so a throw on a later body still lets
                // RestorePhysics undo this one.
                modesSaved = i + 1;
                body.maxLinearVelocity = appliedSpeedLimits[i];
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                TelekinesisCollisionRelay relay = body.gameObject.AddComponent<TelekinesisCollisionRelay>();
                relays[i] = relay;
                relay.Body = body;
                relay.NativeImpact = body.GetComponent<ImpactEffect>();
                relay.Owner = this;
                relay.Sample(impulse);
                flights.Add(body, this);
            }
            active = true;
            // Seeds the first path sample against the quick-throw target, so the first
            // near-contact test already has a segment to check.
            if (quick != null && quick.QuickTarget != ZDOID.None) {
                Character enemy = QuickThrowCombatTargeting.Find(quick.QuickTarget);
                if (enemy) { previousPath = LocalPath(enemy); pathReady = true; }
            }
        }

        /// <summary>
        /// Combines every condition a flight needs to continue: feature enabled, local ownership, a
        /// living player who is not teleporting or in a cutscene, telekinesis selected and
        /// awakened, the same object and owner as at launch, an unaltered item, lifetime not
        /// exceeded and a live network lease. The launch cost is observed first, so the item's
        /// expected deduction is not read as a change.
        /// </summary>
        private bool Valid() {
            item?.ObserveLaunchCost(SessionId.ToString("N"));
            return active && config.Enabled.Value && PlayerAuthority.IsWorldReady && PlayerAuthority.IsLocalOwner(player)
                && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene()
                && controller && controller.isActiveAndEnabled && controller.SelectedAbilityId == "telekinesis"
                && SorceryAwakeningService.Current != null && SorceryAwakeningService.Current.IsAwakened(player)
                && target.CanControl(player) && target.View.GetZDO().m_uid == objectId
                && target.View.GetZDO().GetOwner() == ownerId && item.Unchanged
                && Time.time - startedAt < config.ProjectileLifetime.Value && NetworkValid();
        }

        /// <summary>
        /// The lease must be launching or launched, refreshed within the network timeout in real
        /// seconds, and the move from the relay's previous center to the body's position must pass
        /// the permission check for the lease radius.
        /// </summary>
        private bool NetworkValid() {
            TelekinesisNetworkManager manager = TelekinesisNetworkManager.Current;
            TelekinesisLease lease = manager ? manager.Get(SessionId.ToString("N")) : null;
            return lease != null && (lease.Phase == TelekinesisPhase.Launching || lease.Phase == TelekinesisPhase.Launched)
                && (Time.realtimeSinceStartup - lease.Updated) <= config.NetworkTimeout.Value
                && TelekinesisPermissions.Allowed(player.GetPlayerID(), relays[0].PreviousCenter,
                    target.Body.position, lease.Radius, false);
        }

        private void FixedUpdate() {
            if (!active) {
                return;
            }
            try {
                item?.ObserveLaunchCost(SessionId.ToString("N"));
                if (!Valid()) {
                    outcome = "LocalFlightInvalid";
                    Stop();
                    return;
                }
                // From the second physics step onward, the body's velocity is reported to the
                // quick-throw diagnostics.
                if (Time.fixedTime != impulseFixedTime) {
                    quick?.Diagnostics?.ActualLaunch(target.Body.linearVelocity, "FirstIntegratedFixedUpdate");
                }
                // Sweeps before the near-contact test, so a solid hit along this step's path ends
                // the flight before a later miss check runs.
                if (forceSweep || TelekinesisThrowMath.NeedsSweep(item.IsItem, large)) {
                    Sweep();
                }
                // Sweep may have stopped the flight.
                if (!active) {
                    return;
                }
                if (CheckNearContact()) {
                    return;
                }
                Vector3 steeringImpulse = steering?.Tick(Time.fixedDeltaTime) ?? Vector3.zero;
                // Counts time spent below 0.5 m/s (squared speed under 0.25) and resets on any
                // faster step. At a 0.02 s fixed step, 25 slow steps in a row end the flight.
                slowTime = target.Body.linearVelocity.sqrMagnitude < 0.25f ? slowTime + Time.fixedDeltaTime : 0f;
                if (slowTime >= 0.5f) {
                    Stop();
                    return;
                }
                // The launch impulse is added only on the launch step; later steps pass only
                // steering, and pendingImpulse is cleared so it cannot be reused.
                Vector3 impulse = Time.fixedTime == impulseFixedTime ? pendingImpulse : Vector3.zero;
                foreach (TelekinesisCollisionRelay relay in relays) {
                    relay.Sample(impulse + steeringImpulse);
                }
                pendingImpulse = Vector3.zero;
            } catch (Exception error) {
                Fail(error);
            }
        }

        /// <summary>
        /// Sphere-casts from the first relay's previous center of mass to the current one, to catch
        /// hits that fast bodies would pass through. Only the nearest relevant hit counts, and a
        /// counted hit always ends the flight.
        /// </summary>
        private void Sweep() {
            TelekinesisCollisionRelay relay = relays[0];
            Vector3 travel = target.Body.worldCenterOfMass - relay.PreviousCenter;
            float distance = travel.magnitude;
            // A body that has effectively not moved gives no direction to cast along.
            if (distance < 0.0001f) {
                return;
            }
            int count = Physics.SphereCastNonAlloc(relay.PreviousCenter, sweepRadius, travel / distance,
                sweepHits, distance, SweepMask, QueryTriggerInteraction.Ignore);
            if (count == sweepHits.Length) {
                outcome = "SweepOverflow";
                Stop();
                return;
            }
            int index = -1;
            for (int i = 0; i < count; i++) {
                RaycastHit candidate = sweepHits[i];
                // Skips the thrown bodies' own colliders, the thrower's own character, and
                // triggers that do not belong to a character.
                bool ignored = OwnCollider(candidate.collider)
                    || candidate.collider.GetComponentInParent<Character>() == player
                    || (candidate.collider.isTrigger && !candidate.collider.GetComponentInParent<Character>());
                if (!ignored && (index < 0 || candidate.distance < sweepHits[index].distance)) {
                    index = i;
                }
            }
            if (index < 0) {
                return;
            }
            RaycastHit hit = sweepHits[index];
            if (quick != null) {
                QuickThrowDiagnostics.Server(quick, "SweepContact collider=" + hit.collider.name
                    + " type=" + hit.collider.GetType().Name
                    + " layer=" + LayerMask.LayerToName(hit.collider.gameObject.layer)
                    + " distance=" + hit.distance);
            }
            Character creature = hit.collider.GetComponentInParent<Character>();
            // A non-creature hit may still come after a near contact with the target earlier along
            // this step. The hit's share of the path, backed off by 0.01, is passed on, so a hit
            // at 0.51 on a 2-unit step gives 0.25.
            if (!creature && QuickThrowNearMiss.Enabled(quick)
                && CheckNearContact(Mathf.Clamp01((hit.distance - 0.01f) / distance))) {
                return;
            }
            outcome = creature ? "PhysicalContactReported" : "EnvironmentImpact";
            // A distance of zero means the sphere started inside the collider and the hit point is
            // not usable. Without a supported closest-point query, the flight ends with no impact.
            if (hit.distance <= 0f && !TelekinesisGeometry.SupportsClosest(hit.collider)) {
                Stop();
                return;
            }
            Vector3 point = hit.distance > 0f ? hit.point : hit.collider.ClosestPoint(relay.PreviousCenter);
            // Falls back to the reverse of the travel direction when the reported normal is
            // degenerate.
            Vector3 normal = hit.normal.sqrMagnitude > 0.5f ? hit.normal : -travel / distance;
            Vector3 targetVelocity = hit.rigidbody ? hit.rigidbody.GetPointVelocity(point) : Vector3.zero;
            // Velocity of the body's surface at the contact point, from the previous linear and
            // angular velocity, minus the hit body's own point velocity.
            Vector3 relative = relay.PreviousVelocity + Vector3.Cross(relay.PreviousAngular,
                point - relay.PreviousCenter) - targetVelocity;
            Vector3 center = TelekinesisThrowMath.ContactCenter(relay.PreviousCenter,
                target.Body.worldCenterOfMass, hit.distance);
            Impact(hit.collider, point, normal, relative, center);
            Stop();
        }

        private QuickThrowPathSample LocalPath(Character enemy) => new QuickThrowPathSample {
            Source = target.Body.position, SourceRotation = target.Body.rotation,
            Target = QuickThrowCombatTargeting.View(enemy).transform.position,
            TargetRotation = QuickThrowCombatTargeting.View(enemy).transform.rotation,
            Time = Time.fixedTime, TargetOwner = QuickThrowCombatTargeting.View(enemy).GetZDO().GetOwner(),
            Velocity = target.Body.linearVelocity
        };

        /// <summary>
        /// Tests the segment between the previous and current path samples for a near contact with
        /// the quick-throw target, and returns true only when a near impact was requested and the
        /// flight stopped. A fraction below 1 moves the current sample back along the step to the
        /// moment of a sweep hit.
        /// </summary>
        private bool CheckNearContact(float fraction = 1f) {
            if (quick == null || quick.QuickTarget == ZDOID.None) {
                return false;
            }
            Character enemy = QuickThrowCombatTargeting.Find(quick.QuickTarget);
            // A lost or no longer legal target invalidates the stored sample, so the next valid
            // step starts a new segment instead of joining across the gap.
            if (!enemy || !QuickThrowCombatTargeting.Legal(player, enemy)) {
                pathReady = false;
                return false;
            }
            QuickThrowPathSample current = LocalPath(enemy);
            // Interpolates positions, rotations and time between the two samples. With fraction
            // 0.25, the sample sits a quarter of the way from the previous one.
            if (fraction < 1f && pathReady) {
                current.Source = Vector3.Lerp(previousPath.Source, current.Source, fraction);
                current.Target = Vector3.Lerp(previousPath.Target, current.Target, fraction);
                current.SourceRotation = Quaternion.Slerp(previousPath.SourceRotation, current.SourceRotation, fraction);
                current.TargetRotation = Quaternion.Slerp(previousPath.TargetRotation, current.TargetRotation, fraction);
                current.Time = previousPath.Time + (current.Time - previousPath.Time) * fraction;
            }
            // Needs time to have advanced since the previous sample; otherwise the segment has no
            // length in time.
            if (pathReady && current.Time > previousPath.Time) {
                bool contact = QuickThrowNearMiss.Contact(target, enemy, previousPath, current, quick.Combat,
                    player, out Vector3 closest, out _, out _, out float miss, out string reason);
                QuickThrowDiagnostics diagnostics = quick.Diagnostics;
                // Keeps the smallest miss distance seen over the flight for diagnostics.
                if (diagnostics != null && miss < diagnostics.ClosestDistance) {
                    diagnostics.ClosestDistance = miss;
                    diagnostics.Closest = closest;
                }
                // Once the network manager accepts a near impact, the lease is left for that
                // request, and the result is left pending, so Stop neither releases the lease nor
                // finishes diagnostics.
                if (contact && QuickThrowNearMiss.Enabled(quick)
                    && TelekinesisNetworkManager.Current.NearImpact(SessionId.ToString("N"))) {
                    awaitingNear = true;
                    awaitingResult = true;
                    outcome = "NearContactRequested";
                    Stop();
                    return true;
                }
                // Records misses closer than 1 unit but outside tolerance as the outcome, unless
                // something later overwrites it.
                if (reason == "OutsideNearMissTolerance" && miss < 1f) {
                    outcome = "NearMiss";
                }
            }
            previousPath = current;
            pathReady = true;
            return false;
        }

        /// <summary>
        /// A missing collider also counts as own, so callers skip it rather than dereference it.
        /// </summary>
        private bool OwnCollider(Collider collider) {
            if (!collider) {
                return true;
            }
            foreach (Rigidbody body in target.Bodies) {
                if (collider.attachedRigidbody == body) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Handles a native collision reported for one relay's body. For quick throws, a new
        /// body–collider pair is deferred, and contacts that are only speculative are ignored. A
        /// real contact is turned into one impact at its fastest point, and every body except a
        /// large one stops afterwards. A continuation call comes from ContinueDeferred and does not
        /// defer again.
        /// </summary>
        internal void Collide(TelekinesisCollisionRelay relay, Collision collision, bool continuation = false) {
            if (!active) {
                return;
            }
            try {
                if (!Valid()) {
                    Stop();
                    return;
                }
                Collider collider = collision.collider;
                if (OwnCollider(collider) || collision.contactCount == 0) {
                    return;
                }
                quick?.Diagnostics?.ActualLaunch(collision.relativeVelocity, "FirstContactRelativeVelocity");
                // Items and forced sweeps check the swept path first, so an earlier hit along the
                // step wins over this native contact.
                if (item.IsItem || forceSweep) {
                    Sweep();
                    if (!active) {
                        return;
                    }
                }
                long pair = Pair(relay, collider);
                bool underlyingDeferred = quick != null && !continuation && contacts.Defer(pair);
                bool speculativeOnly = true;
                float minimumSeparation = float.PositiveInfinity;
                // A contact counts as speculative when it is still separated by more than the
                // colliders' contact offsets; one real contact is enough to treat the collision as
                // real.
                for (int i = 0; i < collision.contactCount; i++) {
                    ContactPoint candidate = collision.GetContact(i);
                    minimumSeparation = Mathf.Min(minimumSeparation, candidate.separation);
                    if (!IsSpeculative(candidate)) {
                        speculativeOnly = false;
                    }
                }
                if (quick != null && (!speculativeOnly || underlyingDeferred)) {
                    ContactPoint first = collision.GetContact(0);
                    QuickThrowDiagnostics.Server(quick, "NativeContact collider=" + collider.name
                        + " type=" + collider.GetType().Name
                        + " layer=" + LayerMask.LayerToName(collider.gameObject.layer)
                        + " separation=" + first.separation
                        + " minimumSeparation=" + minimumSeparation
                        + " relative=" + collision.relativeVelocity
                        + " normal=" + first.normal
                        + " speculativeOnly=" + speculativeOnly);
                }
                if (quick != null && speculativeOnly) {
                    return;
                }
                GameObject hitObject = Projectile.FindHitObject(collider);
                Character creatureContact = collider.GetComponentInParent<Character>();
                this.outcome = creatureContact ? "PhysicalContactReported" : "EnvironmentImpact";
                // The ledger decides whether this object and pair may count again within the
                // repeat interval; a refused entry produces no impact.
                if (!(quick != null
                    ? contacts.EnterDeferred(hitObject.GetInstanceID(), pair, Time.time, config.RepeatImpactInterval.Value)
                    : contacts.Enter(hitObject.GetInstanceID(), pair, Time.time, config.RepeatImpactInterval.Value))) {
                    return;
                }
                ContactPoint contact = collision.GetContact(0);
                Vector3 relative = collision.relativeVelocity;
                float best = -1f;
                // Picks the contact with the highest speed along its normal, adding both bodies'
                // rotation at the contact point to the collision's relative velocity. Quick throws
                // skip speculative points.
                for (int i = 0; i < collision.contactCount; i++) {
                    ContactPoint candidate = collision.GetContact(i);
                    if (quick != null && IsSpeculative(candidate)) {
                        continue;
                    }
                    Vector3 candidateRelative = collision.relativeVelocity
                        + Vector3.Cross(relay.PreviousAngular, candidate.point - relay.PreviousCenter);
                    if (collision.rigidbody) {
                        candidateRelative -= Vector3.Cross(collision.rigidbody.angularVelocity,
                            candidate.point - collision.rigidbody.worldCenterOfMass);
                    }
                    float speed = Mathf.Abs(Vector3.Dot(candidateRelative, candidate.normal));
                    if (speed > best) {
                        best = speed;
                        contact = candidate;
                        relative = candidateRelative;
                    }
                }
                // Reached when no point gave a comparable speed, for example when every candidate
                // produced a non-numeric value.
                if (best < 0f) {
                    this.outcome = "InvalidContactGeometry";
                    Stop();
                    return;
                }
                Impact(collider, contact.point, contact.normal, relative);
                // Large projectiles keep flying after an impact and can hit further things.
                if (!large) {
                    Stop();
                }
            } catch (Exception error) {
                Fail(error);
            }
        }

        /// <summary>
        /// Allowance is the sum of both colliders' contact offsets, with 0.01 for a missing
        /// collider, so two missing colliders give 0.02.
        /// </summary>
        private static bool IsSpeculative(ContactPoint contact) {
            Collider collider = contact.thisCollider;
            Collider other = contact.otherCollider;
            float allowance = (collider ? collider.contactOffset : 0.01f) + (other ? other.contactOffset : 0.01f);
            return TelekinesisThrowMath.SpeculativeContact(contact.separation, allowance);
        }

        /// <summary>
        /// Routes a collision to the relay registered for that exact body; collisions for unknown
        /// bodies are dropped.
        /// </summary>
        internal void NativeCollision(Rigidbody body, Collision collision) {
            if (!active) {
                return;
            }
            foreach (TelekinesisCollisionRelay relay in relays) {
                if (relay && relay.Body == body) {
                    Collide(relay, collision);
                    return;
                }
            }
        }

        /// <summary>
        /// Re-enters Collide only for quick throws whose pair the ledger still marks as deferred.
        /// </summary>
        internal void ContinueDeferred(TelekinesisCollisionRelay relay, Collision collision) {
            if (active && quick != null && collision.collider
                && contacts.IsDeferred(Pair(relay, collision.collider))) {
                Collide(relay, collision, true);
            }
        }

        /// <summary>
        /// Reports one impact to the network manager when the speed along the normal reaches the
        /// minimum. Creatures are detected only for quick throws. A creature hit freezes the body
        /// at the contact center and ends the flight even when the speed is too low to report.
        /// </summary>
        private void Impact(Collider collider, Vector3 point, Vector3 normal, Vector3 relative, Vector3? contactCenter = null) {
            if (!TelekinesisThrowMath.Finite(relative)) {
                return;
            }
            bool creature = quick != null && collider.GetComponentInParent<Character>();
            Vector3 center = contactCenter ?? target.Body.worldCenterOfMass;
            if (Mathf.Abs(Vector3.Dot(relative, normal)) < config.MinimumImpactSpeed.Value) {
                if (creature) {
                    StopAtCreature(center);
                    Stop();
                }
                return;
            }
            if (TelekinesisNetworkManager.Current) {
                // Quick throws wait for the network result, so Stop leaves their diagnostics
                // unfinished.
                awaitingResult = quick != null;
                TelekinesisNetworkManager.Current.Impact(SessionId.ToString("N"), collider, point, normal, relative);
            }
            if (creature) {
                StopAtCreature(center);
            }
            // Items and creature hits end the flight here; other hits go back to the caller, which
            // decides whether to stop.
            if (item.IsItem || creature) {
                Stop();
            }
        }

        /// <summary>
        /// Runs at most once per flight, only for quick throws, and only while this client owns a
        /// valid view of the body.
        /// </summary>
        private void StopAtCreature(Vector3 center) {
            if (quick == null || creatureStopped || !TelekinesisThrowMath.Finite(center)
                || !target.Body || !target.View || !target.View.IsValid() || !target.View.IsOwner()) {
                return;
            }
            creatureStopped = true;
            steering?.Stop("CreatureImpact");
            TelekinesisImpactStop.Apply(target, center);
        }

        /// <summary>
        /// Tells the ledger the pair separated at this time, so re-entry can be judged against the
        /// repeat interval.
        /// </summary>
        internal void Separated(TelekinesisCollisionRelay relay, Collision collision) {
            if (collision.collider) {
                contacts.Exit(Pair(relay, collision.collider), Time.time);
            }
        }

        /// <summary>
        /// Packs the body's instance id into the high 32 bits and the collider's into the low 32.
        /// The cast to uint keeps a negative collider id from sign-extending over the body bits, so
        /// body 5 with collider -2 gives (5 &lt;&lt; 32) | 0xFFFFFFFE.
        /// </summary>
        private static long Pair(TelekinesisCollisionRelay relay, Collider collider) =>
            ((long)relay.Body.GetInstanceID() << 32) | (uint)collider.GetInstanceID();

        private void Fail(Exception error) {
            TelekinesisNetworkManager.Current?.Log?.LogError("Telekinesis projectile " + SessionId + " stopped: " + error);
            Stop();
        }

        /// <summary>
        /// Idempotent: the stopping flag makes the re-entry from OnDisable, and any later call,
        /// return at once. active is cleared first so relay callbacks arriving during shutdown are
        /// ignored.
        /// </summary>
        internal void Stop() {
            if (stopping) {
                return;
            }
            stopping = true;
            active = false;
            if (quick != null) {
                QuickThrowDiagnostics.Server(quick, "LocalFlightStop reason=" + outcome
                    + " control=" + (target != null && target.Body && target.CanControl(player))
                    + " itemUnchanged=" + (item?.Unchanged ?? false)
                    + " networkValid=" + ((bool)player && relays != null && relays.Length > 0
                        && relays[0] && NetworkValid()));
            }
            steering?.Stop("ContactOrFlightEnded");
            if (!awaitingResult) {
                quick?.Diagnostics?.Finish(outcome);
            }
            steering = null;
            // Disabling calls OnDisable, which calls Stop again, and that call returns because
            // stopping is already set.
            enabled = false;
            // A pending near-contact request keeps the lease.
            if (!awaitingNear && TelekinesisNetworkManager.Current) {
                TelekinesisNetworkManager.Current.Release(SessionId.ToString("N"));
            }
            RestorePhysics();
            Destroy(this);
        }

        /// <summary>
        /// Runs once. Each body's detection mode and speed limit are reverted only while they still
        /// hold the values this handler set, so changes made by other code stay. The relays are
        /// then detached and destroyed.
        /// </summary>
        private void RestorePhysics() {
            if (restored) {
                return;
            }
            restored = true;
            for (int i = 0; i < modesSaved; i++) {
                Rigidbody body = target.Bodies[i];
                if (body && body.collisionDetectionMode == CollisionDetectionMode.ContinuousDynamic) {
                    body.collisionDetectionMode = previousModes[i];
                }
                if (body && body.maxLinearVelocity == appliedSpeedLimits[i]) {
                    body.maxLinearVelocity = previousSpeedLimits[i];
                }
            }
            if (relays != null) {
                for (int i = 0; i < relays.Length; i++) {
                    TelekinesisCollisionRelay relay = relays[i];
                    if (relay) {
                        relay.Owner = null;
                        Destroy(relay);
                    }
                }
            }
        }

        /// <summary>
        /// Before Initialize, target is null, so disabling a component that was never set up does
        /// not run Stop.
        /// </summary>
        private void OnDisable() {
            if (target != null) {
                Stop();
            }
        }

        /// <summary>
        /// Removes a body's flight entry only while it still points to this handler, so a handler
        /// that failed in Initialize cannot remove another session's entry.
        /// </summary>
        private void OnDestroy() {
            active = false;
            RestorePhysics();
            if (target == null) {
                return;
            }
            foreach (Rigidbody body in target.Bodies) {
                if (!ReferenceEquals(body, null) && flights.TryGetValue(body, out TelekinesisImpactHandler existing)
                    && ReferenceEquals(existing, this)) {
                    flights.Remove(body);
                }
            }
        }

        internal static void StopAll() {
            // One handler can own several bodies; the set visits each handler once, and copying
            // the values keeps the loop independent of later map changes.
            foreach (TelekinesisImpactHandler handler in new HashSet<TelekinesisImpactHandler>(flights.Values)) {
                if (handler) {
                    handler.Stop();
                }
            }
        }
    }

    internal static class TelekinesisImpactStop {
        /// <summary>
        /// Returns true only when the body was frozen and its networked state written. A given
        /// center moves the body so that its center of mass lands on that point before velocities
        /// are zeroed.
        /// </summary>
        internal static bool Apply(TelekinesisTargetAdapter source, Vector3? center = null) {
            if (source == null || !source.Body || !source.View || !source.View.IsValid()
                || !source.View.IsOwner() || (center.HasValue && !TelekinesisThrowMath.Finite(center.Value))) {
                return false;
            }
            try {
                Rigidbody body = source.Body;
                if (center.HasValue) {
                    body.position += center.Value - body.worldCenterOfMass;
                }
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                ZDO zdo = source.View.GetZDO();
                // Writes the frozen pose and zero velocities to the networked object and forces it
                // to send at once.
                zdo.SetPosition(body.position);
                zdo.SetRotation(body.rotation);
                zdo.Set(ZDOVars.s_bodyVelHash, Vector3.zero);
                zdo.Set(ZDOVars.s_bodyAVelHash, Vector3.zero);
                zdo.Set(ZDOVars.s_velHash, Vector3.zero);
                ZDOMan.instance?.ForceSendZDO(zdo.m_uid);
                return true;
            } catch (Exception error) {
                TelekinesisNetworkManager.Current?.Log?.LogError("Quick Throw could not stop the hit body: " + error);
                return false;
            }
        }
    }

    /// <summary>
    /// Snapshots an item drop's stack and durability at launch, so a flight can detect that the
    /// item was altered or replaced. For non-items, every check here passes.
    /// </summary>
    internal sealed class TelekinesisItemImpact {
        private readonly ItemDrop item;
        private readonly ItemDrop.ItemData data;
        private readonly ZNetView view;
        private int stack;
        private float durability;
        private bool launchCostLoaded;
        private readonly int launchStack;
        private readonly float launchDurability;

        internal bool IsItem { get; }

        internal TelekinesisItemImpact(TelekinesisTargetAdapter target) {
            item = target.Body.GetComponent<ItemDrop>();
            IsItem = item;
            view = target.View;
            if (!item) {
                return;
            }
            data = item.m_itemData;
            stack = data.m_stack;
            durability = data.m_durability;
            // Stores the stack and durability expected once the launch cost has been taken, for
            // ObserveLaunchCost to compare against.
            TelekinesisLaunchCost.Expected(
                data, out launchStack, out launchDurability, out _);
        }

        /// <summary>
        /// Also requires this client to still own a valid view and the item to hold the same data
        /// object it had at launch.
        /// </summary>
        internal bool Unchanged => !IsItem || ((bool)item && (bool)view && view.IsValid()
            && view.IsOwner() && ReferenceEquals(item.m_itemData, data)
            && data.m_stack == stack && data.m_durability == durability);

        /// <summary>
        /// Once the object's committed-lease string equals this session id and the item shows the
        /// expected post-launch stack and durability, those values become the new baseline. The
        /// cost deduction is therefore not read as tampering, and the rebase happens only once.
        /// </summary>
        internal void ObserveLaunchCost(string id) {
            if (!IsItem || launchCostLoaded || !(bool)view || !view.IsValid() || !item
                || !ReferenceEquals(item.m_itemData, data)) {
                return;
            }
            if (view.GetZDO().GetString("torrorex.utilitysorcery.zdo.telekinesis.committed_lease", "") != id) {
                return;
            }
            if (data.m_stack != launchStack || data.m_durability != launchDurability) {
                return;
            }
            launchCostLoaded = true;
            stack = data.m_stack;
            durability = data.m_durability;
        }
    }
}
