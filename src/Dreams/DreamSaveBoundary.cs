using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ElbeTec.Dreams;

/// <summary>
/// Keeps the dream out of the ordinary character save. While a dream character is installed,
/// Player.Save writes the real inventory and foods set aside on entry, and the logout point is the
/// ordinary position instead of the dream region or the showroom gallery.
/// </summary>
internal static class DreamSaveBoundary
{
    private static readonly FieldInfo InventoryItems = AccessTools.Field(typeof(Inventory), "m_inventory");
    private static readonly FieldInfo PlayerFoods = AccessTools.Field(typeof(Player), "m_foods");

    /// <summary>
    /// True once the Player.Save patch is installed. DreamCharacterContext.Enter and the server's
    /// entry refuse a dream until then.
    /// </summary>
    internal static bool Ready { get; private set; }

    /// <summary>
    /// The swap needs the native item and food lists as fields of the expected types.
    /// </summary>
    private static bool Supported =>
        InventoryItems?.FieldType == typeof(List<ItemDrop.ItemData>) && PlayerFoods?.FieldType == typeof(List<Player.Food>) &&
        AccessTools.Method(typeof(Player), "Save", [typeof(ZPackage)]) != null;

    [HarmonyPatch(typeof(Player), "Save")]
    private static class Save
    {
        /// <summary>
        /// An unsupported layout leaves Player.Save unpatched and dream entry disabled.
        /// </summary>
        private static bool Prepare(MethodBase original)
        {
            bool supported = Supported;
            if (!supported && original == null && DreamRunManager.Current) DreamRunManager.Current.UnsupportedSaveLayout();
            if (original != null) Ready = supported;
            return supported;
        }

        /// <summary>
        /// Runs after every other prefix, so the dream checkpoint taken in DreamRunManager's prefix
        /// still reads the dream lists.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Player __instance, out (List<ItemDrop.ItemData> Items, List<Player.Food> Foods)? __state)
        {
            __state = null;
            DreamCharacterContext context = DreamCharacterContext.Current;
            if (!DreamCharacterContext.IsDreamInventory(__instance)) return;
            Inventory inventory = __instance.GetInventory();
            __state = ((List<ItemDrop.ItemData>)InventoryItems.GetValue(inventory), (List<Player.Food>)PlayerFoods.GetValue(__instance));
            InventoryItems.SetValue(inventory, context.RealInventory.GetAllItems());
            PlayerFoods.SetValue(__instance, context.RealFoods);
        }

        /// <summary>
        /// The dream lists go back even when the native save throws.
        /// </summary>
        private static Exception Finalizer(Player __instance, (List<ItemDrop.ItemData> Items, List<Player.Food> Foods)? __state, Exception __exception)
        {
            if (__state is { } dream)
            {
                InventoryItems.SetValue(__instance.GetInventory(), dream.Items);
                PlayerFoods.SetValue(__instance, dream.Foods);
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(PlayerProfile), "SetLogoutPoint")]
    private static class LogoutPoint
    {
        private static bool Prepare() => Supported;

        /// <summary>
        /// The showroom's recorded ground, then the origin of a return under way, then the real
        /// character's position captured on entry.
        /// </summary>
        private static void Prefix(ref Vector3 point)
        {
            DreamRoomShowroom showroom = DreamRoomShowroom.Current;
            DreamRunManager manager = DreamRunManager.Current;
            DreamCharacterContext context = DreamCharacterContext.Current;
            Vector3? ordinary = (showroom ? showroom.SavePosition : null) ?? (manager ? manager.OrdinarySavePosition : null)
                ?? (context != null && context.DreamItemsInstalled && context.Player == Player.m_localPlayer ? (Vector3?)(Vector3)context.Real.position : null);
            if (ordinary.HasValue) point = ordinary.Value;
        }
    }
}
