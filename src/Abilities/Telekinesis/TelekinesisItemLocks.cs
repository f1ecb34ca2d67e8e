/*
 * Keeps drops that telekinesis, quick throws or recalls are using out of the game's normal item
 * handling, and works out what a launch costs an item. Locked is the single test. Harmony prefixes
 * on pickup, despawn, stack removal, ownership requests and auto-stacking consult it and cancel
 * the native method for locked drops, and a transpiler keeps locked neighbours out of merges. Load
 * hooks hand new or reloaded drops to the network manager, the owner destroys spent drops once
 * their lease is gone, and ZDO owner changes pass through a shared rule. TelekinesisLaunchCost
 * applies or previews the launch charge and writes durability so that the native save keeps the
 * rounded value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis;

internal static class TelekinesisItemLocks
{
    /// <summary>
    /// Any one condition locks the drop: a protecting quick-throw flight, a recall flight, an empty
    /// stack, or, on a valid network view, the spent flag, a live lease or a pending item request
    /// for the ZDO. For a null or destroyed item only the recall check can return true.
    /// </summary>
    internal static bool Locked(ItemDrop item)
    {
        if (item && item.GetComponent<InventoryQuickThrowFlight>()?.Protects == true) return true;

        if (RecallFlight.Locked(item)) return true;
        if (item && item.m_itemData.m_stack <= 0) return true;
        ZNetView view = item ? item.GetComponent<ZNetView>() : null;
        return view && view.IsValid()
            && (view.GetZDO().GetBool("torrorex.utilitysorcery.zdo.telekinesis.spent")
                || TelekinesisNetworkManager.Locked(view.GetZDO().m_uid) != null
                || TelekinesisNetworkManager.PendingItem(view.GetZDO().m_uid));
    }

    /// <summary>
    /// Replaces a locked drop with null. The transpiler below applies this to the result of
    /// GetComponent&lt;ItemDrop&gt; inside AutoStackItems.
    /// </summary>
    private static ItemDrop MergeCandidate(ItemDrop item) => Locked(item) ? null : item;

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.CanPickup))]
    private static class CanPickup
    {
        /// <summary>
        /// While the drop is locked, CanPickup reports false and the native check is skipped.
        /// </summary>
        private static bool Prefix(ItemDrop __instance, ref bool __result)
        {
            if (!Locked(__instance)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Pickup))]
    private static class Pickup
    {
        private static bool Prefix(ItemDrop __instance) => !Locked(__instance);
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.TimedDestruction))]
    private static class Despawn
    {
        private static bool Prefix(ItemDrop __instance) => !Locked(__instance);
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.RemoveOne))]
    private static class RemoveOne
    {
        /// <summary>
        /// While the drop is locked, RemoveOne reports that nothing was removed and the stack stays
        /// as it is.
        /// </summary>
        private static bool Prefix(ItemDrop __instance, ref bool __result)
        {
            if (!Locked(__instance)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "RPC_RequestOwn")]
    private static class RequestOwn
    {
        /// <summary>
        /// Skipping the request means a locked drop keeps its current owner.
        /// </summary>
        private static bool Prefix(ItemDrop __instance) => !Locked(__instance);
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.AutoStackItems))]
    private static class AutoStack
    {
        /// <summary>
        /// A locked drop does not gather other drops into itself. The transpiler handles the
        /// reverse case.
        /// </summary>
        private static bool Prefix(ItemDrop __instance) => !Locked(__instance);

        /// <summary>
        /// Inserts a MergeCandidate call right after the generic GetComponent&lt;ItemDrop&gt; call,
        /// so that result is filtered on the stack before the method uses it. Exactly one such call
        /// must match. Any other count throws during patching.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int count = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (instruction.operand is not MethodInfo method || method.Name != nameof(Component.GetComponent)
                    || !method.IsGenericMethod || method.GetGenericArguments()[0] != typeof(ItemDrop)) continue;
                yield return new CodeInstruction(OpCodes.Call, typeof(TelekinesisItemLocks)
                    .GetMethod(nameof(MergeCandidate), BindingFlags.NonPublic | BindingFlags.Static));
                count++;
            }

            if (count != 1) throw new InvalidOperationException($"Expected one ItemDrop merge candidate; found {count}");
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    private static class Loaded
    {
        /// <summary>
        /// The prefix runs before the native Awake. The postfix lets the active network manager
        /// correct the drop and is skipped when there is no manager.
        /// </summary>
        private static void Prefix(ItemDrop __instance) => InventoryQuickThrowExtraction.InitializeShell(__instance);
        private static void Postfix(ItemDrop __instance)
        { if (TelekinesisNetworkManager.Current) TelekinesisNetworkManager.Current.CorrectLoadedItem(__instance); }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Load))]
    private static class Reloaded
    {
        /// <summary>
        /// A reload repeats the same correction that runs after Awake.
        /// </summary>
        private static void Postfix(ItemDrop __instance)
        { if (TelekinesisNetworkManager.Current) TelekinesisNetworkManager.Current.CorrectLoadedItem(__instance); }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.SlowUpdate))]
    private static class SpentDrop
    {
        /// <summary>
        /// Only the owner acts. A drop flagged spent that has no remaining lease is destroyed
        /// through the network scene, and its native update is skipped. A spent drop that still has
        /// a lease keeps updating.
        /// </summary>
        private static bool Prefix(ItemDrop __instance)
        {
            var view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return true;
            ZDO zdo = view.GetZDO();
            if (!zdo.GetBool("torrorex.utilitysorcery.zdo.telekinesis.spent")
                || TelekinesisNetworkManager.Locked(zdo.m_uid) != null) return true;
            ZNetScene.instance.Destroy(__instance.gameObject);
            return false;
        }
    }

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwner))]
    private static class Ownership
    {
        /// <summary>
        /// The shared rule gets the current and requested owner, whether a lease holds this ZDO,
        /// whether the manager is changing owner, and whether a recall lease protects the owner. A
        /// false result cancels SetOwner.
        /// </summary>
        private static bool Prefix(ZDO __instance, long uid)
        {
            TelekinesisLease lease = TelekinesisNetworkManager.Locked(__instance.m_uid);
            return ElbeTec.Core.SorceryOwnershipRules.Allow(__instance.GetOwner(), uid, lease != null,
                TelekinesisNetworkManager.ChangingOwner, RecallLease.ProtectsOwner(__instance));
        }
    }
}

internal static class TelekinesisLaunchCost
{
    /// <summary>
    /// Changes the item and returns whether it should now be destroyed. A durability item loses one
    /// point, so 57.456 becomes 56.46, and is destroyed only at zero when it is set to be destroyed
    /// on breaking. A consumable loses one from its stack and is destroyed at zero. Anything else
    /// costs nothing and returns false.
    /// </summary>
    internal static bool Apply(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_useDurability)
        {
            item.m_durability = RemainingDurability(item.m_durability);
            return item.m_durability == 0f && item.m_shared.m_destroyBroken;
        }
        if (!TelekinesisThrowDamage.Consumable(item)) return false;
        item.m_stack = Math.Max(0, item.m_stack - 1);
        return item.m_stack == 0;
    }

    /// <summary>
    /// Computes the same charge as Apply without changing the item, so the two must stay in step.
    /// </summary>
    internal static void Expected(ItemDrop.ItemData item, out int count, out float durability, out bool destroy)
    {
        count = item.m_stack;
        durability = item.m_durability;
        destroy = false;
        if (item.m_shared.m_useDurability)
        {
            durability = RemainingDurability(durability);
            destroy = durability == 0f && item.m_shared.m_destroyBroken;
        }
        else if (TelekinesisThrowDamage.Consumable(item))
        {
            count = Math.Max(0, count - 1);
            destroy = count == 0;
        }
    }

    // Rounds to hundredths, charges one durability point and clamps at zero.
    internal static float RemainingDurability(float value)
    { return (float)(Math.Max(0d, Math.Round(value * 100d) - 100d) / 100d); }

    // Steps the value up by one float increment when a truncation to
    // hundredths would otherwise fall below the rounded value.
    internal static float ForNativeWrite(float value)
    {
        double intended = Math.Round(value * 100d);
        float durability = (float)(intended / 100d);
        // Only values from 0 up to below one million are adjusted. Adding one to the bit pattern
        // of a non-negative float gives the next larger float, so truncating it times 100 reaches
        // the intended hundredths count.
        if (durability >= 0f && durability < 1000000f
            && (int)(durability * 100f) < intended)
            durability = BitConverter.Int32BitsToSingle(BitConverter.SingleToInt32Bits(durability) + 1);
        return durability;
    }

    // Writes the item with the native-safe durability, then restores the live value.
    internal static void Save(ItemDrop.ItemData item, ZDO zdo)
    {
        // The finally block restores the live durability even if SaveToZDO throws, so only the
        // saved copy carries the adjusted value.
        float live = item.m_durability;
        try
        {
            item.m_durability = ForNativeWrite(live);
            ItemDrop.SaveToZDO(item, zdo);
        }
        finally { item.m_durability = live; }
    }

    /// <summary>
    /// True only while this ZDO's lease is Launched or Settling and the committed-lease string on
    /// the ZDO matches that lease's Id. A record left by another lease does not count.
    /// </summary>
    internal static bool ChargedZero(ZNetView view)
    {
        if (!view || !view.IsValid()) return false;
        ZDO zdo = view.GetZDO();
        TelekinesisLease lease = TelekinesisNetworkManager.Locked(zdo.m_uid);
        return lease != null && (lease.Phase == TelekinesisPhase.Launched
            || lease.Phase == TelekinesisPhase.Settling)
            && zdo.GetString("torrorex.utilitysorcery.zdo.telekinesis.committed_lease") == lease.Id;
    }
}
