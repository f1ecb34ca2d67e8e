using System;
using System.Collections.Generic;
using BepInEx.Logging;
using ElbeTec.Abilities.Telekinesis;
using ElbeTec.Concentration;
using ElbeTec.Core;
using ElbeTec.Effects;
using ElbeTec.Progression;
using ElbeTec.Skills;
using UnityEngine;

namespace ElbeTec.Abilities;

/// <summary>
/// The local player's casts: the selected slot, cooldowns and the one running session. A cast is
/// Validate, GetCastSettings, spend, Execute; only a successful Execute starts the cooldown and
/// grants XP, and a failed one gets its charge back. Disabling the component ends the session.
/// </summary>
[DisallowMultipleComponent]
internal sealed class AbilityController : MonoBehaviour
{
    /// <summary>
    /// Time.time at which each ability is ready again.
    /// </summary>
    private readonly Dictionary<string, float> cooldowns = new(StringComparer.Ordinal);
    private Player player;
    private AbilityRegistry registry;
    private SkillService skills;
    private SorceryAwakeningService awakening;
    private SorceryPersistence persistence;
    private ManualLogSource logger;
    private IAbilitySession session;
    private bool quickThrowSession;

    internal string SelectedAbilityId => persistence?.SelectedAbility(player);
    internal IAbilitySession ActiveSession => session;
    internal bool HasSession => session != null;
    internal bool CapturesScroll => session != null && session.CapturesScroll;
    internal bool CapturesInteraction => session is IAbilityInteractionSession;
    internal int SuccessfulCastCount { get; private set; }
    internal int XpGrantCount { get; private set; }
    /// <summary>
    /// The last successful cast's charge less what the ability gave back itself.
    /// </summary>
    internal float LastConcentrationSpent { get; private set; }

    /// <summary>
    /// Called again on every reattach; counters and cooldowns stay.
    /// </summary>
    internal void Initialize(Player owner, AbilityRegistry abilities, SkillService skillService,
        SorceryAwakeningService awakeningService, SorceryPersistence progression, ManualLogSource log)
    {
        player = owner; registry = abilities; skills = skillService;
        awakening = awakeningService; persistence = progression; logger = log;
    }

    private bool Ready => isActiveAndEnabled && registry != null && PlayerAuthority.IsLocalOwner(player);

    internal AbilityResult SelectNextAbility()
    {
        if (!Ready) return AbilityResult.Failed(AbilityFailure.NoLocalPlayer);
        if (!persistence.Update(player, SorceryProgression.Switch))
            return AbilityResult.Failed(AbilityFailure.NoAbilitySelected);
        // A session of the ability switched away from is interrupted.
        if (session != null && session.AbilityId != SelectedAbilityId) EndSession(true);
        return AbilityResult.Succeeded();
    }

    /// <summary>
    /// With a session running, a use ends it as a deliberate release instead of casting.
    /// </summary>
    internal AbilityResult UseSelectedAbility()
    {
        if (!Ready) return AbilityResult.Failed(AbilityFailure.NoLocalPlayer);
        if (session != null)
        {
            EndSession(false);
            return AbilityResult.Succeeded();
        }
        string id = SelectedAbilityId;
        return Report(id, Cast(id));
    }

    private AbilityResult Cast(string id)
    {
        if (id == null || !registry.TryGet(id, out IUtilityAbility ability))
            return AbilityResult.Failed(AbilityFailure.NoAbilitySelected);
        if (player.IsDead()) return AbilityResult.Failed(AbilityFailure.PlayerUnavailable);
        if (awakening?.IsAwakened(player) != true) return AbilityResult.Failed(AbilityFailure.Rejected);
        if (cooldowns.TryGetValue(id, out float ready) && Time.time < ready)
            return AbilityResult.Failed(AbilityFailure.OnCooldown);
        ConcentrationService concentration = ConcentrationService.Current;
        AbilityContext context = NewContext(id);
        AbilityCastSettings settings = default;
        float charged = 0f;
        AbilityResult result;
        try
        {
            result = ability.Validate(context);
            if (!result.Success) return result;
            // Read after Validate, which may have marked the cast offensive.
            if (ability is IAbilityCastSettings cast) settings = cast.GetCastSettings(context);
            if (settings.Cost > 0f)
            {
                if (concentration?.TrySpend(player, settings.Cost) != true)
                    return AbilityResult.Failed(AbilityFailure.InsufficientConcentration);
                charged = settings.Cost;
            }
            result = ability.Execute(context);
        }
        catch (Exception error)
        {
            logger?.LogError("Ability " + id + " failed: " + error);
            result = AbilityResult.Failed(AbilityFailure.UnexpectedError);
        }
        if (!result.Success)
        {
            if (charged > 0f) concentration.Refund(player, charged);
            return result;
        }
        if (settings.Cooldown > 0f) cooldowns[id] = Time.time + settings.Cooldown;
        if (settings.SkillGain > 0f && skills != null && skills.AddExperience(player, id, settings.SkillGain))
            XpGrantCount++;
        SuccessfulCastCount++;
        // The ability has already refunded this part itself, so it is not returned again.
        LastConcentrationSpent = Math.Max(0f, charged - context.RefundedConcentration);
        return result;
    }

    /// <summary>
    /// Quick Throw goes through the Telekinesis ability; it checks and spends its own cost at
    /// launch. Only allowed with no session running.
    /// </summary>
    internal AbilityResult UseQuickThrow()
    {
        if (!Ready) return AbilityResult.Failed(AbilityFailure.NoLocalPlayer);
        AbilityResult result;
        if (session != null || !registry.TryGet("telekinesis", out IUtilityAbility ability) ||
            ability is not TelekinesisAbility telekinesis)
            result = AbilityResult.Failed(AbilityFailure.Rejected);
        else
        {
            try { result = telekinesis.QuickThrow(NewContext("telekinesis")); }
            catch (Exception error)
            {
                logger?.LogError("Quick Throw failed: " + error);
                result = AbilityResult.Failed(AbilityFailure.UnexpectedError);
            }
            if (result.Success && session != null) quickThrowSession = true;
        }
        return Report("telekinesis", result);
    }

    /// <summary>
    /// Ends a Quick Throw session that has not launched yet; any other session is left running.
    /// </summary>
    internal void CancelQuickThrow()
    {
        if (quickThrowSession) EndSession(true);
    }

    internal AbilityResult SuspendHeld()
    {
        AbilityResult result = session is TelekinesisSession held ? held.Suspend() : AbilityResult.Failed(AbilityFailure.Rejected);
        return Report("telekinesis", result);
    }

    /// <summary>
    /// Pending means the request was sent; the session keeps running either way.
    /// </summary>
    internal AbilityResult Interact()
    {
        if (session is not IAbilityInteractionSession interaction) return AbilityResult.Failed(AbilityFailure.Rejected);
        string id = session.AbilityId;
        AbilityResult result;
        try { result = interaction.Interact(); }
        catch (Exception error)
        {
            logger?.LogError("Ability interaction failed: " + error);
            result = AbilityResult.Failed(AbilityFailure.UnexpectedError);
        }
        return Report(id, result);
    }

    internal void Scroll(float direction)
    {
        if (CapturesScroll) session.Scroll(direction);
    }

    internal void ReleaseForTrance() => EndSession(false);

    /// <summary>
    /// Remaining seconds of every running cooldown.
    /// </summary>
    internal Dictionary<string, float> SnapshotCooldowns()
    {
        var remaining = new Dictionary<string, float>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, float> cooldown in cooldowns)
            if (cooldown.Value > Time.time) remaining[cooldown.Key] = cooldown.Value - Time.time;
        return remaining;
    }

    /// <summary>
    /// Replaces every cooldown with the given remaining seconds, so no cooldown carries over from
    /// the other character.
    /// </summary>
    internal void RestoreCooldowns(Dictionary<string, float> remaining)
    {
        cooldowns.Clear();
        if (remaining == null) return;
        foreach (KeyValuePair<string, float> cooldown in remaining)
            if (cooldown.Value > 0f) cooldowns[cooldown.Key] = Time.time + cooldown.Value;
    }

    private AbilityContext NewContext(string id) =>
        new(player, skills, skills?.GetLevel(player, id) ?? 0f, StartSession);

    /// <summary>
    /// One session at a time; a new one interrupts the old.
    /// </summary>
    private void StartSession(IAbilitySession started)
    {
        if (started == null) return;
        EndSession(true);
        session = started;
    }

    /// <summary>
    /// Pending after a launch and a hand-over to suspension end the session without an error;
    /// any other failure interrupts it and is reported.
    /// </summary>
    private void FixedUpdate()
    {
        IAbilitySession current = session;
        if (current == null) return;
        AbilityResult result;
        try { result = current.FixedTick(Time.fixedDeltaTime); }
        catch (Exception error)
        {
            logger?.LogError("Ability session failed: " + error);
            result = AbilityResult.Failed(AbilityFailure.UnexpectedError);
        }
        if (result.Success || session != current) return;
        bool failed = result.Failure is not (AbilityFailure.Pending or AbilityFailure.SessionTransferred);
        EndSession(failed);
        if (failed) Report(current.AbilityId, result);
    }

    private void EndSession(bool interrupted)
    {
        IAbilitySession ending = session;
        if (ending == null) return;
        session = null;
        quickThrowSession = false;
        try
        {
            if (ending is IAbilitySessionEndReason reason) reason.End(interrupted);
            else ending.End();
        }
        catch (Exception error) { logger?.LogError("Ability session end failed: " + error); }
    }

    private AbilityResult Report(string id, AbilityResult result)
    {
        AbilityEffectEvents.Failure(player, id, result);
        return result;
    }

    private void OnDisable() => EndSession(true);
}
