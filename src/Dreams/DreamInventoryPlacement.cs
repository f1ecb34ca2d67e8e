/*
 * Decides which inventory rows count as ordinary and moves items out of the other rows. If the
 * AzuExtendedPlayerInventory plugin is loaded, Initialize binds its row count and slot checks
 * through reflection. Without it, every row is ordinary. FindFree scans for an empty cell.
 * RecoverHidden moves items that sit below the ordinary rows and fail slot validation into free
 * ordinary cells.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ElbeTec.Dreams;

/// <summary>
/// Places restored awake items into the base Inventory rows, matching AzuExtendedPlayerInventory's vanilla/extension split.
/// </summary>
internal static class DreamInventoryPlacement
{
    private delegate bool SlotAt(Inventory inventory, Vector2i position, out int index);

    private static bool initialized;
    private static Func<Inventory, int> normalRows;
    private static SlotAt slotAt;
    private static Func<int, ItemDrop.ItemData, bool> slotValidates;

    /// <summary>
    /// If the plugin is present but a type or method is missing, GetType with true or Method throws
    /// before initialized is set, so the next call tries again.
    /// </summary>
    private static void Initialize()
    {
        if (initialized) return;
        if (Chainloader.PluginInfos.TryGetValue("Azumatt.AzuExtendedPlayerInventory", out var plugin))
        {
            var azu = plugin.Instance.GetType().Assembly;
            var layout = azu.GetType("AzuEPI.Core.InventoryHandlers.Layout", true);
            var api = azu.GetType("AzuEPI.API", true);
            normalRows = (Func<Inventory, int>)Method(layout, "NormalRows", typeof(Inventory)).CreateDelegate(typeof(Func<Inventory, int>));
            slotAt = (SlotAt)Method(api, "TryGetSlotIndexAtGridPos", typeof(Inventory), typeof(Vector2i), typeof(int).MakeByRefType()).CreateDelegate(typeof(SlotAt));
            slotValidates = (Func<int, ItemDrop.ItemData, bool>)Method(api, "SlotValidates", typeof(int), typeof(ItemDrop.ItemData)).CreateDelegate(typeof(Func<int, ItemDrop.ItemData, bool>));
        }
        initialized = true;
    }

    private static MethodInfo Method(Type type, string name, params Type[] parameters) =>
        type.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, parameters, null)
        ?? throw new MissingMethodException(type.FullName, name);

    internal static int NormalRows(Inventory inventory)
    {
        Initialize();
        // Without the plugin every row is ordinary; a count outside 1 to the height throws.
        int rows = normalRows?.Invoke(inventory) ?? inventory.GetHeight();
        if (rows < 1 || rows > inventory.GetHeight())
            throw new InvalidOperationException("Invalid ordinary dream inventory rows.");
        return rows;
    }

    internal static int LootRows(Inventory inventory)
    {
        // Example: height 5 with 4 ordinary rows gives 4, while height 4 with 4 ordinary rows
        // gives 0, since there are no extra rows.
        int rows = NormalRows(inventory);
        return rows < inventory.GetHeight() ? rows : 0;
    }

    /// <summary>
    /// Scans each row left to right, from the top or, with topFirst false, from the last given row
    /// upward; returns (-1, -1) when every cell is taken or rows is 0.
    /// </summary>
    internal static Vector2i FindFree(int width, int rows, Func<int, int, bool> occupied, bool topFirst = true)
    {
        for (int outer = 0; outer < rows; outer++)
            for (int x = 0; x < width; x++)
            {
                int y = topFirst ? outer : rows - 1 - outer;
                if (!occupied(x, y)) return new Vector2i(x, y);
            }
        return new Vector2i(-1, -1);
    }

    internal static Vector2i FindFree(Inventory inventory, int rows, bool topFirst = true) =>
        FindFree(inventory.GetWidth(), rows, (x, y) => inventory.GetItemAt(x, y) != null, topFirst);

    /// <summary>
    /// Moves only destination-restricted slots outside the ordinary block.
    /// Items in another mod's extension slots remain exactly at their saved grid positions.
    /// </summary>
    internal static void RecoverHidden(Inventory decoded, Inventory template)
    {
        int rows = NormalRows(template);
        // Without the plugin, rows always equals the height, so slotAt and slotValidates are only
        // reached when the plugin supplied them.
        if (rows == template.GetHeight()) return;
        RecoverHidden(decoded, rows, item => slotAt(template, item.m_gridPos, out int index) && slotValidates(index, item));
    }

    internal static void RecoverHidden(Inventory decoded, int rows, Func<ItemDrop.ItemData, bool> validExtraSlot)
    {
        foreach (var item in decoded.GetAllItems())
        {
            // Items in ordinary rows or in a validated extra slot stay; each other item takes the
            // first free ordinary cell, and the method throws if there is none.
            if (item.m_gridPos.y < rows || validExtraSlot(item)) continue;
            var free = FindFree(decoded, rows);
            if (free.x < 0)
                throw new InvalidOperationException("Hidden dream item cannot be restored into ordinary cells; checkpoint preserved.");
            item.m_gridPos = free;
        }
    }
}
