using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace ElbeTec.Dreams;

/// <summary>
/// The +1 skill level a boss floor grants: chosen from the character's known skills by the
/// reward seed, raised to min(100, from + 1).
/// </summary>
internal static class DreamSkillReward
{
    /// <summary>
    /// The native lookup creates the entry at level 0 when the character has not used the skill.
    /// </summary>
    private static readonly Func<global::Skills, global::Skills.SkillType, global::Skills.Skill> NativeSkill =
        AccessTools.MethodDelegate<Func<global::Skills, global::Skills.SkillType, global::Skills.Skill>>(
            AccessTools.Method(typeof(global::Skills), "GetSkill"));

    internal static bool Eligible(global::Skills.SkillType skill) =>
        skill != global::Skills.SkillType.None && skill != global::Skills.SkillType.All;

    /// <summary>
    /// Only skills the character's skill data registers count, so a skill whose mod is gone is
    /// unavailable.
    /// </summary>
    private static global::Skills.Skill Known(global::Skills skills, int skill)
    {
        var type = (global::Skills.SkillType)skill;
        return skills && Eligible(type) && skills.m_skillData.Any(d => d.m_skill == type) ? NativeSkill(skills, type) : null;
    }

    /// <summary>
    /// Candidates are the registered skills below 100 and not skipped, in type order, so the same
    /// seed and skills always give the same choice. Null when every candidate is at maximum.
    /// </summary>
    internal static global::Skills.Skill Choose(global::Skills skills, int seed, List<int> skipped = null)
    {
        global::Skills.Skill[] candidates = skills.m_skillData.Select(d => d.m_skill).Where(Eligible).Distinct()
            .Where(t => skipped == null || !skipped.Contains((int)t)).OrderBy(t => (int)t)
            .Select(t => NativeSkill(skills, t)).Where(s => s.m_level < 100f).ToArray();
        return candidates.Length == 0 ? null : candidates[new DreamRandom((ulong)(uint)seed).Next(candidates.Length)];
    }

    internal static bool TryTarget(global::Skills skills, int skill, out float from, out float target)
    {
        global::Skills.Skill known = Known(skills, skill);
        from = known?.m_level ?? 0f;
        target = Math.Min(100f, from + 1f);
        if (known != null && from < 100f) return true;
        from = target = 0f;
        return false;
    }

    internal static bool AtMaximum(global::Skills skills, int skill) => Known(skills, skill)?.m_level >= 100f;

    /// <summary>
    /// Raises the level to target and starts the next level afresh. A level already at or above
    /// target is left as it is, so applying a receipt twice changes nothing.
    /// </summary>
    internal static bool Apply(global::Skills skills, int skill, float target)
    {
        global::Skills.Skill known = Known(skills, skill);
        if (known == null) return false;
        if (known.m_level < target) { known.m_level = Math.Min(100f, target); known.m_accumulator = 0f; }
        return true;
    }
}
