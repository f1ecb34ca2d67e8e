/*
 * While the local player is in a dream state, this code keeps the minimap closed and hides the
 * crafting, upgrade and repair parts of the inventory screen, then puts them back when the state
 * ends. DreamGameplayRestrictionRules decides that state from the dream inventory, character
 * switching and a protected teleport. Harmony patches on Minimap and InventoryGui call RefreshMap
 * and RefreshInventory on Update, Awake and Show, so the hiding is applied again on every pass.
 * Static fields hold the instance being restricted and its earlier state, and they are cleared
 * once that state is restored. Other prefixes block crafting, repair and exploration and redirect
 * inventory focus.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ElbeTec.Dreams;

internal static class DreamGameplayRestrictions
{
    /// <summary>
    /// Field references and a method delegate into private InventoryGui and Minimap members, so
    /// craft state, group focus and map frame counters can be read and written directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer = AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
    private static readonly AccessTools.FieldRef<InventoryGui, bool> MultiCrafting = AccessTools.FieldRefAccess<InventoryGui, bool>("m_multiCrafting");
    private static readonly AccessTools.FieldRef<InventoryGui, bool> TouchCrafting = AccessTools.FieldRefAccess<InventoryGui, bool>("m_touchMultiCrafting");
    private static readonly AccessTools.FieldRef<InventoryGui, bool> HoldingCraft = AccessTools.FieldRefAccess<InventoryGui, bool>("m_currentlyHoldingOnCraftButton");
    private static readonly AccessTools.FieldRef<InventoryGui, int> ActiveGroup = AccessTools.FieldRefAccess<InventoryGui, int>("m_activeGroup");
    private static readonly System.Action<InventoryGui, int, bool> SetGroup = AccessTools.MethodDelegate<System.Action<InventoryGui, int, bool>>(AccessTools.Method(typeof(InventoryGui), "SetActiveGroup", new[] { typeof(int), typeof(bool) }));
    private static readonly AccessTools.FieldRef<Minimap, int> HiddenMapFrames = AccessTools.FieldRefAccess<Minimap, int>("m_hiddenFrames");
    private static readonly AccessTools.FieldRef<Minimap, int> ShownMapFrames = AccessTools.FieldRefAccess<Minimap, int>("m_shownFrames");
    /// <summary>
    /// Each object hidden by Hide, paired with the activeSelf it had when first recorded;
    /// RefreshInventory restores these values and clears the list once the restriction lifts or the
    /// InventoryGui instance changes.
    /// </summary>
    private static readonly List<(GameObject target, bool active)> hidden = new();
    /// <summary>
    /// Child names looked up under m_crafting; names that Find does not resolve are skipped.
    /// </summary>
    private static readonly string[] CraftingPanels = { "TabsButtons", "RecipeList", "Decription", "topic", "TitlePanel", "station_icon", "Level" };
    /// <summary>
    /// The Minimap being held closed, with its mode and small-map visibility captured when the hold
    /// began; null means there is nothing to restore.
    /// </summary>
    private static Minimap map;
    private static Minimap.MapMode previousMode;
    private static bool previousSmallVisible;
    /// <summary>
    /// The InventoryGui whose objects are recorded in hidden; null means none are recorded.
    /// </summary>
    private static InventoryGui inventory;

    /// <summary>
    /// True only for the local player; the rules class combines whether this player has the dream
    /// inventory, is being switched by DreamCharacterContext, or is in the run's protected
    /// teleport.
    /// </summary>
    internal static bool ActiveFor(Player player) =>
        player && player == Player.m_localPlayer &&
        DreamGameplayRestrictionRules.Active(true, DreamCharacterContext.IsDreamInventory(player),
            DreamCharacterContext.Current is { Player: var switchingPlayer } && switchingPlayer == player && DreamCharacterContext.Current.Switching,
            DreamRunManager.Current?.Teleport is { Protected: true, Player: var teleportingPlayer } && teleportingPlayer == player);

    private static bool Active => ActiveFor(Player.m_localPlayer);

    /// <summary>
    /// Applies or lifts both restrictions on the current singleton instances right away instead of
    /// waiting for the next patched call.
    /// </summary>
    internal static void Refresh()
    {
        bool active = Active;
        RefreshMap(Minimap.instance, active);
        RefreshInventory(InventoryGui.instance, active);
    }

    private static void RefreshMap(Minimap current, bool active)
    {
        // Restores the held map when the restriction ends or a different Minimap appears. The call
        // goes through the MapMode prefix, which forces None while Active holds. The small root is
        // turned off again if it was not visible before.
        if (map && (!active || map != current))
        {
            map.SetMapMode(DreamGameplayRestrictionRules.ReturnMode(previousMode));
            if (map.m_mode == Minimap.MapMode.Small && !previousSmallVisible && map.m_smallRoot)
                map.m_smallRoot.SetActive(false);
        }
        if (!active || map != current)
            map = null;
        if (!active || !current)
            return;
        // The first pass for an instance captures its state. The small map counts as visible if
        // the large map was open or the small root was active.
        if (!map)
        {
            map = current;
            previousMode = current.m_mode;
            previousSmallVisible = current.m_mode == Minimap.MapMode.Large ||
                                   (current.m_smallRoot && current.m_smallRoot.activeSelf);
        }
        // Enforced on every pass, so a map reopened since the last pass is closed again.
        if (current.m_mode != Minimap.MapMode.None)
            current.SetMapMode(Minimap.MapMode.None);
        if (current.m_smallRoot && current.m_smallRoot.activeSelf)
            current.m_smallRoot.SetActive(false);
        if (current.m_largeRoot && current.m_largeRoot.activeSelf)
            current.m_largeRoot.SetActive(false);
        HiddenMapFrames.Invoke(current) = 3;
        ShownMapFrames.Invoke(current) = 0;
    }

    /// <summary>
    /// Records a target only once, so later calls cannot replace its original activeSelf with
    /// false, then deactivates it. Null or destroyed targets are ignored.
    /// </summary>
    private static void Hide(GameObject target)
    {
        if (!target)
            return;
        bool recorded = false;
        for (int index = 0; index < hidden.Count; index++)
            if (hidden[index].target == target) recorded = true;
        if (!recorded)
            hidden.Add((target, target.activeSelf));
        if (target.activeSelf)
            target.SetActive(false);
    }

    private static void RefreshInventory(InventoryGui current, bool active)
    {
        // Returns every recorded object that still exists to its saved state and skips destroyed
        // ones. The list is then empty, so the next activation captures fresh state.
        if (!active || inventory != current)
        {
            foreach ((GameObject target, bool value) in hidden)
                if (target)
                    target.SetActive(value);
            hidden.Clear();
            inventory = null;
        }
        if (!active || !current)
            return;
        // Panels are collected only on the first pass for an instance; later passes reuse hidden.
        if (!inventory)
        {
            inventory = current;
            if (current.m_crafting)
                foreach (string name in CraftingPanels)
                    if (current.m_crafting.Find(name) is { } child)
                        Hide(child.gameObject);
            if (current.m_recipeListRoot) Hide(current.m_recipeListRoot.gameObject);
            // The quality panel's parent is hidden only when it is the object named Decription,
            // which CraftingPanels also names; Hide's duplicate check keeps a single record.
            if (current.m_qualityPanel && current.m_qualityPanel.parent && current.m_qualityPanel.parent.name == "Decription")
                Hide(current.m_qualityPanel.parent.gameObject);
            if (current.m_tabCraft) Hide(current.m_tabCraft.gameObject);
            if (current.m_tabUpgrade) Hide(current.m_tabUpgrade.gameObject);
            if (current.m_craftButton) Hide(current.m_craftButton.gameObject);
            if (current.m_craftProgressPanel) Hide(current.m_craftProgressPanel.gameObject);
            if (current.m_repairPanel) Hide(current.m_repairPanel.gameObject);
            if (current.m_repairPanelSelection) Hide(current.m_repairPanelSelection.gameObject);
            if (current.m_repairButton) Hide(current.m_repairButton.gameObject);
        }
        // Each pass sets the craft timer to -1 and clears the multi-craft, touch and hold flags.
        CraftTimer.Invoke(current) = -1;
        MultiCrafting.Invoke(current) = TouchCrafting.Invoke(current) = HoldingCraft.Invoke(current) = false;
        // If group index 3 is active, focus is moved to group 1.
        if (ActiveGroup.Invoke(current) == 3)
            SetGroup.Invoke(current, 1, false);
        // Any recorded object that was reactivated since the last pass is turned off again.
        foreach ((GameObject target, _) in hidden)
            if (target && target.activeSelf)
                target.SetActive(false);
    }

    /// <summary>
    /// Rewrites every requested map mode to None while restricted, including the restoring call in
    /// RefreshMap.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "SetMapMode")]
    private static class MapMode
    {
        private static void Prefix(ref Minimap.MapMode mode)
        {
            if (Active)
                mode = Minimap.MapMode.None;
        }
    }

    [HarmonyPatch(typeof(Minimap), "Update")]
    private static class MapUpdate
    {
        /// <summary>
        /// RefreshMap runs first, and then MayUpdateMap decides from the restriction and
        /// m_hasGenerated whether the original Update runs.
        /// </summary>
        private static bool Prefix(Minimap __instance, bool ___m_hasGenerated)
        {
            bool active = Active;
            RefreshMap(__instance, active);
            return DreamGameplayRestrictionRules.MayUpdateMap(active, ___m_hasGenerated);
        }
    }

    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    private static class MapExploration
    {
        /// <summary>
        /// Returning false skips the original UpdateExplore for a restricted player.
        /// </summary>
        private static bool Prefix(Player player) => !ActiveFor(player);
    }
    
    /// <summary>
    /// After InventoryGui's Awake, Update and Show, this reapplies or lifts the inventory
    /// restriction. Priority.Last orders this postfix after other postfixes, so its hiding is what
    /// remains.
    /// </summary>
    [HarmonyPatch]
    private static class InventoryPresentation
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(InventoryGui), "Awake");
            yield return AccessTools.Method(typeof(InventoryGui), "Update");
            yield return AccessTools.Method(typeof(InventoryGui), "Show");
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(InventoryGui __instance) => RefreshInventory(__instance, Active);
    }

    [HarmonyPatch(typeof(InventoryGui), "SetActiveGroup", typeof(int), typeof(bool))]
    private static class InventoryFocus
    {
        /// <summary>
        /// Replaces the requested index with the one InventoryGroup picks from the group count, the
        /// cycling flag and whether a container is open.
        /// </summary>
        private static void Prefix(InventoryGui __instance, ref int index, bool ___m_inventoryGroupCycling)
        {
            if (Active)
                index = DreamGameplayRestrictionRules.InventoryGroup(index, __instance.m_uiGroups.Length, ___m_inventoryGroupCycling, __instance.IsContainerOpen());
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    private static class CraftExecution
    {
        /// <summary>
        /// Returning false skips DoCrafting entirely for a restricted player.
        /// </summary>
        private static bool Prefix(Player player) => !ActiveFor(player);
    }

    [HarmonyPatch]
    private static class CraftAndRepairInput
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(InventoryGui), "OnCraftPressed");
            yield return AccessTools.Method(typeof(InventoryGui), "OnRepairPressed");
            yield return AccessTools.Method(typeof(InventoryGui), "RepairOneItem");
        }

        /// <summary>
        /// The craft and repair button handlers and RepairOneItem all do nothing while the local
        /// player is restricted; Active needs no argument.
        /// </summary>
        private static bool Prefix() => !Active;
    }
}
