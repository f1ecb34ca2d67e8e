/*
 * Loads a weighted enemy table from an embedded JSON resource, validates it, and places enemies on
 * a dream floor. Placement uses two deterministic random streams seeded from the layout and the
 * table version. Populate picks a scheme by layout.generator: below 13 it works per room, 13 to 15
 * it rolls per marker and then tops up, and 16 or higher places a minimum and then rolls the rest.
 * ValidateSaved re-checks stored enemies against the same rules. DreamEnemyLedger records a kill
 * with its fragment, loot and challenge rewards, and DreamEnemyLoot rolls and validates the
 * per-enemy loot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Linq;
using UnityEngine;

namespace ElbeTec.Dreams;

[DataContract]
internal sealed class DreamEnemyCatalog
{
    /// <summary>
    /// Species picks use their own stream, so the number of species draws never shifts the
    /// placement rolls drawn from the other stream.
    /// </summary>
    private const ulong SpeciesStream = 0x1D8E4E27C47D124FUL;
    private const ulong PlacementStream = DreamSpawnPointCatalog.EnemyStream;
    /// <summary>
    /// Built once on the first read of Current; a missing resource throws InvalidDataException,
    /// which Lazy caches and rethrows on later reads.
    /// </summary>
    private static readonly Lazy<DreamEnemyCatalog> current = new(() =>
    {
        using Stream stream = typeof(DreamEnemyCatalog).Assembly.GetManifestResourceStream("UtilitySorcery.Dreams.Enemies") ?? throw new InvalidDataException("Dream enemy catalog missing.");
        using var reader = new StreamReader(stream);
        return Load(reader.ReadToEnd());
    });
    [DataMember(IsRequired = true)]public int version;
    [DataMember(IsRequired = true)]public int secondEnemyFirstFloor;
    [DataMember(IsRequired = true)]public double[] roomChance;
    [DataMember(IsRequired = true)]public double secondEnemyChance;
    [DataMember(IsRequired = true)]public double secondEnemyGrowth;
    [DataMember(IsRequired = true)]public double secondEnemyMaximumChance;
    [DataMember(IsRequired = true)]public List<DreamEnemyEntry> entries;
    internal static DreamEnemyCatalog Current => current.Value;
    internal static DreamEnemyCatalog Load(string json)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
        var catalog = (DreamEnemyCatalog)new DataContractJsonSerializer(typeof(DreamEnemyCatalog)).ReadObject(stream);
        // Sorting by ordinal id after validation makes the weighted picks depend only on ids and
        // weights, not on the order of entries in the JSON.
        catalog.Validate();catalog.entries = catalog.entries.OrderBy(e => e.id, StringComparer.Ordinal).ToList();
        return catalog;
    }
    /// <summary>
    /// Accepts the closed range 0 to 1.
    /// </summary>
    internal static bool Probability(double n) => !double.IsNaN(n) && n >= 0d && n <= 1d;
    internal void Validate()
    {
        // A lastFloor of 0 means no upper floor bound. Ids must be unique, and the base
        // second-enemy chance may not exceed its cap.
        if(version < 1 || version > 1000000 || secondEnemyFirstFloor < 1 || roomChance == null || roomChance.Length < 1 || roomChance.Length > 1000 || roomChance.Any(n => !Probability(n)) || !Probability(secondEnemyChance) || !Probability(secondEnemyGrowth) || !Probability(secondEnemyMaximumChance) || secondEnemyChance > secondEnemyMaximumChance || entries == null || entries.Count < 1 || entries.Count > 128 || entries.Any(e => e == null || !DreamSpawnPointCatalog.Identifier(e.id) || !DreamSpawnPointCatalog.Identifier(e.prefab) || e.weight < 1 || e.weight > 10000 || e.firstFloor < 1 || e.lastFloor != 0 && e.lastFloor < e.firstFloor) || entries.Select(e => e.id).Distinct().Count() != entries.Count)
        {
            throw new InvalidDataException("Invalid dream enemy catalog.");
        }
    }
    /// <summary>
    /// Floors are clamped into the table, so floor 0 uses the first entry and floors past the end
    /// reuse the last. With three entries, floor 5 reads index 2.
    /// </summary>
    internal double RoomChance(int floor) => roomChance[Math.Min(Math.Max(1, floor), roomChance.Length) - 1];
    /// <summary>
    /// Past the table, the chance of no enemy shrinks by 0.95 per extra floor. For example, a last
    /// entry of 0.6 with three entries gives floor 5 a chance of 1 - 0.4*0.9025 = 0.639.
    /// </summary>
    internal double MarkerChance(int floor) => floor > roomChance.Length ? 1d - (1d - roomChance[roomChance.Length - 1]) * Math.Pow(0.95d, floor - roomChance.Length) : RoomChance(floor);
    /// <summary>
    /// Grows linearly from secondEnemyFirstFloor and is capped. With first floor 4, chance 0.2,
    /// growth 0.05 and cap 0.5, floor 7 gives 0.2+3*0.05 = 0.35.
    /// </summary>
    internal double SecondChance(int floor) => floor < secondEnemyFirstFloor ? 0d : Math.Min(secondEnemyMaximumChance, secondEnemyChance + (floor - secondEnemyFirstFloor) * secondEnemyGrowth);
    internal void Populate(DreamFloorLayout layout, DreamSpawnPointCatalog markers, DreamFloorContent content)
    {
        if(layout.generator >= 13) { PopulateMarkers(layout, markers, content); return; }
        content.enemyTableVersion = version;content.enemies = new List<DreamEnemy>();
        DreamRandom random=markers.Random(layout, PlacementStream, version), species=markers.Random(layout, SpeciesStream, version);
        DreamEnemyEntry[] allowed=entries.Where(e => e.firstFloor <= layout.floor && (e.lastFloor == 0 || e.lastFloor >= layout.floor)).OrderBy(e => e.id, StringComparer.Ordinal).ToArray();
        if(allowed.Length == 0) return;
        // Positions already taken by finds and by the next and wake points are never used for
        // enemies.
        HashSet<DreamPoint> used=new(content.finds.Select(f=>f.position)){layout.next,layout.wake};
        // Room 0 and the encounter room are skipped. Rooms run in ascending order so the random
        // draws are consumed in a fixed sequence.
        foreach(var room in markers.Points(layout, DreamMarkerType.Enemy).Where(p=>p.room!=0&&(content.encounter==null||p.room!=content.encounter.room)).GroupBy(p=>p.room).OrderBy(g=>g.Key))
        {
            // Duplicate markers at one position collapse to the first one.
            var points=room.Where(p=>!used.Contains(p.position)).GroupBy(p=>p.position).Select(g=>g.First()).ToList();
            // The room roll is drawn only when free points exist. With a chance of 0.25, draws 0
            // to 2499 place an enemy.
            if(points.Count==0||random.Next(10000)>=RoomChance(layout.floor)*10000d) continue;
            // Because of short-circuiting, the second-enemy roll consumes a draw only when the
            // floor and point count allow it, so at most two enemies go in a room.
            int count=1+(layout.floor>=secondEnemyFirstFloor&&points.Count>1&&random.Next(10000)<SecondChance(layout.floor)*10000d?1:0);
            for(int i=0;i<count;i++)
            {
                var point=points[random.Next(points.Count)];points.Remove(point);used.Add(point.position);
                // A weighted pick. For weights 3 and 5, pick 4 becomes 1 after the first entry and
                // -4 after the second, so the second entry wins.
                int pick=species.Next(allowed.Sum(e=>e.weight));DreamEnemyEntry entry=allowed[0];
                foreach(var a in allowed){pick-=a.weight;if(pick<0){entry=a;break;}}
                // Ids follow placement order: enemy-0, enemy-1 and so on.
                content.enemies.Add(new DreamEnemy{id="enemy-"+content.enemies.Count,room=point.room,marker=point.id,prefab=entry.prefab,position=point.position,yaw=point.yaw});
            }
        }
    }
    private void PopulateMarkers(DreamFloorLayout layout, DreamSpawnPointCatalog markers, DreamFloorContent content)
    {
        content.enemyTableVersion = version;content.enemies=new();
        DreamRandom random=markers.Random(layout,PlacementStream,version),species=markers.Random(layout,SpeciesStream,version);
        var allowed=entries.Where(e=>e.firstFloor<=layout.floor&&(e.lastFloor==0||e.lastFloor>=layout.floor)).OrderBy(e=>e.id,StringComparer.Ordinal).ToArray();
        var used=new HashSet<DreamPoint>(content.finds.Select(f=>f.position));
        // The value -1 stands for no encounter room.
        var points=DreamPopulationPlanner.EnemyPoints(layout,markers,content.encounter?.room??-1).Where(p=>!used.Contains(p.position)).ToList();
        int minimum=DreamPopulationPlanner.Minimum(layout);
        // Throws when no entry suits the floor or there are fewer free points than the required
        // minimum.
        if(allowed.Length==0||points.Count<minimum)throw new InvalidOperationException("Insufficient authored enemy capacity for dream floor "+layout.floor+".");
        var leftovers=new List<DreamMarkerPlacement>();
        if(layout.generator>=16)
        {
            // The minimum is always placed first, at random points removed from the pool.
            for(int i=0;i<minimum;i++)
            {
                int index=random.Next(points.Count);
                spawn(points[index]);points.RemoveAt(index);
            }
            // Each remaining point then gets an independent roll at the additional chance for the
            // floor.
            foreach(var point in points)if(random.Next(10000)<DreamPopulationPlanner.AdditionalChance(layout.floor)*10000d)spawn(point);
            return;
        }
        // Generators 13 to 15 roll every point at MarkerChance and keep the misses for the top-up.
        foreach (var point in points)
        {
            if(random.Next(10000)<MarkerChance(layout.floor)*10000d)spawn(point);else leftovers.Add(point);
        }
        // Tops up from the missed points until the enemy count reaches the floor number.
        while(content.enemies.Count < layout.floor)
        {
            int index=random.Next(leftovers.Count);
            spawn(leftovers[index]);
            leftovers.RemoveAt(index);
        }
        // Shares the species stream and the allowed array with both schemes, so species draws
        // happen in placement order.
        void spawn(DreamMarkerPlacement point)
        {
            int pick=species.Next(allowed.Sum(e=>e.weight));DreamEnemyEntry entry=allowed[0];
            foreach(var a in allowed){pick-=a.weight;if(pick<0){entry=a;break;}}
            content.enemies.Add(new(){id="enemy-"+content.enemies.Count,room=point.room,marker=point.id,prefab=entry.prefab,position=point.position,yaw=point.yaw});
        }
    }
    /// <summary>
    /// Shows null as "null" and cuts the value to 128 characters for error messages.
    /// </summary>
    internal static string Clip(string value) => (value ?? "null").Substring(0, Math.Min((value ?? "null").Length, 128));
    internal static void ValidateSaved(DreamFloorContent content, DreamFloorLayout layout)
    {
        // Generators below 10 must carry no enemies: the list must be null and the version 0.
        if(layout.generator<10){if(content.enemies!=null||content.enemyTableVersion!=0)throw new InvalidDataException("Enemies in a historical dream floor.");return;}
        var enemies=content.enemies;
        // Always throws. The message carries the floor, seed, generator, rooms and, when given,
        // the offending enemy.
        void fail(string reason,DreamEnemy enemy=null)=>throw new InvalidDataException("Invalid saved dream enemies; reason="+reason+" floor="+layout.floor+" seed="+layout.seed+" generator="+layout.generator+" spawnRoom="+DreamPopulationPlanner.StartRoom(layout)+" npcRoom="+(content.encounter?.room.ToString()??"none")+" count="+(enemies?.Count.ToString()??"null")+" markerHash="+layout.spawnPointHash+(enemy==null?"":" enemy="+Clip(enemy.id)+" room="+enemy.room+" marker="+Clip(enemy.marker)));
        // Generator 13 and higher allows up to 4096 saved enemies; older generators allow 256.
        if(content.enemyTableVersion<1||content.enemyTableVersion>1000000||enemies==null||enemies.Count>(layout.generator>=13?4096:256))fail("metadata");
        if(layout.generator>=13 && enemies.Count<DreamPopulationPlanner.Minimum(layout))fail("minimum");
        // Each enemy needs valid identifiers and a room within the section count. It must not be
        // in the start or NPC room, using Reserved from generator 13 and plain room equality
        // before that. Its position must be finite and inside its room, and its yaw in [0, 360).
        foreach(var enemy in enemies){if(enemy==null)fail("null-enemy");if(!DreamSpawnPointCatalog.Identifier(enemy.id)||!DreamSpawnPointCatalog.Identifier(enemy.marker)||!DreamSpawnPointCatalog.Identifier(enemy.prefab))fail("identifier",enemy);if(enemy.room<0||enemy.room>=DreamPopulationPlanner.SectionCount(layout))fail("room-index",enemy);if(layout.generator >= 13 ? DreamPopulationPlanner.Reserved(layout,enemy.room,layout.spawnRoom) : enemy.room==0)fail("start-room",enemy);if(content.encounter!=null&&(layout.generator >= 13 ? DreamPopulationPlanner.Reserved(layout,enemy.room,content.encounter.room) : enemy.room==content.encounter.room))fail("npc-room",enemy);if(!enemy.position.Finite||!DreamPopulationPlanner.Contains(layout,enemy.room,enemy.position))fail("position="+enemy.position.x.ToString("R",CultureInfo.InvariantCulture)+","+enemy.position.y.ToString("R",CultureInfo.InvariantCulture)+","+enemy.position.z.ToString("R",CultureInfo.InvariantCulture),enemy);if(!DreamPoint.FiniteValue(enemy.yaw)||enemy.yaw<0||enemy.yaw>=360f)fail("yaw",enemy);}
        if(enemies.Select(e=>e.id).Distinct().Count()!=enemies.Count)fail("duplicate-id");
        // Each room and marker pair may hold only one enemy.
        if(enemies.Select(e=>e.room+":"+e.marker).Distinct().Count()!=enemies.Count)fail("duplicate-marker");
        // Positions must be unique and clear of finds, next and wake. Before generator 13, a room
        // holds one enemy below floor 4 and two from floor 4 onward.
        if(enemies.Select(e=>e.position).Distinct().Count()!=enemies.Count)fail("duplicate-position");foreach(var enemy in enemies)if(content.finds.Any(f=>f.position.Equals(enemy.position))||enemy.position.Equals(layout.next)||enemy.position.Equals(layout.wake))fail("occupied-position",enemy);if(layout.generator<13&&enemies.GroupBy(e=>e.room).Any(g=>g.Count()>(layout.floor<4?1:2)))fail("legacy-room-limit");
    }
}

internal static class DreamEnemyLedger
{
    /// <summary>
    /// Accepts the current floor or the previous floor when floor and revision match. Returns false
    /// for an unknown, already dead or not yet spawned wave enemy; otherwise records the kill and
    /// its drops and returns true.
    /// </summary>
    internal static bool Retire(DreamRun run, int floor, int revision, string enemy, DreamPoint? position = null)
    {
        DreamRun source = run.floor == floor && run.revision == revision ? run : run.previousFloor;
        if(source == null||source.floor!=floor||source.revision!=revision)return false;
        DreamEnemy found=source.content?.enemies?.Find(e=>e.id==enemy);
        if(found==null||found.dead||found.wave>0&&!found.spawned)return false;
        // Read before OnDeath so that completion rewards are granted only by the kill that
        // completes the challenge.
        bool waveAlreadyCompleted=source.content?.challenge?.completed==true;
        found.dead=true;source.objects.RemoveAll(o=>o.enemy==enemy);
        // Boss challenges drop their fixed bossFragments, or 0 when that is null, instead of a
        // random roll.
        int drop=source.content?.challenge?.boss==true?source.content.challenge.bossFragments??0:DreamFragments.Roll(source,found);
        DreamPoint spawn=position??found.position;
        // Falls back to the stored position when the given one is non-finite or outside the layout
        // bounds.
        if(!spawn.Finite||!source.layout.bounds.Contains(spawn))spawn=found.position;
        var loot=DreamEnemyLoot.Roll(source,found,spawn);
        if(loot!=null){source.content.enemyDrops??=new();source.content.enemyDrops.Add(loot);}
        if(drop>0){source.content.fragmentDrops??=new();source.content.fragmentDrops.Add(new(){id="drop-"+found.id,prefab="TorrorexUS_DreamFragment",amount=drop,position=spawn,room=found.room,tier=1});}
        source.content.challenge?.OnDeath(source.content);
        if(!waveAlreadyCompleted&&source.content.challenge?.completed==true&&source.content.challenge.boss)DreamBossRewards.RecordVictory(source);
        // A completed non-boss challenge adds one wave reward under the fixed id reward-waves.
        if(!waveAlreadyCompleted&&source.content.challenge?.completed==true&&!source.content.challenge.boss&&source.content.challenge.waveFragments>0)
        {
            source.content.fragmentDrops??=new();
            source.content.fragmentDrops.Add(new(){id="reward-waves",prefab="TorrorexUS_DreamFragment",amount=source.content.challenge.waveFragments.Value,position=spawn,room=found.room,tier=1});
        }
        return true;
    }
    /// <summary>
    /// Wave enemies count as alive only once they have spawned.
    /// </summary>
    internal static bool Alive(DreamRun run, string enemy)=>run.content?.enemies?.Any(e=>e.id==enemy&&!e.dead&&(e.wave==0||e.spawned))==true;
}

internal static class DreamEnemyLoot
{
    internal static IEnumerable<DreamFind> Drops(DreamFloorContent content)=>content?.enemyDrops??Enumerable.Empty<DreamFind>();
    internal static DreamFind Roll(DreamRun run,DreamEnemy enemy,DreamPoint position)
    {
        // The seed mixes run seed, floor and a stable hash of the enemy id, so each enemy always
        // rolls the same loot.
        var random=new DreamRandom((uint)run.seed^((ulong)(uint)run.floor<<32)^(uint)enemy.id.GetStableHashCode()^15744373869968607285UL);
        // Draws 0 to 9 out of 100 give loot, which is a 10% chance.
        if(random.Next(100)>=10)return null;
        int roll=random.Next(10);
        // Of the drops, rolls 0 to 6 give coins (70%), 7 to 8 a weapon (20%) and 9 a utility item
        // (10%).
        var category=roll<7?DreamLootCategory.Coins:roll<9?DreamLootCategory.Weapon:DreamLootCategory.Utility;
        var catalog=DreamLootCatalog.Current;
        var tier=catalog.Tier(run.layout.floor);
        var item=category==DreamLootCategory.Coins?null:tier.Pick(category,random);
        // Coins come to 5 to 12 plus 3 per tier above 1, so tier 3 yields 11 to 18. Items yield an
        // amount between their minimum and maximum inclusive.
        return new DreamFind{id="loot-"+enemy.id,category=category,prefab=item?.prefab??"Coins",amount=item==null?5+random.Next(8)+(tier.level-1)*3:item.minimum+random.Next(item.maximum-item.minimum+1),tier=tier.level,sellPrice=catalog.SellPrice(item?.prefab??"Coins",category,tier.level),
            room=enemy.room,position=position};
    }
    internal static void Validate(DreamFloorContent content, DreamFloorLayout layout)
    {
        if (content.enemyDrops == null) return;
        // Maps each loot id to its enemy. ToDictionary throws ArgumentException on duplicate enemy
        // ids.
        var dead = (content.enemies ?? new()).ToDictionary(e => "loot-" + e.id, StringComparer.Ordinal);
        // Seeded with find and fragment ids so that a loot id cannot collide with them.
        var ids = new HashSet<string>(content.finds.Select(f => f.id).Concat(DreamFragments.Drops(content).Select(f => f.id)), StringComparer.Ordinal);
        // There can be at most one drop per enemy.
        if (content.enemyDrops.Count > dead.Count) throw new InvalidDataException("Too many dream enemy drops.");
        // Each drop must belong to a dead, spawned enemy in the same room. It must also match its
        // category's prefab and amount limits and carry no guaranteed, nextTier, marker or yaw
        // data.
        foreach (var drop in content.enemyDrops)
            if (drop == null || drop.id == null || !ids.Add(drop.id) || !dead.TryGetValue(drop.id, out var enemy) || !enemy.dead || enemy.wave > 0 && !enemy.spawned || drop.room != enemy.room || !DreamSpawnPointCatalog.Identifier(drop.prefab) || drop.tier < 1 || drop.tier > 128 ||
                drop.category != DreamLootCategory.Coins && drop.category != DreamLootCategory.Weapon && drop.category != DreamLootCategory.Utility ||
                drop.category == DreamLootCategory.Coins && drop.prefab != "Coins" || drop.category != DreamLootCategory.Coins && (drop.prefab == "Coins" || drop.prefab == "TorrorexUS_DreamFragment") || drop.amount < 1 || drop.amount > (drop.category == DreamLootCategory.Coins ? 1000 : 100) || drop.sellPrice < 0 || drop.sellPrice > 10000 || drop.guaranteed || drop.nextTier || drop.marker != null || drop.yaw != 0f || !drop.position.Finite || !layout.bounds.Contains(drop.position, 1f))
                throw new InvalidDataException("Invalid dream enemy drop ledger.");
    }
}
