/*
 * Builds the content of a generated dream floor: guaranteed finds, chance-based finds, a possible
 * next-tier find and the enemies or encounter. The layout's generator number selects which rules
 * apply and sets the content version. The loot pool holds authored loot markers, and the local Add
 * removes each used point from that pool and records a DreamFind. Next-tier chance uses a separate
 * random stream, so other draws do not shift it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeTec.Dreams
{
    // Places loot finds and enemies on a generated dream floor from its authored markers.
    internal static class DreamAuthoredContent
    {
        /// <summary>
        /// Matches the guaranteed Add calls below: before generator 15, two finds on floor 1 (food,
        /// weapon) and none elsewhere; from 15, three on floor 1 (food, weapon, ammunition) and two
        /// elsewhere (gear, ammunition).
        /// </summary>
        internal static int GuaranteeCount(DreamFloorLayout layout)
        {
            if (layout.generator < 15) return layout.floor == 1 ? 2 : 0;
            return layout.floor == 1 ? 3 : 2;
        }

        internal static DreamFloorContent Generate(DreamFloorLayout layout, DreamSpawnPointCatalog markers)
        {
            // The layout must have been built from the same marker revision as the catalog
            // supplied here.
            if (layout.spawnPointHash != markers.Fingerprint)
                throw new InvalidOperationException("Dream marker revision changed during floor creation.");
            var catalog = DreamLootCatalog.Current;
            var rng = markers.Random(layout, DreamSpawnPointCatalog.LootStream, catalog.version);
            // From generator 10 the encounter is made first, so its room can be kept out of the
            // loot pool.
            var encounter = layout.generator >= 10
                ? DreamEncounter.Generate(layout, markers) : null;
            // From generator 13 the planner supplies points; otherwise loot markers are used, from
            // generator 10 excluding the encounter room and the next and wake positions, and
            // deduplicated by position keeping the first.
            var pool = layout.generator >= 13
                ? DreamPopulationPlanner.LootPoints(
                    layout, markers, encounter?.room ?? -1) : markers.Points(
                    layout, DreamMarkerType.Loot)
                    .Where(p => layout.generator < 10 ? true :
                        (encounter == null || p.room != encounter.room) &&
                        !p.position.Equals(layout.next) && !p.position.Equals(layout.wake))
                    .GroupBy(p => p.position).Select(g => g.First()).ToList();
            var content = new DreamFloorContent { placed = true,
                tableVersion = catalog.version,
                technology = catalog.Tier(layout.floor).level,
                upgradeBaseCost = catalog.upgradeBaseCost };
            // Content version follows the generator: 10 gives 2, 11 to 13 give 3, 14 gives 4, 15
            // and above give 5.
            if (layout.generator >= 10)
            {
                content.version = 2;
                content.encounter = encounter;
            }
            if (layout.generator >= 11) content.version = 3;
            if (layout.generator >= 14) content.version = 4;
            if (layout.generator >= 15) content.version = 5;
            var current = catalog.Tier(layout.floor);
            var next = catalog.Next(current);
            if (layout.generator >= 15)
            {
                // Floor 1 starts with food and a weapon; later floors get a gear find. Every floor gets ammunition.
                if (layout.floor == 1) Add(DreamLootCategory.Food, true);
                Add(layout.floor == 1 ? DreamLootCategory.Weapon : catalog.GearCategory(current, rng), true);
                Add(DreamLootCategory.Ammunition, true);
            }
            else if (layout.floor == 1) { Add(DreamLootCategory.Food, true); Add(DreamLootCategory.Weapon, true); }

            // The next-tier chance is drawn from its own stream so ordinary fills do not change it.
            var nextRng = markers.Random(layout, 15069418785098833747ul, catalog.version);
            content.nextTierRolled = true;
            // A draw from 0 to 9999 against the chance scaled by 10000; a chance of 0.25 succeeds
            // on draws below 2500, and only if a next tier exists.
            bool grantsNext = nextRng.Next(10000) < catalog.NextChance(layout.floor) * 10000d && next != null;
            if (layout.generator >= 15)
            {
                // From generator 15 the next-tier find is placed first, only while the pool has
                // points.
                if (grantsNext && pool.Count > 0)
                    Add(catalog.Category(next, nextRng, false), false, next);
                // Iterates a copy because Add removes points from pool; each remaining point is
                // filled only if enemy capacity allows it, with nothing reserved.
                foreach (var optional in pool.ToArray())
                {
                    if (!DreamPopulationPlanner.CanFill(
                        layout, markers, encounter?.room ?? -1, content.finds.Select(f => f.position)
                            .Concat(new[] { optional.position }), 0)) continue;
                    if (rng.Next(10000) < catalog.markerFillChance * 10000d)
                        Add(catalog.Category(current, rng, true), false, fixedPoint: optional);
                }
            }
            else
            {
                // Tries at most the remaining find slots (keeping one for a next-tier find) and at
                // least max(2, rooms/3); for example 6 maximum, 2 finds, next granted and 12 rooms
                // gives min(3, 4) = 3 attempts.
                int attempts = Math.Min(catalog.maximumFinds - content.finds.Count - (grantsNext ? 1 : 0),
                    Math.Max(2, layout.rooms.Count / 3));
                for (int i = 0; i < attempts && pool.Count > 0; i++)
                    if (rng.Next(10000) < catalog.additionalChance * 10000d)
                        Add(catalog.Category(current, rng, true), false);
                // Before generator 15 the next-tier find is added last and only if the find limit
                // is not reached.
                if (grantsNext && pool.Count > 0 && content.finds.Count < catalog.maximumFinds)
                    Add(catalog.Category(next, nextRng, false), false, next);
            }
            // Old generators create the encounter after loot; newer ones let the enemy catalog
            // populate the content.
            if (layout.generator < 10) content.encounter =
                DreamEncounter.Generate(layout, markers);
            else DreamEnemyCatalog.Current.Populate(layout, markers, content);
            DreamFloorContent.Validate(content, layout);
            return content;

            // Picks a point, removes it from pool and records a find; an empty pool is an error
            // even for optional finds.
            void Add(DreamLootCategory category, bool guaranteed,
                     DreamLootTier overrideTier = null, DreamMarkerPlacement fixedPoint = null)
            {
                if (pool.Count == 0) throw new InvalidOperationException("Insufficient authored dream loot points.");
                // For a guaranteed find the reserve is the guaranteed finds still to come after
                // this one; on floor 1 at generator 15 the first one reserves 3 - 1 - 0 = 2.
                var selectable = layout.generator >= 13
                    // A point is only usable if enough enemy capacity remains for the
                    // guaranteed finds still to be placed.
                    ? pool.Where(p => DreamPopulationPlanner.CanFill(
                        layout, markers, encounter?.room ?? -1,
                        content.finds.Select(f => f.position).Concat(new[] { p.position }),
                        guaranteed ? GuaranteeCount(layout) -
                            1 - content.finds.Count(f => f.guaranteed) : 0)).ToList() : pool;
                // Missing capacity fails a guaranteed find but silently skips an optional one.
                if (selectable.Count == 0)
                {
                    if (guaranteed) throw new InvalidOperationException("Insufficient dream loot and enemy capacity.");
                    return;
                }
                // Guaranteed finds go only to the points closest to the start: by floor depth
                // before generator 13, by distance from the spawn room afterwards.
                if (guaranteed && layout.generator >= 10)
                {
                    int nearest = selectable.Min(p => layout.generator < 13
                        ? DreamFloorPlanner.Depth(layout, p.room)
                        : DreamPopulationPlanner.Distance(layout, layout.spawnRoom, p.room));
                    selectable = selectable.Where(p => (layout.generator < 13
                        ? DreamFloorPlanner.Depth(layout, p.room)
                        : DreamPopulationPlanner.Distance(layout, layout.spawnRoom, p.room)) == nearest)
                        .ToList();
                }
                // A fixed point is used as given, even if it is not among the selectable points.
                var point = fixedPoint ?? selectable[rng.Next(selectable.Count)];
                pool.Remove(point);
                // Before generator 15, guaranteed finds come from the first tier; otherwise the
                // floor's tier unless a next tier is forced.
                var tier = overrideTier ?? (guaranteed && layout.generator < 15 ?
                    catalog.tiers[0] : catalog.Tier(layout.floor));
                var item = category == DreamLootCategory.Coins ? null : tier.Pick(category, rng);
                // Coins get 5 to 12 plus 3 per tier level above 1, so a level 2 draw of 4 gives
                // 12; items get an amount from minimum to maximum inclusive.
                content.finds.Add(new DreamFind { id = "find-" + content.finds.Count, marker = point.id, room = point.room,
                    position = point.position, yaw = point.yaw, category = category,
                    prefab = item?.prefab ?? "Coins", guaranteed = guaranteed, nextTier = overrideTier != null,
                    amount = item == null ? 5 + rng.Next(8) + (tier.level - 1) * 3 :
                        item.minimum + rng.Next(item.maximum - item.minimum + 1), tier = tier.level,
                    sellPrice = layout.generator >= 15 ? catalog.SellPrice(
                        item?.prefab ?? "Coins", category, tier.level) : 0 });
            }
        }
    }
}
