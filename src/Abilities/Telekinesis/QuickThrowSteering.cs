/*
 * Steers a thrown rigidbody toward a locked combat target by adding small velocity changes on each
 * Tick. Tick is called repeatedly with a time step. It skips its first live tick. It then checks
 * the target's existence, hostility, range, visibility, protected path and whether the body has
 * already passed the target. On any failure it stops for good and records a reason in the lease
 * diagnostics. Turning is rationed by a cumulative angle in turn, and once Stop has run, every
 * later Tick returns zero without touching the body.
 */
using Jotunn.Managers;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    internal sealed class QuickThrowSteering
    {
        private readonly Player player;
        private readonly TelekinesisTargetAdapter source;
        private readonly TelekinesisLease lease;
        private float elapsed, hidden, turn;
        private bool ended, warmup = true;
        internal QuickThrowSteering(Player player, TelekinesisTargetAdapter source, TelekinesisLease lease, float response)
        {
            this.player = player; this.source = source; this.lease = lease;
        }
        internal void Stop(string reason)
        {
            // The first reason wins; later Stop calls leave the recorded reason unchanged.
            if (ended) return;
            ended = true;
            if (lease.Diagnostics != null) lease.Diagnostics.SteeringStop = reason;
        }
        internal Vector3 Tick(float dt)
        {
            if (ended) return Vector3.zero;
            // remaining is taken before elapsed advances, so the tick that crosses SteeringTime
            // still steers. With SteeringTime 1, elapsed 0.98 and dt 0.02, remaining is 0.02 and
            // the step runs; the next tick sees remaining 0 and stops.
            float remaining = lease.Combat.SteeringTime - elapsed; elapsed += dt;
            if (remaining <= 0f) { Stop("SteeringExpired"); return Vector3.zero; }
            // The first tick after construction applies no correction but still counts toward
            // elapsed.
            if (warmup) { warmup = false; return Vector3.zero; }
            // Below 0.1 m/s (squared 0.01) the body is left alone without ending steering, so it
            // may resume if it speeds up.
            if (source.Body.linearVelocity.sqrMagnitude < 0.01f) return Vector3.zero;
            var target = QuickThrowCombatTargeting.Find(lease.QuickTarget);
            if (!(bool)target) { Stop("TargetLost"); return Vector3.zero; }
            if (!QuickThrowCombatTargeting.Legal(player, target)) { Stop("TargetNotHostile"); return Vector3.zero; }
            float distance = Vector3.Distance(source.Body.worldCenterOfMass, QuickThrowCombatTargeting.Center(target));
            if (distance > lease.Combat.LockRange) { Stop("OutsideRange"); return Vector3.zero; }
            var rawVelocity = target.GetVelocity();
            var velocity = lease.Motion == null ? rawVelocity : lease.Motion.Sample(QuickThrowCombatTargeting.Center(target), rawVelocity, Time.fixedTime);
            Vector3 desired;
            if (!QuickThrowCombatTargeting.VisibleTarget(source.Body.worldCenterOfMass, player, target, source.Body, out desired))
            {
                // hidden counts continuous occluded time; the reset below means the grace applies
                // only to an unbroken stretch.
                hidden += dt;
                if (QuickThrowPrediction.OcclusionExpired(hidden, lease.Combat.OcclusionGrace)) Stop("SteeringOccluded");
                return Vector3.zero;
            }
            hidden = 0f;
            if (lease.Combat.Prediction)
            {
                desired = QuickThrowCombatTargeting.PredictVisible(source.Body.worldCenterOfMass, source.Body.linearVelocity, 0f, lease.QuickSpeed, desired,
                    velocity, source.Body.useGravity ? Physics.gravity : Vector3.zero, lease.Combat.PredictionTime, false, player, target, source.Body, out _, out _);
            }
            var wanted = desired - source.Body.worldCenterOfMass;
            if (!TelekinesisPermissions.Allowed(player.GetPlayerID(), source.Body.position, desired, lease.Radius, false))
            { Stop("ProtectedPath"); return Vector3.zero; }
            // A dot product of zero or less means the velocity is at 90 degrees or more from the
            // target centre or from the aim point, so the body has gone past.
            if (Vector3.Dot(source.Body.linearVelocity, QuickThrowCombatTargeting.Center(target) - source.Body.worldCenterOfMass) <= 0f ||
                Vector3.Dot(source.Body.linearVelocity, wanted) <= 0f) { Stop("TargetPassed"); return Vector3.zero; }
            // The allowed turn comes from the distance-dependent rate, this step, the time left
            // and the angle already spent against the total budget.
            float allowance = QuickThrowPrediction.TurnAllowance(lease.Combat.SteeringRate(distance), dt, remaining, turn, lease.Combat.TotalAngle);
            if (allowance <= 0f) { Stop("SteeringBudgetSpent"); return Vector3.zero; }
            var delta = QuickThrowPrediction.Correction(source.Body.linearVelocity, wanted, allowance, lease.QuickSpeed);
            if (delta.sqrMagnitude > 0f)
            {
                // The cost is the actual angle between the old and new velocity, which may be less
                // than the allowance.
                float spent = Vector3.Angle(source.Body.linearVelocity, source.Body.linearVelocity + delta);
                turn += spent; source.Body.AddForce(delta, ForceMode.VelocityChange);
                if (lease.Diagnostics != null) {
                    // Min(dt, remaining) counts only the part of this step that lay inside the
                    // steering window.
                    lease.Diagnostics.Turn = turn; lease.Diagnostics.SteeringSeconds += Mathf.Min(dt, remaining);
                    lease.Diagnostics.SteeringStop = "Active"; }
            }
            return delta;
        }
    }
}
