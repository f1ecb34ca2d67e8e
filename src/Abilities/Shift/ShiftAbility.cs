/*
 * Implements the Shift teleport ability, choosing between vertical, Offensive (behind a target)
 * and ordinary destinations. Validate picks a destination, records in the context whether the
 * Offensive path was taken, and stores a closure in PreparedExecution. Execute runs that closure
 * once and clears it. The closure re-resolves vertical and Offensive destinations at cast time and
 * falls back to an ordinary Shift with a Concentration refund when the rear approach is gone. On
 * success it grants the damage buff and plays the effects.
 */
using BepInEx.Logging;
using ElbeTec.Concentration;
using ElbeTec.Core;
using ElbeTec.Effects;
using ElbeTec.Progression;

namespace ElbeTec.Abilities.Shift
{
    internal sealed class ShiftAbility : IUtilityAbility, IAbilityCastSettings
    {
        private readonly ModConfig config;
        private readonly ShiftEffectsSystem effects;
        private readonly SorceryPersistence progression;
        private readonly ManualLogSource logger;
        private readonly ShiftTargetResolver resolver;
        private readonly OffensiveShiftTargetResolver offensive;
        private readonly OffensiveShiftBuffService offensiveBuff;
        private readonly ShiftTeleport teleport = new ShiftTeleport();

        /// <summary>
        /// The modifier ids here match the strings passed to the progression and balance lookups
        /// below, such as offensiveShift and airShift.
        /// </summary>
        public AbilityDefinition Definition { get; } = new AbilityDefinition(
            "shift", "$reddequs_ability_shift_name", "$reddequs_ability_shift_description",
            new AbilityParameterDefinition[]
            {
                new AbilityParameterDefinition("airShift", "$reddequs_modifier_air_shift_name", "$reddequs_modifier_air_shift_description"),
                new AbilityParameterDefinition("activeDefensiveShift", "$reddequs_modifier_active_defensive_shift_name", "$reddequs_modifier_active_defensive_shift_description"),
                new AbilityParameterDefinition("passiveDefensiveShift", "$reddequs_modifier_passive_defensive_shift_name", "$reddequs_modifier_passive_defensive_shift_description"),
                new AbilityParameterDefinition("offensiveShift", "$reddequs_modifier_offensive_shift_name", "$reddequs_modifier_offensive_shift_description")
            });
        public ShiftAbility(
            ModConfig config, SorceryPersistence progression, ManualLogSource logger,
            ShiftEffectsSystem effects = null, OffensiveShiftConfig offensiveConfig = null,
            OffensiveShiftBuffService offensiveBuff = null)
        {
            this.config = config;
            this.effects = effects;
            this.progression = progression;
            this.logger = logger;
            this.offensiveBuff = offensiveBuff;
            resolver = new ShiftTargetResolver(config);
            // Without an Offensive config no Offensive resolver exists, and Validate never takes
            // that path.
            if (offensiveConfig != null)
            {
                offensive = new OffensiveShiftTargetResolver(offensiveConfig, config);
            }
        }

        public AbilityCastSettings GetCastSettings(AbilityContext context)
        {
            // Validate sets PreparedOffensive, so the cost follows the kind of destination
            // Validate chose.
            AbilityValues values = context.PreparedOffensive
                ? AbilityBalanceRuntime.Offensive(context.Player)
                : AbilityBalanceRuntime.Get(context.Player, "shift", null);
            return new AbilityCastSettings(values.Cost, config.ShiftCooldown.Value, config.ShiftSkillGain.Value);
        }

        public AbilityResult Validate(AbilityContext context)
        {
            float range = AbilityBalanceRuntime.Get(context.Player, "shift", null).Range;
            bool allowAir = progression.AllowsAirShift(context.Player);
            // VerticalShiftRules decides vertical mode from air permission and the crouch buttons,
            // keyboard or gamepad.
            bool vertical = VerticalShiftRules.Enabled(allowAir, ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"));
            float height = vertical ? AbilityBalanceRuntime.Get(context.Player, "shift", "airShift").VerticalHeight : 0f;
            ShiftTargetResult target = ShiftTargetResult.Failed(ShiftFailure.NoSurface);
            // Selection is authoritative for HUD/cooldown refund. Movement is re-resolved at Execute.
            UnityEngine.Quaternion? refinedOffensiveFacing = null;
            if (vertical)
            {
                target = resolver.ResolveVertical(context.Player, height);
            }
            else if (offensive != null && progression.ModifierEnabled(context.Player, "shift", "offensiveShift"))
            {
                target = offensive.Resolve(context.Player, range, allowAir, out UnityEngine.Quaternion facing);
                if (target.Success)
                {
                    refinedOffensiveFacing = facing;
                }
            }
            // Any non-vertical failure, including a failed Offensive resolve, falls back to the
            // ordinary resolver; a vertical failure does not.
            if (!vertical && !target.Success)
            {
                target = resolver.Resolve(context.Player, range, allowAir);
            }
            if (!target.Success)
            {
                if (config.EnableDebugLogging.Value)
                {
                    logger.LogDebug("Shift target rejected: " + target.FailureReason);
                }
                return AbilityResult.Failed(AbilityFailure.InvalidTarget);
            }
            // True only when the Offensive resolver produced this target, which GetCastSettings
            // then uses to pick the Offensive cost.
            context.PreparedOffensive = refinedOffensiveFacing != null;
            // Captured at selection time and used as both the teleport origin and the effect start
            // point, even if the player moves afterwards.
            UnityEngine.Vector3 freshOrigin = context.Player.transform.position;
            // The closure shares target and refinedOffensiveFacing with Validate. An ordinary
            // non-vertical target is reused without being resolved again.
            context.PreparedExecution = delegate
            {
                if (vertical)
                {
                    // Re-resolve immediately only for the chosen vertical direction.
                    if (!progression.AllowsAirShift(context.Player))
                    {
                        return AbilityResult.Failed(AbilityFailure.InvalidTarget);
                    }
                    target = resolver.ResolveVertical(context.Player, height);
                    if (!target.Success)
                    {
                        return AbilityResult.Failed(AbilityFailure.InvalidTarget);
                    }
                }
                else if (refinedOffensiveFacing != null)
                {
                    // Air permission is read again at cast time rather than taken from selection.
                    target = offensive.Resolve(context.Player, range, progression.AllowsAirShift(context.Player),
                        out UnityEngine.Quaternion freshFacing);
                    if (target.Success)
                    {
                        refinedOffensiveFacing = freshFacing;
                    }
                    else
                    {
                        // Movement/model changes between selection and execution
                        // permit the conventional shortest path, not an aborted cast.
                        refinedOffensiveFacing = null;
                        target = resolver.Resolve(context.Player, range, progression.AllowsAirShift(context.Player));
                    }
                    if (!target.Success)
                    {
                        return AbilityResult.Failed(AbilityFailure.InvalidTarget);
                    }
                }
                AbilityResult result = teleport.Execute(context.Player, freshOrigin, target.Destination, refinedOffensiveFacing, vertical);
                // Example: Validate picked the rear approach (PreparedOffensive true), but the
                // re-resolve failed and the ordinary resolver succeeded, so facing is null. The
                // Offensive modifier's cost is returned and recorded in RefundedConcentration.
                if (result.Success && context.PreparedOffensive && refinedOffensiveFacing == null)
                {
                    // Movement/model changes invalidated the selected rear approach
                    // and ordinary Shift was cast instead. Refund the offensive
                    // Concentration cost.
                    context.RefundedConcentration = AbilityBalanceRuntime.Get(
                        context.Player, "shift", "offensiveShift").Cost;
                    ConcentrationService.Current?.Refund(context.Player, context.RefundedConcentration);
                }
                // The buff is granted only when the teleport used a rear approach, with the
                // Offensive modifier's current damage bonus.
                if (result.Success && refinedOffensiveFacing.HasValue)
                {
                    offensiveBuff?.Grant(context.Player,
                        AbilityBalanceRuntime.Get(context.Player, "shift", "offensiveShift").DamageBonusPercent);
                }
                if (result.Success)
                {
                    // Effects run from the selection-time origin to wherever the teleport left the
                    // player.
                    effects?.Emit(context.Player, freshOrigin, context.Player.transform.position, vertical);
                }
                return result;
            };
            return AbilityResult.Succeeded();
        }

        public AbilityResult Execute(AbilityContext context)
        {
            // Taking and clearing the closure first means one Validate allows at most one
            // execution. Calling Execute without a fresh Validate fails with InvalidTarget.
            System.Func<AbilityResult> execution = context.PreparedExecution;
            context.PreparedExecution = null;
            return execution != null
                ? execution()
                : AbilityResult.Failed(AbilityFailure.InvalidTarget);
        }
    }
}
