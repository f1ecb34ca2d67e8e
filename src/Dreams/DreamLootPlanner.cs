/*
 * Builds the content for a newly generated floor. Non-dungeon layouts go to the challenge catalog
 * and generator 9+ to authored content. Older dungeons roll loot from the loot catalog with a
 * DreamRandom seeded from layout seed, floor and catalog version, so equal inputs give equal
 * rolls. On this path only generators below 8 get finds, and the result is validated before it is
 * returned.
 */
using System;
using System.Linq;
using static ElbeTec.Dreams.DreamFloorKind;
using static ElbeTec.Dreams.DreamLootCategory;

namespace ElbeTec.Dreams;

internal static class DreamLootPlanner
{
    internal static DreamFloorContent Generate(DreamFloorLayout layout)
    {
        if (layout.kind != Dungeon) return DreamChallengeCatalog.Current.Generate(layout);
        if (layout.generator >= 9) return DreamAuthoredContent.Generate(layout, DreamSpawnPointCatalog.Current);
        DreamLootCatalog catalog = DreamLootCatalog.Current;
        // Seed packs the layout seed into the low 32 bits and the floor into the high 32 bits,
        // e.g. seed 7, floor 2 gives 0x2_0000_0007 before the XOR with the scaled catalog version.
        DreamRandom rng = new(((uint) layout.seed | ((ulong) (uint) layout.floor << 32)) ^ ((ulong) catalog.version * 15485907386658061715UL));
        // Only Room-kind sections take loot; an empty set would leave Add nothing to pick from,
        // hence the throw.
        int[] rooms = Enumerable.Range(0, layout.rooms.Count).Where(i => DreamFloorPlanner.Definition(layout.rooms[i].room).kind == DreamRoomKind.Room).ToArray();
        if (rooms.Length == 0) throw new InvalidOperationException("New dream floor has no room for loot.");
        DreamFloorContent content = new()
        {
            tableVersion = catalog.version,
            technology = catalog.Tier(layout.floor).level,
            upgradeBaseCost = catalog.upgradeBaseCost
        };
        // Ids come from the current list count, so they run find-0, find-1 and so on. Coins have
        // no catalog item and get 5 + 0..7 + 3·(level−1), e.g. 9–16 at level 3. Guaranteed finds
        // always go to the first eligible room.
        void Add(DreamLootCategory category, bool guaranteed)
        {
            DreamLootTier tier = catalog.Tier(layout.floor);
            DreamLootItem item = category == Coins ? null : tier.Pick(category, rng);
            content.finds.Add(new()
            {
                id = $"find-{content.finds.Count}",
                category = category,
                prefab = item?.prefab ?? "Coins",
                amount = item == null
                  ? 5 + rng.Next(8) + (tier.level - 1) * 3
                  : item.minimum + rng.Next(item.maximum - item.minimum + 1),
                tier = tier.level,
                guaranteed = guaranteed,
                room = guaranteed ? rooms[0] : rooms[rng.Next(rooms.Length)]
            });
        }
        // Generator 8 gets no finds here, only the encounter below, which matches Validate
        // exempting it from first-floor guarantees.
        if (layout.generator < 8)
        {
            if (layout.floor == 1)
            {
                Add(Food, true);
                Add(Weapon, true);
            }
            // Rolls min(remaining capacity, max(2, rooms/3)) times: 9 rooms, a maximum of 8 and 2
            // guaranteed finds give min(6, 3) = 3 rolls, each succeeding with probability
            // additionalChance.
            for (int count = Math.Min(catalog.maximumFinds - content.finds.Count, Math.Max(2, layout.rooms.Count / 3)), i = 0; i < count; i++)
                if (rng.Next(10000) < catalog.additionalChance * 10000d)
                    Add(catalog.Category(catalog.Tier(layout.floor), rng, true), false);
        }
        content.encounter = DreamEncounter.Generate(layout);
        // Fresh content passes through the same checks as loaded content.
        DreamFloorContent.Validate(content, layout);
        return content;
    }
}
