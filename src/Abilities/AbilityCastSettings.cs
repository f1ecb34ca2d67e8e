namespace ElbeTec.Abilities;

/// <summary>
/// Concentration spent, cooldown in seconds and skill XP granted for one successful cast.
/// </summary>
public readonly struct AbilityCastSettings
{
    public float Cost { get; }
    public float Cooldown { get; }
    public float SkillGain { get; }

    public AbilityCastSettings(float cost, float cooldown, float skillGain)
    {
        Cost = cost;
        Cooldown = cooldown;
        SkillGain = skillGain;
    }
}
