using System;
using ElbeTec.Skills;

namespace ElbeTec.Abilities;

/// <summary>
/// One cast attempt. Validate may store its prepared step and offensive flag here for
/// GetCastSettings and Execute; StartSession hands a session to the controller.
/// </summary>
public sealed class AbilityContext
{
    public Player Player { get; }
    public SkillService Skills { get; }
    public float SkillLevel { get; }
    public Action<IAbilitySession> StartSession { get; }
    public Func<AbilityResult> PreparedExecution { get; set; }
    public bool PreparedOffensive { get; set; }
    /// <summary>
    /// Concentration the ability has already given back itself during Execute.
    /// </summary>
    public float RefundedConcentration { get; set; }

    public AbilityContext(Player player, SkillService skills, float skillLevel, Action<IAbilitySession> startSession)
    {
        Player = player;
        Skills = skills;
        SkillLevel = skillLevel;
        StartSession = startSession;
    }
}
