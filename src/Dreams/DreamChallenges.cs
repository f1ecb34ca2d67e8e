/*
 * Builds the enemies and wave ledger for an arena floor from a JSON catalog of wave tables and
 * boss entries, then runs that ledger during play. The catalog is loaded and validated once, on
 * first access. Generate picks the boss entry or the single wave table that covers the floor, and
 * lists every enemy with its 1-based wave. DreamChallenge.Start places the next wave around the
 * player, and OnDeath marks a wave cleared once all its enemies are dead. The static Validate
 * rechecks a saved checkpoint against the same rules, including at most 12 enemies per wave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;

namespace ElbeTec.Dreams
{
    [DataContract] internal sealed class DreamWaveDefinition
    { [DataMember(IsRequired = true)] public string prefab; [DataMember(IsRequired = true)] public int count; }
    [DataContract] internal sealed class DreamWaveTable
    {
        [DataMember(IsRequired = true)] public int firstFloor;
        [DataMember(IsRequired = true)] public int lastFloor;
        /// <summary>
        /// Extra enemies added for each full ten floors past the growth start. Validate limits it
        /// to 0 through 3.
        /// </summary>
        [DataMember(IsRequired = true)] public int growthPerTenFloors;
        /// <summary>
        /// Floor that growth is counted from. 0 means firstFloor is used, and the value may not
        /// exceed firstFloor.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public int growthFirstFloor;
        [DataMember(EmitDefaultValue = false)] public int? fragments;
        /// <summary>
        /// The outer list holds the waves in order and each inner list holds one wave's groups.
        /// Only a wave's first group receives the growth extra.
        /// </summary>
        [DataMember(IsRequired = true)] public List<List<DreamWaveDefinition>> waves;
    }
    [DataContract] internal sealed class DreamBossDefinition
    {
        [DataMember(IsRequired = true)] public int floor;
        [DataMember(IsRequired = true)] public string prefab;
        [DataMember(IsRequired = true)] public int? fragments;
    }
    [DataContract] internal sealed class DreamChallengeCatalog
    {
        [DataMember(IsRequired = true)] public int version;
        [DataMember(IsRequired = true)] public List<DreamWaveTable> arenas;
        [DataMember(IsRequired = true)] public List<DreamBossDefinition> bosses;
        /// <summary>
        /// Lazy builds the catalog on first use from challenges.json or the embedded resource and
        /// validates it. In the default mode, a validation exception is cached and rethrown on
        /// later access.
        /// </summary>
        static readonly Lazy<DreamChallengeCatalog> current = new(() =>
            DreamConfiguration.Read<DreamChallengeCatalog>("challenges.json",
                "UtilitySorcery.Dreams.Challenges", c => c.Validate()));
        internal static DreamChallengeCatalog Current => current.Value;

        internal void Validate()
        {
            // Boss floors must be positive multiples of 10, matching DreamProgression.Boss. They
            // must also be unique so that Generate's SingleOrDefault finds at most one entry. A
            // null fragments value passes, because lifted comparisons with null are false.
            if (version < 1 || arenas == null || arenas.Count == 0 ||
                bosses == null || bosses.Count == 0 ||
                bosses.Any(b => b == null || b.floor < 10 || b.floor % 10 != 0 ||
                    !DreamSpawnPointCatalog.Identifier(b.prefab) ||
                    b.fragments < 0 || b.fragments > 1000) ||
                bosses.Select(b => b.floor).Distinct().Count() != bosses.Count)
                throw new InvalidDataException("Invalid dream boss configuration.");
            foreach (var arena in arenas)
            {
                if (arena == null || arena.firstFloor < 1 ||
                    (arena.lastFloor != 0 && arena.lastFloor < arena.firstFloor) ||
                    arena.growthFirstFloor < 0 || arena.growthFirstFloor > arena.firstFloor ||
                    arena.fragments < 0 || arena.fragments > 1000 ||
                    arena.growthPerTenFloors < 0 || arena.growthPerTenFloors > 3 ||
                    arena.waves == null || arena.waves.Count < 1 || arena.waves.Count > 12 ||
                    arena.waves.Any(w => w == null || w.Count == 0 ||
                    w.Any(e => e == null || !DreamSpawnPointCatalog.Identifier(e.prefab) ||
                        e.count < 1 || e.count > 12) || w.Sum(e => e.count) > 12))
                    throw new InvalidDataException("Invalid dream wave configuration.");
            }
            // Two ranges overlap when each starts no later than the other ends, with lastFloor 0
            // read as unbounded. For example, 5–15 and 10–open overlap because 5 <= int.MaxValue
            // and 10 <= 15. A shared floor would make Generate's SingleOrDefault throw.
            for (var i = 0; i < arenas.Count; i++) for (var j = i + 1; j < arenas.Count; j++)
                if (arenas[i].firstFloor <= (arenas[j].lastFloor == 0 ? int.MaxValue : arenas[j].lastFloor) &&
                    arenas[j].firstFloor <= (arenas[i].lastFloor == 0 ? int.MaxValue : arenas[i].lastFloor))
                    throw new InvalidDataException("Overlapping dream wave tables.");
        }

        internal DreamFloorContent Generate(DreamFloorLayout layout)
        {
            var content = new DreamFloorContent { placed = true,
                challenge = new DreamChallenge { boss = DreamProgression.Boss(layout.floor) },
                enemies = new List<DreamEnemy>() };
            // A boss floor gets exactly one wave holding one enemy, which is the shape
            // DreamChallenge.Validate requires when boss is set.
            if (content.challenge.boss)
            {
                var boss = bosses.SingleOrDefault(b => b.floor == layout.floor) ??
                    throw new InvalidDataException("No dream boss configured for floor " + layout.floor + ".");
                content.challenge.bossPrefab = boss.prefab;
                content.challenge.bossFragments = boss.fragments;
                content.enemies.Add(new DreamEnemy { id = "boss-1", prefab = boss.prefab, wave = 1 });
                content.challenge.waves.Add(false);
                return content;
            }
            var table = arenas.SingleOrDefault(t => t.firstFloor <= layout.floor &&
                (t.lastFloor == 0 || layout.floor <= t.lastFloor)) ??
                throw new InvalidDataException("No dream waves configured for floor " + layout.floor + ".");
            content.challenge.waveFragments = table.fragments;
            for (var wave = 0; wave < table.waves.Count; wave++)
            {
                content.challenge.waves.Add(false);
                // Growth is the number of whole ten-floor steps since the growth start, times
                // growthPerTenFloors. For example, firstFloor 5, growthFirstFloor 0 and
                // growthPerTenFloors 2 on floor 25 give (20 / 10) * 2 = 4. A matching floor is
                // never below the start, so the result is not negative.
                var extra = ((layout.floor - (table.growthFirstFloor == 0
                    ? table.firstFloor : table.growthFirstFloor)) / 10) * table.growthPerTenFloors;
                // Only the first group gets the extra, capped so the wave stays at 12. A wave
                // already summing 9 takes min(4, 3) = 3 more. Ids count across all waves: enemy-0,
                // enemy-1, and so on.
                foreach (var definition in table.waves[wave])
                    for (var n = 0; n < definition.count +
                        (definition == table.waves[wave][0]
                            ? Math.Min(extra, 12 - table.waves[wave].Sum(e => e.count)) : 0); n++)
                        content.enemies.Add(new DreamEnemy
                        { id = "enemy-" + content.enemies.Count, prefab = definition.prefab, wave = wave + 1 });
                if (content.enemies.Count(e => e.wave == wave + 1) > 12)
                    throw new InvalidDataException("Dream wave exceeds safe spawn capacity (12).");
            }
            return content;
        }
    }
    /// <summary>
    /// Wave ledger for one floor. activeWave counts started waves (0 before the first), and
    /// waves[i] becomes true once wave i + 1 is cleared. completed becomes true when the last wave
    /// is cleared.
    /// </summary>
    [DataContract] internal sealed class DreamChallenge
    {
        [DataMember] public bool boss; [DataMember] public bool completed;
        [DataMember] public int activeWave;
        [DataMember] public List<bool> waves = new();
        [DataMember] public string bossPrefab; [DataMember] public int? bossFragments;
        [DataMember(EmitDefaultValue = false)] public int? waveFragments;
        /// <summary>
        /// Allows a start only before any wave has run or after the latest started wave is cleared.
        /// The content argument is not read.
        /// </summary>
        internal bool CanStart(DreamFloorContent content) => !completed && (activeWave == 0 || waves[activeWave - 1]);
        internal void OnDeath(DreamFloorContent content)
        {
            // Returns while any enemy of the active wave is still alive, so each enemy's dead flag
            // must already be set when this runs.
            if (activeWave == 0 || content.enemies.Any(e => e.wave == activeWave && !e.dead)) return;
            waves[activeWave - 1] = true;
            completed = activeWave == waves.Count;
        }
        /// <summary>
        /// Places the next wave on distinct random points and advances activeWave. It returns false
        /// without changing anything when the wave cannot start or too few points qualify.
        /// </summary>
        internal bool Start(DreamRun run, DreamPoint player)
        {
            if (!CanStart(run.content)) return false;
            var group = run.content.enemies.Where(e => e.wave == activeWave + 1).ToArray();
            var points = new List<DreamPoint>();
            // The grid runs from -12 to 12 in steps of 4 on both axes, giving 49 points. Points
            // are kept within radius 8 for a boss or 14 otherwise, and at least 12 or 8 units from
            // the player.
            for (var x = -12; x <= 12; x += 4)
                for (var z = -12; z <= 12; z += 4)
                {
                    var point = DreamFloorPlanner.P(x, .2f, z);
                    if (x * x + z * z <= (boss ? 64 : 196) &&
                        DreamArenaPlanner.Distance(point, player) >= (boss ? 12 : 8)) points.Add(point);
                }
            if (boss)
            {
                var origin = DreamFloorPlanner.Add(run.layout.arena.Marker(DreamArenaMarkerKind.BossSpawn).position,
                    DreamFloorPlanner.P(0, .2f, 0));
                if (DreamArenaPlanner.Distance(origin, player) >= 12) points = new() { origin };
            }
            if (points.Count < group.Length) return false;
            // The run seed fills the low 32 bits and the wave number the high 32 bits, so a wave
            // always draws the same placement. Seed 5 and wave 2 give 0x0000000200000005.
            var random = new DreamRandom((uint)run.seed ^ ((ulong)(uint)(activeWave + 1) << 32));
            foreach (var enemy in group)
            {
                var selected = random.Next(points.Count);
                enemy.position = points[selected]; points.RemoveAt(selected);
                enemy.yaw = random.Next(360); enemy.spawned = true;
            }
            activeWave++;
            return true;
        }
        internal static void Validate(DreamFloorContent content, DreamFloorLayout layout)
        {
            var c = content.challenge;
            // The limit of 144 is 12 waves of 12 enemies. Operation ids must be unique Guids in
            // the 32-digit N format, their count must equal sequence, and lastOperation must name
            // the last id, or be null at sequence 0.
            if (c == null || content.version != 1 || !content.placed ||
                content.finds == null || content.finds.Count != 0 ||
                content.encounter != null ||
                c.boss != DreamProgression.Boss(layout.floor) ||
                c.waves == null || c.waves.Count < 1 || c.waves.Count > 12 ||
                c.activeWave < 0 || c.activeWave > c.waves.Count ||
                content.enemies == null || content.enemies.Count > 144 ||
                content.operations == null ||
                content.operations.Count > DreamFloorContent.OperationLimit(content) ||
                content.sequence != content.operations.Count ||
                content.operations.Distinct().Count() != content.operations.Count ||
                content.operations.Any(id => !Guid.TryParseExact(id, "N", out _)) ||
                (content.sequence == 0
                    ? content.lastOperation != null
                    : content.lastOperation != content.operations.Last()) ||
                c.completed != (c.activeWave == c.waves.Count && c.waves.Last()) ||
                (c.boss && (c.waves.Count != 1 || content.enemies.Count != 1 ||
                    c.bossPrefab != content.enemies[0].prefab ||
                    c.bossFragments < 0 || c.bossFragments > 1000)) ||
                (c.waveFragments < 0 || c.waveFragments > 1000) ||
                (c.boss && c.waveFragments != null) ||
                content.enemies.Select(e => e?.id).Distinct().Count() != content.enemies.Count)
                throw new InvalidDataException("Invalid dream challenge checkpoint.");
            // Each wave needs 1 to 12 enemies. Its flag must be true exactly when the wave has
            // started and all its enemies are dead.
            for (var wave = 1; wave <= c.waves.Count; wave++)
            {
                var group = content.enemies.Where(e => e != null && e.wave == wave).ToArray();
                if (group.Length < 1 || group.Length > 12 ||
                    c.waves[wave - 1] != (wave <= c.activeWave && group.All(e => e.dead)))
                    throw new InvalidDataException("Invalid dream wave completion ledger.");
            }
            // An enemy counts as spawned exactly when its wave has started, and it may be dead
            // only if spawned. It must lie inside the layout bounds, with yaw in [0, 360).
            foreach (var e in content.enemies)
                if (e == null || !DreamSpawnPointCatalog.Identifier(e.id) ||
                    !DreamSpawnPointCatalog.Identifier(e.prefab) || e.wave < 1 || e.wave > c.waves.Count ||
                    e.spawned != (e.wave <= c.activeWave) || (e.dead && !e.spawned) ||
                    !e.position.Finite || !layout.bounds.Contains(e.position) || !DreamPoint.FiniteValue(e.yaw) ||
                    e.yaw < 0 || e.yaw >= 360)
                    throw new InvalidDataException("Invalid dream challenge enemy.");
            DreamFragments.Validate(content, layout);
            DreamEnemyLoot.Validate(content, layout);
        }
    }
}
