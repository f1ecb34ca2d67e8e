// The host's part for recall and impulse: the spear's throw (its secondary attack) and the bow's shot with
// their projectile prefabs, an archery target in the scenery west of the spawn point, and a spear, a bow and
// arrows lying on the ground south-west of the spawn point.
using UnityEngine;

namespace UtilitySorcery.Example
{
    public sealed partial class StandInWorld
    {
        partial void AddRecallPrefabs()
        {
            // A thrown spear flies as a projectile and drops the spear item where it lands.
            var spear = ZNetScene.instance.GetPrefab("SpearFlint");
            var spearShared = spear.GetComponent<ItemDrop>().m_itemData.m_shared;
            spearShared.m_damages.m_pierce = 20f;
            spearShared.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackStamina = 8f };
            spearShared.m_secondaryAttack = new Attack
            {
                m_attackType = Attack.AttackType.Projectile, m_attackStamina = 10f, m_consumeItem = true,
                m_attackProjectile = Shot("spear_projectile", Projectile.ProjectileType.Spear, true), m_projectileVel = 20f,
                m_projectileAccuracy = 0f,
            };

            // The bow shoots the equipped arrows; the arrow names the projectile.
            var bow = ZNetScene.instance.GetPrefab("Bow").GetComponent<ItemDrop>().m_itemData.m_shared;
            bow.m_ammoType = "$ammo_arrows";
            bow.m_damages.m_pierce = 20f;
            bow.m_attack = new Attack
            {
                m_attackType = Attack.AttackType.Projectile, m_attackStamina = 5f, m_projectileVel = 40f, m_projectileAccuracy = 0f,
            };
            var arrow = ZNetScene.instance.GetPrefab("ArrowWood").GetComponent<ItemDrop>().m_itemData.m_shared;
            arrow.m_ammoType = "$ammo_arrows";
            arrow.m_skillType = Skills.SkillType.Bows;
            arrow.m_damages.m_pierce = 10f;
            arrow.m_attack = new Attack { m_attackProjectile = Shot("bow_projectile", Projectile.ProjectileType.Arrow, false) };

            // An archery target on the ground 15 m west of the spawn point (it goes with the world); its health is in its ZDO.
            var target = Prefab("ArcheryTarget");
            target.layer = LayerMask.NameToLayer("piece");
            target.AddComponent<ZNetView>();
            target.AddComponent<BoxCollider>().size = new Vector3(0.4f, 2f, 2f);
            target.AddComponent<WearNTear>().m_health = 1000f;
            Register(target);
            UnityEngine.Object.Instantiate(target, new Vector3(-15f, 1f, 0f), Quaternion.identity, Host.transform);

            // West of the workbench, in a row: a spear, a bow and a stack of arrows lying on the ground.
            UnityEngine.Object.Instantiate(spear, new Vector3(-6f, 0.15f, -3f), Quaternion.identity);
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Bow"), new Vector3(-7f, 0.15f, -3f), Quaternion.identity);
            var arrows = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("ArrowWood"), new Vector3(-8f, 0.15f, -3f), Quaternion.identity)
                .GetComponent<ItemDrop>();
            arrows.m_itemData.m_stack = 20;
            arrows.Save();
        }

        private GameObject Shot(string name, Projectile.ProjectileType type, bool respawnItem)
        {
            var prefab = Prefab(name);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<ZSyncTransform>();
            var projectile = prefab.AddComponent<Projectile>();
            projectile.m_type = type;
            projectile.m_gravity = 5f;
            projectile.m_ttl = 10f;
            projectile.m_respawnItemOnHit = respawnItem;
            Register(prefab);
            return prefab;
        }
    }
}
