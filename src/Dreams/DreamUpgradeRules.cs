/*
 * Rules for upgrading items tied to a dream run. Price and DurabilityAfter do the arithmetic,
 * rejecting out-of-range input by throwing; UpgradeItem raises quality by one while keeping the
 * durability fraction. Maintainable, CanUpgrade and Eligible form a chain of stricter checks,
 * ending with the item's technology level from the loot catalog.
 */
namespace ElbeTec.Dreams;

internal static class DreamUpgradeRules
{
    /// <summary>
    /// Price is base cost times technology times quality squared, e.g. 5 × 3 × 4² = 240; the
    /// largest valid input, 100 × 8 × 100², is 8,000,000 and fits an int.
    /// </summary>
    internal static int Price(int technology, int quality, int baseCost)
    {
        if (technology < 1 || technology > 8 ||
            quality < 1 || quality > 100 ||
            baseCost < 1 || baseCost > 100)
            throw new System.ArgumentOutOfRangeException(nameof(quality), "Invalid dream upgrade pricing input.");
        return checked(baseCost * technology * quality * quality);
    }

    /// <summary>
    /// Keeps the durability fraction, capped at 1: 50 of 100 with a new maximum of 150 gives 75.
    /// </summary>
    internal static float DurabilityAfter(float durability, float oldMaximum, float newMaximum)
    {
        if (!DreamPoint.FiniteValue(durability) || !DreamPoint.FiniteValue(oldMaximum) ||
            !DreamPoint.FiniteValue(newMaximum) || durability < 0 || oldMaximum <= 0 ||
            newMaximum <= 0)
            throw new System.FormatException("Invalid dream upgrade durability.");
        return System.Math.Min(1f, durability / oldMaximum) * newMaximum;
    }

    internal static bool UpgradeItem(ItemDrop.ItemData item)
    {
        // Returns false once the item is at its maximum quality, so quality never exceeds it.
        if (item?.m_shared == null || item.m_quality < 1 || item.m_quality >= item.m_shared.m_maxQuality)
            return false;
        // Computed before the increment so the no-argument call reads the current level's maximum.
        float after = DurabilityAfter(item.m_durability, item.GetMaxDurability(), item.GetMaxDurability(item.m_quality + 1));
        item.m_quality++;
        item.m_durability = after;
        return true;
    }

    internal static bool CanUpgrade(ItemDrop.ItemData item, string run) =>
        Maintainable(item, run) &&
        item.m_shared.m_maxQuality > 1;

    internal static bool Maintainable(ItemDrop.ItemData item, string run)
    {
        // Only a single, non-stackable durability item whose stored dream run matches the given
        // run qualifies.
        if (item?.m_shared == null || !item.m_dropPrefab || item.m_stack != 1 || item.m_shared.m_maxStackSize != 1 ||
            !item.m_shared.m_useDurability || item.m_quality < 1 ||
            item.m_quality > item.m_shared.m_maxQuality ||
            !item.m_customData.TryGetValue("torrorex.utilitysorcery.item.dream_run", out var storedRun) || storedRun != run)
            return false;
        return item.IsWeapon() ||
            item.m_shared.m_armor > 0 || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ||
            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;
    }

    internal static bool Eligible(ItemDrop.ItemData item, string run, out int technology)
    {
        technology = 0;
        if (!CanUpgrade(item, run)) return false;
        // A technology of zero or less from the catalog makes the item ineligible.
        technology = DreamLootCatalog.Current.Technology(item.m_dropPrefab.name);
        return technology > 0;
    }
}
