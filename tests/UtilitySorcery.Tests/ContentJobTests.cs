using System;
using System.IO;
using System.Linq;
using ElbeTec.Creatures;
using UnityEngine;
using UtilitySorcery.Example;
using Xunit;

namespace UtilitySorcery.Tests
{
    /// <summary>Jobs 20-22: items and recipes, the runic deer, the runic bear.</summary>
    public class ContentJobTests
    {
        private static TestWorld DebugWorld()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sorcery-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Config(folder), "[Progression]\nDebugMode = true\n");
            return new TestWorld(folder);
        }

        private static string Config(string folder) => Path.Combine(folder, "BepInEx", "config", "torrorex.utilitysorcery.cfg");

        private static void SetConfig(TestWorld world, string key, string value)
        {
            string path = Config(world.DataFolder);
            File.WriteAllLines(path, File.ReadAllLines(path).Select(line => line.StartsWith(key + " =") ? key + " = " + value : line));
            Assert.Contains("reload", world.Type("sorcery config reload"));
        }

        private static int Count(Player player, string item) =>
            player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == item).Sum(i => i.m_stack);

        // The player stands at a point facing another and gives the engine time to turn.
        private static void Stand(TestWorld world, Vector3 at, Vector3 facing)
        {
            world.Player.transform.position = at;
            world.Frames(10);
            world.Player.SetLookDir(facing - world.Player.m_eye.position);
            world.Frames(40);
        }

        [Fact]
        public void ItemsRegisterCraftFollowTheFoodConfigAndDustIsNotEaten()
        {
            using var world = new TestWorld();
            foreach (string id in new[] { "TorrorexUS_RunicAntler", "TorrorexUS_RunicClaw", "TorrorexUS_WeightlessDust", "TorrorexUS_TremblingDust", "TorrorexUS_TremblingNeckTail", "TorrorexUS_SorceryDust" })
                Assert.True(ObjectDB.instance.GetItemPrefab(id), id);
            Player player = world.Player;

            // An antler crafts four trembling dust at the workbench.
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("TorrorexUS_RunicAntler"), 1);
            Stand(world, Vector3.zero, StandInWorld.Workbench + Vector3.up * 0.5f);
            UnityEngine.Input.Press(KeyCode.E);
            world.Frames(3);
            Assert.True(InventoryGui.IsVisible());
            Assert.True(InventoryGui.instance.SelectRecipe("TorrorexUS_TremblingDust"));
            InventoryGui.instance.PressCraft();
            world.Frames(120);
            Assert.Equal(0, Count(player, "TorrorexUS_RunicAntler"));
            Assert.Equal(4, Count(player, "TorrorexUS_TremblingDust"));

            // The neck tail follows the Food section on reload.
            SetConfig(world, "TremblingNeckTailHealth", "40");
            Assert.Equal(40f, ObjectDB.instance.GetItemPrefab("TorrorexUS_TremblingNeckTail").GetComponent<ItemDrop>().m_itemData.m_shared.m_food);

            // Sorcery dust stays in the inventory when the player tries to eat it.
            var dust = player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("TorrorexUS_SorceryDust"), 1);
            player.UseItem(null, dust, true);
            Assert.Equal(1, Count(player, "TorrorexUS_SorceryDust"));
            Assert.DoesNotContain("[Error", world.Output);
        }

        [Fact]
        public void RunicDeerSpawnsBlinksFromSeenHitsDiesToABackstabAndIsRemoved()
        {
            using var world = DebugWorld();
            Assert.Contains(world.World.BlackForestSpawns.m_spawnLists.SelectMany(list => list.m_spawners), row => row.m_name == "TorrorexUS_RunicDeer");
            Assert.Contains("Runic deer changed: 3", world.Type("sorcery deer spawn 3"));
            var deer = RunicDeerDamageController.Instances.Select(d => d.GetComponent<Character>()).ToList();
            Assert.Equal(3, deer.Count);
            Player player = world.Player;
            var knife = player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("KnifeFlint"), 1);
            player.EquipItem(knife);

            // Seen from the front, a hit only makes the deer blink away.
            Vector3 front = deer[0].transform.position;
            Stand(world, front + deer[0].transform.forward * 1.8f, front + Vector3.up);
            UnityEngine.Input.Press(KeyCode.Mouse0);
            world.Frames(30);
            Assert.True(Vector3.Distance(front, deer[0].transform.position) > 3f);
            Assert.Equal(deer[0].GetMaxHealth(), deer[0].GetHealth());

            // An unseen swing from behind kills it, and it drops an antler.
            Vector3 back = deer[1].transform.position;
            Stand(world, back - deer[1].transform.forward * 1.8f, back + Vector3.up);
            UnityEngine.Input.Press(KeyCode.Mouse0);
            world.Frames(30);
            Assert.False(deer[1]);
            Assert.Contains(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsInactive.Exclude, FindObjectsSortMode.None),
                drop => Utils.GetPrefabName(drop.gameObject) == "TorrorexUS_RunicAntler");

            Assert.Contains("Runic deer changed: 2", world.Type("sorcery deer remove"));
            world.Frames(2);
            Assert.Empty(RunicDeerDamageController.Instances);
        }

        [Fact]
        public void RunicBearCastsItsRingSlowsAndHitsItsTargetAndDropsClaws()
        {
            using var world = DebugWorld();
            Player player = world.Player;
            player.SetGodMode(true);
            Assert.Contains("Runic bears changed: 1", world.Type("sorcery bear spawn 1"));
            var bear = RunicBearCombat.Instances.Single().GetComponent<Character>();

            // While the ring holds, the target walks at a tenth of its speed.
            world.Frames(20);
            player.SetMoveDir(player.transform.forward);
            world.Frames(5);
            Vector3 velocity = player.GetVelocity();
            Assert.True(new Vector2(velocity.x, velocity.z).magnitude is > 0.01f and < 0.22f, velocity + world.Output);
            float health = player.GetHealth();
            world.Frames(150);
            Assert.True(player.GetHealth() < health);
            player.SetMoveDir(Vector3.zero);

            var hit = new HitData();
            hit.m_damage.m_pierce = 10000f;
            hit.SetAttacker(player);
            bear.Damage(hit);
            world.Frames(2);
            Assert.False(bear);
            Assert.Contains(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsInactive.Exclude, FindObjectsSortMode.None),
                drop => Utils.GetPrefabName(drop.gameObject) == "TorrorexUS_RunicClaw");
            Assert.Contains("Runic bears changed: 0", world.Type("sorcery bear remove"));
        }
    }
}
