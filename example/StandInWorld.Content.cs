// The host's part for the items and the two creatures: what the game's prefabs carry that the plug-in's items,
// deer, bear and dream enemies rely on (meshes, the creatures' weapons), a workbench by the spawn, the potion's mushrooms
// and honey, and a black forest with its natural spawn system.
using UnityEngine;

namespace UtilitySorcery.Example
{
    public sealed partial class StandInWorld
    {
        /// <summary>The black forest's natural spawn system, holding the game's base spawn list.</summary>
        public SpawnSystem BlackForestSpawns { get; private set; }

        public static readonly Vector3 Workbench = new Vector3(-3f, 0f, -3f);
        public static readonly Vector3 Knife = new Vector3(-6f, 0.15f, -6f);
        public static readonly Vector3 Mushrooms = new Vector3(-3f, 0.15f, 3.3f), Honey = new Vector3(-4f, 0.15f, 2f);

        /// <summary>Centre of the black forest: in the active area, beyond the creatures' view of the spawn point.</summary>
        public static readonly Vector3 BlackForest = new Vector3(0f, 0f, 128f);

        partial void AddContentPrefabs()
        {
            // Item meshes: the fang, and the claw whose mesh the runic claw takes.
            AddMesh(ZNetScene.instance.GetPrefab("WolfFang"), 0.5f);
            AddMesh(ZNetScene.instance.GetPrefab("WolfClaw"), 1f);
            var knife = Item("KnifeFlint", "$item_knife_flint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1).GetComponent<ItemDrop>();
            knife.m_itemData.m_shared.m_skillType = Skills.SkillType.Knives;
            knife.m_itemData.m_shared.m_damages.m_pierce = 10f;
            knife.m_itemData.m_shared.m_attack.m_attackRange = 2f;

            // The deer hears only what is close; it sees in a cone ahead.
            var deer = ZNetScene.instance.GetPrefab("Deer");
            deer.GetComponent<AnimalAI>().m_hearRange = 1f;

            // The bears fight with their slam (an area attack) and carry it as a default item.
            var slam = CreatureWeapon("bjorn_slam", 20f, Attack.AttackType.Area, 3f);
            foreach (string name in new[] { "Bjorn", "Bjorn_sleeping" })
            {
                var bear = ZNetScene.instance.GetPrefab(name);
                var humanoid = bear.GetComponent<Humanoid>();
                humanoid.m_defaultItems = new[] { slam };
                humanoid.m_health = 300f;
            }
            // The dream's skeletons and trolls strike with their own sword and fists, as the game's do, and notice a
            // player a room or two away, not across a whole floor.
            foreach (var (name, weapon) in new[] { ("Skeleton", CreatureWeapon("skeleton_sword", 2f, Attack.AttackType.Horizontal, 1.5f)),
                         ("Troll", CreatureWeapon("troll_punch", 3f, Attack.AttackType.Horizontal, 2f)) })
            {
                var creature = ZNetScene.instance.GetPrefab(name);
                creature.GetComponent<Humanoid>().m_defaultItems = new[] { weapon };
                creature.GetComponent<MonsterAI>().m_viewRange = 16f;
                creature.GetComponent<MonsterAI>().m_hearRange = 8f;
            }

            // Behind the spawn point: a workbench, and a knife lying on the ground.
            var workbench = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), Workbench, Quaternion.identity);
            workbench.AddComponent<BoxCollider>().center = new Vector3(0f, 0.5f, 0f);
            Object.Instantiate(knife.gameObject, Knife, Quaternion.identity);

            // The dream potion's hand recipe takes a mushroom and honey: a pile of three of each lies beside the spawn point,
            // farther than the wood and the stone in front of it.
            var mushroom = Item("Mushroom", "$item_mushroomcommon", ItemDrop.ItemData.ItemType.Material, 50);
            var honey = Item("Honey", "$item_honey", ItemDrop.ItemData.ItemType.Material, 50);
            foreach (var (item, at) in new[] { (mushroom, Mushrooms), (honey, Honey) })
            {
                var pile = Object.Instantiate(item, at, Quaternion.identity).GetComponent<ItemDrop>();
                pile.m_itemData.m_stack = 3;
                pile.Save();
            }

            // The black forest, with the game's spawn system and its base list of bear rows.
            var forest = new GameObject("BlackForest");
            forest.transform.position = BlackForest;
            var heightmap = forest.AddComponent<Heightmap>();
            heightmap.m_biome = Heightmap.Biome.BlackForest;
            heightmap.m_width = 64f;
            var spawner = new GameObject("_ZoneCtrl");
            spawner.transform.position = BlackForest;
            spawner.AddComponent<ZNetView>();
            BlackForestSpawns = spawner.AddComponent<SpawnSystem>();
            var baseList = new GameObject("_SpawnList_base");
            baseList.transform.SetParent(spawner.transform, false);
            var rows = baseList.AddComponent<SpawnSystemList>();
            rows.m_spawners.Add(BearRow("Bjorn DAY", day: true));
            rows.m_spawners.Add(BearRow("Bjorn NIGHT", day: false));
            BlackForestSpawns.m_spawnLists.Add(rows);
        }

        /// <summary>A creature's own weapon, carried as a default item: blunt damage, no stamina cost.</summary>
        private GameObject CreatureWeapon(string name, float blunt, Attack.AttackType type, float range)
        {
            var weapon = Prefab(name);
            weapon.AddComponent<ZNetView>();
            var shared = weapon.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = name;
            shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            shared.m_skillType = Skills.SkillType.Unarmed;
            shared.m_damages.m_blunt = blunt;
            shared.m_attack.m_attackType = type;
            shared.m_attack.m_attackRange = range;
            shared.m_attack.m_attackStamina = 0f;
            Register(weapon);
            return weapon;
        }

        private static SpawnSystem.SpawnData BearRow(string name, bool day) => new SpawnSystem.SpawnData
        {
            m_name = name, m_prefab = ZNetScene.instance.GetPrefab("Bjorn"), m_biome = Heightmap.Biome.BlackForest,
            m_spawnAtDay = day, m_spawnAtNight = !day, m_maxSpawned = 1, m_spawnInterval = 600f, m_spawnChance = 20f,
            m_spawnDistance = 30f,
        };

        private static void AddMesh(GameObject prefab, float size)
        {
            var model = new GameObject("model");
            model.transform.SetParent(prefab.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = prefab.name, bounds = new Bounds(Vector3.zero, Vector3.one * size) };
            model.AddComponent<MeshRenderer>().sharedMaterial = ItemMaterial(prefab.name);
        }

        /// <summary>The game's item material: a surface texture, and emission that is off until a mod turns it on.</summary>
        private static Material ItemMaterial(string name)
        {
            var material = new Material(Shader.Find("Standard")) { name = name, mainTexture = new Texture2D(4, 4) { name = name } };
            material.SetColor("_EmissionColor", Color.black);
            material.SetTexture("_EmissionMap", null);
            return material;
        }
    }
}
