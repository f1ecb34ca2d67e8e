using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace UtilitySorcery.Tests
{
    /// <summary>Dream potion, dream run and dream console, played through the world start.</summary>
    public class DreamJobTests
    {
        private static TestWorld DebugWorld()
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
        private static void Until(System.Func<bool> done, float seconds)
        {
            for (float time = 0f; time < seconds && !done(); time += 0.2f) EngineLoop.RunSeconds(0.2f, 0.02f);
        }

        private static bool InRun(TestWorld world) => ElbeTec.Dreams.DreamRunManager.Current.Active &&
            world.Type("sorcery dream status").Contains("state=Active");

        private static void Drink(TestWorld world)
        {
            var potion = world.Player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab && i.m_dropPrefab.name == "TorrorexUS_DreamPotion");
            world.Player.UseItem(null, potion, true);
            world.Frames(2);
        }

        private static bool Dreaming(TestWorld world) => world.Player.GetSEMan().HaveStatusEffect("TorrorexUS_SE_Dreaming".GetStableHashCode());

        private static void SleepInBed(TestWorld world)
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

        [Fact]
        public void PotionGivesTheDreamingStatusAndIsRefusedDuringARun()
        {
            using var world = DebugWorld();
            world.Type("sorcery dream potion");
            Until(() => world.Player.GetInventory().CountItems("$reddequs_item_dream_potion_name") > 0, 5f);
            Drink(world);
            Assert.True(Dreaming(world), world.Output);
            Assert.Equal(0, world.Player.GetInventory().CountItems("$reddequs_item_dream_potion_name"));
            world.Type("sorcery dream potion");
            Until(() => world.Player.GetInventory().CountItems("$reddequs_item_dream_potion_name") > 0, 5f);
            SleepInBed(world);
            Assert.True(InRun(world), world.Output);
            // The ordinary inventory waits outside the dream; a potion from it is not drunk meanwhile.
            Inventory real = ElbeTec.Dreams.DreamCharacterContext.Current.RealInventory;
            var potion = real.GetAllItems().Find(i => i.m_dropPrefab && i.m_dropPrefab.name == "TorrorexUS_DreamPotion");
            Assert.False(world.Player.ConsumeItem(real, potion));
            Assert.Equal(1, real.CountItems("$reddequs_item_dream_potion_name"));
        }

        [Fact]
        public void SleepingWhileDreamingEntersARunOnTheBuiltFloor()
        {
            using var world = DebugWorld();
            world.Type("sorcery dream potion");
            Until(() => world.Player.GetInventory().CountItems("$reddequs_item_dream_potion_name") > 0, 5f);
            Drink(world);
            SleepInBed(world);
            string status = world.Type("sorcery dream status");
            Assert.True(status.Contains("floor=1 state=Active kind=Dungeon"), world.Player.transform.position + " " + world.Player.GetHoverObject() + " " + Dreaming(world) + world.Output);
            Assert.True(world.Player.transform.position.y > 4000f, status);
            Assert.NotNull(Object.FindObjectsByType<ElbeTec.Dreams.DreamCandle>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault());
            Assert.DoesNotContain("[Error", world.Output);
        }

        [Fact]
        public void DreamConsoleRecoversWithoutDebugAndCreatesWithDebug()
        {
            using var world = DebugWorld();
            world.Type("sorcery dream create");
            EngineLoop.RunSeconds(1f, 0.02f);
            Assert.True(world.Output.Contains("Test floor created"), world.Output.Substring(world.Output.Length - 4000));
            Assert.Contains("floor=1 state=Suspended", world.Type("sorcery dream status"));
            world.Type("sorcery dream list");
            EngineLoop.RunSeconds(1f, 0.02f);
            Assert.Contains("[DreamRun] slot=0 region=", world.Output);
            world.Type("sorcery dream enter");
            Until(() => InRun(world), 40f);
            Assert.Contains("state=Active", world.Type("sorcery dream status"));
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
