/*
 * Performs the throw itself, both for held throws and for quick throws, which are selected by
 * passing a quick lease. It checks control, lease state and range, confirms the cost is
 * affordable, derives power from mass, aims, and computes the impulse. It then attaches an impact
 * handler, spends concentration and applies the impulse, unwinding on exceptions. After success it
 * awards experience and publishes a shockwave launch.
 */
using System;
using ElbeTec.Concentration;
using ElbeTec.Core;
using ElbeTec.Effects;
using ElbeTec.Skills;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    internal static class TelekinesisThrowController
    {
        internal static AbilityResult Launch(
            Player player,
            SkillService skills,
            TelekinesisConfig config,
            TelekinesisTargetAdapter target,
            Guid sessionId,
            TelekinesisLease quick = null)
        {
            // A body that already has an impact handler is rejected, so only one handler is
            // attached at a time.
            if (!config.Enabled.Value || !PlayerAuthority.IsLocalOwner(player) ||
                !target.CanControl(player) ||
                TelekinesisImpactHandler.Find(target.Body) != null)
            {
                return Fail();
            }
            int level = AbilityBalanceRuntime.Power(player, "telekinesis");
            TelekinesisLease nonQuick =
                TelekinesisNetworkManager.Current?.Get(sessionId.ToString("N"));
            // A held throw needs the session's lease to record the current power level, so a level
            // change since acquisition rejects the throw.
            if (quick == null)
            {
                if (nonQuick == null || nonQuick.Power != level)
                {
                    return Fail();
                }
            }
            // A held throw allows range plus 0.5. A quick throw allows QuickRadius, plus
            // LiftHeight when the combat data lifts.
            if (target.DistanceTo(player.transform.position) >
                (quick == null
                    ? config.Range(level) + 0.5f
                    : quick.QuickRadius + (quick.Combat.Lift ? quick.Combat.LiftHeight : 0f)))
            {
                return Fail();
            }
            if (quick != null &&
                (!quick.Quick || quick.Phase != TelekinesisPhase.Launching ||
                !target.AllowsQuickThrow || target.Body.isKinematic))
            {
                return Fail();
            }
            AbilityValues values = AbilityBalanceRuntime.Get(
                player,
                "telekinesis",
                quick == null ? null : "quickThrow");
            float cost = values.Cost;
            ConcentrationService concentration = ConcentrationService.Current;
            if (concentration?.CanSpend(player, cost) != true)
            {
                return AbilityResult.Failed(AbilityFailure.InsufficientConcentration);
            }
            float effectiveMass = target.EffectiveMass(
                config.CargoMassMultiplier.Value,
                config.PassengerMassMultiplier.Value);
            if (!TelekinesisBalance.Finite(effectiveMass) || effectiveMass <= 0)
            {
                return Fail();
            }
            // A held throw scales ThrowPower by the mass response against the configured
            // reference. A quick throw scales QuickPower by the lease's precomputed combat
            // MassScale.
            float power = (quick == null
                    ? values.ThrowPower
                    : quick.QuickPower) *
                (quick == null
                    ? TelekinesisBalance.MassResponse(
                        effectiveMass,
                        config.MassReference.Value,
                        config.ThrowMassInfluence.Value)
                    : quick.Combat.MassScale);
            // A held throw aims at a point one unit along the look direction from the center of
            // mass.
            Vector3 aimPoint = quick == null
                ? target.Body.worldCenterOfMass + player.GetLookDir()
                : QuickThrowCombatTargeting.Aim(player, target, quick, power);
            Vector3 impulse = TelekinesisThrowMath.ImpulseVelocity(
                target.Body.linearVelocity,
                aimPoint - target.Body.worldCenterOfMass,
                power,
                quick == null
                    ? config.ThrowSpeedLimit(level)
                    : quick.QuickSpeed);
            if (impulse.sqrMagnitude <= 0f || !TelekinesisThrowMath.Finite(impulse))
            {
                return Fail();
            }
            if (quick != null)
            {
                quick.Diagnostics?.Launch(
                    aimPoint,
                    aimPoint,
                    0f,
                    target.Body.linearVelocity + impulse,
                    quick.QuickTarget == ZDOID.None
                        ? "NoTarget"
                        : "PredictionDisabledOrUnavailable");
            }
            // Origin and velocity are taken before the impulse is applied, and velocity includes
            // the impulse, so the shockwave sees the launch state.
            Vector3 shockwaveOrigin = target.Body.worldCenterOfMass;
            Vector3 shockwaveVelocity = target.Body.linearVelocity + impulse;
            TelekinesisImpactHandler impact = null;
            bool spent = false;
            bool appliedPhysics = false;
            // Order matters here. The handler is attached before spending, so a failed TrySpend
            // can stop it without spending anything. The catch refunds only when the cost was
            // spent but the impulse was not applied, then rethrows.
            try
            {
                impact = target.Body.gameObject
                    .AddComponent<TelekinesisImpactHandler>();
                impact.Initialize(
                    player,
                    target,
                    config,
                    effectiveMass,
                    sessionId,
                    impulse,
                    quick != null,
                    quick);
                if (!concentration.TrySpend(player, cost))
                {
                    impact.Stop();
                    return AbilityResult.Failed(
                        AbilityFailure.InsufficientConcentration);
                }
                spent = true;
                target.ApplyImpulse(impulse);
                appliedPhysics = true;
                TelekinesisLease lease =
                    TelekinesisNetworkManager.Current?.Get(
                        sessionId.ToString("N"));
                if (lease != null)
                {
                    // The throw cost is added to the lease's total so that it appears alongside
                    // the hold drain.
                    lease.ConcentrationSpent += cost;
                }
            }
            catch
            {
                try
                {
                    if (impact)
                    {
                        impact.Stop();
                    }
                }
                finally
                {
                    if (spent && !appliedPhysics && PlayerAuthority.IsLocalOwner(player))
                    {
                        concentration.Refund(player, cost);
                    }
                }
                throw;
            }
            // Experience is given only after the impulse is applied, so failed throws earn
            // nothing.
            float experience = quick == null
                ? config.XPPerThrow.Value
                : QuickThrowService.Current.Config.SkillGain.Value;
            if (experience > 0f)
            {
                skills.AddExperience(player, "telekinesis", experience);
            }
            ShockwaveLaunch.Publish(
                target.View,
                sessionId,
                shockwaveOrigin,
                shockwaveVelocity,
                quick == null ? ShockwaveAction.TelekinesisThrow : ShockwaveAction.QuickThrow);
            return AbilityResult.Succeeded();
        }

        private static AbilityResult Fail()
        {
            return AbilityResult.Failed(AbilityFailure.Rejected);
        }
    }
}
