/*
 * Decides whether a dream floor gets an NPC encounter, where it stands, and what a merchant sells,
 * and checks saved encounters against their layout. Generate gets the kind from Kind. It then
 * narrows the authored markers with filters gated on layout.generator, picks one with the seeded
 * DreamRandom, and stocks merchants through Stock. Kind either decodes a planned encounterPlan or
 * rolls with Roll, and Decision gives that roll to the schedule in the same encoding. The order
 * and number of rng.Next calls set the result for a given seed, so adding, removing or reordering
 * a draw changes every later pick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace ElbeTec.Dreams
{
    /// <summary>
    /// A single merchant stock line; its id must be unique within the encounter for Validate to
    /// accept it.
    /// </summary>
    [DataContract]
    internal sealed class DreamOffer
    {
        [DataMember] public string id;
        [DataMember] public string prefab;
        [DataMember] public int amount;
        [DataMember] public int price;
        [DataMember] public int tier;
        [DataMember] public bool sold;
    }

    [DataContract]
    internal sealed class DreamEncounter
    {
        /// <summary>
        /// From this generator version on, merchants stock up to MaximumOffers items instead of the
        /// 3 to 5 rolled by older versions.
        /// </summary>
        internal const int WorldMerchantGenerator = 17;
        /// <summary>
        /// Also the upper bound Validate allows for a merchant's offer count.
        /// </summary>
        internal const int MaximumOffers = 9;

        [DataMember] public DreamEncounterKind kind;
        [DataMember] public int room;
        [DataMember] public DreamPoint position;
        /// <summary>
        /// With EmitDefaultValue off, a yaw of 0 and a null marker are left out of the serialized
        /// data.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public float yaw;
        [DataMember(EmitDefaultValue = false)] public string marker;
        [DataMember] public List<DreamOffer> offers = new List<DreamOffer>();

        internal static DreamEncounter Generate(DreamFloorLayout layout,
            DreamSpawnPointCatalog markers = null)
        {
            DreamLootCatalog catalog = DreamLootCatalog.Current;
            DreamRandom rng = Random(layout, markers);
            DreamEncounterKind? kind = Kind(layout, markers);
            // Throws away the same first draw that Roll takes, so later draws on this generator
            // match whether the kind was rolled or read from encounterPlan.
            rng.Next(10000);
            if (!kind.HasValue)
            {
                return null;
            }
            // From generator 15 every encounter must sit on an authored marker, and campfires
            // always must; without markers these cases throw instead of falling back to room
            // picking.
            bool required = layout.generator >= 15 || kind.Value == DreamEncounterKind.Campfire;
            if (required && markers == null)
            {
                throw new InvalidOperationException(
                    "Dream encounter requires authored NPC markers: " + kind.Value);
            }
            DreamEncounter encounter = new DreamEncounter { kind = kind.Value };
            if (markers != null)
            {
                // Campfires may use either merchant or craftsman markers; the other kinds use only
                // markers of their own type.
                List<DreamMarkerPlacement> authored = encounter.kind == DreamEncounterKind.Campfire
                    ? CampfirePoints(layout, markers)
                    : markers.Points(layout, encounter.kind == DreamEncounterKind.Merchant
                        ? DreamMarkerType.Merchant : DreamMarkerType.Craftsman);
                if (layout.generator >= 12)
                {
                    // From generator 12, markers in rooms reserved relative to the start room are
                    // dropped.
                    authored = authored.Where(point => !DreamPopulationPlanner
                        .Reserved(layout, point.room, DreamPopulationPlanner.StartRoom(layout))).ToList();
                }
                if (layout.generator >= 13)
                {
                    // From generator 13, rooms reserved relative to the next and wake rooms are
                    // also dropped, along with rooms where CanFill fails for the guaranteed
                    // content count.
                    authored = authored.Where(point => !DreamPopulationPlanner.Reserved(layout, point.room,
                            layout.nextRoom) && !DreamPopulationPlanner.Reserved(layout, point.room,
                            layout.wakeRoom) && DreamPopulationPlanner.CanFill(layout, markers,
                            point.room, null, DreamAuthoredContent.GuaranteeCount(layout))).ToList();
                }
                if (layout.generator >= 11)
                {
                    // From generator 11, a marker placed exactly on the next-floor or wake point
                    // is removed.
                    authored = authored.Where(point => !point.position.Equals(layout.next) &&
                        !point.position.Equals(layout.wake)).ToList();
                }
                if (layout.generator >= 10)
                {
                    List<DreamMarkerPlacement> loot = markers.Points(layout, DreamMarkerType.Loot);
                    // On floor 1 only, a marker stays only if at least two distinct loot positions
                    // exist outside its room and away from the next and wake points; other floors
                    // pass this filter unchanged.
                    authored = authored.Where(point => layout.floor != 1 || loot.Where(lootPoint =>
                        lootPoint.room != point.room && !lootPoint.position.Equals(layout.next) &&
                        !lootPoint.position.Equals(layout.wake)).Select(lootPoint =>
                        lootPoint.position).Distinct().Count() >= 2).ToList();
                    // Prefers markers outside the next and wake rooms, but keeps the whole list
                    // when every marker lies in one of them.
                    List<DreamMarkerPlacement> isolated = authored.Where(point =>
                        point.room != layout.nextRoom && point.room != layout.wakeRoom).ToList();
                    if (isolated.Count > 0)
                    {
                        authored = isolated;
                    }
                }
                // An empty list is only an error for a required encounter; an optional one simply
                // produces no encounter.
                if (authored.Count == 0)
                {
                    if (required)
                    {
                        throw new InvalidOperationException(
                            "Required dream encounter has no authored room: " + kind.Value);
                    }
                    return null;
                }
                DreamMarkerPlacement chosen = authored[rng.Next(authored.Count)];
                encounter.room = chosen.room;
                encounter.position = chosen.position;
                encounter.yaw = chosen.yaw;
                encounter.marker = chosen.id;
            }
            else
            {
                // Without markers, picks a plain Room at least 8 units wide on both x and z; room
                // 0 is excluded from generator 12 on.
                int[] candidateRooms = Enumerable.Range(0, layout.rooms.Count).Where(i =>
                    (layout.generator < 12 || i != 0) &&
                    DreamFloorPlanner.Definition(layout.rooms[i].room).kind == DreamRoomKind.Room &&
                    DreamFloorPlanner.Definition(layout.rooms[i].room).size.x >= 8f &&
                    DreamFloorPlanner.Definition(layout.rooms[i].room).size.z >= 8f).ToArray();
                if (candidateRooms.Length == 0)
                {
                    return null;
                }
                encounter.room = candidateRooms[rng.Next(candidateRooms.Length)];
            }
            // Only merchants get stock; the other kinds keep the empty list from the field
            // initializer, which Validate requires.
            if (encounter.kind != DreamEncounterKind.Merchant)
            {
                return encounter;
            }
            DreamLootTier tier = catalog.Tier(layout.floor);
            encounter.offers = Stock(tier, rng, layout.generator);
            return encounter;
        }

        /// <summary>
        /// Builds merchant stock from the tier's enabled items, sorted by prefab so the draws do
        /// not depend on catalog order. The first three picks each prefer the category whose
        /// numeric value equals the draw index and use the whole pool if that category has nothing.
        /// Later picks come from the whole remaining pool. Every pick is removed from the pool, so
        /// no prefab repeats.
        /// </summary>
        internal static List<DreamOffer> Stock(DreamLootTier tier, DreamRandom rng,
            int generator)
        {
            List<DreamOffer> offers = new List<DreamOffer>();
            List<DreamLootItem> pool = tier.items.Where(i => !i.disabled)
                .OrderBy(i => i.prefab, StringComparer.Ordinal).ToList();
            // Always drawn, even when generator 17 or later ignores it, so the draws after it stay
            // in the same place in the stream.
            int legacyTarget = 3 + rng.Next(3);
            // Capping at the pool size keeps the pool non-empty for every pick, so pool[0] and
            // candidates[0] always exist.
            int target = Math.Min(pool.Count, generator >= WorldMerchantGenerator
                ? MaximumOffers : legacyTarget);
            for (int draw = 0; draw < 3 && offers.Count < target; draw++)
            {
                DreamLootItem[] candidates = pool.Where(entry => (int)entry.Category == draw).ToArray();
                if (candidates.Length == 0)
                {
                    candidates = pool.ToArray();
                }
                // Weighted pick: with weights 5, 3 and 2 and a selection of 6, 6-5 leaves 1, then
                // 1-3 goes below zero, so the second item is chosen.
                int selection = rng.Next(candidates.Sum(entry => entry.weight));
                DreamLootItem selected = candidates[0];
                foreach (DreamLootItem item in candidates)
                {
                    selection -= item.weight;
                    if (selection < 0)
                    {
                        selected = item;
                        break;
                    }
                }
                pool.Remove(selected);
                bool food = selected.Category == DreamLootCategory.Food;
                offers.Add(new DreamOffer
                {
                    id = "offer-" + offers.Count,
                    prefab = selected.prefab,
                    tier = tier.level,
                    amount = selected.minimum + rng.Next(selected.maximum - selected.minimum + 1),
                    price = tier.level * (food ? 6 : 18)
                });
            }
            // Starts at 3, so it adds nothing when the first loop already reached a target below
            // 3.
            for (int draw = 3; draw < target; draw++)
            {
                int selection = rng.Next(pool.Sum(entry => entry.weight));
                DreamLootItem selected = pool[0];
                foreach (DreamLootItem item in pool)
                {
                    selection -= item.weight;
                    if (selection < 0)
                    {
                        selected = item;
                        break;
                    }
                }
                pool.Remove(selected);
                bool food = selected.Category == DreamLootCategory.Food;
                offers.Add(new DreamOffer
                {
                    id = "offer-" + offers.Count,
                    prefab = selected.prefab,
                    tier = tier.level,
                    amount = selected.minimum + rng.Next(selected.maximum - selected.minimum + 1),
                    price = tier.level * (food ? 6 : 18)
                });
            }
            return offers;
        }
        private static DreamRandom Random(DreamFloorLayout layout, DreamSpawnPointCatalog markers)
        {
            // Without markers, the seed puts the layout seed in the low 32 bits and the floor in
            // the high 32, then mixes in the catalog version; with markers, it comes from the
            // catalog's NPC stream.
            return markers == null
                ? new DreamRandom(((uint)layout.seed | ((ulong)(uint)layout.floor << 32)) ^
                    ((ulong)DreamLootCatalog.Current.version * 11562461410679940143ul))
                : markers.Random(layout, DreamSpawnPointCatalog.NpcStream, DreamLootCatalog.Current.version);
        }

        internal static DreamEncounterKind? Kind(DreamFloorLayout layout,
            DreamSpawnPointCatalog markers)
        {
            // From generator 15 a non-zero encounterPlan decides the kind: negative means no
            // encounter and n means kind n-1. Zero, or an older generator, falls back to rolling.
            return layout.generator >= 15 && layout.encounterPlan != 0
                ? layout.encounterPlan < 0 ? new DreamEncounterKind?()
                    : (DreamEncounterKind)(layout.encounterPlan - 1)
                : Roll(layout, Random(layout, markers));
        }

        internal static int Decision(int seed, int floor, DreamSpawnPointCatalog markers)
        {
            // Rolls as generator 14 and encodes the result the way Kind decodes encounterPlan:
            // kind plus one, or -1 for no encounter.
            DreamFloorLayout layout = new DreamFloorLayout { seed = seed, floor = floor, generator = 14 };
            DreamEncounterKind? kind = Roll(layout, Random(layout, markers));
            return kind.HasValue ? (int)kind.Value + 1 : -1;
        }

        private static DreamEncounterKind? Roll(DreamFloorLayout layout, DreamRandom rng)
        {
            DreamLootCatalog catalog = DreamLootCatalog.Current;
            // Drawn before the floor-1 shortcut so the draw is always used up.
            int roll = rng.Next(10000);
            if (layout.generator >= 14 && layout.floor == 1)
            {
                return DreamEncounterKind.Campfire;
            }
            // The chances add up as thresholds: with merchant 0.1, craftsman 0.05 and campfire
            // 0.05, rolls below 1000 give a merchant, below 1500 a craftsman, below 2000 a
            // campfire from generator 14, and the rest no encounter.
            if (roll < catalog.merchantChance * 10000d)
            {
                return DreamEncounterKind.Merchant;
            }
            if (roll < (catalog.merchantChance + catalog.craftsmanChance) * 10000d)
            {
                return DreamEncounterKind.Craftsman;
            }
            if (layout.generator >= 14 && roll < (catalog.merchantChance + catalog.craftsmanChance +
                catalog.campfireChance) * 10000d)
            {
                return DreamEncounterKind.Campfire;
            }
            return null;
        }

        internal static List<DreamMarkerPlacement> CampfirePoints(DreamFloorLayout layout,
            DreamSpawnPointCatalog markers)
        {
            // Keeps merchant and craftsman markers outside reserved rooms where the guaranteed
            // content still fits, keeps one per room and id pair, and sorts by room then id so
            // index picks are repeatable.
            return markers.Points(layout, DreamMarkerType.Merchant)
                .Concat(markers.Points(layout, DreamMarkerType.Craftsman))
                .Where(point => !DreamPopulationPlanner.Reserved(layout, point.room,
                    DreamPopulationPlanner.StartRoom(layout))
                && !DreamPopulationPlanner.Reserved(layout, point.room, layout.nextRoom)
                && !DreamPopulationPlanner.Reserved(layout, point.room, layout.wakeRoom)
                && DreamPopulationPlanner.CanFill(layout, markers, point.room, null,
                    DreamAuthoredContent.GuaranteeCount(layout)))
                .GroupBy(point => point.room + ":" + point.id).Select(group => group.First())
                .OrderBy(point => point.room).ThenBy(point => point.id, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Throws InvalidDataException for any encounter that breaks the generator-gated placement
        /// rules, the yaw range from 0 up to but not including 360, or the offer-count rules: 1 to
        /// MaximumOffers for merchants and none for other kinds. A null encounter means none and
        /// passes. When placed is set, the position must also lie inside the chosen room.
        /// </summary>
        internal static void Validate(DreamEncounter encounter, DreamFloorLayout layout, bool placed,
            int technology)
        {
            if (encounter == null)
            {
                return;
            }
            if (!Enum.IsDefined(typeof(DreamEncounterKind), encounter.kind) ||
                encounter.room < 0 || encounter.room >= DreamPopulationPlanner.SectionCount(layout) ||
                (layout.generator >= 12 && DreamPopulationPlanner.Reserved(layout, encounter.room,
                    DreamPopulationPlanner.StartRoom(layout))) ||
                (layout.generator >= 13 && (DreamPopulationPlanner.Reserved(layout, encounter.room,
                    layout.nextRoom) || DreamPopulationPlanner.Reserved(layout, encounter.room,
                    layout.wakeRoom))) ||
                (layout.generator < 9 && DreamFloorPlanner.Definition(layout.rooms[encounter.room].room).kind !=
                    DreamRoomKind.Room) || !encounter.position.Finite ||
                (placed && (layout.generator >= 9
                    ? !DreamPopulationPlanner.Contains(layout, encounter.room, encounter.position)
                    : !DreamContentPlacement.Allowed(layout, encounter.room, encounter.position))) ||
                !DreamPoint.FiniteValue(encounter.yaw) || encounter.yaw < 0f || encounter.yaw >= 360f ||
                (layout.generator >= 9 && !DreamSpawnPointCatalog.Identifier(encounter.marker)) ||
                encounter.offers == null || ((encounter.kind == DreamEncounterKind.Merchant &&
                    (encounter.offers.Count < 1 || encounter.offers.Count > MaximumOffers)) ||
                    ((encounter.kind != DreamEncounterKind.Merchant && encounter.offers.Count != 0) ||
                        (encounter.kind == DreamEncounterKind.Campfire && layout.generator < 14) ||
                        encounter.offers.Select(o => o == null ? null : o.id).Distinct().Count() !=
                        encounter.offers.Count)))
            {
                throw new InvalidDataException("Invalid dream encounter.");
            }
            foreach (DreamOffer offer in encounter.offers)
            {
                // Each offer needs an id of 1 to 32 characters, a prefab of 1 to 128, a tier from
                // 1 up to technology, an amount of 1 to 100 and a price of 1 to 10000.
                if (offer == null || string.IsNullOrEmpty(offer.id) || offer.id.Length > 32 ||
                    string.IsNullOrEmpty(offer.prefab) || offer.prefab.Length > 128 ||
                    offer.tier < 1 || offer.tier > technology || offer.amount < 1 ||
                    offer.amount > 100 || offer.price < 1 || offer.price > 10000)
                {
                    throw new InvalidDataException("Invalid dream merchant stock.");
                }
            }
        }
    }
}
