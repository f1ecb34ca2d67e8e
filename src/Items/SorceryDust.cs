/*
 * Registers Sorcery Dust as a consumable cloned from the vanilla BarleyFlour prefab, with no
 * crafting requirements, and prevents it from being consumed. Registration waits for Jotunn's
 * vanilla-prefabs event and unsubscribes after one attempt, whether it succeeds or fails. Dispose
 * also unsubscribes and releases the icon resolver. A Harmony prefix on Player.ConsumeItem
 * intercepts only this item.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ElbeTec.Items;

internal sealed class SorceryDust : IDisposable
{
    private readonly ManualLogSource logger;
    private bool registered;
    private readonly EarlyProgressionItemIcons icons;

    internal SorceryDust(ManualLogSource logger)
    {
        this.logger = logger;
        icons = new EarlyProgressionItemIcons(logger);
        PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    private void Register()
    {
        if (registered) return;
        try
        {
            var item = new CustomItem("TorrorexUS_SorceryDust", "BarleyFlour", new ItemConfig
            {
                Name = "$reddequs_item_sorcery_dust_name",
                Description = "$reddequs_item_sorcery_dust_description",
                Amount = 1,
                Enabled = false,
                Requirements = Array.Empty<RequirementConfig>()
            });
            var shared = item.ItemDrop.m_itemData.m_shared;
            Sprite icon = icons.Resolve("TorrorexUS_SorceryDust");
            // Without a resolved sprite, the icons cloned from the flour stay in place.
            if (icon) shared.m_icons = [icon];
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_consumeStatusEffect = null;
            // Food values are zeroed so the consumable carries no food effect.
            shared.m_food = shared.m_foodStamina = shared.m_foodEitr = 0;
            shared.m_maxStackSize = 10;
            shared.m_weight = 0.2f; shared.m_value = 0;
            shared.m_questItem = false; shared.m_useDurability = false;
            if (!ItemManager.Instance.AddItem(item))
                throw new InvalidOperationException("Jotunn rejected Sorcery Dust.");
            // Set only after AddItem succeeds. A failed attempt is not retried, because the
            // finally block unsubscribes in either case.
            registered = true;
            logger.LogInfo("Registered legacy Sorcery Dust without a crafting recipe.");
        }
        catch (Exception failure) { logger.LogError("Sorcery Dust registration failed: " + failure); }
        finally { PrefabManager.OnVanillaPrefabsAvailable -= Register; }
    }

    public void Dispose()
    {
        icons.Dispose();
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    private static class ConsumeHook
    {
        private static bool Prefix(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
        {
            // Every other item, or one without a drop prefab, passes through to the game's own
            // method.
            if (item?.m_dropPrefab == null || item.m_dropPrefab.name != "TorrorexUS_SorceryDust") return true;
            // Skips the game's method and reports that nothing was consumed.
            __result = false; return false;
        }
    }
}
