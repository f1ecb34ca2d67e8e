using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace UtilitySorcery.Tests
{
    /// <summary>Dream potion, dream run and dream console, played through the world start.</summary>
    public class DreamJobTests
    {
        internal static TestWorld DebugWorld()
        {
            var world = new TestWorld();
            string config = Path.Combine(world.DataFolder, "BepInEx/config/torrorex.utilitysorcery.cfg");
            File.WriteAllText(config, File.ReadAllText(config).Replace("EnableCommands = false", "EnableCommands = true"));
            world.Type("sorcery config reload");
            // The dream server answers once its room catalog and journal are up.
            Until(() => ElbeTec.Dreams.DreamRunManager.Current.CanOpenShowroom, 30f);
            return world;
        }

        /// <summary>Runs the game until the condition holds, at most the given seconds.</summary>
        internal static void Until(System.Func<bool> done, float seconds)
        {
            for (float time = 0f; time < seconds && !done(); time += 0.2f) EngineLoop.RunSeconds(0.2f, 0.02f);
        }

        internal static bool InRun(TestWorld world) => ElbeTec.Dreams.DreamRunManager.Current.Active &&
            world.Type("sorcery dream status").Contains("state=Active");

        internal static void Drink(TestWorld world)
        {
            var potion = world.Player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab && i.m_dropPrefab.name == "TorrorexUS_DreamPotion");
            world.Player.UseItem(null, potion, true);
            world.Frames(2);
        }

        internal static bool Dreaming(TestWorld world) => world.Player.GetSEMan().HaveStatusEffect("TorrorexUS_SE_Dreaming".GetStableHashCode());

        internal static void SleepInBed(TestWorld world)
        {
            Vector3 bed = world.World.Bed.transform.position;
            world.Player.SetLookDir(bed - world.Player.m_eye.position);
            Input.Hold(KeyCode.W, true);
            EngineLoop.RunSeconds(1.2f, 0.02f);
            Input.Hold(KeyCode.W, false);
            world.Player.SetLookDir(bed - world.Player.m_eye.position);
            world.Frames(2);
            Input.Press(KeyCode.E);
            Until(() => InRun(world), 40f);
        }

        /// <summary>Takes a potion from the dream console, drinks it and sleeps in the bed.</summary>
        internal static void EnterByPotion(TestWorld world)
        {
            world.Type("sorcery dream potion");
            Until(() => world.Player.GetInventory().CountItems("$reddequs_item_dream_potion_name") > 0, 5f);
            Drink(world);
            SleepInBed(world);
        }

        /// <summary>Walks as a player does: looks at the point and holds the movement key until there, striking down
        /// the dream's enemies that come within reach.</summary>
        internal static void WalkTo(TestWorld world, Vector3 point)
        {
            for (float time = 0f; time < 20f; time += 0.1f)
            {
                Vector3 offset = point - world.Player.transform.position;
                offset.y = 0f;
                if (offset.magnitude < 0.6f) break;
                world.Player.SetLookDir(offset);
                Input.Hold(KeyCode.W, true);
                EngineLoop.RunSeconds(0.1f, 0.02f);
                foreach (var body in Physics.OverlapSphere(world.Player.transform.position + Vector3.up, 2.5f))
                    if (body.GetComponent<Character>() is Character enemy && enemy != world.Player)
                    {
                        var hit = new HitData { m_attacker = world.Player.GetZDOID() };
                        hit.m_damage.m_blunt = 1000f;
                        enemy.Damage(hit);
                    }
            }
            Input.Hold(KeyCode.W, false);
            world.Frames(2);
        }

        /// <summary>Walks from one room's centre to another's: up the room tree to the shared parent and down.</summary>
        internal static void WalkRooms(TestWorld world, int from, int to, Transform floor = null)
        {
            var run = ElbeTec.Dreams.DreamRunManager.Current.NavigationRun;
            // Room centres are kept relative to the floor's geometry, which holds the candle and the other exits too.
            floor ??= Object.FindObjectsByType<ElbeTec.Dreams.DreamCandle>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).First().transform.parent;
            var up = new System.Collections.Generic.List<int>();
            var down = new System.Collections.Generic.List<int>();
            for (int room = from; room >= 0; room = run.layout.rooms[room].parent) up.Add(room);
            for (int room = to; room >= 0; room = run.layout.rooms[room].parent) down.Insert(0, room);
            int shared = up.First(down.Contains);
            var path = up.TakeWhile(room => room != shared).Concat(down.SkipWhile(room => room != shared));
            foreach (int room in path) WalkTo(world, floor.TransformPoint((Vector3)run.layout.rooms[room].position));
        }

        /// <summary>Walks room by room from the spawn room to the floor's exit room and uses its candle.</summary>
        internal static void DescendByCandle(TestWorld world)
        {
            WalkToExit(world, Object.FindObjectsByType<ElbeTec.Dreams.DreamCandle>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).First().transform);
            Input.Press(KeyCode.E);
        }

        /// <summary>Walks room by room from the spawn room to the room of a prop of the floor (the candle, the wake totem, a find) and
        /// looks at it.</summary>
        internal static void WalkToExit(TestWorld world, Transform prop)
        {
            var run = ElbeTec.Dreams.DreamRunManager.Current.NavigationRun;
            // The exit stands at its layout point, in the room around it.
            int exit = Enumerable.Range(0, run.layout.rooms.Count).OrderBy(room => Vector3.Distance((Vector3)run.layout.rooms[room].position - Vector3.up * 3f, prop.localPosition)).First();
            WalkRooms(world, run.layout.spawnRoom, exit, prop.parent);
            WalkTo(world, prop.position + (world.Player.transform.position - prop.position).normalized * 1.2f);
            world.Player.SetLookDir(prop.position + Vector3.up * 0.3f - world.Player.m_eye.position);
            world.Frames(2);
        }

        [Fact]
        public void DyingInADreamStaysInTheDreamAndCostsSkillsOnce()
        {
            using var world = DebugWorld();
            EnterByPotion(world);
            Skills skills = world.Player.GetSkills();
            skills.RaiseSkill(Skills.SkillType.Clubs, 400f);
            float level = skills.GetSkillLevel(Skills.SkillType.Clubs);
            var hit = new HitData();
            hit.m_damage.m_blunt = 1000f;
            world.Player.Damage(hit);
            world.Type("sorcery dream death");
            Until(() => !ElbeTec.Dreams.DreamRunManager.Current.Active && world.Player.transform.position.y < 100f, 40f);
            Assert.True(world.Player.transform.position.y < 100f, world.Type("sorcery dream status"));
            Assert.Equal(level * 0.95f, skills.GetSkillLevel(Skills.SkillType.Clubs), 3);
            Assert.DoesNotContain("$msg_youdied", world.Output);
            // The return then finishes cleanly: no lifecycle failure follows it.
            EngineLoop.RunSeconds(2f, 0.02f);
            Assert.DoesNotContain("Lifecycle failed", world.Output);
        }

        [Fact]
        public void PotionIsCraftedByHandAndDrunkSleepingEntersARunWhereItIsRefused()
        {
            using var world = DebugWorld();
            // Trembling dust, a mushroom and honey make the potion in the inventory's crafting panel.
            foreach (string item in new[] { "TorrorexUS_TremblingDust", "Mushroom", "Honey" })
                world.Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), 1);
            Input.Press(KeyCode.Tab);
            world.Frames(2);
            Assert.True(InventoryGui.instance.SelectRecipe("TorrorexUS_DreamPotion"));
            InventoryGui.instance.PressCraft();
            EngineLoop.RunSeconds(3f, 0.02f);
            Input.Press(KeyCode.Tab);
            world.Frames(2);
            Assert.Equal(1, world.Player.GetInventory().CountItems("$reddequs_item_dream_potion_name"));
            Assert.Equal(0, world.Player.GetInventory().CountItems("$item_honey"));
            Drink(world);
            Assert.True(Dreaming(world), world.Output);
            Assert.Equal(0, world.Player.GetInventory().CountItems("$reddequs_item_dream_potion_name"));
            world.Type("sorcery dream potion");
            Until(() => world.Player.GetInventory().CountItems("$reddequs_item_dream_potion_name") > 0, 5f);
            SleepInBed(world);
            // The server plans floor 1 and the client builds it high above the world.
            Assert.Contains("floor=1 state=Active kind=Dungeon", world.Type("sorcery dream status"));
            Assert.True(world.Player.transform.position.y > 4000f, world.Player.transform.position.ToString());
            Assert.NotNull(Object.FindObjectsByType<ElbeTec.Dreams.DreamCandle>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault());
            Assert.DoesNotContain("[Error", world.Output);
            // The ordinary inventory waits outside the dream; a potion from it is not drunk meanwhile.
            Inventory real = ElbeTec.Dreams.DreamCharacterContext.Current.RealInventory;
            var potion = real.GetAllItems().Find(i => i.m_dropPrefab && i.m_dropPrefab.name == "TorrorexUS_DreamPotion");
            Assert.False(world.Player.ConsumeItem(real, potion));
            Assert.Equal(1, real.CountItems("$reddequs_item_dream_potion_name"));
        }

        [Fact]
        public void DreamConsoleRecoversWithoutDebugAndCreatesWithDebug()
        {
            using var world = DebugWorld();
            world.Type("sorcery dream create");
            EngineLoop.RunSeconds(1f, 0.02f);
            Assert.True(world.Output.Contains("Test floor created"), world.Output.Substring(System.Math.Max(0, world.Output.Length - 4000)));
            Assert.Contains("floor=1 state=Suspended", world.Type("sorcery dream status"));
            world.Type("sorcery dream list");
            EngineLoop.RunSeconds(1f, 0.02f);
            Assert.Contains("[DreamRun] slot=0 region=", world.Output);
            world.Type("sorcery dream enter");
            Until(() => InRun(world), 40f);
            Assert.Contains("state=Active", world.Type("sorcery dream status"));
            // The saved run checks out: its seed rebuilds the layout, and its checksum, schema and inventory hold.
            Assert.Contains("Authored seed reproduces saved layout=True", world.Type("sorcery dream seedcheck"));
            Assert.Contains("Checksum and schema valid; native inventory save/load equal=True", world.Type("sorcery dream check"));
            string config = Path.Combine(world.DataFolder, "BepInEx/config/torrorex.utilitysorcery.cfg");
            File.WriteAllText(config, File.ReadAllText(config).Replace("EnableCommands = true", "EnableCommands = false"));
            world.Type("sorcery config reload");
            Assert.Contains("Dream debug commands are disabled", world.Type("sorcery dream status"));
            world.Type("sorcery dream recover");
            Until(() => !ElbeTec.Dreams.DreamRunManager.Current.Active && world.Player.transform.position.y < 100f, 40f);
            Assert.True(world.Player.transform.position.y < 100f);
        }
    }
}
