// Stand-in for the game's Character (health in the ZDO, damage RPC, death, walking) and Humanoid (inventory, equipment, attacks, blocking).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    private static readonly List<Character> s_characters = new();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    public string m_dreamCinematic = "";
    public ZNetView m_nViewOverride;
    public Transform m_eye;
    public float m_health = 10f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 6f;
    public float m_turnSpeed = 300f;
    public float m_acceleration = 10f;
    public float m_staggerDamageFactor;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_deathEffects = new();
    [NonSerialized] public Action m_onDeath;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected Vector3 m_moveDir = Vector3.zero;
    protected Vector3 m_lookDir = Vector3.forward;
    protected Quaternion m_lookYaw = Quaternion.identity;
    protected float m_lookTransitionTime;
    protected bool m_run;
    protected Vector3 m_currentVel = Vector3.zero;
    private Vector3 m_rootMotion = Vector3.zero;
    private float m_maxAirAltitude = -10000f;
    private float m_lastGroundTouch;
    private Collider m_lastGroundCollider;
    private Rigidbody m_lastGroundBody;
    private Rigidbody m_lastAttachBody;
    private float m_staggerDamage;
    private float m_staggerTimer;
    private float m_cachedLiquidDepth = -1f;
    private float m_maxHealth;
    private float m_localHealth;
    private bool m_dead;
    private float m_backstabTime = -99999f;

    protected ZDO Zdo => m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = m_nViewOverride ? m_nViewOverride : GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        if (!m_eye) m_eye = transform;
        m_lookDir = transform.forward;
        m_maxHealth = m_localHealth = m_health;
        if (Zdo == null) return;
        m_nview.Register<ZPackage>("RPC_Damage", (sender, pkg) => { HitData hit = new HitData(); hit.Deserialize(pkg); RPC_Damage(sender, hit); });
        if (m_nview.IsOwner() && !Zdo.GetFloat(ZDOVars.s_health, out _)) Zdo.Set(ZDOVars.s_health, m_maxHealth);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    protected virtual void FixedUpdate()
    {
        if (Zdo != null && !m_nview.IsOwner()) return;
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (IsDead()) return;
        m_seman.Update(fixedDeltaTime);
        if (m_staggerTimer > 0f) m_staggerTimer -= fixedDeltaTime;
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetStaggerTreshold() * 0.2f * fixedDeltaTime);
        UpdateGroundContact();
        UpdateWalking(fixedDeltaTime);
    }

    private void UpdateGroundContact()
    {
        Vector3 origin = transform.position + Vector3.up * 0.1f;
        if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 0.3f, ~0, QueryTriggerInteraction.Ignore) && !hit.collider.transform.IsChildOf(transform))
        {
            m_lastGroundTouch = 0f;
            m_lastGroundCollider = hit.collider;
            m_lastGroundBody = hit.rigidbody;
            m_maxAirAltitude = transform.position.y;
        }
        else
        {
            m_lastGroundTouch += Time.fixedDeltaTime;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, transform.position.y);
        }
    }

    // Moves toward the wanted direction at walk/run speed and turns toward the look direction; both speeds pass through the status effects.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWalking(float dt)
    {
        Vector3 moveDir = m_moveDir;
        float speed = m_run ? m_runSpeed : m_walkSpeed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, moveDir);
        float turnSpeed = m_turnSpeed;
        m_seman.ApplyStatusEffectSpeedMods(ref turnSpeed, moveDir);
        Vector3 target = moveDir * speed;
        m_currentVel = Vector3.MoveTowards(m_currentVel, target, m_acceleration * speed * dt);
        Vector3 velocity = m_currentVel;
        AddRootMotion(ref velocity);
        if (m_body && !m_body.isKinematic) m_body.linearVelocity = new Vector3(velocity.x, m_body.linearVelocity.y, velocity.z);
        Vector3 flatLook = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (flatLook.sqrMagnitude > 0.0001f)
        {
            m_lookYaw = Quaternion.LookRotation(flatLook);
            float angle = Quaternion.Angle(transform.rotation, m_lookYaw);
            transform.rotation = angle <= turnSpeed * dt ? m_lookYaw : Quaternion.Slerp(transform.rotation, m_lookYaw, turnSpeed * dt / angle);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddRootMotion(ref Vector3 vel)
    {
        vel += m_rootMotion;
        m_rootMotion = Vector3.zero;
    }

    private void ResetGroundContact()
    {
        m_lastGroundCollider = null;
        m_lastGroundBody = null;
        m_lastGroundTouch = 0f;
        m_maxAirAltitude = transform.position.y;
    }

    private void InvalidateCachedLiquidDepth() => m_cachedLiquidDepth = -1f;

    public static List<Character> GetAllCharacters() => s_characters;

    public bool IsPlayer() => this is Player;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public bool IsOwner() => m_nview && m_nview.IsValid() && m_nview.IsOwner();
    public ZDOID GetZDOID() => Zdo != null ? Zdo.m_uid : ZDOID.None;
    public bool IsTamed() => Zdo != null && Zdo.GetBool(ZDOVars.s_tamed);
    public virtual bool IsDead() => m_dead || Zdo != null && Zdo.GetBool(ZDOVars.s_dead);
    public virtual bool IsTeleporting() => false;
    public virtual bool InCutscene() => false;
    public virtual bool InAttack() => false;
    public virtual bool IsDodgeInvincible() => false;
    public virtual bool IsPVPEnabled() => false;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public bool IsOnGround() => m_lastGroundTouch < 0.2f;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;

    public float GetHealth() => Zdo != null ? Zdo.GetFloat(ZDOVars.s_health, m_maxHealth) : m_localHealth;
    public float GetMaxHealth() => m_maxHealth;
    public void SetMaxHealth(float health) => m_maxHealth = health;
    public void SetHealth(float health)
    {
        m_localHealth = Mathf.Max(0f, health);
        if (Zdo != null) Zdo.Set(ZDOVars.s_health, m_localHealth);
    }
    public void Heal(float hp, bool showText = true)
    {
        // The showText argument is ignored in this stub, so healing shows no floating number as it
        // does in the game.
        if (hp > 0f && !IsDead()) SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float eitr) { }
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual float GetBodyArmor() => 0f;
    protected virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers mods) { }
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        HitData.DamageModifiers mods = weakspot ? weakspot.m_damageModifiers : m_damageModifiers;
        ApplyArmorDamageMods(ref mods);
        return mods;
    }

    public Vector3 GetCenterPoint() => m_collider ? m_collider.bounds.center : transform.position + Vector3.up;
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position + Vector3.up * 1.8f;
    public CapsuleCollider GetCollider() => m_collider;
    public float GetHeight() => m_collider ? m_collider.height : 2f;
    public float GetRadius() => m_collider ? m_collider.radius : 0.5f;
    public Vector3 GetVelocity() => m_body ? m_body.linearVelocity : Vector3.zero;
    public void SetVelocity(Vector3 vel) { if (m_body) m_body.linearVelocity = vel; }
    public Vector3 GetLookDir() => m_lookDir;
    public Quaternion GetLookYaw() => m_lookYaw;
    public void SetMoveDir(Vector3 dir) => m_moveDir = Vector3.ClampMagnitude(dir, 1f);
    public void SetRun(bool run) => m_run = run;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude <= 0.0001f) return;
        m_lookDir = dir.normalized;
        m_lookTransitionTime = transitionTime;
    }
    public void StopMovement()
    {
        m_moveDir = Vector3.zero;
        m_currentVel = Vector3.zero;
        if (m_body && !m_body.isKinematic) m_body.linearVelocity = Vector3.zero;
    }
    /// <summary>
    /// This stub's ResetCloth does nothing, unlike the game, where it resets the character's cloth
    /// simulation.
    /// </summary>
    public void ResetCloth() { }

    public virtual string GetHoverText() => m_name;
    public virtual string GetHoverName() => m_name;

    // Sends the hit to the owner of this character, who applies it in RPC_Damage.
    public void Damage(HitData hit)
    {
        // With no network object the hit is applied here at once, while the game's Character only
        // sends the RPC when its view is valid and otherwise drops the hit.
        if (Zdo == null) { RPC_Damage(0L, hit); return; }
        ZPackage pkg = new ZPackage();
        hit.Serialize(pkg);
        m_nview.InvokeRPC("RPC_Damage", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (Zdo != null && !m_nview.IsOwner()) return;
        if (GetHealth() <= 0f || IsDead() || IsTeleporting() || InCutscene() || hit.m_dodgeable && IsDodgeInvincible()) return;
        Character attacker = hit.GetAttacker();
        if (IsPlayer() && attacker && attacker != this && attacker.IsPlayer() && !hit.m_ignorePVP && (!IsPVPEnabled() || !attacker.IsPVPEnabled())) return;
        if (m_baseAI && !m_baseAI.IsAlerted() && hit.m_backstabBonus > 1f && Time.time - m_backstabTime > 300f)
        {
            m_backstabTime = Time.time;
            hit.ApplyModifier(hit.m_backstabBonus);
        }
        BlockAttack(hit, attacker);
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier mod);
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        m_seman.OnDamaged(hit);
        ApplyDamage(hit, true, true, mod);
        AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier, hit.m_dir);
        if (m_body && hit.m_pushForce > 0f && !m_body.isKinematic) m_body.AddForce(hit.m_dir * hit.m_pushForce, ForceMode.VelocityChange);
        if (attacker && hit.m_skill != Skills.SkillType.None && hit.m_skillRaiseAmount > 0f) attacker.RaiseSkill(hit.m_skill, hit.m_skillRaiseAmount);
        if (m_baseAI && attacker) m_baseAI.OnDamaged(attacker);
    }

    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        // The triggerEffects argument is ignored in this stub, so no hit effects play, unlike the
        // game.
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        float health = GetHealth() - damage;
        if (health <= 0f && this is Player player && player.InGodMode()) health = 1f;
        SetHealth(health);
        // The floating damage number the game shows, printed.
        if (showDamageText) System.Console.Out.WriteLine("[DamageText] " + Localization.instance.Localize(m_name) + " -" + damage.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        if (health <= 0f) OnDeath();
    }

    private float GetStaggerTreshold() => GetMaxHealth() * m_staggerDamageFactor;

    public void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        if (m_staggerDamageFactor <= 0f || damage <= 0f) return;
        m_staggerDamage += damage;
        if (m_staggerDamage < GetStaggerTreshold()) return;
        m_staggerDamage = 0f;
        m_staggerTimer = 1f;
        StopMovement();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        if (Zdo != null) Zdo.Set(ZDOVars.s_dead, true);
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
        if (Zdo != null) m_nview.Destroy(); else Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    public GameObject[] m_defaultItems = new GameObject[0];
    public float m_blockStaminaDrain = 10f;
    public float m_perfectBlockStaminaDrain;

    protected Inventory m_inventory = new("Inventory", null, 8, 4);
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected Attack m_currentAttack;
    protected Attack m_previousAttack;
    protected float m_attackTimer;
    protected float m_timeSinceLastAttack;
    protected float m_blockTimer = -1f;
    protected bool m_blocking;

    public ItemDrop.ItemData LeftItem => m_leftItem;
    public ItemDrop.ItemData RightItem => m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory.m_onChanged = OnInventoryChanged;
    }

    // Equipped items that left the inventory (thrown, used up, dropped) are unequipped.
    private void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem })
            if (item != null && !m_inventory.ContainsItem(item)) UnequipItem(item, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Start()
    {
        // The owner gives a creature the items it fights with, in hand.
        if (Zdo == null || m_nview.IsOwner())
            foreach (GameObject item in m_defaultItems) if (item) EquipItem(m_inventory.AddItem(item, 1), false);
        SetupVisEquipment(m_visEquipment, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void CustomFixedUpdate(float fixedDeltaTime)
    {
        base.CustomFixedUpdate(fixedDeltaTime);
        m_timeSinceLastAttack += fixedDeltaTime;
        m_blockTimer = m_blocking ? (m_blockTimer < 0f ? 0f : m_blockTimer + fixedDeltaTime) : -1f;
        if (m_currentAttack == null) return;
        m_attackTimer -= fixedDeltaTime;
        if (m_attackTimer > 0f) return;
        OnAttackTrigger();
        m_previousAttack = m_currentAttack;
        m_currentAttack = null;
        m_timeSinceLastAttack = 0f;
    }

    public Inventory GetInventory() => m_inventory;
    public VisEquipment GetVisEquipment() => m_visEquipment;
    public override bool InAttack() => m_currentAttack != null;
    public bool IsBlocking() => m_blocking && !InAttack() && !IsStaggering();
    public void SetBlocking(bool blocking) => m_blocking = blocking;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
        || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_ammoItem);

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    private ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }) if (item != null) armor += item.GetArmor();
        return armor;
    }

    protected override void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }) if (item != null) mods.Apply(item.m_shared.m_damageModifiers);
    }

    // A blocked hit loses what the blocker's power absorbs; a timed block absorbs more; blocking costs stamina.
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (!hit.m_blockable || !IsBlocking() || blocker == null || Vector3.Dot(hit.m_dir, transform.forward) > 0f) return false;
        bool timed = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer != -1f && m_blockTimer < 0.25f;
        float power = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        if (timed)
        {
            power *= blocker.m_shared.m_timedBlockBonus;
            m_seman.ModifyTimedBlockBonus(ref power);
        }
        if (blocker.m_shared.m_damageModifiers.Count > 0)
        {
            HitData.DamageModifiers mods = new HitData.DamageModifiers();
            mods.Apply(blocker.m_shared.m_damageModifiers);
            hit.ApplyResistance(mods, out _);
        }
        HitData.DamageTypes rest = hit.m_damage.Clone();
        rest.ApplyArmor(power);
        float blocked = hit.GetTotalBlockableDamage() - rest.GetTotalBlockableDamage();
        float stamina = timed ? m_perfectBlockStaminaDrain : m_blockStaminaDrain * (power > 0f ? Mathf.Clamp01(blocked / power) : 0f);
        m_seman.ModifyBlockStaminaUsage(stamina, ref stamina);
        if (!HaveStamina(stamina)) return false;
        UseStamina(stamina);
        hit.BlockDamage(blocked);
        RaiseSkill(Skills.SkillType.Blocking, timed ? 2f : 1f);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsStaggering() || IsDead()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, m_body, m_visEquipment, weapon, m_previousAttack, m_timeSinceLastAttack, 1f)) return false;
        // Each swing a player makes wears the weapon down.
        if (weapon.m_shared.m_useDurability && IsPlayer()) weapon.m_durability = Mathf.Max(0f, weapon.m_durability - weapon.m_shared.m_useDurabilityDrain);
        m_currentAttack = attack;
        // The attack fires after a fixed 0.3 s in this stub, while the game triggers it from an
        // event in the attack animation.
        m_attackTimer = 0.3f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAttackTrigger()
    {
        if (m_currentAttack != null) m_currentAttack.OnAttackTrigger();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || IsItemEquiped(item)) return IsItemEquiped(item);
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                UnequipItem(m_leftItem, false); UnequipItem(m_rightItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            default: UnequipItem(m_rightItem, false); m_rightItem = item; break;
        }
        // The triggerEquipEffects argument is ignored in this stub, so no equip effect plays,
        // unlike the game.
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        OnEquipmentChanged();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash());
        OnEquipmentChanged();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem })
            UnequipItem(item, false);
    }

    public void HideHandItems()
    {
        if (m_leftItem == null && m_rightItem == null) return;
        ItemDrop.ItemData left = m_leftItem, right = m_rightItem;
        UnequipItem(left, false); UnequipItem(right, false);
        m_hiddenLeftItem = left; m_hiddenRightItem = right;
    }

    public void ShowHandItems()
    {
        ItemDrop.ItemData left = m_hiddenLeftItem, right = m_hiddenRightItem;
        m_hiddenLeftItem = m_hiddenRightItem = null;
        if (left != null) EquipItem(left, false);
        if (right != null) EquipItem(right, false);
    }

    protected virtual void OnEquipmentChanged() => SetupVisEquipment(m_visEquipment, false);

    private void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!visEq) return;
        // This stub shows only the hand items, while the game's Humanoid also sends the armor,
        // utility and other slots to VisEquipment.
        visEq.SetRightItem(m_rightItem != null && m_rightItem.m_dropPrefab ? m_rightItem.m_dropPrefab.name : "");
        visEq.SetLeftItem(m_leftItem != null && m_leftItem.m_dropPrefab ? m_leftItem.m_dropPrefab.name : "", m_leftItem != null ? m_leftItem.m_variant : 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory ??= m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item); else EquipItem(item);
        }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && this is Player player)
        {
            player.ConsumeItem(inventory, item);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0 || item == null || !inventory.ContainsItem(item)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (amount == item.m_stack && IsItemEquiped(item)) UnequipItem(item);
        ItemDrop drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        if (!drop) return false;
        inventory.RemoveItem(item, amount);
        drop.OnPlayerDrop();
        return true;
    }

    // Moves a world item into the inventory and removes the world object.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop || IsDead() || !drop.CanPickup(autoPickupDelay)) return false;
        drop.Load();
        ItemDrop.ItemData item = drop.m_itemData;
        int stack = item.m_stack;
        if (!m_inventory.CanAddItem(item)) return false;
        item.m_pickedUp = true;
        if (!m_inventory.AddItem(item)) return false;
        drop.Pickup(this);
        if (this is Player player) player.ShowPickupMessage(item, stack);
        if (autoequip && item.IsWeapon() && m_rightItem == null && m_inventory.ContainsItem(item)) EquipItem(item);
        return true;
    }
}
