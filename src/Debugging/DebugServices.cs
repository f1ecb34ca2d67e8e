/*
 * Supplies debug tooling: a no-op ability whose validation succeeds or fails by a constructor
 * flag, and a console command that runs only when its enabled callback allows and the local player
 * is owned. The command dispatches subcommands to grant fragments, unlock telekinesis, dump or
 * change saved progression data, and read or add skill experience. Each branch logs its outcome
 * and returns, and anything unrecognized logs the help text.
 */
using System;
using System.Globalization;
using BepInEx.Logging;
using ElbeTec.Abilities;
using ElbeTec.Localization;
using ElbeTec.Progression;
using ElbeTec.Skills;
using Jotunn.Entities;
namespace ElbeTec.Debugging;
internal sealed class DebugAbility : IUtilityAbility
{
    readonly bool reject;
    readonly ManualLogSource logger;
    public AbilityDefinition Definition { get; }
    public DebugAbility(bool reject, ManualLogSource logger)
    {
        this.reject = reject; this.logger = logger;
        // Both variants reuse the same display keys; only the id tells which flag was set.
        Definition = new(reject ? "debug_rejected" : "debug_success", "$reddequs_ui_trance_title", "$reddequs_ui_trance_title", Array.Empty<AbilityParameterDefinition>());
    }
    public AbilityResult Validate(AbilityContext context) => reject ? AbilityResult.Failed(AbilityFailure.Rejected, null) : AbilityResult.Succeeded();
    public AbilityResult Execute(AbilityContext context)
    {
        logger.LogInfo("[DEBUG] Executed no-op ability: " + Definition.Id);
        return AbilityResult.Succeeded();
    }
}

internal sealed class DebugSkillCommand : ConsoleCommand
{
    readonly Progression.SorceryPersistence progression;
    readonly ProgressionService service;
    readonly SkillService skills;
    readonly ManualLogSource logger;
    readonly Func<bool> enabled;
    readonly Progression.LevelProgressionService upgrades;
    public override string Name => "rus_debug";
    public override string Help => SorceryLocalization.Translate("$reddequs_command_debug_skill_help");
    /// <summary>
    /// upgrades is optional; when it is null, the fragments subcommand logs granted=False.
    /// </summary>
    public DebugSkillCommand(SkillService skills, ManualLogSource logger, Progression.SorceryPersistence progression, ProgressionService service, Func<bool> enabled, Progression.LevelProgressionService upgrades = null)
    { this.skills = skills; this.progression = progression; this.service = service; this.logger = logger; this.enabled = enabled; this.upgrades = upgrades; }
    public override void Run(string[] args)
    {
        if (!enabled()) return;
        var player = Player.m_localPlayer;
        if (!player || !player.IsOwner()) { logger.LogInfo("[DEBUG] No owned local player."); return; }
        // NumberStyles.None accepts digits only, so a sign, spaces or separators fail the parse;
        // the input then falls through to the skill parser and ends in the help text.
        if (args.Length == 2 && args[0] == "fragments" && long.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out long amount)) { logger.LogInfo("[DEBUG] Test fragments granted=" + (upgrades?.GrantDebugFragments(player, amount) ?? false)); return; }
        if (args.Length == 2 && args[0] == "learn" && args[1] == "telekinesis") { bool learned = service.RequestDebug(player, DebugProgressionOperation.UnlockAbility, "telekinesis", ""); logger.LogInfo("[DEBUG] Telekinesis learned=" + learned + "; assign it to a slot in trance."); return; }
        if (args.Length == 1 && args[0] == "progression") { logger.LogInfo("[DEBUG] Character Sorcery data: " + Progression.SorceryDataCodec.Serialize(progression.Snapshot(player))); return; }
        if (args.Length == 2 && args[0] == "air")
        {
            if (args[1] == "status") { logger.LogInfo("[DEBUG] Saved Air Shift: " + progression.AllowsAirShift(player)); return; }
            // CanDebug is checked first and short-circuits, so SetModifier runs only when
            // debugging is permitted; the logged value is the combined result.
            if (args[1] == "on" || args[1] == "off") { logger.LogInfo("[DEBUG] Air Shift saved: " + (service.CanDebug(player) && service.SetModifier(player, "shift", "airShift", args[1] == "on"))); return; }
            logger.LogInfo(Help); return;
        }
        // Named subcommands are matched first; this branch handles level and progress with two
        // arguments and xp with three.
        if (TryParseSkillRequest(args, skills, out var abilityId, out var value))
        {
            if (args[0] == "level") logger.LogInfo("[DEBUG] " + abilityId + " level: " + skills.GetLevel(player, abilityId).ToString(CultureInfo.InvariantCulture));
            else if (args[0] == "progress")
            {
                var progress = skills.GetNativeProgress(player, abilityId);
                // A null native progress record logs nothing.
                if (progress != null) logger.LogInfo("[DEBUG] Native " + abilityId + ": level=" + progress.m_level.ToString("R", CultureInfo.InvariantCulture) + "; accumulator=" + progress.m_accumulator.ToString("R", CultureInfo.InvariantCulture) + "; totalProgress=" + skills.GetTotalProgress(progress).ToString("R", CultureInfo.InvariantCulture));
            }
            else logger.LogInfo("[DEBUG] " + abilityId + " XP applied: " + skills.AddExperience(player, abilityId, value));
        }
        else logger.LogInfo(Help);
    }
    internal static bool TryParseSkillRequest(string[] args, SkillService skills, out string abilityId, out float amount)
    {
        abilityId = null; amount = 0f;
        // args[1] must resolve to a skill type other than None before any subcommand form is
        // checked.
        if (args == null || args.Length < 2 || skills.GetSkillType(args[1]) == global::Skills.SkillType.None) return false;
        if (args.Length == 2 && (args[0] == "level" || args[0] == "progress")) { abilityId = args[1]; return true; }
        // The amount must parse as a positive, finite number: '0' and '-1' fail the <= 0 test,
        // 'NaN' passes that test but fails IsNaN, and any infinite result is rejected.
        if (args.Length != 3 || args[0] != "xp" || !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out amount) || amount <= 0 || float.IsNaN(amount) || float.IsInfinity(amount)) return false;
        abilityId = args[1];
        return true;
    }
}
