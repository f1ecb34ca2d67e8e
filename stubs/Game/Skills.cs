// Stand-in for the game's Skills: per-player skill levels that rise with accumulated experience on a plain curve.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10,
        Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105,
        Farming = 106, Crafting = 107, Ride = 110, All = 999,
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float need = GetNextLevelRequirement();
            if (m_accumulator < need) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }

        private float GetNextLevelRequirement() => Mathf.Pow(Mathf.FloorToInt(m_level) + 1f, 1.5f) * 0.5f + 0.5f;
    }

    public List<SkillDef> m_skillData = new();
    public float m_DeathLowerFactor = 0.05f;
    private readonly Dictionary<SkillType, Skill> m_skills = new();
    private Player m_player;

    protected virtual void Awake() { m_player = GetComponent<Player>(); }

    public void Save(ZPackage pkg)
    {
        pkg.Write(2);
        pkg.Write(m_skills.Count);
        foreach (KeyValuePair<SkillType, Skill> pair in m_skills)
        {
            pkg.Write((int)pair.Key); pkg.Write(pair.Value.m_level); pkg.Write(pair.Value.m_accumulator);
        }
    }

    /// <summary>
    /// Reads the version number and ignores it, then reads an accumulator for every skill. The
    /// game's loader reads the accumulator only from version 2 on and skips skill types it does not
    /// know.
    /// </summary>
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_skills.Clear();
        for (int i = 0; i < count; i++)
        {
            SkillType type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle(), accumulator = pkg.ReadSingle();
            if (type == SkillType.None) continue;
            Skill skill = GetSkill(type);
            skill.m_level = level; skill.m_accumulator = accumulator;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        if (skill.Raise(factor) && m_player) m_player.OnSkillLevelup(skillType, skill.m_level);
    }

    public float GetSkillLevel(SkillType skillType) => skillType == SkillType.None ? 0f : GetSkill(skillType).m_level;
    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);
    public void Clear() => m_skills.Clear();

    public void OnDeath()
    {
        foreach (Skill skill in m_skills.Values)
        {
            skill.m_level -= skill.m_level * m_DeathLowerFactor;
            skill.m_accumulator = 0f;
        }
    }

    private Skill GetSkill(SkillType skillType)
    {
        if (m_skills.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef def = m_skillData.Find(d => d.m_skill == skillType) ?? new SkillDef { m_skill = skillType };
        skill = new Skill(def);
        m_skills.Add(skillType, skill);
        return skill;
    }
}
