/*
 * Decides whether a thrown object may damage what it struck, and applies that damage.
 * PermittedPrefab filters targets by component type, tool tier and resource drops. TryDamage adds
 * checks for valid damage, PvP, network ownership and build permission, picks a category
 * multiplier and a health baseline, sends a projectile HitData, and reports success only if the
 * target's health then went down. Multiplier applies the same category order without any of the
 * checks.
 */
using System;

namespace ElbeTec.Abilities.Telekinesis;

internal static class TelekinesisDamagePolicy
{
    internal static float Multiplier(UnityEngine.GameObject root, TelekinesisConfig config)
    {
        // Characters are checked first, then WearNTear structures, and anything else is treated as
        // a resource.
        if (root.GetComponent<Character>()) return config.CharacterDamageMultiplier.Value;
        return root.GetComponent<WearNTear>() ? config.StructureDamageMultiplier.Value : config.ResourceDamageMultiplier.Value;
    }

    internal static bool PermittedPrefab(UnityEngine.GameObject root, TelekinesisConfig config)
    {
        // Warded areas and mine rocks are excluded before any other rule applies.
        if (!root || root.GetComponent<PrivateArea>() || root.GetComponent<MineRock>() || root.GetComponent<MineRock5>())
            return false;
        if (root.GetComponent<Character>()) return true;
        var log = root.GetComponent<TreeLog>();
        if (log) return log.m_minToolTier == 0;
        var tree = root.GetComponent<TreeBase>();
        if (tree) return tree.m_minToolTier == 0;
        var structure = root.GetComponent<WearNTear>();
        if (structure) return structure.m_minToolTier == 0;
        var destructible = root.GetComponent<Destructible>();
        // A Destructible must have tool tier 0 and then either appear in the allow list or have a
        // non-empty drop table made up only of Stone, Wood, Resin or RoundLog; a single null item
        // rejects the whole table.
        if (!destructible || destructible.m_minToolTier > 0) return false;
        string prefabName = Utils.GetPrefabName(root);
        // Matching is exact and case-sensitive after trimming each entry.
        foreach (var allowed in config.AllowedResourcePrefabs.Value.Split(','))
            if (allowed.Trim() == prefabName) return true;
        var drops = root.GetComponent<DropOnDestroyed>();
        if (!drops || drops.m_dropWhenDestroyed.m_drops.Count == 0) return false;
        foreach (var drop in drops.m_dropWhenDestroyed.m_drops)
        {
            if (!drop.m_item) return false;
            string name = drop.m_item.name;
            if (name != "Stone" && name != "Wood" && name != "Resin" && name != "RoundLog") return false;
        }
        return true;
    }

    internal static bool TryDamage(UnityEngine.Collider collider, Player attacker, UnityEngine.Vector3 point,
        UnityEngine.Vector3 direction, HitData.DamageTypes baseDamage, TelekinesisConfig config,
        out float damageBeforeResistance)
    {
        damageBeforeResistance = 0f;
        // Damage that is invalid, zero or negative is rejected before any object lookup.
        if (!collider || !attacker || !TelekinesisThrowDamage.Valid(baseDamage) || baseDamage.GetTotalDamage() <= 0f) return false;
        var root = Projectile.FindHitObject(collider);
        var destructible = root ? root.GetComponent<IDestructible>() : null;
        if (!(destructible is UnityEngine.Component target) || !target || !PermittedPrefab(root, config)) return false;

        // Players can be hit only when both sides have PvP on and the target is not the thrower.
        if (target is Player defender && (defender == attacker || !defender.IsPVPEnabled() || !attacker.IsPVPEnabled()))
            return false;
        var character = target as Character;
        // A character's override view takes priority, because its health and ownership may sit on
        // that view and not on the root.
        var netView = character && character.m_nViewOverride ? character.m_nViewOverride :
            root.GetComponent<ZNetView>();
        // Only the owner of the target's ZDO applies damage here, so a hit seen by other clients
        // does nothing on their side.
        if (!netView || !netView.IsValid() || !netView.IsOwner()) return false;
        if (!TelekinesisPermissions.Allowed(attacker.GetPlayerID(), point, target.transform.position,
            0f, true)) return false;

        float multiplier;
        float expectedHealth;
        if (character)
        {
            if (character == attacker || character.IsDead()) return false;
            multiplier = config.CharacterDamageMultiplier.Value;
            expectedHealth = character.GetHealth();
        }
        else if (target is TreeLog log)
        {
            // A log's fallback health is its configured health, used when no health is stored.
            if (log.m_minToolTier > 0) return false;
            // Each category sets a multiplier, and a fallback health that is used when the ZDO
            // stores none.
            multiplier = config.ResourceDamageMultiplier.Value;
            expectedHealth = log.m_health;
        }
        else if (target is TreeBase tree)
        {
            if (tree.m_minToolTier > 0) return false;
            multiplier = config.ResourceDamageMultiplier.Value;
            expectedHealth = tree.m_health;
        }
        else if (target is WearNTear structure)
        {
            if (structure.m_minToolTier > 0) return false;
            multiplier = config.StructureDamageMultiplier.Value;
            expectedHealth = structure.m_health;
        }
        else if (target is Destructible resource)
        {
            if (resource.m_minToolTier > 0) return false;
            multiplier = config.ResourceDamageMultiplier.Value;
            // Destructible health grows with world level; for example, health 100 at world level 2
            // with a multiplier of 0.5 gives 100 × (1 + 1) = 200.
            expectedHealth = resource.m_health * (1f + Game.m_worldLevel * Game.instance.m_worldLevelMineHPMultiplier);
        }
        else return false;

        var zdo = netView.GetZDO();
        // Characters report live health, while everything else reads the ZDO health value with the
        // expected value as its default.
        float healthBefore = character ? character.GetHealth() :
            zdo.GetFloat(ZDOVars.s_health, expectedHealth);
        if (healthBefore <= 0f || !TelekinesisBalance.Finite(healthBefore)) return false;
        var scaledDamage = baseDamage;
        // The category multiplier scales every damage type alike, and the scaled damage is checked
        // again because a multiplier of 0 leaves nothing to apply.
        scaledDamage.Modify(multiplier);
        if (!TelekinesisThrowDamage.Valid(scaledDamage) || scaledDamage.GetTotalDamage() <= 0f) return false;
        var hit = new HitData
        {
            m_point = point,
            m_dir = direction.normalized,
            m_hitCollider = collider,
            m_blockable = true,
            m_dodgeable = true,
            m_ranged = true,
            m_ignorePVP = false,
            m_toolTier = 0,
            m_pushForce = 0f,
            m_backstabBonus = 1f,
            m_skillRaiseAmount = 0f,
            m_hitType = HitData.HitType.Projectile,
            m_damage = scaledDamage
        };
        hit.SetAttacker(attacker);
        destructible.Damage(hit);
        // A rejected, blocked, dodged, or otherwise absorbed hit must not grant XP.
        float healthAfter = target && netView && netView.IsValid() ? character ? character.GetHealth() :
            zdo.GetFloat(ZDOVars.s_health, expectedHealth) : 0f;
        if (!TelekinesisBalance.Finite(healthAfter) || healthAfter >= healthBefore) return false;
        // The reported amount is the scaled total before resistances, not the health that was
        // actually lost.
        damageBeforeResistance = scaledDamage.GetTotalDamage();
        return true;
    }
}
