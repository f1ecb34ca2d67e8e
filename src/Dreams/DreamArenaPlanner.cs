/*
 * Creates and checks the one arena floor layout, tied to a seed and a floor number. Generate
 * places fixed markers and a walled box, plans the exit prop, builds the terrain, then scatters
 * weighted decorations around random anchors under spacing and slope limits. ValidateStructure
 * checks saved fields against the fixed shape Generate always writes; ValidateGeometry rebuilds
 * the terrain and checks flat platforms and clearance. Validate runs both, and Generate calls it
 * on its own output before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElbeTec.Dreams
{
    internal static class DreamArenaPlanner
    {
        internal const int GeneratorVersion = 1;
        /// <summary>
        /// The playable square is ±54 on x and z, with the floor at -10 and the ceiling at 18. The
        /// corridor is x within ±5, running from spawn to exit.
        /// </summary>
        internal const float HalfExtent = 54f;
        internal const float Bottom = -10f, Top = 18f, CorridorHalfWidth = 5f;

        /// <summary>
        /// The only decoration prefabs a layout may name; Asset rejects any other id, and the
        /// catalog loads exactly these.
        /// </summary>
        internal static readonly DreamArenaAsset[] Assets =
        {
            new DreamArenaAsset("Birch1", 4.2f, true, 0.65f, 4), new DreamArenaAsset("FirTree", 3f, true, 1f, 1),
            new DreamArenaAsset("rock4_forest", 5f, true, 0.22f, 2), new DreamArenaAsset("rock4_coast", 5f, true, 0.22f, 2),
            new DreamArenaAsset("Bush01", 2f, false, 1f, 5)
        };

        internal static DreamArenaAsset Asset(string id)
        {
            return Assets.SingleOrDefault(a => a.id == id) ?? throw new InvalidDataException("Unapproved arena decoration: " + id);
        }
        private static DreamPoint P(float x, float y, float z) { return DreamFloorPlanner.P(x, y, z); }

        /// <summary>
        /// Four walls 2 units thick just outside ±54, running from Bottom to Top, plus a lid from
        /// 18 to 20; validation expects this order.
        /// </summary>
        internal static DreamVolume[] Perimeter()
        {
            return new[] {
                new DreamVolume { min = P(-56, Bottom, -56), max = P(-HalfExtent, Top, 56) }, new DreamVolume { min = P(HalfExtent, Bottom, -56), max = P(56, Top, 56) },
                new DreamVolume { min = P(-56, Bottom, -56), max = P(56, Top, -HalfExtent) }, new DreamVolume { min = P(-56, Bottom, HalfExtent), max = P(56, Top, 56) },
                new DreamVolume { min = P(-56, Top, -56), max = P(56, 20, 56) }
            };
        }

        /// <summary>
        /// Marker positions and anchor offsets are fixed. Only the decoration scatter depends on
        /// seed and floor, through the DreamRandom below.
        /// </summary>
        internal static DreamFloorLayout Generate(int seed, int floor)
        {
            var arena = new DreamArenaLayout { perimeter = Perimeter() };
            void AddMarker(DreamArenaMarkerKind kind, float x, float z, float radius, float blend)
            { arena.markers.Add(new DreamArenaMarker { kind = kind, position = P(x, 0, z), radius = radius, blend = blend }); }
            // The spawn and exit markers sit at z -43 and 43 on the centre line; the centre and
            // boss markers share a radius-16 circle at the origin.
            AddMarker(DreamArenaMarkerKind.PlayerSpawn, 0, -43, 5, 9);
            AddMarker(DreamArenaMarkerKind.ArenaCenter, 0, 0, 16, 10);
            AddMarker(DreamArenaMarkerKind.BossSpawn, 0, 0, 16, 10);
            AddMarker(DreamArenaMarkerKind.Exit, 0, 43, 6, 9);
            AddMarker(DreamArenaMarkerKind.Wake, 3, 43, 3, 8);
            // The version is GeneratorVersion + 1, and ValidateStructure demands exactly that.
            // Spawn, next and wake sit .2, .1 and .1 above their markers.
            var layout = new DreamFloorLayout {
                version = GeneratorVersion + 1, kind = DreamFloorKind.Arena, arena = arena, dungeon = null, seed = seed, floor = floor,
                bounds = new DreamVolume { min = P(-HalfExtent, Bottom, -HalfExtent), max = P(HalfExtent, Top, HalfExtent) },
                spawn = P(0, .2f, -43), next = P(0, .1f, 43), wake = P(3, .1f, 43)
            };
            DreamExitPropCatalog.Current.Plan(layout, null);
            // The terrain is built after the markers are added, since ValidateGeometry requires it
            // to be flat inside each marker.
            var terrain = DreamArenaTerrain.Build(layout);
            var random = new DreamRandom((uint)seed ^ ((ulong)(uint)floor << 32) ^ 12118409530774481329ul);
            // Twelve cluster centres are spread over about ±47 on x and z. Decorations gather
            // around them.
            var anchors = Enumerable.Range(0, 12).Select(_ => P(random.Next(1000000) / 1000000f * 94 - 47, 0, random.Next(1000000) / 1000000f * 94 - 47)).ToArray();
            int total = Assets.Sum(asset => asset.weight);
            for (int attempt = 0; attempt < 2200 && arena.decorations.Count < 120; attempt++)
            {
                int roll = random.Next(total);
                DreamArenaAsset asset = Assets[0];
                // Weighted pick over a total of 14: a roll of 5 drops to 1 after Birch1 (4), to 0
                // after FirTree (1) and to -2 after rock4_forest, so rock4_forest is chosen.
                foreach (var candidate in Assets) { roll -= candidate.weight; if (roll < 0) { asset = candidate; break; } }
                var anchor = anchors[random.Next(anchors.Length)];
                // The sum of two fractions minus 1 gives an offset of up to ±19 per axis, bunched
                // toward the anchor.
                DreamPoint point = P(anchor.x + ((random.Next(1000000) / 1000000f + random.Next(1000000) / 1000000f) - 1) * 19, 0,
                    anchor.z + ((random.Next(1000000) / 1000000f + random.Next(1000000) / 1000000f) - 1) * 19);
                // The scale range .65 to 1 matches the validator's range, and the clearance radius
                // shrinks with it.
                float scale = .65f + random.Next(1000000) / 1000000f * .35f, radius = asset.radius * scale;
                // A rejected try is simply skipped. Up to 2200 tries may leave fewer than 120
                // decorations, and that is accepted.
                if (!PlacementAllowed(arena, point, radius) || terrain.Gradient(point.x, point.z) > 0.30f ||
                    arena.decorations.Any(d => Distance(point, d.position) < radius + Asset(d.prefab).radius * d.scale + 1)) continue;
                // Each decoration is set .05 below the terrain; ValidateGeometry checks for this
                // exact offset.
                point.y = terrain.Height(point.x, point.z) - 0.05f;
                arena.decorations.Add(new DreamArenaDecoration {
                    prefab = asset.id, position = point, yaw = random.Next(1000000) / 1000000f * 360,
                    scale = scale
                });
            }
            Validate(layout, terrain);
            return layout;
        }
        /// <summary>
        /// Horizontal distance only; y is ignored.
        /// </summary>
        internal static float Distance(DreamPoint a, DreamPoint b) { return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z)); }
        internal static bool PlacementAllowed(DreamArenaLayout arena, DreamPoint point, float radius)
        {
            // Example: Birch1 at scale 1 (r 4.2) needs 9.2 < |x| < 48.8, |z| < 48.8 and a gap of
            // more than 6.2 plus the radius from every marker centre.
            return Math.Abs(point.x) + radius < HalfExtent - 1 && Math.Abs(point.z) + radius < HalfExtent - 1 &&
                Math.Abs(point.x) > CorridorHalfWidth + radius && arena.markers.All(m => Distance(m.position, point) > m.radius + radius + 2);
        }
        /// <summary>
        /// Equal within .001 per axis, so values that went through a save still compare as equal.
        /// </summary>
        internal static bool Equal(DreamPoint a, DreamPoint b) { return Math.Abs(a.x-b.x)<0.001f && Math.Abs(a.y-b.y)<0.001f && Math.Abs(a.z-b.z)<0.001f; }
        internal static void Validate(DreamFloorLayout layout) { Validate(layout, null); }
        private static void Validate(DreamFloorLayout layout, DreamArenaTerrain terrain) { ValidateStructure(layout); ValidateGeometry(layout, terrain); }
        /// <summary>
        /// Checks only stored fields, without building the terrain. Every dungeon field must be
        /// zero or null, and each arena setting must equal what Generate writes.
        /// </summary>
        internal static void ValidateStructure(DreamFloorLayout layout)
        {
            using (DreamPersistenceMetrics.Measure(DreamPersistenceStage.Structure))
            {
            var arena = layout?.arena;
            if (layout == null || layout.version != GeneratorVersion + 1 || layout.kind != DreamFloorKind.Arena || layout.floor < 1 || arena == null ||
                arena.generator != GeneratorVersion || arena.preset != "misty-meadow" || layout.dungeon != null || layout.generator != 0 ||
                layout.catalog != 0 || layout.rooms != null || layout.caps != null || layout.exit != 0 ||
                layout.rejected != 0 || layout.attempt != 0 || layout.spawnPointVersion != 0 || layout.spawnPointHash != null ||
                layout.nextMarker != null || layout.wakeMarker != null || (layout.exitPropVersion != 0 && layout.exitPropVersion != DreamExitPropCatalog.CandlePresentationVersion) ||
                layout.nextRoom != 0 || layout.wakeRoom != 0 || layout.nextYaw != 0 ||
                layout.wakeYaw != 0 || layout.spawnRoom != 0 || layout.spawnMarker != null || layout.spawnYaw != 0 ||
                arena.width != 120 || arena.length != 120 || arena.cell != 2 || arena.amplitude != 1.6f || arena.wavelength != 36 ||
                arena.octaves != 3 || arena.maxGradient != 0.55f || arena.markers == null || arena.markers.Count != 5 || arena.decorations == null ||
                arena.decorations.Count > 120 || arena.perimeter == null || arena.perimeter.Length != 5 || layout.bounds == null ||
                !Equal(layout.bounds.min, P(-HalfExtent, Bottom, -HalfExtent)) || !Equal(layout.bounds.max, P(HalfExtent, Top, HalfExtent)))
                throw new InvalidDataException("Unsupported or damaged arena layout.");
            DreamExitPropCatalog.ValidateSaved(layout);
            var kinds = new HashSet<DreamArenaMarkerKind>();
            foreach (var marker in arena.markers)
            {
                // Each kind may appear once. Markers must sit at y 0 within ±43, with radius 3 to
                // 16 and blend 8 to 10.
                if (marker == null || !Enum.IsDefined(typeof(DreamArenaMarkerKind), marker.kind) || !kinds.Add(marker.kind) || !marker.position.Finite ||
                    marker.position.y != 0 || Math.Abs(marker.position.x) > 43 || Math.Abs(marker.position.z) > 43 || !DreamPoint.FiniteValue(marker.radius) ||
                    !DreamPoint.FiniteValue(marker.blend) || marker.radius < 3 || marker.radius > 16 || marker.blend < 8 || marker.blend > 10)
                    throw new InvalidDataException("Invalid arena marker.");
            }
            var center = arena.Marker(DreamArenaMarkerKind.ArenaCenter);
            var boss = arena.Marker(DreamArenaMarkerKind.BossSpawn);
            // Spawn, next and wake must equal their markers plus the lift Generate adds; spawn and
            // exit must also stay near the centre line at the two far ends.
            if (!Equal(center.position, P(0, 0, 0)) || center.radius != 16 || !Equal(boss.position, center.position) || boss.radius != 16 ||
                !Equal(layout.spawn, DreamFloorPlanner.Add(arena.Marker(DreamArenaMarkerKind.PlayerSpawn).position, P(0, .2f, 0))) ||
                !Equal(layout.next, DreamFloorPlanner.Add(arena.Marker(DreamArenaMarkerKind.Exit).position, P(0, .1f, 0))) ||
                !Equal(layout.wake, DreamFloorPlanner.Add(arena.Marker(DreamArenaMarkerKind.Wake).position, P(0, .1f, 0))) ||
                layout.spawn.z > -38 || layout.next.z < 38 || Math.Abs(layout.spawn.x) > 1 || Math.Abs(layout.next.x) > 1) throw new InvalidDataException("Changed arena anchors.");
            // Compared entry by entry with a fresh Perimeter(), so a missing or moved wall fails.
            var expectedPerimeter = Perimeter();
            for (int i = 0; i < expectedPerimeter.Length; i++)
                if (arena.perimeter[i] == null || !Equal(arena.perimeter[i].min, expectedPerimeter[i].min) || !Equal(arena.perimeter[i].max, expectedPerimeter[i].max))
                    throw new InvalidDataException("Open arena perimeter.");
            var atmosphere = arena.atmosphere; var standard = new DreamArenaAtmosphere();
            if (atmosphere == null || atmosphere.id != standard.id || !Equal(atmosphere.sky, standard.sky) ||
                !Equal(atmosphere.fog, standard.fog) || !Equal(atmosphere.ambient, standard.ambient) ||
                atmosphere.fogDensity != standard.fogDensity || atmosphere.edgeDensity != standard.edgeDensity ||
                atmosphere.lightIntensity != standard.lightIntensity) throw new InvalidDataException("Invalid arena atmosphere.");
            foreach (var item in arena.decorations)
            {
                if (item == null || !item.position.Finite || !DreamPoint.FiniteValue(item.scale) ||
                    item.scale < .65f || item.scale > 1 || !DreamPoint.FiniteValue(item.yaw) || item.yaw < 0 || item.yaw >= 360) throw new InvalidDataException("Invalid arena decoration.");
                // Called only for its exception on an unapproved prefab id.
                Asset(item.prefab);
            }
            }
        }
        /// <summary>
        /// Expects a layout that already passed ValidateStructure, as Validate arranges. When no
        /// terrain is given, one is built from the layout, which costs more.
        /// </summary>
        internal static void ValidateGeometry(DreamFloorLayout layout, DreamArenaTerrain terrain = null)
        {
            DreamPersistenceMetrics.FullChecks++;
            using (DreamPersistenceMetrics.Measure(DreamPersistenceStage.Full))
            {
            var arena = layout.arena;
            terrain = terrain ?? DreamArenaTerrain.Build(layout);
            terrain.Validate(arena.maxGradient);
            // Samples each marker disc on a grid 2 units apart; the terrain there must lie within
            // .01 of the marker's height of 0.
            foreach (var marker in arena.markers)
                for (int dx=-(int)marker.radius; dx<=marker.radius; dx+=2)
                    for (int dz=-(int)marker.radius; dz<=marker.radius; dz+=2)
                        if (dx*dx+dz*dz<=marker.radius*marker.radius && Math.Abs(terrain.Height(marker.position.x+dx,marker.position.z+dz)-marker.position.y)>.01f)
                            throw new InvalidDataException("Unsafe arena platform.");
            for (int index=0;index<arena.decorations.Count;index++)
            {
                var item=arena.decorations[index];
                // These field checks use the same ranges as ValidateStructure.
                if (item==null || !item.position.Finite || !DreamPoint.FiniteValue(item.scale) || item.scale<.65f || item.scale>1 ||
                    !DreamPoint.FiniteValue(item.yaw) || item.yaw<0 || item.yaw>=360) throw new InvalidDataException("Invalid arena decoration.");
                float itemRadius=Asset(item.prefab).radius*item.scale;
                // Every saved decoration must meet the same placement, slope (.30) and .05 burial
                // rules Generate used.
                if(!PlacementAllowed(arena,item.position,itemRadius) || terrain.Gradient(item.position.x,item.position.z)>.30f ||
                    Math.Abs(item.position.y-terrain.Height(item.position.x,item.position.z)+.05f)>.001f)
                    throw new InvalidDataException("Blocked arena clearance.");
                // Each decoration is checked against every earlier one, so each pair is tested
                // once, with the spacing Generate required.
                for(int other=0;other<index;other++)
                    if(Distance(item.position,arena.decorations[other].position)<itemRadius+Asset(arena.decorations[other].prefab).radius*arena.decorations[other].scale+1)
                        throw new InvalidDataException("Overlapping arena decorations.");
            }
            }
        }
    }
}
