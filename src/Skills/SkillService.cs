/*
 * Registers one Jotunn skill per ability, maps ability ids to native skill types, and reads or
 * raises progress through Valheim's Skills. Register reuses a skill already known by its
 * identifier or adds a new one, and fails on SkillType.None. It then hands the map to
 * SkillService, which rejects blank keys, None and shared types. SkillService reaches two
 * non-public native methods through delegates built once by reflection, and caches the requirement
 * curve for levels 0 to 99. SkillProgressMath uses that curve to turn a level plus its accumulator
 * into total experience.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ElbeTec.Core;
using UnityEngine;

namespace ElbeTec.Skills
{
    internal static class AbilitySkills
    {
        /// <summary>
        /// Returns a new dictionary with ordinal keys on every call, so Register can set Icon on
        /// these instances without affecting later calls.
        /// </summary>
        internal static IReadOnlyDictionary<string, Jotunn.Configs.SkillConfig> CreateConfigs()
        {
            return new Dictionary<string, Jotunn.Configs.SkillConfig>(StringComparer.Ordinal)
            {
                ["shift"] = new Jotunn.Configs.SkillConfig
                {
                    Identifier = "torrorex.utilitysorcery.skill.shift",
                    Name = "$reddequs_skill_shift_name",
                    Description = "$reddequs_skill_shift_description",
                    IncreaseStep = 1f
                },
                ["telekinesis"] = new Jotunn.Configs.SkillConfig
                {
                    Identifier = "torrorex.utilitysorcery.skill.telekinesis",
                    Name = "$reddequs_skill_telekinesis_name",
                    Description = "$reddequs_skill_telekinesis_description",
                    IncreaseStep = 1f
                }
            };
        }

        internal static SkillService Register(Func<string, Sprite> resolveIcon = null)
        {
            var types = new Dictionary<string, global::Skills.SkillType>(StringComparer.Ordinal);
            foreach (var item in CreateConfigs())
            {
                // Icon stays null when no resolver is passed.
                item.Value.Icon = resolveIcon?.Invoke(item.Key);
                var existing = Jotunn.Managers.SkillManager.Instance.GetSkill(item.Value.Identifier);
                // Reusing a skill already registered under this identifier keeps a second Register
                // call from adding the same skill twice.
                var type = existing != null ? existing.m_skill : Jotunn.Managers.SkillManager.Instance.AddSkill(item.Value);
                if (type == global::Skills.SkillType.None) throw new InvalidOperationException("Skill registration failed: " + item.Value.Identifier);
                types.Add(item.Key, type);
            }
            return new SkillService(types);
        }
    }

    public static class SkillProgressMath
    {
        /// <summary>
        /// Sums the requirement of every completed level, then adds the fraction of the current
        /// level times its requirement, plus the accumulator. With requirements 10, 12 and 14,
        /// level 2.5 and accumulator 3 give 10 + 12 + 0.5 × 14 + 3 = 32. At level 100 only the 100
        /// full levels count and the accumulator is ignored, so requirement is called with 0 to 99
        /// only.
        /// </summary>
        public static double Total(float level, float accumulator, Func<int, double> requirement)
        {
            // NaN, infinite, a level outside 0 to 100, or a negative accumulator all throw.
            if (float.IsNaN(level) || float.IsInfinity(level) || level < 0 || level > 100 ||
                float.IsNaN(accumulator) || float.IsInfinity(accumulator) || accumulator < 0)
                throw new ArgumentOutOfRangeException(nameof(level), "Invalid native skill state.");
            int full = (int)Math.Floor(level);
            double total = 0;
            for (int i = 0; i < full; i++) total += requirement(i);
            if (full < 100) total += (level - full) * requirement(full) + accumulator;
            return total;
        }
    }

    public sealed class SkillService
    {
        /// <summary>
        /// Open instance delegate whose first argument is the Skills object. Both delegates are
        /// built once, when the class is first initialized.
        /// </summary>
        private static readonly Func<global::Skills, global::Skills.SkillType, global::Skills.Skill> NativeSkill =
            (Func<global::Skills, global::Skills.SkillType, global::Skills.Skill>)Delegate.CreateDelegate(
                typeof(Func<global::Skills, global::Skills.SkillType, global::Skills.Skill>),
                typeof(global::Skills).GetMethod("GetSkill", BindingFlags.Instance | BindingFlags.NonPublic));
        private static readonly Func<global::Skills.Skill, float> NativeRequirement =
            (Func<global::Skills.Skill, float>)Delegate.CreateDelegate(
                typeof(Func<global::Skills.Skill, float>),
                typeof(global::Skills.Skill).GetMethod("GetNextLevelRequirement", BindingFlags.Instance | BindingFlags.NonPublic));
        /// <summary>
        /// Must follow the two delegates, because static initializers run in textual order and
        /// BuildRequirements calls NativeRequirement.
        /// </summary>
        private static readonly double[] Requirements = BuildRequirements();

        private readonly Dictionary<string, global::Skills.SkillType> skillTypes;
        public global::Skills.SkillType GetSkillType(string abilityId)
        {
            return abilityId != null && skillTypes.TryGetValue(abilityId, out var type) ? type : global::Skills.SkillType.None;
        }
        internal bool IsSkillForAbility(global::Skills.SkillType type, string abilityId)
        {
            return type != global::Skills.SkillType.None && GetSkillType(abilityId) == type;
        }
        /// <summary>
        /// Sets m_level from 0 to 99 on a throwaway Skill with a default SkillDef and records the
        /// native requirement for each. Any value that is not positive, or is NaN or infinite,
        /// aborts class initialization.
        /// </summary>
        private static double[] BuildRequirements()
        {
            var values = new double[100];
            var skill = new global::Skills.Skill(new global::Skills.SkillDef());
            for (int i = 0; i < values.Length; i++)
            {
                skill.m_level = i;
                values[i] = NativeRequirement(skill);
                if (values[i] <= 0 || double.IsNaN(values[i]) || double.IsInfinity(values[i]))
                    throw new InvalidOperationException("Invalid native skill progression curve.");
            }
            return values;
        }
        /// <summary>
        /// Returns null unless the ability has a skill type, the player is the local owner and has
        /// a Skills component.
        /// </summary>
        public global::Skills.Skill GetNativeProgress(Player player, string abilityId)
        {
            var type = GetSkillType(abilityId);
            return type != global::Skills.SkillType.None && PlayerAuthority.IsLocalOwner(player) &&
                player.GetSkills() != null ? NativeSkill(player.GetSkills(), type) : null;
        }
        /// <summary>
        /// Indexes the cached curve by level, so it throws for the same invalid states as Total.
        /// </summary>
        public double GetTotalProgress(global::Skills.Skill skill)
            => SkillProgressMath.Total(skill.m_level, skill.m_accumulator, level => Requirements[level]);
        public SkillService(IReadOnlyDictionary<string, global::Skills.SkillType> types)
        {
            if (types == null) throw new ArgumentNullException(nameof(types));
            skillTypes = new Dictionary<string, global::Skills.SkillType>(StringComparer.Ordinal);
            // Tracks types already taken, so no two ability ids share one skill type and
            // IsSkillForAbility can match a single ability.
            var used = new HashSet<global::Skills.SkillType>();
            foreach (var item in types)
            {
                if (string.IsNullOrWhiteSpace(item.Key) || item.Value == global::Skills.SkillType.None || !used.Add(item.Value))
                    throw new ArgumentException("Each ability requires a distinct registered skill type.", nameof(types));
                skillTypes.Add(item.Key, item.Value);
            }
        }
        /// <summary>
        /// Unlike the methods that change or expose native state, reading a level needs no local
        /// ownership. An unknown ability or a missing player gives 0, and the result is clamped to
        /// 0 to 100.
        /// </summary>
        public float GetLevel(Player player, string abilityId)
        {
            var type = GetSkillType(abilityId);
            return type == global::Skills.SkillType.None || !player || player.GetSkills() == null
                ? 0f : Mathf.Clamp(player.GetSkills().GetSkillLevel(type), 0f, 100f);
        }
        public bool AddExperience(Player player, string abilityId, float amount)
        {
            var type = GetSkillType(abilityId);
            // Experience is raised only for the living local owner and only by a positive, finite
            // amount. It returns false without any change otherwise.
            if (type == global::Skills.SkillType.None || !PlayerAuthority.IsLocalOwner(player) ||
                player.IsDead() || player.GetSkills() == null || amount <= 0 ||
                float.IsNaN(amount) || float.IsInfinity(amount)) return false;
            player.RaiseSkill(type, amount);
            return true;
        }
    }
}
