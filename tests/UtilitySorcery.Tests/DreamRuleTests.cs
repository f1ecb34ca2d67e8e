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
            Assert.Equal(DreamCodec.Encode(layout), DreamCodec.Encode(DreamFloorPlanner.Generate(seed, floor)));
            Assert.NotEqual(DreamCodec.Encode(layout), DreamCodec.Encode(DreamFloorPlanner.Generate(seed + 1, floor)));
            Assert.StartsWith("Authored seed reproduces saved layout=True", DreamFloorPlanner.SeedCheck(layout));
            Assert.InRange(layout.rooms.Count, DreamFloorPlanner.MinimumRooms, DreamFloorPlanner.MaximumRooms);
            // A tree rooted at the start room: every room hangs off an earlier one, so all connect.
            Assert.Equal(-1, layout.rooms[0].parent);
            Assert.All(Enumerable.Range(1, layout.rooms.Count - 1), i => Assert.InRange(layout.rooms[i].parent, 0, i - 1));
            Assert.True(DreamFloorPlanner.CanStart(DreamFloorPlanner.Definition(layout.rooms[0].room), layout.generator));
            Assert.Equal(DreamRoomKind.Room, DreamFloorPlanner.Definition(layout.rooms[layout.spawnRoom].room).kind);
            int exitDepth = DreamFloorPlanner.Depth(layout, layout.exit);
            Assert.True(exitDepth >= 3, "exit depth " + exitDepth);
            Assert.True(DreamFloorPlanner.Definition(layout.rooms[layout.exit].room).exitAllowed);
            Assert.All(Enumerable.Range(0, layout.rooms.Count).Where(i => DreamFloorPlanner.Definition(layout.rooms[i].room).exitAllowed),
                i => Assert.True(DreamFloorPlanner.Depth(layout, i) <= exitDepth));
            Assert.True(DreamSpawnPointCatalog.Separate(layout.next, layout.wake));

            // A moved room or an exit short of the deepest exit room is refused when loaded.
            var moved = DreamCodec.Copy(layout);
            moved.rooms[3].position = DreamFloorPlanner.Add(moved.rooms[3].position, P(0, 0, 1));
            Assert.Throws<InvalidDataException>(() => DreamFloorPlanner.Validate(moved));
            var shallow = DreamCodec.Copy(layout);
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
            var layout = DreamFloorPlanner.Generate(555, 2, plan);
            var content = DreamLootPlanner.Generate(layout);
            Assert.Equal(kind, content.encounter?.kind.ToString());
            if (kind != null) Assert.NotEqual(layout.spawnRoom, content.encounter.room);
            Assert.NotEmpty(content.enemies);
            Assert.DoesNotContain(content.enemies, e => e.room == layout.spawnRoom);
            // After floor 1 the guaranteed finds are one piece of gear and ammunition.
            var guaranteed = content.finds.Where(f => f.guaranteed).Select(f => f.category).ToArray();
            Assert.Equal(2, guaranteed.Length);
            Assert.Contains(guaranteed[0], new[] { DreamLootCategory.Weapon, DreamLootCategory.Equipment });
            Assert.Equal(DreamLootCategory.Ammunition, guaranteed[1]);
            Assert.Equal(DreamCodec.Encode(content), DreamCodec.Encode(DreamLootPlanner.Generate(layout)));
        }
    }
}
