// Stand-in for the game's combat pieces: Attack (melee, area and projectile attacks), IProjectile/Projectile (flying shots), ImpactEffect and IDestructible.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackHitNoise = 30f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_raiseSkillAmount = 1f;
    public bool m_consumeItem;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileAccuracy = 10f;
    public int m_projectiles = 1;
    public GameObject m_spawnOnHit;
    public EffectList m_hitEffect = new();
    public EffectList m_trailStartEffect = new();

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammoItem;
    private Rigidbody m_body;
    private VisEquipment m_visEquipment;

    public Attack Clone() => (Attack)MemberwiseClone();
    public ItemDrop.ItemData GetWeapon() => m_weapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character; m_body = body; m_visEquipment = visEquipment; m_weapon = weapon;
        if (m_attackType == AttackType.None) return false;
        if (!character.HaveStamina(m_attackStamina) || !character.HaveEitr(m_attackEitr)) return false;
        if (m_attackType is AttackType.Projectile or AttackType.TriggerProjectile && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            m_ammoItem = character.GetAmmoItem();
            if (m_ammoItem == null || !character.GetInventory().ContainsItem(m_ammoItem)) return false;
        }
        character.UseStamina(m_attackStamina);
        character.UseEitr(m_attackEitr);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical: DoMeleeAttack(); break;
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.Projectile:
            case AttackType.TriggerProjectile: FireProjectileBurst(); break;
        }
        if (m_consumeItem && m_character.GetInventory().ContainsItem(m_weapon)) m_character.GetInventory().RemoveItem(m_weapon, 1);
    }

    private HitData CreateHit(Collider collider, Vector3 point, Vector3 dir)
    {
        HitData hit = new HitData
        {
            m_damage = m_weapon.GetDamage(), m_point = point, m_dir = dir, m_hitCollider = collider, m_blockable = true, m_dodgeable = true,
            m_pushForce = m_forceMultiplier, m_staggerMultiplier = m_staggerMultiplier, m_backstabBonus = m_weapon.m_shared.m_backstabBonus,
            m_skill = m_weapon.m_shared.m_skillType, m_skillRaiseAmount = m_raiseSkillAmount,
            m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
        };
        hit.m_damage.Modify(m_damageMultiplier);
        hit.SetAttacker(m_character);
        return hit;
    }

    private int DamageAround(Vector3 center, float radius, Vector3 forward, float maxAngle)
    {
        HashSet<GameObject> done = new();
        int hits = 0;
        foreach (Collider collider in Physics.OverlapSphere(center, radius))
        {
            GameObject hitObject = Projectile.FindHitObject(collider);
            if (!hitObject || hitObject == m_character.gameObject || !done.Add(hitObject)) continue;
            // A creature's attack spares the characters that are not its enemies.
            Character other = hitObject.GetComponent<Character>();
            if (other && !m_character.IsPlayer() && !BaseAI.IsEnemy(m_character, other)) continue;
            Vector3 dir = hitObject.transform.position - m_character.transform.position;
            dir.y = 0f;
            if (maxAngle < 360f && dir.sqrMagnitude > 0.0001f && Vector3.Angle(forward, dir) > maxAngle * 0.5f) continue;
            IDestructible target = hitObject.GetComponent<IDestructible>();
            if (target == null) continue;
            target.Damage(CreateHit(collider, collider.ClosestPoint(center), dir.sqrMagnitude > 0.0001f ? dir.normalized : forward));
            SpawnOnHit(hitObject);
            hits++;
        }
        if (hits > 0) m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
        return hits;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        Vector3 center = t.position + Vector3.up * m_attackHeight + t.forward * (m_attackRange * 0.5f);
        DamageAround(center, m_attackRange * 0.5f + m_attackRayWidth, t.forward, m_attackAngle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAreaAttack()
    {
        Transform t = m_character.transform;
        DamageAround(t.position + Vector3.up * m_attackHeight, m_attackRange, t.forward, 360f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnOnHit(GameObject target)
    {
        if (m_spawnOnHit && target) UnityEngine.Object.Instantiate(m_spawnOnHit, target.transform.position, Quaternion.identity);
    }

    // Launches the projectile(s) along the look direction with a little spread; every one is set up through IProjectile.Setup.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        GameObject prefab = m_attackProjectile;
        if (m_ammoItem != null && m_ammoItem.m_shared.m_attack.m_attackProjectile) prefab = m_ammoItem.m_shared.m_attack.m_attackProjectile;
        if (!prefab) return;
        Vector3 origin = m_character.GetEyePoint() + m_character.GetLookDir() * 0.5f;
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            Quaternion spread = Quaternion.Euler(UnityEngine.Random.Range(-m_projectileAccuracy, m_projectileAccuracy) * 0.1f, UnityEngine.Random.Range(-m_projectileAccuracy, m_projectileAccuracy) * 0.1f, 0f);
            Vector3 dir = spread * m_character.GetLookDir();
            GameObject shot = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.LookRotation(dir));
            HitData hit = CreateHit(null, origin, dir);
            if (m_ammoItem != null) hit.m_damage.Add(m_ammoItem.GetDamage());
            IProjectile projectile = shot.GetComponent<IProjectile>();
            if (projectile != null) projectile.Setup(m_character, dir * m_projectileVel, m_attackHitNoise, hit, m_weapon, m_ammoItem);
        }
        if (m_ammoItem != null && m_character.GetInventory().ContainsItem(m_ammoItem)) m_character.GetInventory().RemoveItem(m_ammoItem, 1);
    }
}

public class Projectile : MonoBehaviour, IProjectile
{
    // Flag values as the plug-in reads them: its physical-shot mask 0x8079 holds arrow, bolt, spear, missile, harpoon and bomb.
    [Flags] public enum ProjectileType { None = 0, Arrow = 1, Magic = 2, Ooze = 4, Bolt = 8, Spear = 16, Missile = 32, Harpoon = 64, AOE = 128, Bomb = 0x8000 }

    private static int s_rayMask;

    public ProjectileType m_type = ProjectileType.Arrow;
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_dodgeable = true;
    public bool m_blockable = true;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public float m_gravity;
    public float m_rayRadius;
    public float m_ttl = 4f;
    public bool m_hitMidFlight;
    public bool m_groundHitOnly;
    public bool m_onlySpawnedProjectilesDealDamage;
    public bool m_stayAfterHitStatic;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public List<GameObject> m_randomSpawnOnHit = new();
    public bool m_respawnItemOnHit;
    public bool m_spawnOnTtl;
    public ItemDrop.ItemData m_spawnItem;
    public EffectList m_hitEffects = new();

    private ZNetView m_nview;
    private Character m_owner;
    private Vector3 m_vel = Vector3.zero;
    private bool m_didHit;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;
    private float m_hitNoise;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (s_rayMask == 0) s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity; m_hitNoise = hitNoise; m_weapon = item; m_ammo = ammo;
        if (hitData != null)
        {
            m_originalHitData = hitData;
            m_damage = hitData.m_damage;
            m_blockable = hitData.m_blockable;
            m_dodgeable = hitData.m_dodgeable;
            m_attackForce = hitData.m_pushForce;
            m_backstabBonus = hitData.m_backstabBonus;
        }
        if (m_respawnItemOnHit) m_spawnItem = item;
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    public Vector3 GetVelocity() => m_vel;

    protected virtual void FixedUpdate()
    {
        if (m_didHit || m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 position = transform.position;
        Vector3 step = m_vel * dt;
        float distance = step.magnitude;
        if (distance > 0f)
        {
            RaycastHit best = default;
            bool found = false;
            // This stub casts a thin ray whose length is extended by m_rayRadius, so a shot can
            // pass right beside a collider that the game would count as hit. When m_rayRadius is
            // above zero, the game's Projectile sweeps a sphere of that radius along the step.
            foreach (RaycastHit hit in Physics.RaycastAll(position, step / distance, distance + m_rayRadius, s_rayMask))
            {
                if (!hit.collider || m_owner && hit.collider.transform.IsChildOf(m_owner.transform)) continue;
                if (!found || hit.distance < best.distance) { best = hit; found = true; }
            }
            if (found) { OnHit(best.collider, best.point, best.normal); return; }
            transform.position = position + step;
            transform.rotation = Quaternion.LookRotation(m_vel);
        }
        m_ttl -= dt;
        if (m_ttl > 0f) return;
        if (m_spawnOnTtl) SpawnOnHit(null, null);
        Remove();
    }

    private void OnHit(Collider collider, Vector3 hitPoint, Vector3 normal)
    {
        m_didHit = true;
        transform.position = hitPoint;
        GameObject hitObject = collider ? FindHitObject(collider) : null;
        IDestructible target = hitObject ? hitObject.GetComponent<IDestructible>() : null;
        // This stub never reads m_aoe: a projectile damages at most the one object it struck. In
        // the game, a projectile with m_aoe above zero also damages everything within that radius
        // of the hit point.
        if (target != null && !m_groundHitOnly && !m_onlySpawnedProjectilesDealDamage)
        {
            HitData hit = new HitData
            {
                m_damage = m_damage, m_point = hitPoint, m_dir = m_vel.normalized, m_hitCollider = collider, m_pushForce = m_attackForce,
                m_backstabBonus = m_backstabBonus, m_dodgeable = m_dodgeable, m_blockable = m_blockable, m_ranged = true, m_hitType = HitData.HitType.Projectile,
                m_skill = m_originalHitData != null ? m_originalHitData.m_skill : Skills.SkillType.None,
            };
            hit.SetAttacker(m_owner);
            target.Damage(hit);
        }
        m_hitEffects.Create(hitPoint, Quaternion.LookRotation(-normal));
        SpawnOnHit(hitObject, collider);
        if (!m_stayAfterHitStatic || target != null) Remove();
    }

    private void Remove()
    {
        if (m_nview && m_nview.IsValid()) m_nview.Destroy(); else Destroy(gameObject);
    }

    // Spawns the hit prefab and, for thrown weapons, drops the item back into the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnOnHit(GameObject go, Collider collider)
    {
        Vector3 position = transform.position;
        if (m_spawnOnHit && UnityEngine.Random.value <= m_spawnOnHitChance) Instantiate(m_spawnOnHit, position, transform.rotation);
        if (m_randomSpawnOnHit.Count > 0)
        {
            GameObject random = m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)];
            if (random) Instantiate(random, position, transform.rotation);
        }
        if (m_spawnItem != null) ItemDrop.DropItem(m_spawnItem, 1, position, transform.rotation);
    }

    public static GameObject FindHitObject(Collider collider)
    {
        IDestructible destructible = collider.gameObject.GetComponentInParent<IDestructible>();
        if (destructible is Component component) return component.gameObject;
        if (collider.attachedRigidbody) return collider.attachedRigidbody.gameObject;
        return collider.gameObject;
    }
}

public class ImpactEffect : MonoBehaviour
{
    public EffectList m_hitEffect = new();
    public HitData.DamageTypes m_damages;
    public bool m_damageToSelf;
    public bool m_damagePlayers = true;
    public float m_minVelocity;
    public float m_maxVelocity;
    public short m_toolTier;
    public float m_hitDestroyChance;
    private ZNetView m_nview;
    private Rigidbody m_body;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    // Hits what it collided with and, if set, itself; damage scales with the impact speed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter(Collision info)
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner() || info.contactCount == 0) return;
        float speed = info.relativeVelocity.magnitude;
        if (speed < m_minVelocity) return;
        ContactPoint contact = info.GetContact(0);
        m_hitEffect.Create(contact.point, Quaternion.identity);
        float factor = m_maxVelocity > m_minVelocity ? Mathf.Clamp01((speed - m_minVelocity) / (m_maxVelocity - m_minVelocity)) : 1f;
        HitData.DamageTypes damage = m_damages.Clone();
        damage.Modify(factor);
        if (damage.GetTotalDamage() <= 0f || !info.collider) return;
        GameObject hitObject = Projectile.FindHitObject(info.collider);
        IDestructible target = hitObject.GetComponent<IDestructible>();
        if (target != null && (m_damagePlayers || !hitObject.GetComponent<Player>()))
        {
            HitData hit = new HitData { m_damage = damage, m_point = contact.point, m_dir = info.relativeVelocity.normalized, m_toolTier = m_toolTier, m_hitCollider = info.collider, m_hitType = HitData.HitType.Impact };
            target.Damage(hit);
        }
        if (m_damageToSelf)
        {
            IDestructible self = GetComponent<IDestructible>();
            if (self != null)
            {
                HitData hit = new HitData { m_damage = damage, m_point = contact.point, m_dir = -info.relativeVelocity.normalized, m_toolTier = m_toolTier, m_hitType = HitData.HitType.Impact };
                self.Damage(hit);
            }
        }
    }
}
