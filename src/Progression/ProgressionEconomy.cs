/*
 * Prices and carries out fragment purchases of ability modifiers and extra ability slots, and
 * binds the server-side settings for early progression and the food stats. Each buy method checks
 * every precondition first, then asks SorceryProgression to apply the change, and takes fragments
 * only after that call reports success. UpgradeQuote bundles a level, an optional limit, a cost
 * and a purchase flag into one read-only value.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using ElbeTec.Core;
using UnityEngine;

namespace ElbeTec.Progression
{
    internal readonly struct UpgradeQuote
    {
        internal readonly long Level;
        internal readonly long? Limit;
        internal readonly long Cost;
        internal readonly bool CanPurchase;
        /// <summary>
        /// A null Limit means no cap, so AtLimit is then always false.
        /// </summary>
        internal bool AtLimit => Limit.HasValue && Level >= Limit.Value;
        internal UpgradeQuote(long level, long? limit, long cost, bool canPurchase)
        {
            Level = level; Limit = limit; Cost = cost; CanPurchase = canPurchase;
        }
    }

    internal static class DreamProgressionEconomy
    {
        /// <summary>
        /// An ability costs 25 fragments per modifier until it has 4 learned, after which the price
        /// is 0; for example 3 learned gives 25 and 4 gives 0.
        /// </summary>
        internal static int ModifierCost(PlayerSorceryData data, string ability)
        {
            return data.learnedModifiers.Count(m => m.abilityId == ability) >= 4
                ? 0
                : 25;
        }

        internal static bool BuyModifier(PlayerSorceryData data, string ability, string modifier)
        {
            int cost = ModifierCost(data, ability);
            // A price of 0 counts as not for sale. The learn call comes last, so it runs only
            // after the awakening, price and balance checks pass, and any false result leaves
            // fragments unchanged.
            if (!data.FirstAwakeningCompleted || cost <= 0 || data.fragments < cost || !SorceryProgression.LearnModifier(data, ability, modifier))
                return false;
            data.fragments -= cost;
            // Records the price paid on the entry just learned, matched by both ability id and
            // modifier id.
            data.learnedModifiers.Find(m => m.abilityId == ability && m.id == modifier).fragmentsSpent = cost;
            return true;
        }

        internal static int SlotCost(PlayerSorceryData data)
        {
            return SlotCost(data.slots.Count);
        }

        /// <summary>
        /// The price depends on slots already open: 1 gives 50 and 2 gives 1000. Any other count,
        /// including 0 or 3 and more, gives 0, which BuySlot refuses.
        /// </summary>
        internal static int SlotCost(int openedSlots)
        {
            switch (openedSlots)
            {
                case 1: return 50;
                case 2: return 1000;
            }
            return 0;
        }

        internal static bool BuySlot(PlayerSorceryData data, int expectedCount)
        {
            int cost = SlotCost(data);
            // expectedCount must equal the current slot count, so a repeated request made after
            // the count changed fails instead of buying a further slot. The slotFragmentsSpent
            // test refuses any purchase whose cost would push that total past long.MaxValue.
            if (!data.FirstAwakeningCompleted || data.slots.Count != expectedCount || cost <= 0 || data.fragments < cost ||
                data.slotFragmentsSpent > long.MaxValue - cost || !SorceryProgression.AddSlot(data))
                return false;
            data.fragments -= cost;
            data.slotFragmentsSpent += cost;
            return true;
        }
    }

    internal sealed class EarlyProgressionConfig
    {
        internal readonly ConfigEntry<bool> ResourceRequirementsEnabled;
        internal readonly ConfigEntry<int> ShiftCost;
        internal readonly ConfigEntry<int> AirShiftCost;
        internal readonly ConfigEntry<float> FoodEitr;
        internal readonly ConfigEntry<float> FoodHealth;
        internal readonly ConfigEntry<float> FoodStamina;
        internal readonly ConfigEntry<float> FoodDuration;
        internal EarlyProgressionConfig(ConfigFile file)
        {
            const string section = "Progression";
            ResourceRequirementsEnabled = ConfigBindings.Server(file, section, "ResourceRequirementsEnabled", true,
                "Enable item-based learning. Disabling locks resource unlocks; it never makes them free.");
            ShiftCost = ConfigBindings.Server(file, section, "ShiftTremblingDustCost",
                1,
                new ConfigDescription("Trembling Dust consumed to learn Shift.", new AcceptableValueRange<int>(1, 100)));
            AirShiftCost = ConfigBindings.Server(file, section, "AirShiftTremblingDustCost", 3,
                new ConfigDescription("Trembling Dust consumed to learn Air Shift.", new AcceptableValueRange<int>(1, 100)));
            FoodEitr = Food(file, "TremblingNeckTailEitr", 25f, 0f, 30f);
            FoodHealth = Food(file, "TremblingNeckTailHealth", 25f, 1f, 50f);
            FoodStamina = Food(file, "TremblingNeckTailStamina", 8f, 1f, 30f);
            FoodDuration = Food(file, "TremblingNeckTailDuration", 1200f, 60f, 3600f);
        }
        /// <summary>
        /// Binds one entry in the "Food" section with a shared description and a range; duration,
        /// for example, defaults to 1200 within 60 to 3600.
        /// </summary>
        private static ConfigEntry<float> Food(ConfigFile file, string key, float value, float min, float max)
        {
            return ConfigBindings.Server(file, "Food", key, value,
                new ConfigDescription("Native food stat; refreshes the registered food template on reload.", new AcceptableValueRange<float>(min, max)));
        }
    }
}
