// Stand-in for the game's status effects: StatusEffect, SE_Stats, SE_Shield and the per-character SEMan that ticks their durations.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public EffectList m_startEffects = new();
    public float m_ttl;
    protected float m_time;
    protected Character m_character;
    protected readonly List<GameObject> m_startEffectInstances = new();

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public virtual void Setup(Character character)
    {
        m_character = character;
        TriggerStartEffects();
    }
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void ResetTime() => m_time = 0f;
    public virtual string GetTooltipString() => m_tooltip;
    public virtual void Stop() => RemoveStartEffects();

    protected void TriggerStartEffects()
    {
        RemoveStartEffects();
        if (m_character) m_startEffectInstances.AddRange(m_startEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation, m_character.transform));
    }
    protected void RemoveStartEffects()
    {
        foreach (GameObject instance in m_startEffectInstances) if (instance) Destroy(instance);
        m_startEffectInstances.Clear();
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyStagger(float baseValue, ref float use) { }
    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyTimedBlockBonus(ref float timedBlockBonus) { }
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier;
    public float m_staggerModifier;
    public float m_blockStaminaModifier;
    public float m_timedBlockBonus;
    public float m_healthOverTime, m_staminaOverTime, m_eitrOverTime;

    /// <summary>
    /// Spreads each over-time total evenly across m_ttl on every update. The game's effect has its
    /// own durations and tick intervals for these. With m_ttl at 0 or below, nothing is restored
    /// here.
    /// </summary>
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (!m_character || m_ttl <= 0f) return;
        if (m_healthOverTime > 0f) m_character.Heal(m_healthOverTime / m_ttl * dt, false);
        if (m_character is Player player)
        {
            if (m_staminaOverTime > 0f) player.AddStamina(m_staminaOverTime / m_ttl * dt);
            if (m_eitrOverTime > 0f) player.AddEitr(m_eitrOverTime / m_ttl * dt);
        }
    }
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed += baseSpeed * m_speedModifier;
    public override void ModifyStagger(float baseValue, ref float use) => use += baseValue * m_staggerModifier;
    public override void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) => staminaUse += baseStaminaUse * m_blockStaminaModifier;
    public override void ModifyTimedBlockBonus(ref float timedBlockBonus) => timedBlockBonus += m_timedBlockBonus;
}

public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    private float m_damage;

    public override bool IsDone() => m_damage > m_absorbDamage || base.IsDone();
    public void OnDamaged(HitData hit)
    {
        m_damage += hit.GetTotalDamage();
        hit.ApplyModifier(0f);
    }
}

public class SEMan
{
    protected List<StatusEffect> m_statusEffects = new();
    protected HashSet<int> m_statusEffectsHashSet = new();
    private readonly List<StatusEffect> m_removeStatusEffects = new();
    private readonly Character m_character;
    private readonly ZNetView m_nview;

    /// <summary>
    /// The stub stores m_nview but never uses it, so effects stay on this client only. The game
    /// sends additions over the network to the character's owner.
    /// </summary>
    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) m_removeStatusEffects.Add(effect);
        }
        foreach (StatusEffect effect in m_removeStatusEffects) RemoveStatusEffect(effect);
        m_removeStatusEffects.Clear();
    }

    /// <summary>
    /// itemLevel and skillLevel are ignored in this stub. The game passes them to the new effect so
    /// it can scale with them, as a shield's absorb amount does with skill level.
    /// </summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (nameHash == 0) return null;
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing) { if (resetTime) existing.ResetTime(); return existing; }
        StatusEffect template = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template ? AddStatusEffect(template, false, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (!statusEffect) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing) { if (resetTime) existing.ResetTime(); return existing; }
        StatusEffect clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        m_statusEffectsHashSet.Add(clone.NameHash());
        clone.ResetTime();
        clone.Setup(m_character);
        return clone;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        return effect && RemoveStatusEffect(effect, quiet);
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se)) return false;
        se.Stop();
        m_statusEffectsHashSet.Remove(se.NameHash());
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect effect in new List<StatusEffect>(m_statusEffects)) RemoveStatusEffect(effect, quiet);
    }

    public bool HaveStatusEffect(int nameHash) => m_statusEffectsHashSet.Contains(nameHash);
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(e => e && e.NameHash() == nameHash);
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect effect in m_statusEffects) effect.ModifySpeed(baseSpeed, ref speed, m_character, dir);
    }
    public void ModifyStagger(float baseValue, ref float use)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyStagger(baseValue, ref use);
    }
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyBlockStaminaUsage(baseStaminaUse, ref staminaUse);
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }
    public void ModifyTimedBlockBonus(ref float timedBlockBonus)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyTimedBlockBonus(ref timedBlockBonus);
    }
    public void OnDamaged(HitData hit)
    {
        foreach (StatusEffect effect in m_statusEffects) if (effect is SE_Shield shield) shield.OnDamaged(hit);
    }
}
