/*
 * Runs the floor-10 boss and its reward. EnterSavedRun makes a debug run, then reaches the
 * manager's private server by reflection. It rewrites both the server journal's run and the
 * character's archived run to a chosen floor, clearing layout and content, then stores the archive
 * and enters. Starting at floor 9, one candle descent reaches the boss arena. Killing the boss
 * must leave exactly one acknowledged reward, unlock the ability and show its announcement once.
 */
using System.Linq;
using System.Reflection;
using ElbeTec.Dreams;
using UnityEngine;
using Xunit;
using static UtilitySorcery.Tests.DreamJobTests;

namespace UtilitySorcery.Tests
{
    /// <summary>Dream boss floors: the boss arena on floor 10 and the reward its victory gives.</summary>
    public class DreamBossJobTests
    {
        /// <summary>Setup: a saved run that had reached the given floor, in the server's journal and the character's
        /// archive alike, entered; entry prepares the floor from its seed.</summary>
        internal static DreamRunServer EnterSavedRun(TestWorld world, int floor)
        {
            world.Type("sorcery dream create");
            Until(() => world.Output.Contains("Test floor created"), 10f);
            // This reads the non-public instance field named "server" by reflection, so the lookup
            // depends on that field name.
            var server = (DreamRunServer)typeof(DreamRunManager).GetField("server", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(DreamRunManager.Current);
            // Single also asserts that the journal holds exactly one run.
            DreamRun saved = server.Store.Journal.runs.Single(), archived = DreamRunManager.Current.NavigationRun;
            server.Store.Floors.Clean(saved);
            void Reached(DreamRun run) { run.floor = floor; run.layout = null; run.content = null; }
            // Both copies must agree. The server's copy changes inside a store transaction, while
            // the archived copy changes directly and is then written with DreamPersistence.Store.
            server.Store.Transaction(() => Reached(saved));
            Reached(archived);
            DreamPersistence.Store(world.Player, archived);
            world.Type("sorcery dream enter");
            Until(() => InRun(world), 40f);
            Assert.Contains($"floor={floor} state=Active", world.Type("sorcery dream status"));
            return server;
        }

        [Fact]
        public void EikthyrOnFloorTenUnlocksTelekinesisOnce()
        {
            using var world = DebugWorld();
            // Floor 9, so a single DescendByCandle lands on floor 10.
            var server = EnterSavedRun(world, 9);
            DescendByCandle(world);
            Until(() => world.Type("sorcery dream status").Contains("floor=10 state=Active"), 40f);
            Assert.Contains("floor=10 state=Active kind=Arena", world.Type("sorcery dream status"));
            Character Boss() => Object.FindObjectsByType<DreamEnemyGuard>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Select(guard => guard.GetComponent<Character>()).FirstOrDefault(enemy => enemy.GetHealth() > 0f);
            Until(() => Boss() != null, 20f);
            // Unity appends "(Clone)" to instantiated object names, so it is stripped before
            // comparing.
            Assert.Equal("Eikthyr", Boss().name.Replace("(Clone)", ""));
            Assert.DoesNotContain("\"id\":\"telekinesis\"", world.Type("rus_debug progression"));
            // Only output written after this point is later searched for the announcement.
            int before = world.Output.Length;
            for (int i = 0; i < 8 && Boss() is Character boss; i++) WalkTo(world, boss.transform.position);
            // The client polls the server every 5 s for the victory's reward, applies it and acknowledges it.
            Until(() => server.Store.Journal.bossRewards?.Count > 0 && server.Store.Journal.bossRewards.All(r => r.acknowledged), 20f);
            DreamBossReward reward = Assert.Single(server.Store.Journal.bossRewards);
            Assert.True(reward.unlock && reward.acknowledged && reward.floor == 10 && reward.prefab == "Eikthyr", reward.id);
            Assert.Contains("\"id\":\"telekinesis\"", world.Type("rus_debug progression"));
            // Six seconds is longer than the 5 s poll, so another poll can run. The Single check
            // below then proves the reward was announced only once.
            EngineLoop.RunSeconds(6f, 0.02f);
            Assert.Single(world.Output.Substring(before).Split('\n'), line => line.Contains("[Center] A new ability has been discovered"));
        }
    }
}
