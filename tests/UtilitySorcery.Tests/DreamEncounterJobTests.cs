using System.Linq;
using ElbeTec.Dreams;
using UnityEngine;
using Xunit;

namespace UtilitySorcery.Tests
{
    /// <summary>A dream run's finds, merchant and craftsman, used as a player does through the world start.</summary>
    public class DreamEncounterJobTests
    {
        private static TestWorld Dream()
        {
            var world = DreamJobTests.DebugWorld();
            world.Type("sorcery dream potion");
            DreamJobTests.Until(() => world.Player.GetInventory().CountItems("$reddequs_item_dream_potion_name") > 0, 5f);
            DreamJobTests.Drink(world);
            DreamJobTests.SleepInBed(world);
            return world;
        }

        private static DreamRun Run => DreamRunManager.Current.DisplayRun;

        /// <summary>Walks room by room to the point in the given room, stops short of it, looks at it and presses E.</summary>
        private static void UseAt(TestWorld world, int from, int room, Vector3 point, bool shift = false)
        {
            DreamJobTests.WalkRooms(world, from, room);
            DreamJobTests.WalkTo(world, point + (world.Player.transform.position - point).normalized * 1.2f);
            world.Player.SetLookDir(point + Vector3.up * 0.3f - world.Player.m_eye.position);
            world.Frames(2);
            Input.Hold(KeyCode.LeftShift, shift);
            Input.Press(KeyCode.E);
            world.Frames(2);
            Input.Hold(KeyCode.LeftShift, false);
            EngineLoop.RunSeconds(1f, 0.02f);
        }

        private static int Coins(TestWorld world) => world.Player.GetInventory().CountItems("$item_coins");

        [Fact]
        public void FindsAreLootedAndSoldWithShift()
        {
            using var world = Dream();
            var spawn = Run.layout.spawnRoom;
            var finds = DreamFloorContent.AllFinds(Run.content).Where(f => f.category != DreamLootCategory.Coins && f.category != DreamLootCategory.Weapon && f.category != DreamLootCategory.Equipment)
                .OrderBy(f => f.room == spawn ? 0 : 1).Take(2).ToArray();
            var first = Object.FindObjectsByType<DreamFindInteraction>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).First(f => f.name == finds[0].id);
            UseAt(world, spawn, finds[0].room, first.transform.position);
            Assert.True(DreamFloorContent.AllFinds(Run.content).First(f => f.id == finds[0].id).taken, world.Output.Substring(world.Output.Length - 5000));
            Assert.Equal(finds[0].amount, world.Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == finds[0].prefab).Sum(i => i.m_stack));
            int coins = Coins(world);
            var second = Object.FindObjectsByType<DreamFindInteraction>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).First(f => f.name == finds[1].id);
            UseAt(world, finds[0].room, finds[1].room, second.transform.position, shift: true);
            Assert.True(DreamFloorContent.AllFinds(Run.content).First(f => f.id == finds[1].id).taken, world.Output.Substring(world.Output.Length - 5000));
            Assert.True(Coins(world) > coins);
        }
    }
}
