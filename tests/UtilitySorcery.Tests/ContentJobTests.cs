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
        /// <summary>
        /// Worlds built here start from the same data folder that ProgressionJobTests.DebugFolder()
        /// returns.
        /// </summary>
        private static TestWorld DebugWorld() => new TestWorld(ProgressionJobTests.DebugFolder());

        private static string Config(string folder) => Path.Combine(folder, "BepInEx", "config", "torrorex.utilitysorcery.cfg");

        private static void SetConfig(TestWorld world, string key, string value)
        {
            string path = Config(world.DataFolder);
            // Only lines that begin with the key followed by " =" are rewritten, so a longer key
            // sharing the prefix is left alone and an absent key changes nothing; the reload reply
            // must mention "reload".
            File.WriteAllLines(path, File.ReadAllLines(path).Select(line => line.StartsWith(key + " =") ? key + " = " + value : line));
            Assert.Contains("reload", world.Type("sorcery config reload"));
        }

        /// <summary>
        /// Stacks are summed by drop prefab name, and items without a drop prefab are skipped.
        /// </summary>
        private static int Count(Player player, string item) =>
            player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == item).Sum(i => i.m_stack);

        // The player stands at a point facing another and gives the engine time to turn.
        private static void Stand(TestWorld world, Vector3 at, Vector3 facing)
        {
            world.Player.transform.position = at;
            world.Frames(10);
            // The direction is taken from the eye, so the target point is aimed at from eye height
            // rather than from the feet.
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
            // Standing at the origin and facing half a metre above the workbench puts it under the
            // crosshair for the E press.
            Stand(world, Vector3.zero, StandInWorld.Workbench + Vector3.up * 0.5f);
            UnityEngine.Input.Press(KeyCode.E);
            world.Frames(3);
            Assert.True(InventoryGui.IsVisible());
            Assert.True(InventoryGui.instance.SelectRecipe("TorrorexUS_TremblingDust"));
            InventoryGui.instance.PressCraft();
            // 120 frames give the craft time to finish before the antler and dust are counted.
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
            // No error line may appear anywhere in the run, not only after eating.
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
            // The swing comes from 1.8 m in front of the deer, aimed 1 m above its origin. The
            // start point is kept, so a move of more than 3 m proves the blink.
            Stand(world, front + deer[0].transform.forward * 1.8f, front + Vector3.up);
            UnityEngine.Input.Press(KeyCode.Mouse0);
            world.Frames(30);
            Assert.True(Vector3.Distance(front, deer[0].transform.position) > 3f);
            // Full health proves the frontal hit did no damage at all.
            Assert.Equal(deer[0].GetMaxHealth(), deer[0].GetHealth());

            // An unseen swing from behind kills it, and it drops an antler.
            Vector3 back = deer[1].transform.position;
            Stand(world, back - deer[1].transform.forward * 1.8f, back + Vector3.up);
            UnityEngine.Input.Press(KeyCode.Mouse0);
            world.Frames(30);
            // A destroyed Unity object compares as false, so this checks that the deer was
            // destroyed.
            Assert.False(deer[1]);
            Assert.Contains(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsInactive.Exclude, FindObjectsSortMode.None),
                drop => Utils.GetPrefabName(drop.gameObject) == "TorrorexUS_RunicAntler");

            Assert.Contains("Runic deer changed: 2", world.Type("sorcery deer remove"));
            // Destruction takes effect after the frame, so two frames pass before the instance
            // list must be empty.
            world.Frames(2);
            Assert.Empty(RunicDeerDamageController.Instances);

            // Left to itself, the black forest's spawn system places one on its ground, which lies above the water level.
            // An earlier try may have rolled its 5 % already, so this try neither waits out the interval nor fails the roll.
            var row = world.World.BlackForestSpawns.m_spawnLists.SelectMany(list => list.m_spawners).Single(spawner => spawner.m_name == "TorrorexUS_RunicDeer");
            row.m_spawnChance = 100f;
            row.m_spawnInterval = 0f;
            world.Frames(250);
            Assert.Contains(RunicDeerDamageController.Instances, natural => Vector3.Distance(natural.transform.position, StandInWorld.BlackForest) < 60f);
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
            UnityEngine.Input.Hold(KeyCode.W, true);
            world.Frames(5);
            Vector3 velocity = player.GetVelocity();
            // Only horizontal speed is checked. A nonzero speed below 0.22 passes, which a tenth
            // of walking speed falls into. The log is attached to the failure message.
            Assert.True(new Vector2(velocity.x, velocity.z).magnitude is > 0.01f and < 0.22f, velocity + world.Output);
            float health = player.GetHealth();
            world.Frames(150);
            Assert.True(player.GetHealth() < health);
            UnityEngine.Input.Hold(KeyCode.W, false);

            var hit = new HitData();
            // 10000 pierce is meant to kill in one hit, so the claw drop can be checked after two
            // frames.
            hit.m_damage.m_pierce = 10000f;
            hit.SetAttacker(player);
            bear.Damage(hit);
            world.Frames(2);
            Assert.False(bear);
            Assert.Contains(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsInactive.Exclude, FindObjectsSortMode.None),
                drop => Utils.GetPrefabName(drop.gameObject) == "TorrorexUS_RunicClaw");
            Assert.Contains("Runic bears changed: 0", world.Type("sorcery bear remove"));
        }
        [Fact]
        public void NaturalBlackForestBearsAreReplacedAndRunicBearsCountAsBjorn()
        {
            // A fresh folder with a unique name keeps this config apart from other tests' worlds.
            string folder = Path.Combine(Path.GetTempPath(), "sorcery-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            // The config exists before the world is built, so the 100 % replacement chance applies
            // from the start.
            File.WriteAllText(Config(folder), "[RunicBear]\nSpawnChance = 100\n");
            using var world = new TestWorld(folder);
            SpawnSystem system = world.World.BlackForestSpawns;
            var rows = system.m_spawnLists[0].m_spawners;
            // This lists every AI within 60 m, not only bears. Skipping the count taken beforehand
            // compares only the ones added later, which assumes new instances are appended.
            string[] Bears() => BaseAI.BaseAIInstances.Where(ai => ai && Vector3.Distance(ai.transform.position, StandInWorld.BlackForest) < 60f)
                .Select(ai => Utils.GetPrefabName(ai.gameObject)).ToArray();
            var before = Bears().Length;

            // With a chance of 100, this natural spawn becomes a runic bear.
            system.Spawn(rows[0], StandInWorld.BlackForest, false);
            // A runic bear fills the base list's one-bear rows as a Bjorn would.
            foreach (var row in rows) { row.m_spawnChance = 100f; row.m_spawnDistance = 0f; }
            // A time a year ahead together with a spawn distance of 0 lets every row try at once;
            // only a Bjorn appears, because the runic bear already fills the one-bear rows.
            system.UpdateSpawnList(rows, DateTime.Now.AddYears(1), false, "b_");
            // Event spawns are never replaced.
            system.Spawn(rows[0], StandInWorld.BlackForest + Vector3.right * 3f, true);
            Assert.Equal(new[] { "TorrorexUS_RunicBear", "Bjorn" }, Bears().Skip(before));
        }

        [Theory]
        [InlineData(25f, 24.9f, true)]
        [InlineData(25f, 25f, false)]
        [InlineData(0f, 0f, false)]
        [InlineData(-5f, 0f, false)]
        [InlineData(float.NaN, 0f, false)]
        public void ReplacementRollsThePercentChance(float chance, float roll, bool replaced)
        {
            Assert.Equal(replaced, RunicBearSpawning.Roll(chance, roll));
        }

        [Theory]
        [InlineData("Bjorn DAY", Heightmap.Biome.BlackForest, true)]
        [InlineData("Bjorn NIGHT", Heightmap.Biome.BlackForest, true)]
        [InlineData("Bjorn DAY", Heightmap.Biome.Meadows, false)]
        [InlineData("Bjorn", Heightmap.Biome.BlackForest, false)]
        public void OnlyTheBlackForestBearRowsAreEligible(string row, Heightmap.Biome biome, bool eligible)
        {
            Assert.Equal(eligible, RunicBearSpawning.NativeRow(row, biome));
        }

        [Theory]
        [InlineData(0f, 1f, -10f, 0f, true)]     // straight at the deer
        [InlineData(3f, 1f, -10f, 0f, false)]    // passes beside it
        [InlineData(0f, 1f, -20f, 0f, false)]    // does not get there within the horizon
        [InlineData(0f, 3f, -10f, 16f, true)]    // falls onto it
        [InlineData(0f, 3f, -10f, 0f, false)]    // flies over it
        public void ProjectileThreatFollowsTheFallingPath(float x, float y, float z, float gravity, bool threat)
        {
            // At 20 m/s a shot 10 m back reaches the deer in 0.5 s and one 20 m back in 1 s, which
            // the cases treat as outside the horizon. With gravity 16, a shot 2 m high drops
            // 0.5·16·0.5² = 2 m in those 0.5 s and lands on the deer.
            Assert.Equal(threat, RunicDeerRules.ProjectileThreat(new Vector3(x, y, z), new Vector3(0f, 0f, 20f), gravity, new Vector3(0f, 1f, 0f), 0.5f, 0.6f));
        }

        [Fact]
        public void ProjectileThreatIgnoresStillShots()
        {
            // This shot lies 0.2 m behind the deer and points at it, but at 0.05 m/s it counts as
            // still and is ignored.
            Assert.False(RunicDeerRules.ProjectileThreat(new Vector3(0f, 1f, -0.2f), new Vector3(0f, 0f, 0.05f), 0f, new Vector3(0f, 1f, 0f), 0.5f, 0.6f));
        }

        [Fact]
        public void RingHitsOnlyAcknowledgedPlayersOnceInsideTheLaunchWindow()
        {
            var player = new ZDOID(1L, 1u);
            var ring = new StoneRingState { Id = 5, Phase = 1, CastTime = 1f, Lifetime = 3f };
            // A player who has not acknowledged the ring cannot be damaged by it.
            Assert.False(ring.TryDamagePlayer(player, 10));
            Assert.True(ring.Acknowledge(player, 10));
            // A second acknowledgement from the same player is refused.
            Assert.False(ring.Acknowledge(player, 10.5));
            // The first impact report sets Launch to 11. A later one at 12 is refused.
            Assert.True(ring.LaunchAfterImpact(10.2, 11));
            Assert.Equal(11, ring.Launch);
            Assert.False(ring.LaunchAfterImpact(12, 12));
            // Only acknowledged players are hit, and each only once.
            Assert.False(ring.TryDamagePlayer(new ZDOID(2L, 1u), 12));
            Assert.True(ring.TryDamagePlayer(player, 12));
            Assert.False(ring.TryDamagePlayer(player, 12.5));
            // A large third argument puts the stone at the second point; a negative one leaves it
            // at the first.
            Assert.Equal(Vector3.zero, StoneRingRules.Position(new Vector3(3f, 0f, 0f), Vector3.zero, 10, 12f));
            Assert.Equal(new Vector3(3f, 0f, 0f), StoneRingRules.Position(new Vector3(3f, 0f, 0f), Vector3.zero, -1, 12f));
        }

        [Theory]
        [InlineData(0, 3f, true)]
        [InlineData(7, 3f, true)]
        [InlineData(8, 3f, false)]
        [InlineData(0, 13f, false)]
        public void RingStateDecodesOnlyConsistentStones(int stopped, float startDistance, bool valid)
        {
            // Stopped values up to 7 decode and 8 throws. A start 3 from the centre decodes and
            // one 13 away throws.
            var ring = new StoneRingState
            {
                Id = 5, Owner = 9, Phase = 2, Stopped = stopped, Center = Vector3.one, Speed = 12f, Damage = 35f, CastTime = 1f, Lifetime = 3f,
                Starts = Enumerable.Repeat(Vector3.one + Vector3.right * startDistance, 3).ToArray(), Ends = new Vector3[3], SlowPercent = 90f,
            };
            for (int i = 0; i < 3; i++) ring.Ends[i] = Vector3.one;
            var package = ring.Encode();
            package.SetPos(0);
            if (!valid) { Assert.Throws<InvalidDataException>(() => StoneRingState.Decode(package)); return; }
            var decoded = StoneRingState.Decode(package);
            Assert.Equal((ring.Stopped, ring.SlowPercent, ring.Starts[2]), (decoded.Stopped, decoded.SlowPercent, decoded.Starts[2]));
        }

        [Theory]
        [InlineData(0L, 50f, 15.0, false)]
        [InlineData(5L, 0f, 15.0, false)]
        [InlineData(5L, 99.5f, 15.0, false)]
        [InlineData(5L, 50f, 10.0, false)]
        [InlineData(5L, 50f, 51.0, false)]
        [InlineData(5L, 99f, 50.0, true)]
        public void BindingLeasesNeedACastAPercentAndANearDeadline(long cast, float percent, double until, bool accepted)
        {
            var state = new TelekineticBindingsState();
            Assert.Equal(accepted, state.Set(new BindingId(new ZDOID(1L, 1u), cast), percent, until, false, 10));
            Assert.Equal(accepted ? 1f - percent / 100f : 1f, state.Factor(10), 4);
        }

        [Fact]
        public void StrongestLiveBindingSetsTheSlowUntilItsDeadline()
        {
            var state = new TelekineticBindingsState();
            var bear = new ZDOID(1L, 1u);
            // At 12 both leases live and the 50 % one wins (0.5). At 16 only the 30 % one remains
            // (0.7) and keeps its effect. At 20 it has also ended (1.0).
            state.Set(new BindingId(bear, 1), 30f, 20, true, 10);
            state.Set(new BindingId(bear, 2), 50f, 15, false, 10);
            Assert.Equal(0.5f, state.Factor(12), 4);
            Assert.Equal(0.7f, state.Factor(16), 4);
            Assert.True(state.HasVfx(16));
            Assert.Equal(1f, state.Factor(20), 4);
            // While casting, Began 10 gives 10 + 5 + 6 = 21. After launch, Launch 11 plus Lifetime
            // 3 gives 14.
            Assert.Equal(10 + 5 + 6, TelekineticBindingsState.Deadline(new StoneRingState { Phase = 1, Began = 10, CastTime = 1f }));
            Assert.Equal(14, TelekineticBindingsState.Deadline(new StoneRingState { Phase = 2, Launch = 11, Lifetime = 3f }));
        }
    }
}
