// Stand-in for the game's HitData: damage packet with damage types, resistances, armor and attacker.
using System;
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean, Projectile }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    [Flags] public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }

    [Serializable]
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;

        public DamageTypes Clone() => this;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier; m_nonPlayer *= multiplier;
        }
        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier; m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier; m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier; m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalBlockableDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalStaggerDamage() => m_blunt + m_slash + m_pierce + m_lightning;

        static float Armored(float dmg, float ac)
        {
            // Armor halves damage up to half of its value, then subtracts it.
            float result = Mathf.Clamp01(dmg / (ac * 4f)) * dmg;
            return ac < dmg / 2f ? dmg - ac : result;
        }
        public void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float total = GetTotalBlockableDamage();
            if (total <= 0f) return;
            float factor = Armored(total, ac) / total;
            m_blunt *= factor; m_slash *= factor; m_pierce *= factor; m_fire *= factor; m_frost *= factor; m_lightning *= factor; m_poison *= factor; m_spirit *= factor;
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifiers Clone() => this;
        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (DamageModPair pair in modifiers)
            {
                if ((pair.m_type & DamageType.Blunt) != 0) ApplyIfBetter(ref m_blunt, pair.m_modifier);
                if ((pair.m_type & DamageType.Slash) != 0) ApplyIfBetter(ref m_slash, pair.m_modifier);
                if ((pair.m_type & DamageType.Pierce) != 0) ApplyIfBetter(ref m_pierce, pair.m_modifier);
                if ((pair.m_type & DamageType.Chop) != 0) ApplyIfBetter(ref m_chop, pair.m_modifier);
                if ((pair.m_type & DamageType.Pickaxe) != 0) ApplyIfBetter(ref m_pickaxe, pair.m_modifier);
                if ((pair.m_type & DamageType.Fire) != 0) ApplyIfBetter(ref m_fire, pair.m_modifier);
                if ((pair.m_type & DamageType.Frost) != 0) ApplyIfBetter(ref m_frost, pair.m_modifier);
                if ((pair.m_type & DamageType.Lightning) != 0) ApplyIfBetter(ref m_lightning, pair.m_modifier);
                if ((pair.m_type & DamageType.Poison) != 0) ApplyIfBetter(ref m_poison, pair.m_modifier);
                if ((pair.m_type & DamageType.Spirit) != 0) ApplyIfBetter(ref m_spirit, pair.m_modifier);
            }
        }
        static void ApplyIfBetter(ref DamageModifier current, DamageModifier next)
        {
            if (current == DamageModifier.Normal || Factor(next) < Factor(current)) current = next;
        }
        public static float Factor(DamageModifier modifier) => modifier switch
        {
            DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.SlightlyResistant => 0.75f,
            DamageModifier.Weak => 1.5f, DamageModifier.VeryWeak => 2f, DamageModifier.SlightlyWeak => 1.25f,
            DamageModifier.Immune or DamageModifier.Ignore => 0f, _ => 1f,
        };
    }

    public DamageTypes m_damage;
    public bool m_dodgeable, m_blockable, m_ranged, m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero, m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f, m_skillLevel, m_healthReturn;
    public Collider m_hitCollider;

    public HitData Clone()
    {
        HitData copy = (HitData)MemberwiseClone();
        copy.m_damage = m_damage.Clone();
        return copy;
    }
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalBlockableDamage() => m_damage.GetTotalBlockableDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
    public void ApplyArmor(float ac) => m_damage.ApplyArmor(ac);

    public void BlockDamage(float damage)
    {
        float total = GetTotalBlockableDamage();
        if (total <= 0f) return;
        float factor = Mathf.Max(0f, total - damage) / total;
        m_damage.m_blunt *= factor; m_damage.m_slash *= factor; m_damage.m_pierce *= factor; m_damage.m_fire *= factor;
        m_damage.m_frost *= factor; m_damage.m_lightning *= factor; m_damage.m_poison *= factor; m_damage.m_spirit *= factor;
    }

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float before = GetTotalDamage();
        m_damage.m_blunt *= DamageModifiers.Factor(modifiers.m_blunt);
        m_damage.m_slash *= DamageModifiers.Factor(modifiers.m_slash);
        m_damage.m_pierce *= DamageModifiers.Factor(modifiers.m_pierce);
        m_damage.m_chop *= DamageModifiers.Factor(modifiers.m_chop);
        m_damage.m_pickaxe *= DamageModifiers.Factor(modifiers.m_pickaxe);
        m_damage.m_fire *= DamageModifiers.Factor(modifiers.m_fire);
        m_damage.m_frost *= DamageModifiers.Factor(modifiers.m_frost);
        m_damage.m_lightning *= DamageModifiers.Factor(modifiers.m_lightning);
        m_damage.m_poison *= DamageModifiers.Factor(modifiers.m_poison);
        m_damage.m_spirit *= DamageModifiers.Factor(modifiers.m_spirit);
        float after = GetTotalDamage();
        if (after <= 0f && before > 0f) significantModifier = DamageModifier.Immune;
        else if (after < before) significantModifier = DamageModifier.Resistant;
        else if (after > before) significantModifier = DamageModifier.Weak;
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    public bool HaveAttacker() => m_attacker != ZDOID.None;
    public Character GetAttacker()
    {
        if (!HaveAttacker() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go ? go.GetComponent<Character>() : null;
    }

    public void Serialize(ZPackage pkg)
    {
        DamageTypes d = m_damage;
        foreach (float f in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit, d.m_nonPlayer }) pkg.Write(f);
        pkg.Write((int)m_toolTier); pkg.Write(m_pushForce); pkg.Write(m_backstabBonus); pkg.Write(m_staggerMultiplier);
        pkg.Write(m_dodgeable); pkg.Write(m_blockable); pkg.Write(m_ranged); pkg.Write(m_ignorePVP);
        pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_statusEffectHash); pkg.Write(m_attacker);
        pkg.Write((int)m_skill); pkg.Write(m_skillRaiseAmount); pkg.Write(m_skillLevel); pkg.Write((int)m_hitType); pkg.Write(m_healthReturn);
    }

    public void Deserialize(ZPackage pkg)
    {
        m_damage = new DamageTypes
        {
            m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_slash = pkg.ReadSingle(), m_pierce = pkg.ReadSingle(), m_chop = pkg.ReadSingle(), m_pickaxe = pkg.ReadSingle(),
            m_fire = pkg.ReadSingle(), m_frost = pkg.ReadSingle(), m_lightning = pkg.ReadSingle(), m_poison = pkg.ReadSingle(), m_spirit = pkg.ReadSingle(), m_nonPlayer = pkg.ReadSingle(),
        };
        m_toolTier = (short)pkg.ReadInt(); m_pushForce = pkg.ReadSingle(); m_backstabBonus = pkg.ReadSingle(); m_staggerMultiplier = pkg.ReadSingle();
        m_dodgeable = pkg.ReadBool(); m_blockable = pkg.ReadBool(); m_ranged = pkg.ReadBool(); m_ignorePVP = pkg.ReadBool();
        m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_statusEffectHash = pkg.ReadInt(); m_attacker = pkg.ReadZDOID();
        m_skill = (Skills.SkillType)pkg.ReadInt(); m_skillRaiseAmount = pkg.ReadSingle(); m_skillLevel = pkg.ReadSingle(); m_hitType = (HitType)pkg.ReadInt(); m_healthReturn = pkg.ReadSingle();
    }
}
