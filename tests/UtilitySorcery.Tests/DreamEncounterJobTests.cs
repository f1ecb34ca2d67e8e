/*
 * Plays a dream run through input as a player would. Dream builds a debug world and enters it by
 * potion. UseAt walks to a point, aims at it and presses E, with Shift held if asked, then lets
 * the engine run. Take and the first test loot finds and sell them. The second test gathers a
 * weapon and coins, descends floors until the merchant or the craftsman appears, and checks the
 * coins, the weapon's quality and its durability. Run is read again on every access, so after a
 * descent it gives the new floor.
 */
using System.Linq;
using ElbeTec.Dreams;
using UnityEngine;
using Xunit;

namespace UtilitySorcery.Tests
{
    /// <summary>A dream run's finds, merchant and craftsman, used as a player does through the world start.</summary>
    public class DreamEncounterJobTests
    {
        private static TestWorld Dream()
        {
            var world = DreamJobTests.DebugWorld();
            DreamJobTests.EnterByPotion(world);
            return world;
        }

        private static DreamRun Run => DreamRunManager.Current.DisplayRun;

        /// <summary>Walks room by room to the point in the given room, stops short of it, looks at it and presses E.</summary>
        private static void UseAt(TestWorld world, int from, int room, Vector3 point, bool shift = false)
        {
            DreamJobTests.WalkRooms(world, from, room);
            // The target spot lies 1.2 units short of the point, on the line from the point back
            // toward the player's current position.
            DreamJobTests.WalkTo(world, point + (world.Player.transform.position - point).normalized * 1.2f);
            // Aims the eye at 0.3 units above the point.
            world.Player.SetLookDir(point + Vector3.up * 0.3f - world.Player.m_eye.position);
            world.Frames(2);
            // Shift is held only around the E press and is released right after it.
            Input.Hold(KeyCode.LeftShift, shift);
            Input.Press(KeyCode.E);
            world.Frames(2);
            Input.Hold(KeyCode.LeftShift, false);
            EngineLoop.RunSeconds(1f, 0.02f);
        }

        /// <summary>The merchant's and craftsman's room plays their music in place of the dungeon track.</summary>
        private static void HearEncounterMusic(TestWorld world)
        {
            // Until polls for the line for up to 10 seconds, and the Assert then turns a miss into
            // a failure that shows the output.
            const string music = "[Heard] music: UtilitySorcery.Dreams.Safe.";
            DreamJobTests.Until(() => world.Output.Contains(music), 10f);
            Assert.Contains(music, world.Output);
        }

        /// <summary>
        /// Counts coins by the item's name token.
        /// </summary>
        private static int Coins(TestWorld world) => world.Player.GetInventory().CountItems("$item_coins");

        [Fact]
        public void FindsAreLootedAndSoldWithShift()
        {
            using var world = Dream();
            var spawn = Run.layout.spawnRoom;
            // Excludes coins, weapons and equipment, and puts finds in the spawn room first, so
            // the first walk is as short as possible.
            var finds = DreamFloorContent.AllFinds(Run.content).Where(f => f.category != DreamLootCategory.Coins && f.category != DreamLootCategory.Weapon && f.category != DreamLootCategory.Equipment)
                .OrderBy(f => f.room == spawn ? 0 : 1).Take(2).ToArray();
            // A find's visual is matched to its data by the GameObject's name, which equals the
            // find's id.
            var first = Object.FindObjectsByType<DreamFindInteraction>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).First(f => f.name == finds[0].id);
            UseAt(world, spawn, finds[0].room, first.transform.position);
            // The failure message carries the last 5000 characters of output.
            Assert.True(DreamFloorContent.AllFinds(Run.content).First(f => f.id == finds[0].id).taken, world.Output.Substring(System.Math.Max(0, world.Output.Length - 5000)));
            // Sums every stack of the find's prefab, since the amount may be split across slots.
            Assert.Equal(finds[0].amount, world.Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == finds[0].prefab).Sum(i => i.m_stack));
            int coins = Coins(world);
            var second = Object.FindObjectsByType<DreamFindInteraction>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).First(f => f.name == finds[1].id);
            // Starts from the first find's room, where the player now stands; Shift sells this
            // find, so the coin count must rise.
            UseAt(world, finds[0].room, finds[1].room, second.transform.position, shift: true);
            Assert.True(DreamFloorContent.AllFinds(Run.content).First(f => f.id == finds[1].id).taken, world.Output.Substring(System.Math.Max(0, world.Output.Length - 5000)));
            Assert.True(Coins(world) > coins);
        }

        /// <summary>Walks to a find from the room the player stands in and takes it (Shift sells it); returns its room.</summary>
        internal static int Take(TestWorld world, int from, DreamFind find, bool sell)
        {
            var visual = Object.FindObjectsByType<DreamFindInteraction>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).First(f => f.name == find.id);
            UseAt(world, from, find.room, visual.transform.position, sell);
            return find.room;
        }

        [Fact]
        public void TheMerchantSellsOrTheCraftsmanUpgradesAndRepairs()
        {
            using var world = Dream();
            // Floor 1 (a campfire floor): a weapon is taken and other finds are sold or taken until there are coins to spend.
            int room = Run.layout.spawnRoom;
            // The weapon is taken without selling, so the craftsman branch has something to wear
            // down and upgrade.
            var weapon = DreamFloorContent.AllFinds(Run.content).First(f => f.category == DreamLootCategory.Weapon);
            room = Take(world, room, weapon, false);
            // Takes finds until the player holds at least 18 coins. Coin finds are taken, every
            // other category is sold, and finds in the current room come first. If no untaken find
            // is left, First throws.
            while (Coins(world) < 18)
            {
                var find = DreamFloorContent.AllFinds(Run.content).Where(f => !f.taken && f.category != DreamLootCategory.Weapon && f.category != DreamLootCategory.Equipment)
                    .OrderBy(f => f.room == room ? 0 : 1).First();
                room = Take(world, room, find, find.category != DreamLootCategory.Coins);
            }
            DreamJobTests.WalkRooms(world, room, Run.layout.spawnRoom);
            // Floors go down by the candle until one holds the merchant or the craftsman.
            while (Run.content.encounter.kind == DreamEncounterKind.Campfire)
            {
                int next = Run.floor + 1;
                DreamJobTests.DescendByCandle(world);
                // Waits up to 40 seconds until the status reports the next floor active and the
                // current run agrees.
                DreamJobTests.Until(() => world.Type("sorcery dream status").Contains($"floor={next} state=Active") && Run?.floor == next, 40f);
                world.Frames(20);
            }
            var encounter = Run.content.encounter;
            Assert.True(encounter.kind != DreamEncounterKind.Campfire, world.Output.Substring(System.Math.Max(0, world.Output.Length - 5000)));
            var club = world.Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == weapon.prefab);
            int coins = Coins(world);
            if (encounter.kind == DreamEncounterKind.Merchant)
            {
                DreamJobTests.WalkRooms(world, Run.layout.spawnRoom, encounter.room);
                HearEncounterMusic(world);
                // Chooses the cheapest offer the player can afford, so the coin check below is
                // exact.
                var offer = Object.FindObjectsByType<DreamMerchantOffer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Where(o => o.Data.price <= coins).OrderBy(o => o.Data.price).First();
                string id = offer.Data.id;
                UseAt(world, encounter.room, encounter.room, offer.transform.position);
                Assert.True(Run.content.encounter.offers.First(o => o.id == id).sold, world.Output.Substring(System.Math.Max(0, world.Output.Length - 5000)));
                Assert.Equal(coins - offer.Data.price, Coins(world));
                Assert.DoesNotContain("Confirmation sound unavailable", world.Output);
                // Returns early, so the craftsman steps run only on a craftsman floor.
                return;
            }
            // The craftsman: a few swings wear the weapon, then his screen upgrades it and repairs it for coins.
            world.Player.UseItem(null, club, true);
            for (int swing = 0; swing < 3; swing++) { Input.Press(KeyCode.Mouse0); EngineLoop.RunSeconds(0.6f, 0.02f); }
            Assert.True(club.m_durability < club.GetMaxDurability());
            DreamJobTests.WalkRooms(world, Run.layout.spawnRoom, encounter.room);
            HearEncounterMusic(world);
            var npc = Object.FindObjectsByType<DreamCraftsman>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).First();
            // Aims one unit above the NPC's origin.
            UseAt(world, encounter.room, encounter.room, npc.transform.position + Vector3.up);
            string screen = string.Join("\n", UtilitySorcery.Example.ScreenText.Describe(out _));
            Assert.True(screen.Contains("Upgrade"), screen + world.Output.Substring(System.Math.Max(0, world.Output.Length - 5000)));
            { string c = Click("item_coins"); Assert.True(c == null, c + string.Join("\n", UtilitySorcery.Example.ScreenText.Describe(out _))); }
            EngineLoop.RunSeconds(1f, 0.02f);
            Assert.Equal(2, world.Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == weapon.prefab).m_quality);
            { string c = Click("Repair"); Assert.True(c == null, c + string.Join("\n", UtilitySorcery.Example.ScreenText.Describe(out _))); }
            { string c = Click("item_coins"); Assert.True(c == null, c + string.Join("\n", UtilitySorcery.Example.ScreenText.Describe(out _))); }
            EngineLoop.RunSeconds(1f, 0.02f);
            // The item is looked up again rather than reusing the earlier reference.
            club = world.Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == weapon.prefab);
            Assert.Equal(club.GetMaxDurability(), club.m_durability);
            Assert.True(Coins(world) < coins);
        }

        /// <summary>Clicks the first enabled screen entry whose label holds the text.</summary>
        private static string Click(string label)
        {
            // Only lines that start with "[" are clickable entries. Click takes a 1-based number,
            // hence index + 1.
            var lines = UtilitySorcery.Example.ScreenText.Describe(out _).Where(line => line.StartsWith("[")).ToList();
            int index = lines.FindIndex(line => line.Contains(label) && !line.Contains("(disabled)"));
            return index < 0 ? "No " + label + " in: " + string.Join(" | ", lines) : UtilitySorcery.Example.ScreenText.Click(index + 1);
        }
    }
}
