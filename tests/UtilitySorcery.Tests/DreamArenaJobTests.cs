/*
 * Plays an arena floor end to end. The test enters a run by potion, has the console plan the next
 * floor as an arena and descends to it by candle. It clears two waves by walking at living guards;
 * WalkTo strikes every character within reach. After each step it checks the server's challenge
 * ledger, then walks to the opened exit and uses it to reach floor 3.
 */
using System.Linq;
using ElbeTec.Dreams;
using UnityEngine;
using Xunit;
using static UtilitySorcery.Tests.DreamJobTests;

namespace UtilitySorcery.Tests
{
    /// <summary>Dream arenas: their waves, the counted deaths of their enemies and the exit they open.</summary>
    public class DreamArenaJobTests
    {
        /// <summary>
        /// A guard whose health has reached zero is left out, so an empty array means no living
        /// enemy is left to walk at.
        /// </summary>
        static Character[] Enemies() => Object.FindObjectsByType<DreamEnemyGuard>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .Select(guard => guard.GetComponent<Character>()).Where(enemy => enemy.GetHealth() > 0f).ToArray();

        [Fact]
        public void ArenaWavesSpawnTheirDeathsCountAndTheExitOpens()
        {
            using var world = DebugWorld();
            EnterByPotion(world);
            world.Type("sorcery dream arena");
            Until(() => world.Output.Contains("Next floor kind=Arena"), 10f);
            DescendByCandle(world);
            Until(() => world.Type("sorcery dream status").Contains("floor=2 state=Active kind=Arena"), 40f);
            Assert.Contains("floor=2 state=Active kind=Arena", world.Type("sorcery dream status"));
            // The floor's network object carries the server's ledger of the challenge.
            var room = DreamRoom.ForRun(DreamRunManager.Current.RunId);
            // The ledger is decoded again on every call, so each poll sees the state the server
            // last wrote.
            DreamChallenge Challenge() => DreamCodec.Decode<DreamFloorContent>(room.Data.GetString("torrorex.utilitysorcery.zdo.dream.content", "")).challenge;
            var exit = room.GetComponentInChildren<DreamNextFloor>();
            Assert.False(room.ExitAvailable(true));
            for (int wave = 1; wave <= 2; wave++)
            {
                // Since && binds tighter than ||, this waits until the wave is active with enemies
                // spawned, or until it is already recorded as cleared.
                Until(() => Challenge().activeWave == wave && Enemies().Length > 0 || Challenge().waves[wave - 1], 20f);
                Assert.Equal(wave, Challenge().activeWave);
                // There are at most 8 walks, each at the first living enemy. A dead enemy drops
                // out of Enemies(), so the loop stops early once the wave is gone.
                for (int i = 0; i < 8 && Enemies().FirstOrDefault() is Character enemy; i++) WalkTo(world, enemy.transform.position);
                Until(() => Challenge().waves[wave - 1], 10f);
                // On failure this shows the last 3000 characters of output; Math.Max keeps the
                // start at 0 when the output is shorter.
                Assert.True(Challenge().waves[wave - 1], world.Output.Substring(System.Math.Max(0, world.Output.Length - 3000)));
            }
            Assert.True(Challenge().completed);
            Assert.True(room.ExitAvailable(true));
            Vector3 target = exit.GetComponentInChildren<Collider>().bounds.center;
            // The player stands 1.5 units from the exit on its own side. It stays just out of
            // reach of the exit rather than on top of it.
            for (int i = 0; i < 3; i++) WalkTo(world, exit.transform.position + (world.Player.transform.position - exit.transform.position).normalized * 1.5f);
            // The player looks at the collider's centre so that the E press interacts with the
            // exit.
            world.Player.SetLookDir(target - world.Player.m_eye.position);
            world.Frames(2);
            Input.Press(KeyCode.E);
            Until(() => world.Type("sorcery dream status").Contains("floor=3 state=Active"), 40f);
            Assert.Contains("floor=3 state=Active kind=Dungeon", world.Type("sorcery dream status"));
        }
    }
}
