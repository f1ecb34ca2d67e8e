/*
 * Tracks thrown weapons and quick-thrown items that a player can recall, and moves the landed
 * world item back into the inventory. RecallService installs Harmony hooks and gates the feature
 * per player. It stores a reserve indicator in the player's ZDO, which Available reads back. It
 * attaches tracking and flight components to qualifying projectiles and drops, keyed weakly by
 * projectile and by inventory item. RecallTransfer inserts a world item, and
 * RecallTransferTransaction sequences reserve, insert, verification, and then finish, restore or
 * an uncertain result.
 */
#define TRACE
using System;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using ElbeTec.Core;
using ElbeTec.Effects;
using ElbeTec.Progression;
using ElbeTec.Skills;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis;

internal sealed class RecallService : IDisposable
{
    internal readonly RecallConfig Config;
    internal readonly SkillService Skills;
    internal readonly ManualLogSource Log;
    private readonly SorceryPersistence progression;
    private readonly SorceryAwakeningService awakening;
    private readonly Harmony patches;
    /// <summary>
    /// Set by the constructor, and cleared by Dispose only while it still points at that instance.
    /// </summary>
    internal static RecallService Current { get; private set; }
    internal bool Ready => patches != null && WeaponProjectileLaunch.Ready;
    /// <summary>
    /// Weak tables let entries vanish with their projectile or item. shots holds one Shot per
    /// projectile, and sourceUnits holds the latest Shot per source item.
    /// </summary>
    private readonly ConditionalWeakTable<Projectile, Shot> shots = new();
    private readonly ConditionalWeakTable<ItemDrop.ItemData, Shot> sourceUnits = new();

    internal RecallService(RecallConfig config, SorceryPersistence progression,
        SorceryAwakeningService awakening, SkillService skills, ManualLogSource log)
    {
        Config = config; Skills = skills; this.progression = progression; this.awakening = awakening; Log = log;
        // Current is assigned before the hooks are installed, so a hook that reads it during
        // installation already sees this instance.
        Current = this;
        patches = RecallHooks.Install(log);
        config.Enabled.SettingChanged += Changed;
        // The same recalculation runs on every Enabled setting change and again at the end of
        // Dispose.
        awakening.Recalculate(Player.m_localPlayer);
    }

    private void Changed(object sender, EventArgs args) { awakening.Recalculate(Player.m_localPlayer); }
    internal bool Enabled(Player player)
    {
        return Ready && Config.Enabled.Value && PlayerAuthority.IsLocalOwner(player) &&
            !player.IsDead() && !player.IsTeleporting() && progression.IsAwakened(player) &&
            progression.AbilityAssigned(player, "telekinesis") &&
            progression.ModifierEnabled(player, "telekinesis", "recall");
    }
    internal void ApplyReserve(Player player, ref float maximum)
    {
        if (!PlayerAuthority.IsLocalOwner(player)) return;
        bool enabled = Enabled(player);
        maximum = RecallRules.Reserve(maximum, AbilityBalanceRuntime.Get(player,
            "telekinesis", "recall").Reserve, enabled, out bool available);
        // Indicator 0 means recall is off, 1 means on but the reserve could not be held, and 2
        // means the reserve is held.
        int state = !enabled ? 0 : available ? 2 : 1;
        var zdo = player.GetComponent<ZNetView>().GetZDO();
        // Written only when the stored value differs.
        if (zdo.GetInt("torrorex.utilitysorcery.zdo.recall.indicator", 0) != state) zdo.Set("torrorex.utilitysorcery.zdo.recall.indicator", state);
    }
    internal bool Available(Player player)
    {
        // Also requires state 2 from the last ApplyReserve, so it depends on ApplyReserve having
        // run for this player.
        return Enabled(player) && player.GetComponent<ZNetView>().GetZDO()
            .GetInt("torrorex.utilitysorcery.zdo.recall.indicator", 0) == 2;
    }

    internal void Observe(Projectile projectile, Character owner, HitData hit,
        ItemDrop.ItemData item, Attack attack)
    {
        // A projectile already in shots is never ticketed twice.
        if (!projectile || owner is not Player player || !Available(player) ||
            shots.TryGetValue(projectile, out _)) return;
        // Only consumed weapons that respawn as the same item on hit qualify. Ground-only,
        // spawning, oozing, tethered and impulse-rejected projectiles are excluded.
        if (attack == null || !attack.m_consumeItem || !projectile.m_respawnItemOnHit ||
            projectile.m_spawnItem != item || item == null || !item.IsWeapon() ||
            projectile.m_groundHitOnly || projectile.m_spawnOnHit ||
            projectile.m_randomSpawnOnHit != null && projectile.m_randomSpawnOnHit.Count > 0 ||
            (projectile.m_type & Projectile.ProjectileType.Ooze) != 0 ||
            projectile.GetComponent<LineConnect>() ||
            ImpulseProjectileClassifier.Classify(projectile, owner, hit, item, attack) !=
                ImpulseRejection.None || !player.GetInventory().ContainsItem(item)) return;
        var view = projectile.GetComponent<ZNetView>();
        // Only the projectile's network owner tracks it.
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        // One inventory unit holds one source ticket. A multishot cannot alias the same
        // live source.
        if (sourceUnits.TryGetValue(item, out Shot existing) &&
            existing.State.Phase == RecallPhase.Launched &&
            existing.Count == item.m_stack) return;
        // Count and Slot snapshot the stack and grid position at launch. Dropped later compares
        // the live stack against Count through RecallRules.Removed.
        var shot = new Shot { Owner = player, Original = item, Count = item.m_stack, Slot = item.m_gridPos };
        shots.Add(projectile, shot);
        // ConditionalWeakTable.Add throws on an existing key, so the item's previous ticket is
        // removed first.
        sourceUnits.Remove(item);
        sourceUnits.Add(item, shot);
        projectile.gameObject.AddComponent<RecallWorldTracking>().Initialize(this, shot, projectile);
    }

    internal Shot DropTicket(Projectile projectile, ItemDrop.ItemData source)
    {
        // Returns the ticket only for the exact source item instance recorded at launch, and null
        // otherwise.
        return projectile && shots.TryGetValue(projectile, out var shot) &&
            ReferenceEquals(source, shot.Original) ? shot : null;
    }

    internal bool BeginInventoryReturn(InventoryQuickThrowOperation operation)
    {
        var drop = operation.Drop;
        // Needs a recall-flagged operation with impact resolved, and a single unlocked equipment
        // item that is no longer in the inventory.
        if (!operation.Recall || !Available(operation.Owner) || !drop ||
            !InventoryQuickThrowRules.Equipment(drop.m_itemData) || drop.m_itemData.m_stack != 1 ||
            operation.State.Phase != InventoryThrowPhase.ImpactResolved ||
            operation.Owner.GetInventory().ContainsItem(drop.m_itemData) ||
            TelekinesisItemLocks.Locked(drop)) return false;
        var view = drop.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner() || !drop.GetComponent<ZSyncTransform>() ||
            drop.GetComponent<RecallFlight>()) return false;

        var shot = new Shot { Owner = operation.Owner, Original = drop.m_itemData,
            Count = 1, Slot = operation.Slot, InventoryOperation = operation };
        // Native drop synchronization does not run for this object, so do not send
        // an intermediate undetermined flight. The first network state is terminal.
        if (!shot.State.MoveTo(RecallPhase.Landed)) return false;
        // No projectile is passed, because this shot starts in phase Landed.
        drop.gameObject.AddComponent<RecallWorldTracking>().Initialize(this, shot, null);
        drop.gameObject.AddComponent<RecallFlight>().Initialize(this, shot);
        return true;
    }

    internal void Dropped(Projectile projectile, ItemDrop.ItemData source, ItemDrop drop)
    {
        // Acts only on a shot still in Launched, for the exact source instance. The owner's
        // inventory must show the unit was removed, and the drop must be a single unlocked item.
        if (!projectile || !drop || !shots.TryGetValue(projectile, out var shot) ||
            shot.State.Phase != RecallPhase.Launched || !ReferenceEquals(source, shot.Original) ||
            !Available(shot.Owner) || !RecallRules.Removed(
            shot.Owner.GetInventory().ContainsItem(shot.Original),
            shot.Count, shot.Original.m_stack) ||
            drop.m_itemData.m_stack != 1 || TelekinesisItemLocks.Locked(drop)) return;
        var view = drop.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner() || !drop.GetComponent<ZSyncTransform>()) return;
        // The Launched to Landed move also stops a second drop from the same shot being tracked.
        if (!shot.State.MoveTo(RecallPhase.Landed)) return;
        if (Config.DebugLogging.Value) Log.LogDebug($"Recall tracking throw {shot.Id} as item {view.GetZDO().m_uid}");
        drop.gameObject.AddComponent<RecallFlight>().Initialize(this, shot);
        // Tracking is added after the flight initializes, and only if the shot is then Landed or
        // Returning.
        if (shot.State.Phase == RecallPhase.Landed || shot.State.Phase == RecallPhase.Returning)
            drop.gameObject.AddComponent<RecallWorldTracking>().Initialize(this, shot, null);
    }

    /// <summary>
    /// Cancels every RecallFlight, including inactive ones, before unpatching. A failure to unpatch
    /// is logged rather than thrown.
    /// </summary>
    public void Dispose()
    {
        if (Current == this) Current = null;
        RecallWorldTracking.Shutdown(); RecallItemVfx.Shutdown();
        Config.Enabled.SettingChanged -= Changed;
        foreach (var flight in UnityEngine.Object.FindObjectsByType<RecallFlight>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            flight.Cancel();
        try { patches?.UnpatchSelf(); } catch (Exception error) { Log.LogError("Recall hook cleanup failed: " + error); }
        awakening.Recalculate(Player.m_localPlayer);
    }

    /// <summary>
    /// Per-throw ticket holding the launching player, the exact source item, and the stack and slot
    /// at launch. It also holds an optional quick-throw operation, its phase machine, and an id
    /// used in debug logs.
    /// </summary>
    internal sealed class Shot
    {
        internal Player Owner;
        internal ItemDrop.ItemData Original;
        internal int Count;
        internal bool RecoveryAwarded;
        internal Vector2i Slot;
        internal InventoryQuickThrowOperation InventoryOperation;
        internal readonly RecallState State = new();
        internal readonly Guid Id = Guid.NewGuid();
    }
}

/// <summary>
/// Moves a single world item into the local player's inventory, at most once per drop. It can
/// detect an insert that committed even when AddItem itself reports failure or throws.
/// </summary>
internal static class RecallTransfer
{
    /// <summary>
    /// Receipt for the insert running on this thread. RecordNativeCommit marks it committed when
    /// called for the same inventory while the insert runs and the exact item is present.
    /// </summary>
    [ThreadStatic] private static InsertReceipt activeInsertion;
    private sealed class InsertReceipt { internal Inventory Inventory; internal ItemDrop.ItemData Item; internal bool Committed; }
    /// <summary>
    /// Never removed here, so a second TryTransfer on the same drop returns false even after the
    /// first attempt failed.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemDrop, InsertReceipt> attempts = new();
    /// <summary>
    /// Items whose insert outcome could not be determined, keyed by world object id.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<ZDOID, ItemDrop.ItemData> unresolved = new();

    private static bool ContainsExact(System.Collections.Generic.List<ItemDrop.ItemData> items,
        ItemDrop.ItemData item)
    {
        // Compares by reference, so only this exact instance counts.
        foreach (var candidate in items) if (ReferenceEquals(candidate, item)) return true;
        return false;
    }

    internal static void RecordNativeCommit(Inventory inventory)
    {
        var insertion = activeInsertion;
        if (insertion != null && ReferenceEquals(insertion.Inventory, inventory) &&
            ContainsExact(inventory.GetAllItems(), insertion.Item)) insertion.Committed = true;
    }

    private static bool NativeInsert(InsertReceipt receipt, Vector2i slot)
    {
        // Saves and restores the previous receipt, so a nested insert on the same thread keeps its
        // own.
        var previous = activeInsertion; activeInsertion = receipt;
        try { return receipt.Inventory.AddItem(receipt.Item, slot); }
        finally { activeInsertion = previous; }
    }

    internal static bool TryTransfer(Player player, ItemDrop drop, Vector2i preferred,
        ManualLogSource log, bool inventoryQuickThrow = false)
    {
        if (!PlayerAuthority.IsLocalOwner(player) || player.IsDead() ||
            player.IsTeleporting() || !drop) return false;
        var view = drop.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner() || drop.m_itemData.m_stack != 1) return false;
        if (attempts.TryGetValue(drop, out _)) return false;
        var inventory = player.GetInventory();
        // Live item references/list, not the save path. The target attempts one atomic
        // exact move before the predicted world item reserves its destroy transaction.
        var live = inventory.GetAllItems();
        var item = drop.m_itemData;
        // An item already in the live list has nothing to move.
        if (ContainsExact(live, item)) return false;
        // Stackable items are refused when any item with the same name is present, so this path
        // never merges into an existing stack.
        if (item.m_shared.m_maxStackSize > 1)
            foreach (var existing in live) if (existing.m_shared.m_name == item.m_shared.m_name) return false;
        // Check the continuous item bounds, not the clicked cell. Centered, material, and
        // modded/outdated grid rules must not trade an abandoned item for an overlapping insert.
        var slot = inventoryQuickThrow
            ? InventoryQuickThrowRules.InventoryRecoverySlot(inventory, preferred)
            : InventoryQuickThrowRules.RecoverySlot(inventory.GetWidth(), inventory.GetHeight(),
                preferred, (x, y) => inventory.GetItemAt(x, y) == null);
        // A negative x means no free slot was found.
        if (slot.x < 0) return false;
        // Grid position and equipped flag are captured for the restore step.
        var oldPosition = item.m_gridPos;
        bool wasEquipped = item.m_equipped;
        ZDOID objectId = view.GetZDO().m_uid;
        var insertion = new InsertReceipt { Inventory = inventory, Item = item };
        // Recorded before the transaction runs, so even a throwing attempt blocks retries.
        attempts.Add(drop, insertion);
        // Reserve stores a zero-stack clone in the world object and its ZDO. Success is also
        // confirmed by the native commit receipt or by finding the item in the live list. Restore
        // puts back the slot, the equipped flag and the original data. Finish releases tracking
        // and destroys the world object. An undetermined result records the item in unresolved.
        return RecallTransferTransaction.Execute(() =>
        {
            // A native PlayerLiveData SetData can replace the item instance beneath this
            // MonoBehaviour. Zero the stack on every attempt; never queued, never destroyed.
            var reserved = item.Clone(); reserved.m_stack = 0; drop.m_itemData = reserved;
            ItemDrop.SaveToZDO(reserved, view.GetZDO());
            item.m_equipped = false;
        }, () => NativeInsert(insertion, slot), () => ContainsExact(live, item), () =>
        {
            item.m_gridPos = oldPosition; item.m_equipped = wasEquipped; drop.m_itemData = item;
            ItemDrop.SaveToZDO(item, view.GetZDO());
        }, () =>
        {
            RecallWorldTracking.Release(drop.gameObject);
            ZNetScene.instance.Destroy(drop.gameObject);
        }, error => log.LogError("Recall inventory transaction for " + objectId + ": " + error),
            () => unresolved[objectId] = item, () => insertion.Committed);
    }
}

/// <summary>
/// Runs a world-to-inventory move as reserve, insert and verify, then either finishes, restores, or
/// leaves the world object in place as uncertain. Every exception goes to the report callback
/// instead of propagating.
/// </summary>
public static class RecallTransferTransaction
{
    public static void Report(Action<Exception> report, Exception error)
    {
        try { report(error); }
        catch (Exception logger)
        {
            // TraceError is conditional on TRACE, which the #define at the top of this file
            // supplies. A failure here is swallowed.
            try { System.Diagnostics.Trace.TraceError("Recall error: {0}; logger failed: {1}", error, logger); }
            catch (Exception) { }
        }
    }

    public static bool Execute(Action reserveWorld, Func<bool> insert,
        Func<bool> containsOriginal, Action restoreWorld, Action finishWorld, Action<Exception> report,
        Action uncertain = null, Func<bool> commitReceipt = null)
    {
        // attempted is set only when insert returned without throwing.
        bool insertedOrStacked = false; bool reserved = false; bool returned = false; bool attempted = false;
        try { reserveWorld(); reserved = true; insertedOrStacked = insert(); attempted = true; }
        catch (Exception error) { Report(report, error); }
        // A stack can raise while Harmony's postfix follows counters that have moved.
        // The physical slot contract lets the caller verify success without recovery.
        if (!insertedOrStacked && commitReceipt != null)
            try { insertedOrStacked = commitReceipt(); } catch (Exception error) { Report(report, error); }
        // If neither insert nor receipt confirmed success but the world was reserved, finding the
        // item counts as success. An insert that returned false counts as a clean return, while an
        // insert that threw leaves the result unknown.
        if (!insertedOrStacked && reserved)
            try { insertedOrStacked = containsOriginal(); returned = insertedOrStacked || attempted; }
            catch (Exception error) { Report(report, error); }
        // If the reservation never happened, the world object is untouched and counts as returned,
        // so restoreWorld runs.
        returned |= insertedOrStacked || !reserved;
        try
        {
            // If insert throws after the item landed, the receipt or containsOriginal yields true
            // and finishWorld destroys the world object. If insert throws and the item is not
            // found, the world receipt is kept and uncertain runs.
            if (insertedOrStacked) finishWorld();
            else if (returned) restoreWorld();
            else
            {
                Report(report, new InvalidOperationException("Recall inventory result is unknown; world receipt retained, automatic recovery suppressed."));
                if (uncertain != null) uncertain();
            }
        }
        catch (Exception error)
        {
            Report(report, error);
            // A failed restore is also treated as uncertain; a failed finish after success is not.
            if (!insertedOrStacked && returned)
                try { if (uncertain != null) uncertain(); } catch (Exception guardError) { Report(report, guardError); }
        }
        return insertedOrStacked;
    }
}
