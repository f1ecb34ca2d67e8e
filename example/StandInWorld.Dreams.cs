// The host's part for dream runs: the dungeon rooms DungeonDB offers, the native pieces, items, creatures and
// environments the dreams build from, with plain geometry (meshes and colliders) where the dreams measure them.
using SoftReferenceableAssets;
using UnityEngine;

namespace UtilitySorcery.Example
{
    public sealed partial class StandInWorld
    {
        partial void AddDreamPrefabs()
        {
            // Forest crypt rooms, soft-referenced by DungeonDB: an 8 x 6 x 8 hall with a door on every side and a
            // thin wall that closes a door. A room's connections face into the room; their order is by name.
            var hall = DungeonRoom("forestcrypt_hall", new Vector3Int(8, 6, 8), false, 1);
            Solid(hall.transform, "floor", new Vector3(0f, -3.1f, 0f), new Vector3(8f, 0.2f, 8f));
            // The hall is walled on every side but for its 2 x 3 doorway, which a neighbour's door or an end cap meets.
            foreach (float yaw in new[] { 0f, 90f, 180f, 270f })
            {
                var side = Child(hall.transform, "side");
                side.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
                Solid(side.transform, "wall", new Vector3(-2.5f, 0f, 3.9f), new Vector3(3f, 6f, 0.2f));
                Solid(side.transform, "wall", new Vector3(2.5f, 0f, 3.9f), new Vector3(3f, 6f, 0.2f));
                Solid(side.transform, "lintel", new Vector3(0f, 1.5f, 3.9f), new Vector3(2f, 3f, 0.2f));
            }
            Connection(hall.transform, "door0", new Vector3(0f, -3f, 4f), 180f);
            Connection(hall.transform, "door1", new Vector3(4f, -3f, 0f), 270f);
            Connection(hall.transform, "door2", new Vector3(0f, -3f, -4f), 0f);
            Connection(hall.transform, "door3", new Vector3(-4f, -3f, 0f), 90f);
            var wall = DungeonRoom("forestcrypt_wall", new Vector3Int(2, 3, 0), true, 2);
            Solid(wall.transform, "wall", new Vector3(0f, 0f, -0.1f), new Vector3(2f, 3f, 0.2f));
            Connection(wall.transform, "door", new Vector3(0f, -1.5f, 0f), 180f);

            // The bed's spawn point, where a sleeper stands up again.
            var bed = ZNetScene.instance.GetPrefab("bed");
            bed.GetComponent<Bed>().m_spawnPoint = Child(bed.transform, "spawnpoint").transform;
            bed.GetComponent<Bed>().m_spawnPoint.localPosition = new Vector3(0f, 0.5f, 1f);

            // Native pieces the dreams project: the exit rune, the descent candle, the campfire, floors and the pedestal.
            var vegvisir = ZNetScene.instance.GetPrefab("Vegvisir_Bonemass");
            vegvisir.AddComponent<Vegvisir>();
            Solid(vegvisir.transform, "rune", new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 0.3f));
            var candle = ZNetScene.instance.GetPrefab("Candle_resin");
            Solid(candle.transform, "full", new Vector3(0f, 0.15f, 0f), new Vector3(0.1f, 0.3f, 0.1f));
            var high = new GameObject("high");
            high.transform.SetParent(candle.transform, false);
            new GameObject("vfx").transform.SetParent(high.transform, false);
            var light = new GameObject("Point Light");
            light.transform.SetParent(high.transform, false);
            light.transform.localPosition = new Vector3(0f, 0.35f, 0f);
            light.AddComponent<Light>().range = 3f;
            var firePit = ZNetScene.instance.GetPrefab("fire_pit");
            firePit.AddComponent<Piece>().m_name = "$piece_firepit";
            firePit.GetComponent<Piece>().m_comfort = 1;
            firePit.GetComponent<Piece>().m_comfortGroup = Piece.ComfortGroup.Fire;
            Solid(firePit.transform, "New", new Vector3(0f, 0.2f, 0f), new Vector3(1.5f, 0.4f, 1.5f));
            var fire = firePit.AddComponent<Fireplace>();
            fire.m_enabledObject = Child(firePit.transform, "_enabled");
            fire.m_enabledObjectHigh = Child(firePit.transform, "_enabled_high");
            var heat = Child(fire.m_enabledObjectHigh.transform, "FireWarmth");
            heat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
            var warmth = heat.AddComponent<SphereCollider>();
            warmth.isTrigger = true;
            warmth.radius = 3f;
            Solid(ZNetScene.instance.GetPrefab("wood_floor").transform, "wood", new Vector3(0f, -0.1f, 0f), new Vector3(2f, 0.2f, 2f));
            var stoneFloor = Solid(ZNetScene.instance.GetPrefab("stone_floor_2x2").transform, "stone", new Vector3(0f, -0.5f, 0f), new Vector3(2f, 1f, 2f));
            stoneFloor.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "stonefloor_2x2" };
            var pedestal = ZNetScene.instance.GetPrefab("blackmarble_base_1");
            Solid(pedestal.transform, "base", new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 2f));
            Child(pedestal.transform, "$hud_snappoint_top").transform.localPosition = new Vector3(0f, 1f, 0f);

            // Arena scenery: trees, rocks and a bush with their trunks or bodies as colliders, and the meadow grass.
            foreach (var (name, radius) in new[] { ("Birch1", 0.4f), ("FirTree", 0.5f), ("rock4_forest", 2f), ("rock4_coast", 2f), ("Bush01", 0.6f) })
            {
                var scenery = Prefab(name);
                scenery.AddComponent<ZNetView>();
                Solid(scenery.transform, "model", new Vector3(0f, radius, 0f), Vector3.one * radius);
                Register(scenery);
            }
            var grass = Prefab("instanced_meadows_grass");
            var instances = grass.AddComponent<InstanceRenderer>();
            instances.m_mesh = new Mesh { name = "grasscross", bounds = new Bounds(Vector3.zero, Vector3.one) };
            instances.m_material = new Material(Shader.Find("Standard")) { name = "grasscross_meadows" };
            Host.AddComponent<ClutterSystem>().m_clutter.Add(new ClutterSystem.Clutter { m_name = "grass meadows", m_prefab = grass });

            // Interiors and the misty arena the dreams force, each with its ambient loop.
            foreach (string environment in new[] { "Crypt", "SunkenCrypt", "Misty" })
            {
                EnvMan.instance.m_environments.Add(new EnvSetup { m_name = environment, m_ambientLoop = Silence(environment.ToLowerInvariant()) });
                // The crypts' lists of ambient sounds, named after them.
                if (environment != "Misty")
                    AudioMan.instance.m_randomAmbients.Add(new AudioMan.BiomeAmbients { m_name = environment, m_randomAmbientClips = { Silence(environment.ToLowerInvariant() + " drip") } });
            }

            // The native music of the merchant's and craftsman's rooms, under the asset id the dreams load it by.
            AssetID.TryParse("bcbb47abc5cf48036909bff5c2eac5f8", out AssetID encounterMusic);
            AssetRegistry.Register(encounterMusic, Silence("haldor"));

            // The loot the catalog names and the bosses of the boss floors (the potion's recipe is in StandInWorld.Content.cs).
            var raspberry = Item("Raspberry", "$item_raspberries", ItemDrop.ItemData.ItemType.Consumable, 50).GetComponent<ItemDrop>().m_itemData.m_shared;
            raspberry.m_food = 7f;
            raspberry.m_foodStamina = 20f;
            raspberry.m_foodBurnTime = 600f;
            // The loot weapons strike as the game's do: the club with blunt damage, the torch with blunt and fire.
            var club = Gear("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            club.m_skillType = Skills.SkillType.Clubs;
            club.m_damages.m_blunt = 12f;
            Gear("ShieldWood", "$item_shield_wood", ItemDrop.ItemData.ItemType.Shield);
            var torch = Gear("Torch", "$item_torch", ItemDrop.ItemData.ItemType.Torch);
            torch.m_damages.m_blunt = 4f;
            torch.m_damages.m_fire = 4f;
            foreach (string boss in new[] { "Eikthyr", "gd_king", "Bonemass" })
                Creature<Humanoid>(boss, Character.Faction.Boss).AddComponent<MonsterAI>();
            // Finds, offers and the fragment (a crystal) show the item's own model, in the game's item material.
            foreach (string item in new[] { "Raspberry", "NeckTailGrilled", "Club", "ShieldWood", "Torch", "ArrowWood", "Coins", "Crystal", "MeadHealthMinor" })
            {
                var model = ObjectDB.instance.GetItemPrefab(item);
                model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = item, vertices = Corners(new Vector3(0.3f, 0.3f, 0.3f)) };
                model.AddComponent<MeshRenderer>().sharedMaterial = ItemMaterial(item);
            }
        }

        private GameObject DungeonRoom(string name, Vector3Int size, bool endCap, uint id)
        {
            // Room assets stay out of the scene's prefab list; only DungeonDB reaches them.
            var prefab = Prefab(name);
            var room = prefab.AddComponent<Room>();
            room.m_size = size;
            room.m_theme = Room.Theme.ForestCrypt;
            room.m_endCap = endCap;
            AssetRegistry.Register(new AssetID(0xD7EA0000u, 0u, 0u, id), prefab);
            return prefab;
        }

        private static void Connection(Transform room, string name, Vector3 position, float yaw)
        {
            var connection = Child(room, name).AddComponent<RoomConnection>();
            connection.m_type = "crypt_door";
            connection.transform.localPosition = position;
            connection.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        }

        private static GameObject Child(Transform parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            return child;
        }

        /// <summary>A box with its mesh, renderer and collider.</summary>
        private static GameObject Solid(Transform parent, string name, Vector3 center, Vector3 size)
        {
            var solid = Child(parent, name);
            solid.transform.localPosition = center;
            solid.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, vertices = Corners(size) };
            solid.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
            solid.AddComponent<BoxCollider>().size = size;
            return solid;
        }

        private static Vector3[] Corners(Vector3 size)
        {
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            return corners;
        }

        private ItemDrop.ItemData.SharedData Gear(string name, string token, ItemDrop.ItemData.ItemType type)
        {
            var shared = Item(name, token, type, 1).GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_maxQuality = 4;
            shared.m_useDurability = true;
            shared.m_maxDurability = 100f;
            shared.m_durabilityPerLevel = 50f;
            if (type == ItemDrop.ItemData.ItemType.Shield) shared.m_armor = 4f;
            return shared;
        }
    }
}
