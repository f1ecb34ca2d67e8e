/*
 * Computes and serializes the damage a thrown object deals. Ammo and weapons with native damage
 * keep their item damage; ammo is scaled by a multiplier and weapons are raised to a configured
 * minimum. Everything else deals blunt damage derived from mass. Quick throws add a per-level
 * bonus, and the damage is validated both before and after, throwing when a value is invalid.
 * Contact zeroes damage below a speed threshold, and Write and Read pack all twelve damage fields
 * in one fixed order.
 */
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    internal static class TelekinesisThrowDamage
    {
        internal static bool Ammo(ItemDrop.ItemData item)
        {
            return item != null && (
                item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
                item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable);
        }
        /// <summary>
        /// Counts as consumable when the item has no durability and is either ammo or not equipment
        /// by the quick-throw rules.
        /// </summary>
        internal static bool Consumable(ItemDrop.ItemData item)
        {
            return item != null && !item.m_shared.m_useDurability &&
                (Ammo(item) || !InventoryQuickThrowRules.Equipment(item));
        }

        internal static HitData.DamageTypes Calculate(
            ItemDrop.ItemData item,
            float bodyMass,
            bool quick,
            int level,
            TelekinesisConfig config)
        {
            // A null item starts from empty damage and so falls through to the mass-based branch.
            HitData.DamageTypes damage = item?.GetDamage() ?? new HitData.DamageTypes();
            if (!Valid(damage))
            {
                throw new System.InvalidOperationException("Invalid native item damage.");
            }
            if (item != null && (Ammo(item) || item.IsWeapon()) &&
                damage.GetTotalDamage() > 0f)
            {
                if (Ammo(item))
                {
                    damage.Modify(config.AmmoDamageMultiplier.Value);
                }
                else if (damage.GetTotalDamage() < config.WeaponMinimumDamage.Value)
                {
                    damage.Modify(
                        config.WeaponMinimumDamage.Value / damage.GetTotalDamage());
                }
            }
            else
            {
                damage = new HitData.DamageTypes
                {
                    m_blunt = Physical(item?.GetWeight(1) ?? bodyMass, config.MiscBaseDamage.Value,
                        config.MiscMassDamageScale.Value, config.MiscMaximumDamage.Value)
                };
            }
            if (quick)
            {
                damage.Modify(QuickMultiplier(level, config.QuickDamagePerLevel.Value));
            }
            if (!Valid(damage))
            {
                throw new System.InvalidOperationException("Invalid throw damage result.");
            }
            return damage;
        }

        /// <summary>
        /// Returns minimum plus scale times the square root of mass, with mass clamped at one
        /// million and the result capped. Negative or non-finite mass gives 0, not the minimum.
        /// With the defaults, mass 16 gives 5 + 3 × 4 = 17, and mass 200 gives about 47.4, which is
        /// capped to 35.
        /// </summary>
        internal static float Physical(float unitMass, float minimum = 5f,
            float scale = 3f, float cap = 35f)
        {
            if (!TelekinesisBalance.Finite(unitMass) || unitMass < 0f)
            {
                return 0f;
            }
            return (float)System.Math.Min(
                cap,
                minimum + scale * System.Math.Sqrt(System.Math.Min(unitMass, 1_000_000)));
        }
        /// <summary>
        /// Level is clamped to 0 through 100. The default rate gives 1.6 at level 50 and 2.2 at
        /// level 100.
        /// </summary>
        internal static float QuickMultiplier(int level, float perLevel = 0.012f)
        {
            return 1f + perLevel * System.Math.Max(0, System.Math.Min(100, level));
        }
        /// <summary>
        /// Keeps the damage only when the normal speed is finite, at or above the threshold, and
        /// the damage is valid.
        /// </summary>
        internal static HitData.DamageTypes Contact(
            HitData.DamageTypes damage,
            float normalSpeed,
            float minimumSpeed)
        {
            return TelekinesisBalance.Finite(normalSpeed) &&
                normalSpeed >= minimumSpeed && Valid(damage)
                    ? damage
                    : new HitData.DamageTypes();
        }
        /// <summary>
        /// Each component must be finite and within 0 through one million.
        /// </summary>
        private static bool Component(float value)
        {
            return TelekinesisBalance.Finite(value) && value >= 0f &&
                value <= 1_000_000f;
        }
        internal static bool Valid(HitData.DamageTypes d)
        {
            return Component(d.m_damage) && Component(d.m_blunt) &&
                Component(d.m_slash) && Component(d.m_pierce) &&
                Component(d.m_chop) && Component(d.m_pickaxe) &&
                Component(d.m_fire) && Component(d.m_frost) &&
                Component(d.m_lightning) && Component(d.m_poison) &&
                Component(d.m_spirit) && Component(d.m_nonPlayer) &&
                TelekinesisBalance.Finite(d.GetTotalDamage());
        }

        /// <summary>
        /// Write and Read must keep the same twelve-field order, or every field after a mismatch is
        /// read into the wrong damage type.
        /// </summary>
        internal static void Write(ZPackage p, HitData.DamageTypes d)
        {
            p.Write(d.m_damage); p.Write(d.m_blunt); p.Write(d.m_slash); p.Write(d.m_pierce);
            p.Write(d.m_chop); p.Write(d.m_pickaxe); p.Write(d.m_fire); p.Write(d.m_frost);
            p.Write(d.m_lightning); p.Write(d.m_poison); p.Write(d.m_spirit); p.Write(d.m_nonPlayer);
        }
        internal static HitData.DamageTypes Read(ZPackage p)
        {
            return new HitData.DamageTypes
            {
                m_damage = p.ReadSingle(),
                m_blunt = p.ReadSingle(),
                m_slash = p.ReadSingle(),
                m_pierce = p.ReadSingle(),
                m_chop = p.ReadSingle(),
                m_pickaxe = p.ReadSingle(),
                m_fire = p.ReadSingle(),
                m_frost = p.ReadSingle(),
                m_lightning = p.ReadSingle(),
                m_poison = p.ReadSingle(),
                m_spirit = p.ReadSingle(),
                m_nonPlayer = p.ReadSingle()
            };
        }
    }
}
