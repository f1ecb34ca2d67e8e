/*
 * Tests dream rules without a world. Planner determinism is checked by comparing encoded forms of
 * two generations. Validation is checked by mutating a DreamCodec.Copy and expecting
 * InvalidDataException. It also checks sell prices, the codec envelope's tamper checks and the run
 * state rules for restart and advance. Run(state) supplies a floor-1 run at checkpoint 5 to the
 * last two tests.
 */
using System;
using System.IO;
using System.Linq;
using ElbeTec.Dreams;
using Xunit;

namespace UtilitySorcery.Tests
{
    /// <summary>
    /// Issue 7: the rules the dream jobs rest on, through the planners, the envelope and the run
    /// rules themselves. They read only the embedded catalogs, so no world is started.
    /// </summary>
    public class DreamRuleTests
    {
        private static DreamPoint P(float x, float y, float z) => DreamFloorPlanner.P(x, y, z);

        [Theory]
        [InlineData(12345, 1)]
        [InlineData(-7, 4)]
        public void FloorPlanIsRepeatableConnectedAndEndsAtTheDeepestExit(int seed, int floor)
        {
            var layout = DreamFloorPlanner.Generate(seed, floor);
            // Equal encodings show that the same seed and floor give an identical layout.
            Assert.Equal(DreamCodec.Encode(layout), DreamCodec.Encode(DreamFloorPlanner.Generate(seed, floor)));
            static string Rooms(DreamFloorLayout l) => string.Join(";", l.rooms.Select(r => r.room + "@" + r.position.x + "," + r.position.z));
            // Rooms compares only room names and x,z positions, so seed + 1 must change one of
            // those.
            Assert.NotEqual(Rooms(layout), Rooms(DreamFloorPlanner.Generate(seed + 1, floor)));
            Assert.StartsWith("Authored seed reproduces saved layout=True", DreamFloorPlanner.SeedCheck(layout));
            Assert.InRange(layout.rooms.Count, DreamFloorPlanner.MinimumRooms, DreamFloorPlanner.MaximumRooms);
            // A tree rooted at the start room: every room hangs off an earlier one, so all connect.
            Assert.Equal(-1, layout.rooms[0].parent);
            // Each parent index is lower than its own, so following parents from any room strictly
            // decreases and ends at room 0, whose parent is -1.
            Assert.All(Enumerable.Range(1, layout.rooms.Count - 1), i => Assert.InRange(layout.rooms[i].parent, 0, i - 1));
            Assert.True(DreamFloorPlanner.CanStart(DreamFloorPlanner.Definition(layout.rooms[0].room), layout.generator));
            Assert.Equal(DreamRoomKind.Room, DreamFloorPlanner.Definition(layout.rooms[layout.spawnRoom].room).kind);
            // The chosen exit must be at least three steps deep, and no room that allows an exit
            // may lie deeper than it.
            int exitDepth = DreamFloorPlanner.Depth(layout, layout.exit);
            Assert.True(exitDepth >= 3, "exit depth " + exitDepth);
            Assert.True(DreamFloorPlanner.Definition(layout.rooms[layout.exit].room).exitAllowed);
            Assert.All(Enumerable.Range(0, layout.rooms.Count).Where(i => DreamFloorPlanner.Definition(layout.rooms[i].room).exitAllowed),
                i => Assert.True(DreamFloorPlanner.Depth(layout, i) <= exitDepth));
            // The next-floor point and the wake point must be kept apart.
            Assert.True(DreamSpawnPointCatalog.Separate(layout.next, layout.wake));

            // A moved room or an exit short of the deepest exit room is refused when loaded.
            var moved = DreamCodec.Copy(layout);
            // Room 3 is shifted one unit on z, so it no longer sits where the plan put it.
            moved.rooms[3].position = DreamFloorPlanner.Add(moved.rooms[3].position, P(0, 0, 1));
            Assert.Throws<InvalidDataException>(() => DreamFloorPlanner.Validate(moved));
            var shallow = DreamCodec.Copy(layout);
            // Room 1's parent can only be 0, so it hangs straight off the start room and is too
            // shallow to be the exit.
            shallow.exit = 1;
            Assert.Throws<InvalidDataException>(() => DreamFloorPlanner.Validate(shallow));
        }

        [Theory]
        [InlineData(1, "Merchant")]
        [InlineData(2, "Craftsman")]
        [InlineData(3, "Campfire")]
        [InlineData(-1, null)]
        public void FloorContentPlacesThePlannedEncounterEnemiesAndGuaranteedLoot(int plan, string kind)
        {
            // The third argument picks the encounter: 1 gives Merchant, 2 Craftsman, 3 Campfire
            // and -1 none. With none, content.encounter is null and ?. yields null.
            var layout = DreamFloorPlanner.Generate(555, 2, plan);
            var content = DreamLootPlanner.Generate(layout);
            Assert.Equal(kind, content.encounter?.kind.ToString());
            if (kind != null) Assert.NotEqual(layout.spawnRoom, content.encounter.room);
            Assert.NotEmpty(content.enemies);
            Assert.DoesNotContain(content.enemies, e => e.room == layout.spawnRoom);
            // After floor 1 the guaranteed finds are one piece of gear and ammunition.
            var guaranteed = content.finds.Where(f => f.guaranteed).Select(f => f.category).ToArray();
            // On floor 2 the guaranteed finds come in order: a weapon or equipment piece first,
            // then ammunition.
            Assert.Equal(2, guaranteed.Length);
            Assert.Contains(guaranteed[0], new[] { DreamLootCategory.Weapon, DreamLootCategory.Equipment });
            Assert.Equal(DreamLootCategory.Ammunition, guaranteed[1]);
            // Loot generated from the same layout encodes identically.
            Assert.Equal(DreamCodec.Encode(content), DreamCodec.Encode(DreamLootPlanner.Generate(layout)));
        }

        [Theory]
        [InlineData(3, 1)]
        [InlineData(8, 2)]
        public void ArenaPlanIsRepeatableAndRefusesAForeignDecoration(int seed, int floor)
        {
            var arena = DreamArenaPlanner.Generate(seed, floor);
            Assert.Equal(DreamCodec.Encode(arena), DreamCodec.Encode(DreamArenaPlanner.Generate(seed, floor)));
            // With the same seed, floor + 1 must give a different arena.
            Assert.NotEqual(DreamCodec.Encode(arena), DreamCodec.Encode(DreamArenaPlanner.Generate(seed, floor + 1)));
            Assert.StartsWith("Arena seed reproduces saved layout=True", DreamFloorPlanner.SeedCheck(arena));
            Assert.InRange(arena.arena.decorations.Count, 1, 120);
            // Nothing stands in the corridor from the spawn to the exit.
            Assert.All(arena.arena.decorations, d => Assert.True(Math.Abs(d.position.x) > DreamArenaPlanner.CorridorHalfWidth));
            // The spawn and the next-floor point lie at opposite ends, past -38 and +38 on z.
            Assert.True(arena.spawn.z < -38 && arena.next.z > 38);
            var foreign = DreamCodec.Copy(arena);
            foreign.arena.decorations[0].prefab = "Cart";
            Assert.Throws<InvalidDataException>(() => DreamArenaPlanner.Validate(foreign));
            var blocked = DreamCodec.Copy(arena);
            // The decoration keeps its height but moves to x = 0, z = 0, which is inside the
            // corridor.
            blocked.arena.decorations[0].position = P(0, blocked.arena.decorations[0].position.y, 0);
            Assert.Throws<InvalidDataException>(() => DreamArenaPlanner.Validate(blocked));
        }

        [Theory]
        [InlineData("AnyPrefab", "Weapon", 3, 9)]
        [InlineData("AnyPrefab", "Equipment", 3, 27)]
        [InlineData("AnyPrefab", "Weapon", 0, 1)]
        [InlineData("Coins", "Coins", 3, 0)]
        [InlineData("TorrorexUS_DreamFragment", "Equipment", 3, 0)]
        public void SellPriceFollowsTierAndCategoryWithAFloorOfMinimumCoins(string prefab, string category, int tier, int price)
        {
            // The catalog uses the current tiers with a sell ratio of 0.5 and a 1-coin minimum.
            // Per the cases, a weapon at tier 3 gets 9 and equipment gets 27. A tier-0 weapon
            // falls to the minimum of 1, while Coins and the dream fragment sell for 0.
            var catalog = new DreamLootCatalog { tiers = DreamLootCatalog.Current.tiers, sellValueRatio = .5, minimumSellCoins = 1 };
            Assert.Equal(price, catalog.SellPrice(prefab, Enum.Parse<DreamLootCategory>(category), tier));
        }

        [Fact]
        public void FirstFloorLootIsFoodWeaponAndAmmunitionNearTheSpawnAtTheFloorsTier()
        {
            var catalog = DreamLootCatalog.Current;
            // There is no tier 0; Tier throws for it.
            Assert.Throws<InvalidDataException>(() => catalog.Tier(0));
            var layout = DreamFloorPlanner.Generate(4242, 1);
            var content = DreamLootPlanner.Generate(layout);
            // For seed 4242 on floor 1, the guaranteed finds are exactly food, weapon and
            // ammunition in that order.
            Assert.Equal(new[] { DreamLootCategory.Food, DreamLootCategory.Weapon, DreamLootCategory.Ammunition },
                content.finds.Where(f => f.guaranteed).Select(f => f.category));
            Assert.Equal("Campfire", content.encounter?.kind.ToString());
            // Each guaranteed find takes the free point nearest the spawn, so the first is nearest of all.
            int[] distance = content.finds.Where(f => f.guaranteed).Select(f => DreamPopulationPlanner.Distance(layout, layout.spawnRoom, f.room)).ToArray();
            // The first guaranteed find lies at the smallest room distance of all finds, and later
            // guaranteed finds are never nearer.
            Assert.Equal(content.finds.Min(f => DreamPopulationPlanner.Distance(layout, layout.spawnRoom, f.room)), distance[0]);
            Assert.Equal(distance.OrderBy(d => d), distance);
            // Finds not flagged nextTier carry tier 1's level.
            Assert.All(content.finds.Where(f => !f.nextTier), f => Assert.Equal(catalog.Tier(1).level, f.tier));
            Assert.All(content.finds, f => Assert.True(Enum.IsDefined(f.category) && f.amount > 0 && f.prefab != null));
        }

        [Fact]
        public void EnvelopeRoundTripsAndRefusesATamperedHashBodyOrVersion()
        {
            var layout = DreamArenaPlanner.Generate(11, 5);
            string encoded = DreamCodec.Encode(layout);
            // An encoded value has three fields split by '|': version "1", a hash and a base64
            // body.
            string[] parts = encoded.Split('|');
            Assert.Equal(3, parts.Length);
            Assert.Equal("1", parts[0]);
            Assert.Equal(encoded, DreamCodec.Encode(DreamCodec.Decode<DreamFloorLayout>(encoded)));
            // Swaps the hash's sixth character between 'A' and 'B', so exactly one character
            // differs.
            string hash = parts[1].Substring(0, 5) + (parts[1][5] == 'A' ? 'B' : 'A') + parts[1].Substring(6);
            var body = Convert.FromBase64String(parts[2]);
            // XOR with 1 flips the lowest bit of the body's middle byte.
            body[body.Length / 2] ^= 1;
            // There are five bad inputs: a wrong hash, an altered body, version 2, an extra
            // trailing field and null. Each must throw InvalidDataException.
            foreach (string bad in new[] { "1|" + hash + "|" + parts[2], "1|" + parts[1] + "|" + Convert.ToBase64String(body),
                         "2|" + parts[1] + "|" + parts[2], encoded + "|", null })
                Assert.Throws<InvalidDataException>(() => DreamCodec.Decode<DreamFloorLayout>(bad));
        }

        /// <summary>
        /// A baseline run on floor 1, revision 1, checkpoint 5, with peer 7, seed 99 and a small
        /// character state.
        /// </summary>
        private static DreamRun Run(DreamRunState state) => new DreamRun
        {
            state = state, floor = 1, revision = 1, seed = 99, checkpoint = 5, peer = 7, region = P(1000, 4000, 1000),
            character = new DreamCharacterState { inventory = "AA==", health = 10, maxHealth = 10 }
        };

        [Theory]
        [InlineData("Active", "Suspended")]
        [InlineData("Returning", "Suspended")]
        [InlineData("Entering", "Suspended")]
        [InlineData("RewardPending", "RewardPending")]
        [InlineData("DeathPending", "DeathPending")]
        public void RestartSuspendsARunButKeepsPendingRewardsAndDeaths(string before, string after)
        {
            var run = Run(Enum.Parse<DreamRunState>(before));
            // The run appears to have moved from floor 1 (checkpoint 5) to floor 2 (checkpoint 6),
            // with previousFloor holding the earlier floor.
            run.previousFloor = new DreamRun { floor = 1, seed = 99, revision = 1, checkpoint = 5 };
            run.floor = 2; run.revision = 2; run.checkpoint = 6;
            // Peer is reset to 0. Active, Returning and Entering become Suspended, while the two
            // pending states stay as they are. Only Entering rolls back to floor 1 and clears
            // previousFloor.
            DreamRunRules.RecoverAfterRestart(run);
            Assert.Equal(after, run.state.ToString());
            Assert.Equal(0, run.peer);
            // Only a floor change cut short by the restart falls back to its checkpoint.
            Assert.Equal(before == "Entering" ? 1 : 2, run.floor);
            Assert.Equal(before == "Entering", run.previousFloor == null);
        }

        [Fact]
        public void AdvanceIsRefusedUnlessActiveWithANewerCheckpointAndThenEntersTheNextFloor()
        {
            var character = Run(DreamRunState.Active).character;
            // Three refusals: Suspended, Entering, and Active with checkpoint 5, which is not
            // newer than the run's 5. Each must leave the floor and state unchanged.
            foreach (var (state, checkpoint) in new[] { (DreamRunState.Suspended, 6L), (DreamRunState.Entering, 6L), (DreamRunState.Active, 5L) })
            {
                var refused = Run(state);
                Assert.Throws<InvalidOperationException>(() => DreamRunRules.Advance(refused, character, checkpoint));
                Assert.Equal(1, refused.floor);
                Assert.Equal(state, refused.state);
            }
            var run = Run(DreamRunState.Active);
            // Checkpoint 6 is accepted. The run moves to Entering on floor 2 with revision 2, gets
            // a floor-2 layout from the same seed, and its destination becomes region plus the
            // layout's spawn.
            DreamRunRules.Advance(run, character, 6);
            Assert.Equal(DreamRunState.Entering, run.state);
            Assert.Equal((2, 2, 6L), (run.floor, run.revision, run.checkpoint));
            Assert.Equal(2, run.layout.floor);
            Assert.Equal(run.seed, run.layout.seed);
            Assert.Equal(DreamFloorPlanner.Add(run.region, run.layout.spawn), run.destination);
            // The run is now Entering, so a second advance is refused even with a newer
            // checkpoint.
            Assert.Throws<InvalidOperationException>(() => DreamRunRules.Advance(run, character, 7));
        }
    }
}
