/*
 * Validates a telekinesis activation in stages: the config switch, network readiness, gameplay
 * input with a session starter, affordable concentration, and then a resolved target within the
 * power-scaled range. If all stages pass, Validate stores a closure in context.PreparedExecution,
 * and Execute takes that closure, clears it and runs it, so Validate must succeed before Execute
 * does anything. QuickThrow skips these checks and hands off to the current QuickThrowService, and
 * it is rejected when no service exists.
 */
using System;
using ElbeTec.Concentration;
namespace ElbeTec.Abilities.Telekinesis;

internal sealed class TelekinesisAbility : IUtilityAbility
{
    private readonly TelekinesisConfig config;

    public AbilityDefinition Definition { get; } = new("telekinesis", "$braviro_ability_telekinesis_name", "$braviro_ability_telekinesis_description", new AbilityParameterDefinition("impulse", "$braviro_modifier_impulse_name", "$braviro_modifier_impulse_description"), new AbilityParameterDefinition("recall", "$braviro_modifier_recall_name", "$braviro_modifier_recall_description"), new AbilityParameterDefinition("quickThrow", "$braviro_modifier_quick_throw_name", "$braviro_modifier_quick_throw_description"), new AbilityParameterDefinition("suspension", "$braviro_modifier_suspension_name", "$braviro_modifier_suspension_description"));

    internal TelekinesisAbility(TelekinesisConfig config) => this.config = config;

    internal AbilityResult QuickThrow(AbilityContext context) => QuickThrowService.Current == null ? AbilityResult.Failed(AbilityFailure.Rejected) : QuickThrowService.Current.Begin(context, config);

    public AbilityResult Validate(AbilityContext context)
    {
        if (!config.Enabled.Value) return AbilityResult.Failed(AbilityFailure.Rejected);
        if (!TelekinesisNetworkManager.Current || !TelekinesisNetworkManager.Current.Ready)
            return AbilityResult.Failed(AbilityFailure.Rejected);
        if (!ElbeTec.Input.SorceryInput.AllowsGameplayInput || context.StartSession == null)
            return AbilityResult.Failed(AbilityFailure.PlayerUnavailable);

        int power = AbilityBalanceRuntime.Power(context.Player, "telekinesis");
        var balance = AbilityBalanceRuntime.Get(context.Player, "telekinesis");
        // The check only needs one physics step of drain to be affordable; for example, Drain 5
        // with a fixedDeltaTime of 0.02 asks for 0.1.
        float concentrationCost = balance.Drain * UnityEngine.Time.fixedDeltaTime;
        // Comparing against true makes a missing ConcentrationService count as insufficient
        // concentration instead of passing.
        if (ConcentrationService.Current?.CanSpend(context.Player, concentrationCost) != true)
            return AbilityResult.Failed(AbilityFailure.InsufficientConcentration);

        var result = TelekinesisTargeting.Resolve(context.Player, config.Range(power), out TelekinesisTargetAdapter target);
        if (!result.Success) return result;
        // The lease is looked up now and captured by the closure, so Execute acts on the lock
        // state seen during validation.
        var existingLease = TelekinesisNetworkManager.Locked(target.View.GetZDO().m_uid);
        // The target may have changed between validation and execution, so the closure checks
        // CanRequest again; a target that is already locked is only taken over when
        // SuspensionService allows this player to reclaim that lease.
        context.PreparedExecution = () =>
        {
            if (!target.CanRequest(context.Player)) return AbilityResult.Failed(AbilityFailure.Rejected);
            if (existingLease != null && (!SuspensionService.Current || !SuspensionService.Current.CanReclaim(context.Player, existingLease.Id)))
                return AbilityResult.Failed(AbilityFailure.Rejected);
            context.StartSession(new TelekinesisSession(context, config, target, existingLease?.Id));
            return AbilityResult.Succeeded();
        };
        return AbilityResult.Succeeded();
    }

    public AbilityResult Execute(AbilityContext context)
    {
        // The closure is cleared before it runs, so one validation allows at most one execution; a
        // missing closure is reported as InvalidTarget.
        var execute = context.PreparedExecution;
        context.PreparedExecution = null;
        return execute == null ? AbilityResult.Failed(AbilityFailure.InvalidTarget) : execute();
    }
}
