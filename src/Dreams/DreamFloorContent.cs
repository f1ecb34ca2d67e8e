/*
 * Stores the saved contents of one dream floor and checks a loaded instance against its floor
 * layout. The contents are finds, an optional encounter, enemies, drop lists and a challenge, plus
 * a ledger of operation GUIDs. Validate sends arena content to DreamChallenge.Validate. Dungeon
 * content must carry the version that matches the layout's generator; each find is then checked
 * field by field and generator-gated guarantees are enforced. The encounter, enemy, fragment and
 * enemy-loot validators run next. From generator 11, every spawn marker and position used by
 * exits, spawn, encounter, finds and enemies must be unique; checks made here throw
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using static ElbeTec.Dreams.DreamFloorKind;

namespace ElbeTec.Dreams;

[DataContract]
internal sealed class DreamFloorContent
{
    /// <summary>
    /// Validate requires this to match the layout generator: 1 below 10, 2 at 10, 3 at 11–13, 4 at
    /// 14, and 5 from 15 on.
    /// </summary>
    [DataMember] public int version = 1;
    /// <summary>
    /// Must equal operations.Count, and lastOperation must equal the final ledger entry, or be null
    /// when this is 0.
    /// </summary>
    [DataMember] public int sequence;
    /// <summary>
    /// Ledger of distinct GUIDs in "N" form (32 hex digits, no dashes), capped by OperationLimit.
    /// </summary>
    [DataMember] public List<string> operations = [];
    [DataMember(EmitDefaultValue = false)] public int tableVersion;
    [DataMember(EmitDefaultValue = false)] public int technology;
    [DataMember(EmitDefaultValue = false)] public int upgradeBaseCost;
    [DataMember] public List<DreamFind> finds = [];
    [DataMember] public bool placed;
    [DataMember] public string lastOperation;
    [DataMember(EmitDefaultValue = false)] public DreamEncounter encounter;
    [DataMember(EmitDefaultValue = false)] public int enemyTableVersion;
    [DataMember(EmitDefaultValue = false)] public List<DreamEnemy> enemies;
    [DataMember(EmitDefaultValue = false)] public List<DreamFind> fragmentDrops;
    [DataMember(EmitDefaultValue = false)] public List<DreamFind> enemyDrops;
    [DataMember(EmitDefaultValue = false)] public DreamChallenge challenge;
    /// <summary>
    /// Must be true whenever a next-tier find exists; Validate also allows at most one such find.
    /// </summary>
    [DataMember(EmitDefaultValue = false)] public bool nextTierRolled;

    /// <summary>
    /// A null content contributes no authored finds, only whatever the two Drops calls yield for
    /// null.
    /// </summary>
    internal static IEnumerable<DreamFind> AllFinds(DreamFloorContent content) =>
      (content?.finds ?? Enumerable.Empty<DreamFind>()).Concat(DreamFragments.Drops(content)).Concat(DreamEnemyLoot.Drops(content));

    /// <summary>
    /// Worked example: version 5 with 10 finds, 3 enemies and 2 enemy drops gives 512 + 13 + 2 =
    /// 527; below version 5 only enemy drops are added. Content and finds must be non-null for
    /// version 5.
    /// </summary>
    internal static int OperationLimit(DreamFloorContent content) => 512 + (content.version >= 5 ? content.finds.Count + (content.enemies?.Count ?? 0) : 0) + (content.enemyDrops?.Count ?? 0);


    internal static void Validate(DreamFloorContent content, DreamFloorLayout layout)
    {
        // Missing content is accepted only when the layout is absent or older than generator 9.
        if (content == null) { if (layout?.generator >= 9) throw new InvalidDataException("Authored dream content missing."); return; }
        // Arena layouts skip every dungeon check below.
        if (layout?.kind == Arena) { DreamChallenge.Validate(content, layout); return; }
        // finds is checked for null before OperationLimit is called, which reads finds.Count.
        // Finds are capped at 8 before generator 15 and at 256 per section from then on.
        if (layout?.kind is not Dungeon || content.version != (layout.generator >= 15 ? 5 : layout.generator >= 14 ? 4 : layout.generator >= 11 ? 3 : layout.generator >= 10 ? 2 : 1) ||
          content.sequence < 0 || content.tableVersion < 0 || content.tableVersion > 1000000 || content.technology < 0 || content.technology > 128 ||
          content.upgradeBaseCost < 0 || content.upgradeBaseCost > 100 || content.finds == null || content.finds.Count > (layout.generator >= 15 ? (DreamPopulationPlanner.SectionCount(layout) * 256) : 8) ||
           content.operations == null || content.operations.Count > OperationLimit(content) || content.sequence != content.operations.Count ||
          content.operations.Distinct().Count() != content.operations.Count ||
          content.operations.Any(id => !Guid.TryParseExact(id, "N", out _)) ||
          content.lastOperation != null && !Guid.TryParseExact(content.lastOperation, "N", out _))
            throw new InvalidDataException("Invalid dream floor content.");
        // Ties the ledger tail to lastOperation, so a ledger and its last entry cannot drift
        // apart.
        if (content.sequence == 0 ? content.lastOperation != null : content.operations[content.sequence - 1] != content.lastOperation)
            throw new InvalidDataException("Invalid dream operation ledger.");
        HashSet<string> identifiers = [];
        if (layout.generator >= 9)
        {
            // Authored floors must be placed; null finds map to null keys here and are then
            // filtered, so any null or repeated room:marker or position fails.
            if (!content.placed || content.finds.Select(find => find == null ? null : $"{find.room}:{find.marker}").Distinct().Count() != content.finds.Count ||
              content.finds.Where(find => find != null).Select(find => find.position).Distinct().Count() != content.finds.Count)
                throw new InvalidDataException("Unplaced or duplicate authored dream content.");
        }
        // Example: with technology 3, a normal find has tier 1–3 and a next-tier find must be
        // exactly tier 4, not guaranteed and not coins; technology 0 allows tiers up to 5. Rooms
        // must index a section, and before generator 9 must be of kind Room.
        foreach (DreamFind find in content.finds)
        {
            if (find is null || string.IsNullOrEmpty(find.id) || !identifiers.Add(find.id) || find.id.Length > 32 ||
              string.IsNullOrEmpty(find.prefab) || find.prefab.Length > 128 || !Enum.IsDefined(typeof(DreamLootCategory), find.category) ||
              find.room < 0 || find.room >= DreamPopulationPlanner.SectionCount(layout) ||
              layout.generator < 9 && DreamFloorPlanner.Definition(layout.rooms[find.room].room).kind != DreamRoomKind.Room || find.amount is < 1 or > 100 ||
              find.sellPrice < 0 || find.sellPrice > 10000 || find.tier < 1 ||
              find.tier > (content.technology == 0 ? 5 : content.technology) + (find.nextTier ? 1 : 0) ||
              find.nextTier && (find.guaranteed || find.tier != content.technology + 1 || find.category == DreamLootCategory.Coins) ||
              !find.position.Finite || content.placed && !DreamPopulationPlanner.Contains(layout, find.room, find.position) ||
              !DreamPoint.FiniteValue(find.yaw) || find.yaw < 0f || find.yaw >= 360f || layout.generator >= 9 && !DreamSpawnPointCatalog.Identifier(find.marker) ||
              find.category == DreamLootCategory.Coins && find.prefab != "Coins")
                throw new InvalidDataException("Invalid dream find.");
        }
        if (content.finds.Count(find => find.nextTier) > 1 || content.finds.Any(find => find.nextTier) && !content.nextTierRolled)
            throw new InvalidDataException("Duplicate or unrolled next-tier dream find.");
        // The pattern binds before &&: generator 8 alone is exempt, and on floor 1 every other
        // generator needs guaranteed tier-1 food and weapon finds.
        if (layout.generator is < 8 or >= 9 && layout.floor == 1 && (!content.finds.Any(find => find.guaranteed && find.category == DreamLootCategory.Food && find.tier == 1) ||
          !content.finds.Any(find => find.guaranteed && find.category == DreamLootCategory.Weapon && find.tier == 1)))
            throw new InvalidDataException("Dream first-floor guarantees missing.");
        if (layout.generator >= 14 && layout.floor == 1 && content.encounter?.kind != DreamEncounterKind.Campfire)
            throw new InvalidDataException("Dream first-floor campfire missing.");
        // From generator 15 the floor needs a guaranteed weapon or equipment find and a guaranteed
        // ammunition find at the technology tier.
        if (layout.generator >= 15 && (!content.finds.Any(find => find.guaranteed && find.tier == content.technology && find.category is DreamLootCategory.Weapon or DreamLootCategory.Equipment) ||
          !content.finds.Any(find => find.guaranteed && find.tier == content.technology && find.category == DreamLootCategory.Ammunition)))
            throw new InvalidDataException("Dream equipment or ammunition guarantee missing.");
        // encounterPlan encodes no encounter as -1 and otherwise kind + 1, so kind 0 is stored as
        // 1.
        if (layout.generator >= 15 && layout.encounterPlan != (content.encounter == null ? -1 : (int) content.encounter.kind + 1)) throw new InvalidDataException("Dream encounter differs from its saved plan.");
        // A technology of 0 is passed on as tier 5, the same fallback the find checks use.
        DreamEncounter.Validate(content.encounter, layout, content.placed, content.technology == 0 ? 5 : content.technology);
        DreamEnemyCatalog.ValidateSaved(content, layout);
        DreamFragments.Validate(content, layout);
        DreamEnemyLoot.Validate(content, layout);
        // From generator 13 "reserved" is decided by DreamPopulationPlanner.Reserved; before that,
        // only the encounter's own room is off-limits.
        if (layout.generator >= 10 && content.encounter != null && content.finds.Any(find => layout.generator >= 13 ? DreamPopulationPlanner.Reserved(layout, find.room, content.encounter.room) : find.room == content.encounter.room))
            throw new InvalidDataException("Loot in a reserved dream NPC room.");
        if (layout.generator >= 11)
        {
            // Keys are "room:marker" compared ordinally; positions are tracked separately so two
            // markers on one point also collide.
            HashSet<string> claims = new(StringComparer.Ordinal);
            HashSet<DreamPoint> positions = [];
            void Claim(int room, string marker, DreamPoint position)
            {
                if (!claims.Add($"{room}:{marker}") || !positions.Add(position)) throw new InvalidDataException("Dream spawn marker used more than once.");
            }
            // Layout exits claim their markers first, so a find or enemy reusing one throws at its
            // own Claim call.
            Claim(layout.nextRoom, layout.nextMarker, layout.next);
            Claim(layout.wakeRoom, layout.wakeMarker, layout.wake);
            if (layout.generator >= 13) Claim(layout.spawnRoom, layout.spawnMarker, layout.spawn);
            if (content.encounter != null) Claim(content.encounter.room, content.encounter.marker, content.encounter.position);
            foreach (DreamFind find in content.finds) Claim(find.room, find.marker, find.position);
            foreach (DreamEnemy enemy in content.enemies) Claim(enemy.room, enemy.marker, enemy.position);
        }
    }
}
