/*
 * Carries one telekinetic hold from the moment it is acquired until it is released, thrown or
 * handed to the suspension service. The constructor either acquires a new network lease or
 * reattaches to an existing one. FixedTick then polls that lease on each physics step: it waits
 * while the lease is still requesting or a resume is pending, and builds the physics controller
 * once the object's view is locally owned and up to date. After that it checks ownership,
 * permissions and range, drains concentration, and writes held time back into the lease. Interact
 * and Suspend only raise request flags and notify the network manager, so a later FixedTick acts
 * once the lease reaches the Launching or Suspended phase.
 */
using System;
using Jotunn;
using ElbeTec.Concentration;
using ElbeTec.Core;
using ElbeTec.Effects;
using ElbeTec.Skills;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    internal sealed class TelekinesisSession : IAbilitySession,
                                              IAbilityInteractionSession,
                                              IAbilitySessionEndReason
    {
        /// <summary>
        /// Key of the lease in the network manager, taken from the resume lease or from Acquire,
        /// and parsed as a 32-digit hex Guid for SessionId.
        /// </summary>
        private readonly string networkId;
        private readonly Player player;
        private readonly SkillService skills;
        private readonly TelekinesisConfig config;
        private readonly TelekinesisTargetAdapter target;
        /// <summary>
        /// Stays null until FixedTick finds the object locally owned, and most members treat null
        /// as not yet holding.
        /// </summary>
        private TelekinesisPhysicsController physics;
        /// <summary>
        /// Set once by End, after which FixedTick, Interact and Suspend reject and Scroll does
        /// nothing.
        /// </summary>
        private bool ended;
        /// <summary>
        /// Set after a successful throw, so End neither emits an end effect nor releases the lease.
        /// </summary>
        private bool launched;
        /// <summary>
        /// Set by Interact. It stops scroll capture and further interaction while FixedTick waits
        /// for the Launching phase.
        /// </summary>
        private bool launchRequested;
        private bool suspendRequested;
        /// <summary>
        /// Set when the suspension service adopts the hold. End then keeps the lease and emits
        /// ActiveEnded instead of Interrupted.
        /// </summary>
        private bool transferred;
        private readonly bool resuming;
        private bool resumeComplete;
        /// <summary>
        /// The held time and concentration already recorded on a resumed lease. This session's own
        /// totals are added on top, so the lease keeps a running total; a lease resumed at 4 s
        /// held, after 2.5 s more here, is written back as 6.5.
        /// </summary>
        private readonly float heldBaseline;
        private readonly float concentrationBaseline;
        private float suspendRequestedAt;
        /// <summary>
        /// Body position at the last tick that passed the movement permission check, so each tick
        /// checks the path from there.
        /// </summary>
        private Vector3 previousPosition;
        /// <summary>
        /// Taken when physics starts, and the hold is rejected as soon as it stops reporting
        /// Unchanged.
        /// </summary>
        private TelekinesisItemImpact itemSnapshot;
        private double heldSeconds;
        private IDisposable continuousUse;
        /// <summary>
        /// The same Guid as networkId, which lets effect events be matched to this hold.
        /// </summary>
        internal Guid SessionId { get; private set; }
        internal ZDOID ObjectId { get; }
        internal long Owner { get; private set; }
        internal double ConcentrationSpent { get; private set; }
        public string AbilityId => "telekinesis";
        /// <summary>
        /// Uses the same conditions that Scroll checks, apart from the player check.
        /// </summary>
        public bool CapturesScroll =>
            !ended && this.physics != null && !this.launchRequested;
        /// <summary>
        /// Captured at construction and used as the start of both the acquisition timeout and the
        /// resume timeout.
        /// </summary>
        internal float StartedAt { get; } = Time.realtimeSinceStartup;

        /// <summary>
        /// Records the target's object id now, so later ticks can tell if the view points at a
        /// different object. With no resumeLease, a new lease is acquired at the player's current
        /// skill level. With one, the existing lease's held time and concentration become baselines
        /// (zero if the lease is gone), and the manager is asked to resume at the current level.
        /// </summary>
        internal TelekinesisSession(
            AbilityContext context,
            TelekinesisConfig config,
            TelekinesisTargetAdapter target,
            string resumeLease = null)
        {
            this.player = context.Player;
            this.skills = context.Skills;
            this.config = config;
            this.target = target;
            this.ObjectId = target.View.GetZDO().m_uid;
            TelekinesisNetworkManager m = TelekinesisNetworkManager.Current;
            this.resuming = resumeLease != null;
            this.networkId = resumeLease ?? m.Acquire(this.player, target, skills.GetLevel(this.player, this.AbilityId));
            // ParseExact throws on any id that is not exactly 32 hex digits, so construction fails
            // on a malformed lease id.
            this.SessionId = Guid.ParseExact(this.networkId, "N");
            this.previousPosition = target.Body.position;
            if (this.resuming)
            {
                TelekinesisLease previous = m.Get(this.networkId);
                this.heldBaseline = previous == null ? 0f : previous.HeldSeconds;
                this.concentrationBaseline =
                    previous == null ? 0f : previous.ConcentrationSpent;
                m.Resume(
                    this.networkId,
                    this.skills.GetLevel(this.player, this.AbilityId));
            }
        }
        /// <summary>
        /// Runs one physics step as a chain of gates in a fixed order: lease health, the resume
        /// handshake, one-time acquisition, identity, suspension hand-off, movement permissions,
        /// launch, range, and then drain and physics. Succeeded is returned both while waiting and
        /// while holding. A Failed result carries the reason, with Pending after a throw and
        /// SessionTransferred after a hand-off.
        /// </summary>
        public AbilityResult FixedTick(float deltaTime)
        {
            TelekinesisNetworkManager m = TelekinesisNetworkManager.Current;
            TelekinesisLease lease = m == null ? null : m.Get(this.networkId);
            // A lease counts as stale once its Updated time is more than NetworkTimeout seconds
            // old in real time; with a 5 s timeout, a lease last updated 6 s ago is rejected.
            if (this.ended || !this.config.Enabled.Value ||
                !PlayerAuthority.IsLocalOwner(this.player) ||
                lease == null || lease.Phase == TelekinesisPhase.Released ||
                Time.realtimeSinceStartup - lease.Updated > this.config.NetworkTimeout.Value)
            {
                return AbilityResult.Failed(AbilityFailure.Rejected);
            }
            // Acquisition is still pending on the network. Only the staleness check above limits
            // how long this wait lasts.
            if (lease.Phase == TelekinesisPhase.Requesting)
            {
                return AbilityResult.Succeeded();
            }
            // A resuming session waits while the lease is Suspended, for up to NetworkTimeout
            // after construction. A rejected resume, or any phase other than Held, ends it, and
            // the first Held seen completes the reclaim with the suspension service.
            if (this.resuming && !this.resumeComplete)
            {
                if (lease.ResumeRejected)
                {
                    return AbilityResult.Failed(AbilityFailure.Rejected);
                }
                if (lease.Phase == TelekinesisPhase.Suspended)
                {
                    return Time.realtimeSinceStartup - this.StartedAt <=
                           this.config.NetworkTimeout.Value
                        ? AbilityResult.Succeeded()
                        : AbilityResult.Failed(AbilityFailure.Rejected);
                }
                if (lease.Phase != TelekinesisPhase.Held)
                {
                    return AbilityResult.Failed(AbilityFailure.Rejected);
                }
                this.resumeComplete = true;
                if (SuspensionService.Current)
                {
                    SuspensionService.Current.CompleteReclaim(this.player, this.networkId);
                }
            }
            // One-time acquisition. It keeps returning Succeeded until the view is locally owned
            // and its data revision has reached the lease's MinimumRevision, but it gives up after
            // NetworkTimeout from construction or when the view becomes invalid.
            if (this.physics == null)
            {
                if (Time.realtimeSinceStartup - this.StartedAt > this.config.NetworkTimeout.Value)
                {
                    return AbilityResult.Failed(AbilityFailure.Rejected);
                }
                if (!this.target.View || !this.target.View.IsValid())
                {
                    return AbilityResult.Failed(AbilityFailure.Rejected);
                }
                if (!this.target.View.IsOwner() ||
                    this.target.View.GetZDO().DataRevision < lease.MinimumRevision)
                {
                    return AbilityResult.Succeeded();
                }
                if (!this.target.CanControl(this.player))
                {
                    return AbilityResult.Failed(AbilityFailure.Rejected);
                }
                ItemDrop acquired = this.target.Body
                    .GetComponent<ItemDrop>();
                // A fresh hold reloads the dropped item's data from its network object before the
                // snapshot is taken, while a resumed hold skips this reload.
                if (acquired && !this.resuming)
                {
                    ItemDrop.LoadFromZDO(
                        acquired.m_itemData,
                        this.target.View.GetZDO());
                }
                // The owner recorded here is compared on every later tick and in Interact and
                // Suspend, so any change of owner rejects the hold.
                this.Owner = this.target.View.GetZDO().GetOwner();
                // The controller is given the range for the player's power at the moment of
                // acquisition.
                this.physics = new TelekinesisPhysicsController(
                    this.player,
                    this.target,
                    this.config,
                    this.config.Range(AbilityBalanceRuntime.Power(
                        this.player,
                        this.AbilityId)));
                this.itemSnapshot = new TelekinesisItemImpact(this.target);
                // Continuous concentration use starts only once physics exists. It is null when
                // there is no concentration service, and End disposes it.
                this.continuousUse = ConcentrationService.Current?.BeginContinuous(this.player);
                AbilityEffectEvents.Emit(
                    AbilityEffectKind.Activated,
                    this.player,
                    this.AbilityId);
                AbilityEffectEvents.Emit(
                    AbilityEffectKind.Grabbed,
                    this.player,
                    this.AbilityId,
                    this.target.Body,
                    this.SessionId);
            }
            // Checked on every tick: loss of control, a changed item, a repointed view or a new
            // owner each end the hold.
            if (!this.target.CanControl(this.player) ||
                !this.itemSnapshot.Unchanged ||
                this.target.View.GetZDO().m_uid != this.ObjectId ||
                this.target.View.GetZDO().GetOwner() != this.Owner)
            {
                return AbilityResult.Failed(AbilityFailure.Rejected);
            }
            // After Suspend, each tick waits for the lease to reach Suspended and then offers the
            // target and controller to the suspension service. Either way this session returns
            // Failed, with SessionTransferred only when Adopt accepts. If the phase is not reached
            // within NetworkTimeout of the request, the hold is rejected.
            if (this.suspendRequested)
            {
                if (lease.Phase == TelekinesisPhase.Suspended)
                {
                    this.transferred = SuspensionService.Current &&
                        SuspensionService.Current.Adopt(
                            this.player,
                            this.networkId,
                            this.target,
                            this.physics,
                            this.Owner);
                    return AbilityResult.Failed(this.transferred
                        ? AbilityFailure.SessionTransferred
                        : AbilityFailure.Rejected);
                }
                if (Time.realtimeSinceStartup - this.suspendRequestedAt >
                    this.config.NetworkTimeout.Value)
                {
                    return AbilityResult.Failed(AbilityFailure.Rejected);
                }
            }
            // Both permission checks use the lease radius. The first covers the path the body
            // moved since the last accepted tick, and the second covers the line from the new
            // position to the hold point at HoldDistance along the player's look direction.
            if (!TelekinesisPermissions.Allowed(
                    this.player.GetPlayerID(),
                    this.previousPosition,
                    this.target.Body.position,
                    lease.Radius,
                    false))
            {
                return AbilityResult.Failed(AbilityFailure.Rejected);
            }
            this.previousPosition = this.target.Body.position;
            if (!TelekinesisPermissions.Allowed(this.player.GetPlayerID(),
                    this.previousPosition,
                    this.player.GetEyePoint() +
                    this.player.GetLookDir().normalized * this.physics.HoldDistance,
                    lease.Radius, false))
            {
                return AbilityResult.Failed(AbilityFailure.Rejected);
            }
            // The throw runs only once the manager has moved the lease to Launching. Until then, a
            // requested launch keeps being held and drained by the steps below.
            if (this.launchRequested && lease.Phase == TelekinesisPhase.Launching)
            {
                AbilityResult launchResult = TelekinesisThrowController.Launch(
                    this.player,
                    this.skills,
                    this.config,
                    this.target,
                    this.SessionId);
                if (!launchResult.Success)
                {
                    return launchResult;
                }
                this.launched = true;
                AbilityEffectEvents.Emit(
                    AbilityEffectKind.Thrown,
                    this.player,
                    this.AbilityId,
                    this.target.Body,
                    this.SessionId);
                m.Launched(this.networkId);
                // Pending follows a successful throw, and launched stays true, so End skips the
                // release and the end effect.
                return AbilityResult.Failed(AbilityFailure.Pending);
            }
            int localPower = AbilityBalanceRuntime.Power(this.player, this.AbilityId);
            // Range is rechecked each tick for the current power, with 0.5 of slack, measured from
            // the player's transform to the nearest usable collider point.
            if (this.target.DistanceTo(this.player.transform.position) >
                this.config.Range(localPower) + 0.5f)
            {
                return AbilityResult.Failed(AbilityFailure.InvalidTarget);
            }
            // Drain is a per-second rate scaled by the step, so 2 per second over a 0.02 s step
            // costs 0.04. CanSpend runs before TryApply, so no force is applied when concentration
            // is short, and TrySpend runs after it, so only a step that applied force is charged.
            // A missing service counts as insufficient.
            float drain = AbilityBalanceRuntime.Get(this.player, this.AbilityId).Drain * deltaTime;
            ConcentrationService concentration = ConcentrationService.Current;
            if (concentration?.CanSpend(this.player, drain) != true)
            {
                return AbilityResult.Failed(AbilityFailure.InsufficientConcentration);
            }
            if (!this.physics.TryApply(this.player, localPower, deltaTime))
            {
                return AbilityResult.Failed(AbilityFailure.Rejected);
            }
            if (!concentration.TrySpend(this.player, drain))
            {
                return AbilityResult.Failed(AbilityFailure.InsufficientConcentration);
            }
            // Totals are written straight into the lease on top of the resume baselines, so a
            // later resume can pick them up.
            this.ConcentrationSpent += drain;
            this.heldSeconds += deltaTime;
            lease.HeldSeconds = this.heldBaseline + (float)this.heldSeconds;
            lease.ConcentrationSpent =
                this.concentrationBaseline + (float)this.ConcentrationSpent;
            return AbilityResult.Succeeded();
        }
        /// <summary>
        /// Forwards the scroll direction together with the range for the current power, and only
        /// while holding and not launching.
        /// </summary>
        public void Scroll(float direction)
        {
            if (!this.ended && this.player && this.physics != null && !this.launchRequested)
            {
                this.physics.Scroll(
                    direction,
                    this.config.Range(AbilityBalanceRuntime.Power(this.player, this.AbilityId)));
            }
        }
        /// <summary>
        /// Requests a throw. It rechecks control and identity and confirms only that the launch
        /// cost is affordable, since the cost is spent by the throw controller. Then it marks the
        /// launch as requested and asks the manager for the Launching phase. It returns Pending
        /// because the throw happens on a later tick.
        /// </summary>
        public AbilityResult Interact()
        {
            if (this.ended || this.physics == null || this.launchRequested ||
                this.suspendRequested || !this.target.CanControl(this.player) ||
                this.target.View.GetZDO().m_uid != this.ObjectId ||
                this.target.View.GetZDO().GetOwner() != this.Owner)
            {
                return AbilityResult.Failed(AbilityFailure.Rejected);
            }
            float launchCost = AbilityBalanceRuntime.Get(
                this.player,
                this.AbilityId).Cost;
            if (ConcentrationService.Current?.CanSpend(this.player, launchCost) != true)
            {
                return AbilityResult.Failed(AbilityFailure.InsufficientConcentration);
            }
            this.launchRequested = true;
            TelekinesisNetworkManager.Current.Launch(this.networkId);
            return AbilityResult.Failed(AbilityFailure.Pending);
        }

        /// <summary>
        /// Requests a hand-off to the suspension service. Every failed precondition reports
        /// InvalidTarget, including a lease that is not Held, a manager that is not Ready, or a
        /// target outside the service's aim tolerance. A failed Prepare reports
        /// InsufficientConcentration. On success, FixedTick finishes or times out the transfer.
        /// </summary>
        internal AbilityResult Suspend()
        {
            SuspensionService service = SuspensionService.Current;
            TelekinesisNetworkManager manager = TelekinesisNetworkManager.Current;
            if (this.ended || this.physics == null || this.launchRequested ||
                this.suspendRequested || !service || !manager || !manager.Ready ||
                manager.Get(this.networkId)?.Phase != TelekinesisPhase.Held ||
                !this.target.CanControl(this.player) ||
                this.target.View.GetZDO().m_uid != this.ObjectId ||
                this.target.View.GetZDO().GetOwner() != this.Owner ||
                !SuspensionTargeting.Score(
                    this.player,
                    this.target,
                    service.Config.AimToleranceDegrees.Value,
                    out _,
                    out _))
            {
                return AbilityResult.Failed(AbilityFailure.InvalidTarget);
            }
            if (!service.Prepare(this.player))
            {
                return AbilityResult.Failed(AbilityFailure.InsufficientConcentration);
            }
            this.suspendRequested = true;
            this.suspendRequestedAt = Time.realtimeSinceStartup;
            manager.Suspend(this.networkId);
            return AbilityResult.Succeeded();
        }
        /// <summary>
        /// Ending without a stated reason counts as interrupted.
        /// </summary>
        public void End()
        {
            this.End(true);
        }

        /// <summary>
        /// Only the first call does any work. The end effect is emitted only if physics started and
        /// no throw happened: Interrupted when the hold was interrupted and not transferred, and
        /// ActiveEnded otherwise.
        /// </summary>
        public void End(bool interrupted)
        {
            if (this.ended)
            {
                return;
            }
            this.ended = true;
            this.continuousUse?.Dispose();
            if (this.physics != null && !this.launched)
            {
                AbilityEffectEvents.Emit(
                    interrupted && !this.transferred
                        ? AbilityEffectKind.Interrupted
                        : AbilityEffectKind.ActiveEnded,
                    this.player,
                    this.AbilityId,
                    this.target.Body);
            }
            TelekinesisNetworkManager manager = TelekinesisNetworkManager.Current;
            // A rejected resume whose lease is still Suspended leaves the lease in place, so this
            // failed reattachment does not release the suspended hold.
            bool suspendedPending = this.resuming && !this.resumeComplete &&
                manager &&
                manager.Get(this.networkId)?.ResumeRejected == true &&
                manager.Get(this.networkId)?.Phase == TelekinesisPhase.Suspended;
            if (!this.launched && !this.transferred && !suspendedPending && manager)
            {
                manager.Release(this.networkId);
            }
            // Experience is based only on this session's held seconds, not the resumed baseline,
            // using the per-second rate and per-session maximum from config. It is granted only to
            // a living local owner.
            float heldExperience = TelekinesisBalance.HoldExperience(
                this.heldSeconds,
                this.config.XPPerSecond.Value,
                this.config.MaximumHoldXPPerSession.Value);
            if (heldExperience > 0 && PlayerAuthority.IsLocalOwner(this.player) &&
                !this.player.IsDead())
            {
                this.skills.AddExperience(this.player, this.AbilityId, heldExperience);
            }
        }
    }
}
