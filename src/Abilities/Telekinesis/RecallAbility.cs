/*
 * Holds Recall settings, a guarded wrapper around a recall drop, and automatic re-equip of a
 * recovered item. RecallConfig binds most options through ConfigBindings.Server with value ranges,
 * while the VFX and debug options are plain file bindings. RecallDropAttempt.Execute brackets
 * create and observe with the drop phase and a release step. RecallEquipment.TryEquip equips the
 * item when the hands allow it. During an attack or dodge it hands off to RecallEquipWaiter, which
 * retries every 0.1 s for up to 3 s.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using ElbeTec.Core;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    internal sealed class RecallConfig
    {
        internal readonly ConfigEntry<bool> Enabled, EnableVfx, DebugLogging, InventoryQuickThrowRecallEnabled;
        internal readonly ConfigEntry<float> ReturnDelay, SkillGain, CatchDistance;
        internal readonly ConfigEntry<int> UnlockCost;
        internal RecallConfig(ConfigFile file)
        {
            const string S = "Recall";
            Enabled = ConfigBindings.Server(file, S, "Enabled", true, "Enable Recall.");
            InventoryQuickThrowRecallEnabled = ConfigBindings.Server(file, S, "InventoryQuickThrowRecallEnabled", true, "Allow Recall for unequipped equipment launched from the last inventory cell by Quick Throw.");
            UnlockCost = ConfigBindings.Server(file, S, "UnlockCost", 5, new ConfigDescription("Weightless Dust to learn Recall.", new AcceptableValueRange<int>(1, 100)));
            ReturnDelay = ConfigBindings.Server(file, S, "ReturnDelay", 0.5f, new ConfigDescription("Delay after the real item is dropped.", new AcceptableValueRange<float>(0f, 10f)));
            SkillGain = ConfigBindings.Server(file, S, "SkillGain", 1f, new ConfigDescription("Native Telekinesis XP after successful item recovery.", new AcceptableValueRange<float>(0f, 100f)));
            CatchDistance = ConfigBindings.Server(file, S, "CatchDistance", 1.5f, new ConfigDescription("Catch radius in metres.", new AcceptableValueRange<float>(0.2f, 3f)));
            EnableVfx = file.Bind(S, "EnableVfx", true, "Show cyan return particles locally.");
            DebugLogging = file.Bind(S, "DebugLogging", false, "Log rejected Recall transactions.");
        }
    }
    public static class RecallDropAttempt
    {
        public static T Execute<T>(RecallState state, Func<T> create, Action<T> observe,
            Action release, Action<Exception> report)
        {
            // With no state, create runs ungated, and observe and release are skipped.
            if (state == null) return create();
            // When the drop cannot begin, default(T) is returned and release is not called.
            if (!state.TryBeginDrop()) return default(T);
            try
            {
                T value;
                // A failure in create is reported and rethrown, but the finally block still
                // cancels the drop and releases.
                try { value = create(); }
                catch (Exception error) { RecallTransferTransaction.Report(report, error); throw; }
                // A failure in observe is only reported, so the created value is still returned.
                try { observe(value); }
                catch (Exception error) { RecallTransferTransaction.Report(report, error); }
                return value;
            }
            finally
            {
                // If nothing advanced the phase past Launched, the drop is cancelled.
                if (state.Phase == RecallPhase.Launched) state.MoveTo(RecallPhase.Cancelled);
                // release runs after every begun drop, and its own failure is only reported.
                try { release(); }
                catch (Exception error) { RecallTransferTransaction.Report(report, error); }
            }
        }
    }
    internal static class RecallEquipment
    {
        internal static void TryEquip(Player player, ItemDrop.ItemData original, ManualLogSource log)
        {
            try
            {
                if (!(bool)player || original == null) return;
                var type = original.m_shared.m_itemType;
                // Tools count as one-handed; one-handed, two-handed and atgeir items all compete
                // for the weapon hands.
                bool oneHanded = type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.Tool;
                bool conflicts = oneHanded || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                    type == ItemDrop.ItemData.ItemType.Attach_Atgeir;
                var currentLeft = player.LeftItem;
                // The left hand is free when it is empty, or when it holds a shield and the item
                // is one-handed.
                bool free = currentLeft == null || (oneHanded && currentLeft.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
                if (!RecallReturnPath.CanEquip(true, PlayerAuthority.IsLocalOwner(player) &&
                    !player.IsDead() && !player.IsTeleporting(), player.GetInventory().ContainsItem(original),
                    player.RightItem == null, free, conflicts)) return;
                // During an attack or dodge the equip is deferred, with at most one waiter per
                // player.
                if (player.InAttack() || player.InDodge())
                {
                    if (!player.GetComponent<RecallEquipWaiter>())
                        player.gameObject.AddComponent<RecallEquipWaiter>().Initialize(player, original, log);
                    return;
                }
                player.EquipItem(original, false);
            }
            catch (Exception error) { log.LogError("Recall recovered the original item, but automatic equip failed: " + error); }
        }
    }
    internal sealed class RecallEquipWaiter : MonoBehaviour
    {
        private Player player; private ItemDrop.ItemData item; private ManualLogSource log; private float expires, next;
        internal void Initialize(Player player, ItemDrop.ItemData item, ManualLogSource log)
        {
            // The 3 s limit uses unscaled time, so time scaling does not stretch it.
            this.player = player; this.item = item; this.log = log; expires = Time.unscaledTime + 3f;
        }
        private void Update()
        {
            // The checks are throttled to once every 0.1 s.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.1f;
            // The waiter gives up when the player is no longer a live local owner or is
            // teleporting. It also gives up when the right hand is already occupied, the item left
            // the inventory or the time ran out.
            if (!PlayerAuthority.IsLocalOwner(player) || player.IsDead() || player.IsTeleporting() ||
                player.RightItem != null || !player.GetInventory().ContainsItem(item) ||
                Time.unscaledTime >= expires) { Destroy(this); return; }
            if (player.InAttack() || player.InDodge()) return;
            // TryEquip repeats all its checks, and the waiter removes itself whatever the outcome.
            RecallEquipment.TryEquip(player, item, log);
            Destroy(this);
        }
    }
}
