using System.Linq;
using ElbeTec.Dreams;
using UnityEngine;
using Xunit;

namespace UtilitySorcery.Tests
{
    /// <summary>Leaving a dream run by the wake totem, and a run checkpointed, left and resumed, through the world start.</summary>
    public class DreamWakeJobTests
    {
        [Fact]
        public void TheWakeTotemOnTheFifthFloorEndsTheRunAndCreditsItsFragments()
        {
            // Dream commands and progression's debug mode on, 7 fragments owned before the dream.
            using var world = new TestWorld(ProgressionJobTests.DebugFolder());
            DreamJobTests.Until(() => DreamRunManager.Current.CanOpenShowroom, 30f);
            Assert.Contains("granted=True", world.Type("rus_debug fragments 7"));
            DreamBossJobTests.EnterSavedRun(world, 4);
            string run = DreamRunManager.Current.RunId;
            // Every fifth floor is a milestone with the wake totem; the candle is set to lead to a dungeon.
            Assert.Contains("Next floor kind=Dungeon", world.Type("sorcery dream dungeon"));
            DreamJobTests.DescendByCandle(world);
            // The server reports the floor before the client has built and entered it; the run is shown once it has.
            DreamJobTests.Until(() => world.Type("sorcery dream status").Contains("floor=5 state=Active") && DreamRunManager.Current.DisplayRun?.floor == 5, 40f);
            var totem = Object.FindObjectsByType<DreamWakeTotem>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Single();
            DreamJobTests.WalkToExit(world, totem.transform);
            Assert.Equal("Wake totem", world.Player.GetHoverObject().GetComponentInParent<DreamExit>().GetHoverName());
            long carried = DreamFragments.Count(world.Player.GetInventory());
            Input.Press(KeyCode.E);
            DreamJobTests.Until(() => !DreamRunManager.Current.Active && world.Player.transform.position.y < 100f, 40f);
            EngineLoop.RunSeconds(2f, 0.02f);
            Assert.True(world.Player.transform.position.y < 100f, world.Output.Substring(System.Math.Max(0, world.Output.Length - 4000)));
            string progression = world.Type("rus_debug progression");
            Assert.Contains("\"fragments\":" + (7 + carried), progression);
            Assert.Contains(run, progression);
            Assert.Contains("RunId= ", world.Type("sorcery dream status"));
        }

        [Fact]
        public void ARunLeftByQuittingResumesFromTheBedAfterARestartWithItsFloorAndDreamInventory()
        {
            string folder, run;
            Vector3 spot;
            string[] carried;
            using (var world = DreamJobTests.DebugWorld())
            {
                folder = world.DataFolder;
                // The floor's enemies may strike while the player waits for its checkpoint; it outlasts them.
                world.Player.SetGodMode(true);
                DreamJobTests.EnterByPotion(world);
                run = DreamRunManager.Current.RunId;
                // Takes a find (one in the spawn room where there is one) and stays past a checkpoint; closing the game then saves the character.
                DreamRun dream = DreamRunManager.Current.DisplayRun;
                var find = DreamFloorContent.AllFinds(dream.content).Where(f => f.category != DreamLootCategory.Coins && f.category != DreamLootCategory.Weapon && f.category != DreamLootCategory.Equipment)
                    .OrderBy(f => f.room == dream.layout.spawnRoom ? 0 : 1).First();
                DreamEncounterJobTests.Take(world, dream.layout.spawnRoom, find, false);
                DreamJobTests.Until(() => world.Player.GetInventory().NrOfItems() > 0, 5f);
                EngineLoop.RunSeconds(6f, 0.02f);
                spot = world.Player.transform.position;
                carried = world.Player.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack).ToArray();
                Assert.NotEmpty(carried);
            }
            using var again = new TestWorld(folder);
            DreamJobTests.Until(() => DreamRunManager.Current.CanResume, 30f);
            Assert.Contains("Resume the dream", again.World.Bed.GetHoverText());
            Assert.DoesNotContain(again.Player.GetInventory().GetAllItems(), i => carried.Contains(i.m_dropPrefab.name + " x" + i.m_stack));
            DreamJobTests.SleepInBed(again);
            Assert.Contains($"RunId={run} ", again.Type("sorcery dream status"));
            Assert.Contains("floor=1 state=Active", again.Type("sorcery dream status"));
            Assert.True(Vector3.Distance(again.Player.transform.position, spot) < 1f, again.Player.transform.position + " " + spot);
            Assert.Equal(carried, again.Player.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack));
        }
    }
}
