/*
 * Builds procedural dream dungeon floors from a room catalog and checks saved floors against the
 * rules of the generator version that made them. Rooms are added one at a time: a free port on a
 * placed room is joined to a matching port on a new room, which is turned in quarter steps about
 * the vertical axis. All randomness comes from one 64-bit value mixed from seed, floor and
 * generator version. Each attempt first grows a single main chain that ends at the exit and then
 * adds branches. An attempt that comes up short or fails caps, bounds or markers hands over to the
 * next attempt. Generation, validation and SeedCheck share the same geometry helpers, so a
 * regenerated floor can be compared with a saved one by its encoded form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElbeTec.Dreams;

internal static class DreamFloorPlanner {
    /// <summary>
    /// Layouts built without a marker catalog get GeneratorVersion and authored ones get
    /// AuthoredGeneratorVersion. Many checks below compare layout.generator against thresholds, so
    /// an older saved layout is judged by the rules it was made under.
    /// </summary>
    internal const int GeneratorVersion = 8;
    internal const int CatalogVersion = 3;
    internal const int AuthoredGeneratorVersion = 17;
    /// <summary>
    /// From generator 12 on, the target is 18 to 30 rooms. Generators 13 to 15 may add expansion
    /// rooms, up to 256. ValidateCore accepts up to 256 rooms for generator 13 and later.
    /// </summary>
    internal const int MinimumRooms = 18, MaximumRooms = 30, MaximumExpandedRooms = 256;
    private const float SavedAdapterLength = 6f;
    /// <summary>
    /// InRegion accepts x and z within plus or minus this value, and y from -12 to 20.
    /// </summary>
    internal const float RegionHalfSize = 128f;
    internal static DreamRoomDefinition[] Catalog => DreamCatalogData.Current.GenerationRooms;
    internal static DreamRoomDefinition Definition(string id) => DreamCatalogData.Current.Definition(id);

    /// <summary>
    /// Before generator 12 the catalog flag decides. From 12 on, a start must be a plain,
    /// generation-allowed room with no branch-only flag, no minimum depth and at least two
    /// connectable ports, so the main chain can leave it.
    /// </summary>
    internal static bool CanStart(DreamRoomDefinition room, int generator) => generator < 12
        ? room.startAllowed
        : room is { kind: DreamRoomKind.Room, generationAllowed: true, branchOnly: false, minimumDepth: 0 }
            && room.ports.Count(p => p.connectable) >= 2;
    internal static DreamPoint P(float x, float y, float z) => DreamPort.P(x, y, z);
    internal static DreamPoint Add(DreamPoint a, DreamPoint b) => P(a.x + b.x, a.y + b.y, a.z + b.z);
    internal static DreamPoint Sub(DreamPoint a, DreamPoint b) => P(a.x - b.x, a.y - b.y, a.z - b.z);
    /// <summary>
    /// The turn is first normalized to 0..3, so -1 acts as 3. Turn 1 maps local +z to world +x and
    /// local +x to world -z. The y value never changes, so port heights survive rotation.
    /// </summary>
    internal static DreamPoint Rotate(DreamPoint p, int turn) => (((turn % 4) + 4) % 4) switch {
        0 => p, 1 => P(p.z, p.y, -p.x), 2 => P(-p.x, p.y, -p.z), _ => P(-p.z, p.y, p.x)
    };
    /// <summary>
    /// Gives the unit facing for a turn: +z at 0, +x at 1, -z at 2 and -x at 3. Port outward values
    /// are added to the room turn before this lookup.
    /// </summary>
    internal static DreamPoint Direction(int turn) => Rotate(P(0, 0, 1), turn);
    /// <summary>
    /// A port's world position is the room position plus the port's local point rotated by the
    /// room's turn.
    /// </summary>
    internal static DreamPoint Port(DreamPlacement p, int port) =>
        Add(p.position, Rotate(Definition(p.room).ports[port].point, p.turn));
    /// <summary>
    /// The box is centered on the placement position on all three axes. Odd turns swap the x and z
    /// extents: size (4,3,8) at turn 1 gives half-widths of 4 on x and 2 on z.
    /// </summary>
    internal static DreamVolume Box(DreamPlacement p) {
        var size = Definition(p.room).size;
        if (p.turn % 2 != 0) size = P(size.z, size.y, size.x);
        return new DreamVolume { min = P(p.position.x - size.x / 2, p.position.y - size.y / 2, p.position.z - size.z / 2),
            max = P(p.position.x + size.x / 2, p.position.y + size.y / 2, p.position.z + size.z / 2) };
    }
    /// <summary>
    /// Layouts from generators below 3 also get one corridor volume per non-root room, joining it
    /// to its parent.
    /// </summary>
    internal static IEnumerable<DreamVolume> WalkVolumes(DreamFloorLayout layout) => layout.rooms.Select(Box).Concat(layout.generator < 3
        ? Enumerable.Range(1, layout.rooms.Count - 1).Select(i => Link(layout, i)) : Enumerable.Empty<DreamVolume>());
    /// <summary>
    /// Adds end cap volumes by version. Generator 13 and later take section bounds at index
    /// rooms.Count + i from DreamPopulationPlanner. Generators 8 to 12 box the DreamEndCaps
    /// placement. Earlier layouts add no cap volumes.
    /// </summary>
    internal static IEnumerable<DreamVolume> Volumes(DreamFloorLayout layout) =>
        WalkVolumes(layout).Concat(layout.generator >= 13
            ? layout.caps.Select((c, i) => DreamPopulationPlanner.Bounds(layout, layout.rooms.Count + i))
            : layout.generator >= 8
                ? layout.caps.Select(c => Box(DreamEndCaps.Placement(layout.rooms[c.room], c.port, layout.catalog, c.template)))
                : Enumerable.Empty<DreamVolume>());

    /// <summary>
    /// The corridor spans from the parent port to the child port. If the two ports differ by more
    /// than 1 on x, the corridor is padded by 1.5 on z; otherwise it is padded by 1.5 on x. It runs
    /// from 0.25 below to 3.75 above the parent port's height.
    /// </summary>
    private static DreamVolume Link(DreamFloorLayout layout, int child) {
        var c = layout.rooms[child]; var p = Port(layout.rooms[c.parent], c.parentPort); var a = Port(c, c.port);
        var vertical = Math.Abs(p.x - a.x) > 1f;
        return new DreamVolume {
            min = P(Math.Min(p.x, a.x) - (vertical ? 0 : 1.5f), p.y - .25f, Math.Min(p.z, a.z) - (vertical ? 1.5f : 0)),
            max = P(Math.Max(p.x, a.x) + (vertical ? 0 : 1.5f), p.y + 3.75f, Math.Max(p.z, a.z) + (vertical ? 1.5f : 0))
        };
    }

    /// <summary>
    /// Uses the authored path with its marker catalog when the current spawn point catalog is
    /// enabled; otherwise it builds a marker-free layout with GeneratorVersion.
    /// </summary>
    internal static DreamFloorLayout Generate(int seed, int floor, int encounterPlan = 0) =>
        DreamSpawnPointCatalog.Current.Enabled ? GenerateAuthored(seed, floor, DreamSpawnPointCatalog.Current, encounterPlan) : GenerateCore(seed, floor, 0);

    /// <summary>
    /// Among rooms of the marker themes, the catalog must offer a generation-allowed room with an
    /// enemy point and some exit point, plus a loot point on floor 1. Otherwise it throws. An
    /// encounterPlan of 0 means the plan is drawn from seed and floor.
    /// </summary>
    internal static DreamFloorLayout GenerateAuthored(int seed, int floor,
        DreamSpawnPointCatalog markers, int encounterPlan = 0) {
        markers.Validate();
        var startRooms = markers.rooms.Where(r => NewFloorThemes.Contains(Definition(r.id).theme)).ToArray();
        if (!startRooms.Any(r => Definition(r.id).kind == DreamRoomKind.Room && Definition(r.id).generationAllowed
                && r.markers.Any(m => m.Allows(DreamMarkerType.Enemy)))
            || !startRooms.Any(r => r.markers.Any(m => m.Allows(DreamMarkerType.Exit)))
            || floor == 1 && !startRooms.Any(r => r.markers.Any(m => m.Allows(DreamMarkerType.Loot)))) {
            throw new InvalidOperationException("Dream marker catalog lacks required player, exit or first-floor loot points.");
        }
        if (encounterPlan == 0) encounterPlan = DreamEncounter.Decision(seed, floor, markers);
        return GenerateCore(seed, floor, 0, markers, encounterPlan);
    }

    /// <summary>
    /// Only these themes are eligible when a marker catalog is used.
    /// </summary>
    private static readonly Room.Theme[] NewFloorThemes = [Room.Theme.ForestCrypt];
    /// <summary>
    /// Lowers the chance of repeating a room: a candidate equal to its parent gets 0.35 of its
    /// weight, and 0.1225 if the grandparent matches too. For example, 10 becomes 3.5, then 1.225.
    /// </summary>
    private static double Weight(DreamFloorLayout layout, DreamPlacement parent, DreamRoomDefinition candidate) {
        double weight = candidate.weight;
        if (parent.room == candidate.id) {
            weight *= .35;
            if (parent.parent >= 0 && layout.rooms[parent.parent].room == candidate.id) weight *= .35;
        }
        return weight;
    }

    private static DreamFloorLayout GenerateCore(int seed, int floor,
        int measurementCount, DreamSpawnPointCatalog? markers = null, int encounterPlan = 0) {
        var generator = markers is null ? GeneratorVersion : AuthoredGeneratorVersion;
        // The floor goes in the high 32 bits and the seed in the low 32 bits. The generator mix
        // then makes each version draw a different stream from the same seed and floor.
        var x = ((ulong)(uint)floor << 32) | (uint)seed;
        x ^= (ulong)generator * 0xD6E8_FEB8_6659_FD93UL ^ 0xE162_582D_6A38_2C8DUL;
        var themes = Catalog.Select(d => d.theme).Distinct().Where(t => markers is null || NewFloorThemes.Contains(t)).ToArray();
        var theme = themes[new DreamRandom(x).Next(themes.Length)];
        var allRooms = Catalog.Where(d => d.theme == theme).ToArray();
        // The largest number of enemy-capable markers in any room-kind definition of the theme, or
        // 0 without markers. It sets the enemy-point goal used in the branch filter below.
        var maxEnemyMarkersPerRoom = markers is null ? 0
            : allRooms.Where(d => d.kind == DreamRoomKind.Room).Max(d => markers.Markers(d.id).Count(m => m.Allows(DreamMarkerType.Enemy)));
        var rooms = allRooms.Where(d => CanStart(d, generator)).ToArray();
        // Sorting by ordinal id makes the start pick independent of catalog order.
        var start = rooms.OrderBy(d => d.id, StringComparer.Ordinal).ToArray();
        if (start.Length == 0) throw new InvalidOperationException("No eligible dream starting room for " + theme + ".");
        // The start room uses its own stream, so it stays the same across all attempts.
        var first = start[new DreamRandom(x ^ 0xE703_7ED1_A0B4_28DBUL).Next(start.Length)];
        var attempts = generator >= 10 ? 96 : 24;
        int shortLayouts = 0, capFailures = 0, boundsFailures = 0, markerFailures = 0, bestRooms = 0, expansion = 0;
        for (int attempt = 0; attempt < attempts; attempt++) {
            // Each attempt draws from its own stream offset by the attempt number, so a retry
            // explores a different layout while staying reproducible.
            var random = new DreamRandom(x + (ulong)attempt * 0x9E37_79B9_7F4A_7C15UL);
            var result = new DreamFloorLayout { seed = seed, floor = floor, attempt = attempt, generator = generator,
                encounterPlan = encounterPlan };
            // The root uses its first allowed rotation. It is raised or lowered so that port 0
            // sits at world height 0.
            result.rooms.Add(new DreamPlacement { room = first.id, turn = first.rotations[0],
                position = P(0, -first.ports[0].point.y, 0) });
            // The room count goal. A measurement count overrides it. Otherwise it is 18 to 30 from
            // generator 12 on, or 6 to 10 before.
            var target = measurementCount > 0 ? measurementCount
                : generator >= 12 ? MinimumRooms + random.Next(MaximumRooms - MinimumRooms + 1) : 6 + random.Next(5);
            // For generators 13 to 15, the expansion earned by earlier marker failures raises the
            // target, capped at 256.
            if (generator >= 13 && generator < 16) target = Math.Min(MaximumExpandedRooms, target + expansion);
            // Counts the rooms in the main chain, root included. It is at most target - 1, so at
            // least one room is left for branches. For example, target 18 with a draw of 19 gives
            // 17.
            int mainCount = measurementCount > 0 ? Math.Min(12, target / 2 + 1)
                : Math.Min(target - 1, generator >= 12 ? 13 + random.Next(7) : 5 + random.Next(3));
            // The exit is the last chain room, so its depth is mainCount - 1.
            int mainDepth = mainCount - 1;
            var open = new List<(int Room, int Port)>();
            int stalled = 0;
            // Connectable ports become open sockets. Other ports are capped at once and never used
            // for joins.
            void AddPort(int room, DreamRoomDefinition definition, int port) {
                if (definition.ports[port].connectable) open.Add((room, port));
                else result.caps.Add(new DreamCap { room = room, port = port });
            }
            // Undoes the newest room: removes its open sockets and caps and reopens the parent
            // socket it used. Only the last index is removed, so the indices of other rooms and of
            // open entries stay valid. Rooms 0 to mainCount - 1 therefore stay a chain even after
            // retreats.
            bool Retreat() {
                if (generator < 12 || result.rooms.Count <= 1) return false;
                var removedRoom = result.rooms.Count - 1;
                var removed = result.rooms[removedRoom];
                open.RemoveAll(p => p.Room == removedRoom);
                result.caps.RemoveAll(c => c.room == removedRoom);
                open.Add((removed.parent, removed.parentPort));
                result.rooms.RemoveAt(removedRoom);
                stalled = 0;
                return true;
            }
            for (int port = 0; port < first.ports.Length; port++) AddPort(0, first, port);
            // Placement stops when the target is reached, when the step budget runs out, or when
            // no socket is open. The budget grows with the target for generator 13 and later.
            for (int guard = 0; result.rooms.Count < target && guard < (measurementCount > 0 ? 5000
                : generator >= 13 ? 1500 + target * 20 : generator >= 12 ? 1500 : 500) && open.Count > 0; guard++) {
                // After 32 steps in a row with no placement, it backtracks one room instead of
                // drawing again.
                if (generator >= 12 && stalled >= 32 && Retreat()) continue;
                stalled++;
                // While the chain is short, only sockets of the newest room qualify, so the chain
                // grows linearly. After that, branches may only grow from rooms shallower than
                // mainDepth - 1. No branch room then reaches the exit depth, which ValidateCore
                // requires to be the deepest among exit-allowed rooms.
                var mainOpen = result.rooms.Count < mainCount;
                var candidates = Enumerable.Range(0, open.Count).Where(i => mainOpen
                    ? open[i].Room == result.rooms.Count - 1
                    : Depth(result, open[i].Room) < mainDepth - 1).ToArray();
                // With no usable socket, it backs up one room if it can. Otherwise it ends this
                // attempt's placement.
                if (candidates.Length == 0) { if (Retreat()) continue; break; }
                int index = candidates[random.Next(candidates.Length)];
                var source = open[index];
                var parent = result.rooms[source.Room];
                // The second room must be a plain room, and every room must satisfy its minimum
                // depth. Main-chain rooms may not be branch-only. They need two or more
                // connectable ports to carry the chain on, except the room at index mainCount - 1,
                // which becomes the exit and must allow exits.
                var eligible = allRooms.Where(d =>
                    !(result.rooms.Count == 1 && d.kind != DreamRoomKind.Room)
                    && Depth(result, source.Room) + 1 >= d.minimumDepth
                    && (!mainOpen || (!d.branchOnly && (result.rooms.Count != mainCount - 1
                        ? d.ports.Count(p => p.connectable) >= 2 : d.exitAllowed)))).ToArray();
                // Only generators 10 and up use markers here. Exit-capable points already placed
                // are collected, skipping the root from generator 12 on. If none of them is
                // Separate from another, the candidates are narrowed to help. With no exit points
                // yet, only rooms holding two separated exit points qualify; otherwise any room
                // with an exit point does. If the filter leaves nothing, all eligible rooms are
                // kept.
                if (generator >= 10) {
                    var existingExits = markers!.Points(result, DreamMarkerType.Exit)
                        .Where(p => generator < 12 || p.room != 0).ToList();
                    bool NewMarkerSeparates(DreamMarkerPlacement a) => existingExits
                        .Any(b => DreamSpawnPointCatalog.Separate(a.position, b.position));
                    if (!existingExits.Any(p => NewMarkerSeparates(p))) {
                        var validNextExits = eligible.Where(d => {
                            var points = markers.Markers(d.id).Where(m => m.Allows(DreamMarkerType.Exit)).ToArray();
                            return existingExits.Count <= 0
                                ? points.Any(a => points.Any(b => DreamSpawnPointCatalog.Separate(a.Point, b.Point)))
                                : points.Length != 0;
                        }).ToArray();
                        if (validNextExits.Length != 0) eligible = validNextExits;
                    }
                }
                // An empty candidate set ends the placement loop. The attempt then counts as short
                // if it is below target.
                if (eligible.Length == 0) break;
                // Favors rooms with enemy points until the floor holds floor + maxEnemyMarkersPerRoom of
                // them; the long cast keeps the sum from overflowing.
                if (generator >= 13 && expansion > 0 && markers!.Points(result, DreamMarkerType.Enemy).Count < (long)floor + maxEnemyMarkersPerRoom) {
                    // If no eligible room carries an enemy point, the list is left unchanged.
                    var enemyRooms = eligible.Where(d => markers.Markers(d.id).Any(m => m.Allows(DreamMarkerType.Enemy))).ToArray();
                    if (enemyRooms.Length != 0) eligible = enemyRooms;
                }
                // A weighted pick: a fraction in [0,1) is scaled by the total weight, and each
                // weight is subtracted until the value goes negative. With weights 3 and 1 and a
                // fraction of .8, 3.2 - 3 = .2 and .2 - 1 < 0, so the second room is chosen.
                // eligible[0] covers any rounding leftover.
                var selection = random.Next(1_000_000) / 1_000_000.0 * eligible.Sum(d => Weight(result, parent, d));
                var def = eligible[0];
                foreach (var c in eligible) { selection -= Weight(result, parent, c);
                    if (selection < 0) { def = c; break; } }
                // The child's joining port is drawn at random. If it does not match, the step
                // counts as a rejection and leaves stalled raised.
                int incoming = random.Next(def.ports.Length);
                var incomingPort = Definition(parent.room).ports[source.Port];
                var chosenPort = def.ports[incoming];
                // Ports join only if both are connectable and share a type, width and height
                // within .001. The opening must also be at least 1.2 wide and 2 high.
                if (!chosenPort.connectable
                    || incomingPort.type != chosenPort.type
                    || Math.Abs(incomingPort.width - chosenPort.width) > .001f
                    || Math.Abs(incomingPort.height - chosenPort.height) > .001f
                    || Math.Min(incomingPort.width, chosenPort.width) < 1.2f
                    || Math.Min(incomingPort.height, chosenPort.height) < 2f) {
                    result.rejected++;
                    continue;
                }
                // Picks the child turn so its port faces opposite the parent port. For example, a
                // parent at turn 1 with port outward 0 faces 1; a child port with outward 3 gives
                // turn (1 + 2 - 3 + 4) % 4 = 0, so it faces 3. ValidateCore checks the same
                // relation.
                int turn = ((parent.turn + incomingPort.outward) % 4 + 2 - chosenPort.outward + 4) % 4;
                if (!def.Allows(turn)) {
                    result.rejected++;
                    continue;
                }
                // Places the child so its rotated port point lands exactly on the parent port's
                // world position.
                var placement = new DreamPlacement { room = def.id, turn = turn, position =
                    Sub(Port(parent, source.Port), Rotate(chosenPort.point, turn)),
                    parent = source.Room, parentPort = source.Port, port = incoming };
                var box = Box(placement);
                // Rejects a room that leaves the region or overlaps a placed room, using the .05
                // margin passed to Intersects.
                if (!InRegion(box) || result.rooms.Any(r => Box(r).Intersects(box, .05f))) {
                    result.rejected++;
                    continue;
                }
                // The used socket is consumed and the stall count resets. Every other port of the
                // new room is then opened or capped.
                result.rooms.Add(placement); var room = result.rooms.Count - 1;
                open.RemoveAt(index); stalled = 0;
                for (int port = 0; port < def.ports.Length; port++) if (port != incoming) AddPort(room, def, port);
            }
            // Kept only for the failure message.
            bestRooms = Math.Max(bestRooms, result.rooms.Count);
            if (result.rooms.Count < target) { shortLayouts++; continue; }
            // The exit is always the last chain room, index mainCount - 1. Sockets still open are
            // closed as caps.
            result.exit = mainCount - 1;
            result.caps.AddRange(open.Select(c => new DreamCap { room = c.Room, port = c.Port }));
            result.spawn = P(0, .2f, 0);
            // The next and wake anchors sit 0.1 above the exit room's port 0, exitOffset forward
            // and backward along the room's local z axis, then rotated with the room.
            var exitPlacement = result.rooms[result.exit];
            var exitPort = Definition(exitPlacement.room).ports[0].point.y;
            result.next = Add(exitPlacement.position, Rotate(P(0, exitPort + .1f,
                Definition(exitPlacement.room).exitOffset), exitPlacement.turn));
            result.wake = Add(exitPlacement.position, Rotate(P(0, exitPort + .1f,
                -Definition(exitPlacement.room).exitOffset), exitPlacement.turn));
            // Each of the following failures abandons only this attempt and increments its own
            // counter.
            if (!DreamEndCaps.Choose(result, random)) { capFailures++; continue; }
            result.bounds = Bounds(result);
            if (!InRegion(result.bounds)) { boundsFailures++; continue; }
            // A failed exit plan in generators 13 to 15 adds at least 2 rooms, one per four
            // missing enemy points, for the next attempt. For example, floor 9 with 1 point needs
            // 8, and (8 + 3) / 4 = 2.
            if (markers is not null && !markers.PlanExits(result)) {
                markerFailures++;
                if (generator >= 13 && generator < 16) {
                    var needed = Math.Max(0, floor - DreamPopulationPlanner.EnemyPoints(result, markers).Count);
                    expansion = Math.Min(MaximumExpandedRooms - MinimumRooms, expansion + Math.Max(2, (needed + 3) / 4));
                }
                continue;
            }
            if (generator >= 10) DreamExitPropCatalog.Current.Plan(result, markers!);
            // The result is checked with the same rules used for saved layouts before it is
            // returned, using the generator's room cap, so a layout that breaks them throws
            // instead of being returned.
            ValidateCore(result, measurementCount > 0 ? measurementCount
                : generator >= 13 ? MaximumExpandedRooms : generator >= 12 ? MaximumRooms : 10);
            return result;
        }
        // Every attempt failed; the counters show which stage rejected them.
        throw new InvalidOperationException("Dream floor generation exhausted " + attempts
            + " bounded attempts; seed=" + seed + " floor=" + floor + " short=" + shortLayouts
            + " caps=" + capFailures + " bounds=" + boundsFailures + " markers=" + markerFailures + " bestRooms=" + bestRooms + ".");
    }

    /// <summary>
    /// Validates the saved layout, then rebuilds it from its seed and compares encoded forms. An
    /// arena saved without exit props is compared against a rebuild with its props stripped.
    /// Authored layouts rebuild only when the current marker catalog fingerprint matches.
    /// Marker-free layouts rebuild only for GeneratorVersion.
    /// </summary>
    internal static string SeedCheck(DreamFloorLayout layout) {
        Validate(layout);
        if (layout.kind == DreamFloorKind.Arena) {
            var arena = DreamArenaPlanner.Generate(layout.seed, layout.floor);
            if (layout.exitPropVersion == 0) { arena.exitPropVersion = 0; arena.nextProp = arena.wakeProp = null; }
            return "Arena seed reproduces saved layout=" + (DreamCodec.Encode(arena) == DreamCodec.Encode(layout));
        }
        if (layout.generator == AuthoredGeneratorVersion && layout.exitPropVersion == DreamExitPropCatalog.CandlePresentationVersion) {
            if (layout.spawnPointHash != DreamSpawnPointCatalog.Current.Fingerprint)
                return "Saved authored layout is valid; its marker catalog revision is unavailable.";
            var authored = GenerateAuthored(layout.seed, layout.floor, DreamSpawnPointCatalog.Current, layout.encounterPlan);
            return "Authored seed reproduces saved layout=" + (DreamCodec.Encode(authored) == DreamCodec.Encode(layout));
        }
        if (layout.generator != GeneratorVersion)
            return "Saved layout is valid; generator=" + layout.generator + "; regeneration of this historical version is unavailable.";
        var regenerated = GenerateCore(layout.seed, layout.floor, 0);
        return "Current seed reproduces saved layout=" + (DreamCodec.Encode(regenerated) == DreamCodec.Encode(layout));
    }

    /// <summary>
    /// Counts parent hops up to the root, which has depth 0. If it takes more hops than there are
    /// rooms, the parent links form a loop and it throws.
    /// </summary>
    internal static int Depth(DreamFloorLayout layout, int room) {
        int depth = 0;
        while (room > 0) { room = layout.rooms[room].parent; if (++depth > layout.rooms.Count) throw new InvalidDataException("Cyclic floor graph."); }
        return depth;
    }
    internal static bool InRegion(DreamVolume box) => box.min.x >= -RegionHalfSize && box.max.x <= RegionHalfSize
        && box.min.z >= -RegionHalfSize && box.max.z <= RegionHalfSize && box.min.y >= -12 && box.max.y <= 20;
    /// <summary>
    /// The union of all room, corridor and cap volumes, padded by 1 on every side.
    /// </summary>
    private static DreamVolume Bounds(DreamFloorLayout layout) {
        var volumes = Volumes(layout).ToArray();
        return new DreamVolume { min = P(volumes.Min(b => b.min.x) - 1, volumes.Min(b => b.min.y) - 1, volumes.Min(b => b.min.z) - 1),
            max = P(volumes.Max(b => b.max.x) + 1, volumes.Max(b => b.max.y) + 1, volumes.Max(b => b.max.z) + 1) };
    }
    /// <summary>
    /// Arenas go to their own validator. Dungeon results are cached by encoded form, and a key is
    /// stored only after ValidateCore passes, so a layout that fails is checked again each time.
    /// </summary>
    internal static void Validate(DreamFloorLayout layout) {
        if (layout is not null && layout.kind == DreamFloorKind.Arena) { DreamArenaPlanner.Validate(layout); return; }
        if (layout is null || layout.kind != DreamFloorKind.Dungeon || layout.arena is not null || layout.dungeon is null)
            throw new InvalidDataException("Unsupported dream floor kind.");
        var key = DreamCodec.Encode(layout);
        if (DreamLayoutValidationCache.Contains(key)) return;
        ValidateCore(layout, layout.generator >= 13 ? MaximumExpandedRooms
            : layout.generator >= 12 ? MaximumRooms : 10);
        DreamLayoutValidationCache.Remember(key);
    }
    private static void ValidateCore(DreamFloorLayout layout, int maximumRooms) {
        // The catalog must match the generator range: 1 for generators up to 5, 2 for 6 to 7 and
        // CatalogVersion from 8 on. Other header rules are: the exit is not the root, anchors and
        // bounds are finite, and from generator 15 the encounter plan is -1, 1, 2 or 3.
        if (layout is null || layout.version != 1 || layout.generator is < 1 or > AuthoredGeneratorVersion
            || (layout.generator <= 5 && layout.catalog != 1)
            || (layout.generator is >= 6 and <= 7 && layout.catalog != 2) || (layout.generator is >= 8 && layout.catalog != CatalogVersion) || layout.floor < 1
            || layout.rooms is null || layout.rooms.Count < (layout.generator >= 12 ? MinimumRooms : 6)
            || layout.rooms.Count > maximumRooms
            || layout.exit < 1 || layout.exit >= layout.rooms.Count
            || layout.caps is null || layout.bounds is null || !layout.bounds.min.Finite || !layout.bounds.max.Finite
            || !layout.spawn.Finite || !layout.next.Finite || !layout.wake.Finite
            || layout.generator >= 15 && (layout.encounterPlan < -1 || layout.encounterPlan == 0 || layout.encounterPlan > 3))
            throw new InvalidDataException("Unsupported dream layout.");
        // Room ids resolve against the layout's own catalog version. Generators 7 and later reject
        // retired rooms.
        var catalog = DreamCatalogData.ForVersion(layout.catalog);
        foreach (var placement in layout.rooms) {
            var room = catalog.Room(placement?.room);
            if (layout.generator >= 7 && !room.generationAllowed) throw new InvalidDataException("Retired room in new dream layout: " + room.id);
        }
        if (layout.catalog >= 2 && !CanStart(Definition(layout.rooms[0].room), layout.generator)) throw new InvalidDataException("Invalid start room role.");
        if (layout.generator == 12 && !Box(layout.rooms[0]).Contains(layout.spawn))
            throw new InvalidDataException("Dream spawn is outside its starting room.");
        // Generator 13 and later store a player spawn in a plain room with a marker id and a yaw
        // in [0, 360). Older layouts must leave all three at their defaults.
        if (layout.generator >= 13) {
            if (layout.spawnRoom < 0 || layout.spawnRoom >= layout.rooms.Count
                || Definition(layout.rooms[layout.spawnRoom].room).kind != DreamRoomKind.Room
                || !DreamPopulationPlanner.Contains(layout, layout.spawnRoom, layout.spawn)
                || !DreamSpawnPointCatalog.Identifier(layout.spawnMarker)
                || !DreamPoint.FiniteValue(layout.spawnYaw) || layout.spawnYaw < 0 || layout.spawnYaw >= 360) {
                throw new InvalidDataException("Invalid saved dream player spawn.");
            }
        } else if (layout.spawnRoom != 0 || layout.spawnMarker is not null || layout.spawnYaw != 0) {
            throw new InvalidDataException("Player marker in a historical dream layout.");
        }
        // Each used port is recorded as room:port. A join adds both ends and a cap adds one. A
        // repeat fails Add, and the final count must equal the total number of ports, so every
        // port is exactly one of joined or capped.
        var connections = new HashSet<string>();
        var links = new List<DreamVolume>();
        for (int i = 0; i < layout.rooms.Count; i++) {
            var p = layout.rooms[i];
            if (p is null || !p.position.Finite || p.turn is < 0 or > 3 || !Definition(p.room).Allows(p.turn) || !InRegion(Box(p)))
                throw new InvalidDataException("Invalid room placement.");
            if (i == 0) { if (p.parent != -1) throw new InvalidDataException("Invalid entrance."); }
            else {
                // A parent index must be lower than the child's, so the rooms form a tree rooted
                // at 0.
                if (p.parent < 0 || p.parent >= i || p.port < 0 || p.port >= Definition(p.room).ports.Length || p.parentPort < 0
                    || p.parentPort >= Definition(layout.rooms[p.parent].room).ports.Length || !connections.Add(p.parent + ":" + p.parentPort) || !connections.Add(i + ":" + p.port))
                    throw new InvalidDataException("Invalid room graph.");
                var parent = layout.rooms[p.parent];
                var parentPort = Definition(parent.room).ports[p.parentPort];
                var childPort = Definition(p.room).ports[p.port];
                // Joined ports must coincide within .02 and face opposite ways. Before generator
                // 3, the child port instead sits 6 units out along the parent port's facing, where
                // the corridor runs. From catalog 2, the generator's port, depth and branch-only
                // rules are checked too.
                var delta = Sub(Port(p, p.port), Port(parent, p.parentPort));
                var outward = Direction(parent.turn + parentPort.outward);
                float axisTolerance = layout.generator < 3 ? 6f : 0f;
                if ((layout.catalog >= 2 && (!parentPort.connectable || !childPort.connectable || Math.Abs(parentPort.width - childPort.width) > .001f
                        || Math.Abs(parentPort.height - childPort.height) > .001f
                        || Depth(layout, i) < Definition(p.room).minimumDepth || Definition(parent.room).branchOnly))
                    || parentPort.type != childPort.type || (p.turn + childPort.outward + 2) % 4 != (parent.turn + parentPort.outward) % 4
                    || Math.Abs(delta.x - outward.x * axisTolerance) > .02
                    || Math.Abs(delta.y) > .02 || Math.Abs(delta.z - outward.z * axisTolerance) > .02)
                    throw new InvalidDataException("Incompatible room connection.");
                // Old corridors may touch only their own two rooms and may not overlap one
                // another.
                if (layout.generator < 3) {
                    var link = Link(layout, i);
                    for (int r = 0; r < layout.rooms.Count; r++) if (r != i && r != p.parent && Box(layout.rooms[r]).Intersects(link, .05f)) throw new InvalidDataException("Adapter intersects a room.");
                    if (links.Any(l => l.Intersects(link, .05f))) throw new InvalidDataException("Intersecting adapters.");
                    links.Add(link);
                }
            }
            for (int r = 0; r < i; r++) if (Box(p).Intersects(Box(layout.rooms[r]), .05f)) throw new InvalidDataException("Intersecting rooms.");
        }
        var caps = new List<DreamVolume>();
        foreach (var c in layout.caps) {
            if (c is null || c.room < 0 || c.room >= layout.rooms.Count || c.port < 0 || c.port >= Definition(layout.rooms[c.room].room).ports.Length || !connections.Add(c.room + ":" + c.port))
                throw new InvalidDataException("Invalid or duplicate cap.");
            // Before generator 8, caps carry no template and take no space. Later caps must name a
            // template, stay in the region and not overlap any room or other cap.
            if (layout.generator < 8) { if (c.template is not null) throw new InvalidDataException("Explicit cap in a historical layout."); continue; }
            if (string.IsNullOrEmpty(c.template)) throw new InvalidDataException("Missing saved endcap template.");
            var box = Box(DreamEndCaps.Placement(layout.rooms[c.room], c.port, layout.catalog, c.template));
            if (!InRegion(box) || layout.rooms.Any(r => Box(r).Intersects(box, .05f)) || caps.Any(b => b.Intersects(box, .05f))) throw new InvalidDataException("Intersecting or out-of-region endcap.");
            caps.Add(box);
        }
        // The exit must be at depth 3 or more, allow exits, and be as deep as the deepest
        // exit-allowed room. Generator 1 needs at least two themes. Later generators need every
        // room to share the root's theme.
        if (connections.Count != layout.rooms.Sum(p => Definition(p.room).ports.Length) || Depth(layout, layout.exit) < 3
            || !Definition(layout.rooms[layout.exit].room).exitAllowed
            || Depth(layout, layout.exit) != Enumerable.Range(0, layout.rooms.Count)
                .Where(i => Definition(layout.rooms[i].room).exitAllowed).Max(i => Depth(layout, i))
            || (layout.generator == 1 ? layout.rooms.Select(p => Definition(p.room).theme).Distinct().Count() < 2
                : layout.rooms.Any(p => Definition(p.room).theme != Definition(layout.rooms[0].room).theme)))
            throw new InvalidDataException("Incomplete, invalid-theme or unreachable floor.");
        // Treats points within .01 per axis as equal.
        static bool Equal(DreamPoint a, DreamPoint b) => Math.Abs(a.x - b.x) < .01 && Math.Abs(a.y - b.y) < .01 && Math.Abs(a.z - b.z) < .01;
        var expected = Bounds(layout);
        // The saved bounds must contain the recomputed bounds and all three anchors. The check
        // below also requires them to match the recomputed values within .01.
        if (!layout.bounds.Contains(expected.min, 0f) || !layout.bounds.Contains(expected.max, 0f) || !InRegion(layout.bounds) || !layout.bounds.Contains(layout.spawn)
            || !layout.bounds.Contains(layout.next) || !layout.bounds.Contains(layout.wake)) throw new InvalidDataException("Invalid floor bounds or anchors.");
        var exitPlacement = layout.rooms[layout.exit];
        var exitPort = Definition(exitPlacement.room).ports[0].point.y;
        // Catalog 1 layouts use a fixed exit offset of 1.2.
        var exitOffset = layout.catalog == 1 ? 1.2f
            : Definition(exitPlacement.room).exitOffset;
        var expectedNext = Add(exitPlacement.position, Rotate(P(0, exitPort + .1f, exitOffset), exitPlacement.turn));
        var expectedWake = Add(exitPlacement.position, Rotate(P(0, exitPort + .1f, -exitOffset), exitPlacement.turn));
        // Before generator 13 the spawn is fixed. Before generator 9, next and wake must sit at
        // the computed exit anchors. Later versions place them by markers, which are checked
        // below.
        if (layout.generator < 13 && !Equal(layout.spawn, P(0, .2f, 0)) || layout.generator < 9 && (!Equal(layout.next, expectedNext) || !Equal(layout.wake, expectedWake))
            || !Equal(layout.bounds.min, expected.min) || !Equal(layout.bounds.max, expected.max)) throw new InvalidDataException("Changed saved floor anchors or bounds.");
        // From generator 9, exits are marker-based. This checks: the marker version, 2 from
        // generator 11 and 1 before; a hash of 64 uppercase hex digits; and valid marker ids. It
        // also checks: sections in range and not reserved from generator 12 on; next and wake on
        // different markers or rooms, inside their sections and Separate; and yaws in [0, 360).
        if (layout.generator >= 9) {
            if (layout.spawnPointVersion != (layout.generator >= 11 ? 2 : 1)
                || layout.spawnPointHash is null || !Regex.IsMatch(layout.spawnPointHash, "^[A-F0-9]{64}$")
                || !DreamSpawnPointCatalog.Identifier(layout.nextMarker) || !DreamSpawnPointCatalog.Identifier(layout.wakeMarker)
                || layout.nextRoom < 0 || layout.nextRoom >= DreamPopulationPlanner.SectionCount(layout) || layout.wakeRoom < 0 || layout.wakeRoom >= DreamPopulationPlanner.SectionCount(layout)
                || ((layout.generator >= 12) && (DreamPopulationPlanner.Reserved(layout, layout.nextRoom, DreamPopulationPlanner.StartRoom(layout))
                    || DreamPopulationPlanner.Reserved(layout, layout.wakeRoom, DreamPopulationPlanner.StartRoom(layout))))
                || (layout.nextRoom == layout.wakeRoom && layout.nextMarker == layout.wakeMarker)
                || !DreamPopulationPlanner.Contains(layout, layout.nextRoom, layout.next)
                || !DreamPopulationPlanner.Contains(layout, layout.wakeRoom, layout.wake)
                || !DreamSpawnPointCatalog.Separate(layout.next, layout.wake)
                || !DreamPoint.FiniteValue(layout.nextYaw) || layout.nextYaw < 0 || layout.nextYaw >= 360
                || !DreamPoint.FiniteValue(layout.wakeYaw) || layout.wakeYaw < 0 || layout.wakeYaw >= 360)
                throw new InvalidDataException("Invalid saved authored exits.");
        }
        else if (layout.spawnPointVersion != 0 || layout.spawnPointHash is not null || layout.nextMarker is not null || layout.wakeMarker is not null
            || layout.nextRoom != 0 || layout.wakeRoom != 0 || layout.nextYaw != 0 || layout.wakeYaw != 0)
            throw new InvalidDataException("Authored markers in historical layout.");
        // Exit prop fields are checked last, after the anchors they refer to have passed.
        DreamExitPropCatalog.ValidateSaved(layout);
    }
}
