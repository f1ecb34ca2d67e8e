/*
 * Stateless rules for Impulse: checking that the ability is unlocked, guarding costs and
 * multipliers against NaN, infinity and negatives, sorting a launch into a rejection reason, and
 * scaling velocity and damage.
 */
namespace ElbeTec.Abilities.Telekinesis;
using UnityEngine;
using Progression;
public static class ImpulseRules {
    /// <summary>
    /// Requires a completed first awakening, a telekinesis ability that can be found, telekinesis
    /// in some slot, and the impulse parameter set. Null data fails the pattern check.
    /// </summary>
    public static bool Available(PlayerSorceryData data) => data is { FirstAwakeningCompleted:true } && SorceryProgression.FindAbility(data,"telekinesis")!=null && data.slots.Exists(slot=>slot.abilityId=="telekinesis") && SorceryProgression.Parameter(data,"telekinesis","impulse");
    public static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
    public static bool ValidBalance(float cost,float velocity,float damage)=>Finite(cost)&&cost>=0&&Finite(velocity)&&velocity>=0&&Finite(damage)&&damage>=0;
    public static bool CanPay(float available,float cost)=>Finite(available)&&available>=0&&Finite(cost)&&cost>=0&&available>=cost;
    public static ImpulseRejection Classify(bool directWeaponSource,bool playerOwner,Attack.AttackType attack,global::Skills.SkillType weaponSkill,global::Skills.SkillType hitSkill,float attackEitr,Projectile.ProjectileType category,bool areaEffect) {
        // Tests run in order and the first failure decides the reason. A TriggerProjectile launch
        // with a non-player owner gives NotPlayerOwned, but the same launch with type None gives
        // UnconfirmedSource.
        if(!directWeaponSource || attack is not (Attack.AttackType.Projectile or Attack.AttackType.TriggerProjectile)) return ImpulseRejection.UnconfirmedSource;
        if(!playerOwner)return ImpulseRejection.NotPlayerOwned;
        // Any non-zero or NaN eitr cost, or an elemental or blood magic skill on either the weapon
        // or the hit, counts as magic.
        if(!Finite(attackEitr)||attackEitr!=0||Magic(weaponSkill)||Magic(hitSkill))return ImpulseRejection.Magic;
        if(areaEffect)return ImpulseRejection.AreaEffect;
        // Rejects a category that has any bit outside the mask 0x8079; a category of 0 passes.
        if(((int)category & ~0x8079)!=0)return ImpulseRejection.UnsupportedCategory;
        return ImpulseRejection.None;
    }
    static bool Magic(global::Skills.SkillType skill)=>skill is global::Skills.SkillType.ElementalMagic or global::Skills.SkillType.BloodMagic;
    public static Vector3 LaunchVelocity(Vector3 original,float multiplier)=>original*multiplier;
    /// <summary>
    /// Only these eight fields are multiplied; any other damage field keeps its value.
    /// </summary>
    public static HitData.DamageTypes DirectDamage(HitData.DamageTypes damage,float multiplier) {
        damage.m_damage*=multiplier; damage.m_blunt*=multiplier; damage.m_slash*=multiplier; damage.m_pierce*=multiplier; damage.m_chop*=multiplier; damage.m_pickaxe*=multiplier; damage.m_frost*=multiplier; damage.m_lightning*=multiplier; return damage;
    }
    public static bool FiniteDamage(HitData.DamageTypes damage)=>Finite(damage.m_damage)&&Finite(damage.m_blunt)&&Finite(damage.m_slash)&&Finite(damage.m_pierce)&&Finite(damage.m_chop)&&Finite(damage.m_pickaxe)&&Finite(damage.m_frost)&&Finite(damage.m_lightning);
}
