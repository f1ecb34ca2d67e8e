using System;
using ElbeTec.Abilities;

namespace ElbeTec;

/// <summary>
/// The balance table. Power is the selected level from 0 to 100 and skill the native skill level
/// from 0 to 100. Skill only discounts cost, drain and reserve; every other value follows power
/// alone, so a host recomputing with skill 0 gets the same range and limits as the caster.
/// Higher power is stronger and costs more.
/// </summary>
internal static class AbilityBalance
{
    internal static bool Supports(string ability, string modifier) => ability switch
    {
        "shift" => modifier is null or "airShift" or "activeDefensiveShift" or "passiveDefensiveShift" or "offensiveShift",
        "telekinesis" => modifier is null or "impulse" or "recall" or "quickThrow" or "suspension",
        _ => false
    };

    /// <summary>
    /// 1 at skill 0, falling evenly to 0.8 at skill 100; for example skill 50 gives 0.9.
    /// </summary>
    internal static float SkillMultiplier(float skill) =>
        1f - 0.2f * Math.Clamp(float.IsNaN(skill) ? 0f : skill, 0f, 100f) / 100f;

    /// <summary>
    /// Unsupported pairs give all zeros. Offensive Shift alone is only its own surcharge and damage
    /// bonus; Offensive adds the Shift part.
    /// </summary>
    internal static AbilityValues Calculate(string ability, string modifier, int power, float skill, float baseThrowPower)
    {
        AbilityValues values = default;
        if (!Supports(ability, modifier)) return values;
        float p = Math.Clamp(power, 0, 100);
        switch (ability == "shift" ? modifier ?? "shift" : modifier ?? "telekinesis")
        {
            case "shift":
                values.BaseCost = 8f + 0.08f * p;
                values.Range = 10f + 0.1f * p;
                break;
            case "airShift":
                values.VerticalHeight = 4f + 0.06f * p;
                break;
            case "activeDefensiveShift":
                values.BaseCost = 6f + 0.06f * p;
                values.AdditionalInvulnerability = 0.1f + 0.004f * p;
                break;
            case "offensiveShift":
                values.BaseCost = 4f + 0.04f * p;
                values.DamageBonusPercent = 20f + 0.8f * p;
                break;
            case "passiveDefensiveShift":
                values.BaseReserve = 6f + 0.04f * p;
                values.Cooldown = 30f - 0.2f * p;
                break;
            case "telekinesis":
                values.BaseDrain = 1.5f + 0.015f * p;
                values.BaseCost = 5f + 0.05f * p;
                values.Range = 10f + 0.1f * p;
                values.ThrowPower = baseThrowPower + 0.12f * p;
                values.ControlSpeedBonus = 0.05f * p;
                values.ControlAccelerationBonus = 0.1f * p;
                break;
            case "quickThrow":
                values.BaseCost = 4f + 0.04f * p;
                values.ThrowSpeed = 20f + 0.2f * p;
                break;
            case "impulse":
                values.BaseCost = 3f + 0.05f * p;
                values.VelocityBonusPercent = 10f + 0.4f * p;
                values.DamageBonusPercent = 10f + 0.4f * p;
                break;
            case "recall":
                values.BaseReserve = 4f + 0.04f * p;
                values.ReturnSpeed = 12f + 0.18f * p;
                break;
            case "suspension":
                // The reserve stays 20 before the discount, so a published reserve lies in 16..20,
                // and the limit runs from 1 to 11 objects.
                values.BaseReserve = 20f;
                values.MaxSuspendedObjects = 1 + (int)p / 10;
                break;
        }
        return Discount(values, skill);
    }

    /// <summary>
    /// A whole offensive cast: Shift's range and cost at the Shift power plus the surcharge and
    /// damage bonus at the offensive power. Returning the surcharge leaves an ordinary Shift's cost.
    /// </summary>
    internal static AbilityValues Offensive(int shiftPower, int power, float skill)
    {
        AbilityValues values = Calculate("shift", null, shiftPower, skill, 0f);
        AbilityValues own = Calculate("shift", "offensiveShift", power, skill, 0f);
        values.BaseCost += own.BaseCost;
        values.DamageBonusPercent = own.DamageBonusPercent;
        return Discount(values, skill);
    }

    private static AbilityValues Discount(AbilityValues values, float skill)
    {
        float multiplier = SkillMultiplier(skill);
        values.Cost = values.BaseCost * multiplier;
        values.Drain = values.BaseDrain * multiplier;
        values.Reserve = values.BaseReserve * multiplier;
        return values;
    }
}
