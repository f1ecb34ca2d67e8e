/*
 * Moves one unit of an item from a fixed inventory slot into the world as a networked item drop,
 * so that a telekinesis quick throw can launch it, and tracks that operation over its lifetime.
 * The session asks the network manager for a permit in its constructor and extracts on a later
 * fixed tick. Extract spawns an empty-stack shell while a thread-static Creation marker lets
 * InitializeShell claim the new drop. It then removes one unit from the inventory while a
 * thread-static Removal marker lets RecordNativeRemoval move that unit into the shell.
 * InventoryThrowState orders the phases, InventoryQuickThrowRules holds pure slot and eligibility
 * checks, and InventoryThrowPermits keeps one time-limited permit per peer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using ElbeTec.Concentration;
using ElbeTec.Core;
using ElbeTec.Dreams;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    /// <summary>
    /// Each method that sets the two thread-static markers saves the previous value and restores it
    /// in a finally block, so a marker is only visible for the duration of the native call that
    /// needs it.
    /// </summary>
    static class InventoryQuickThrowExtraction
    {
        /// <summary>
        /// Links the inventory receipt to the shell and to the operation state while RemoveItem
        /// runs.
        /// </summary>
        sealed class Removal
        {
            internal InventoryRemovalReceipt Receipt;
            internal ItemDrop Drop;
            internal InventoryThrowState State;
        }

        /// <summary>
        /// Holds the expected prefab name and the zero-stack clone the shell should carry;
        /// InitializeShell fills Shell.
        /// </summary>
        sealed class Creation
        {
            internal string Prefab;
            internal ItemDrop.ItemData Receipt;
            internal ItemDrop Shell;
        }

        /// <summary>
        /// Set only around inventory.RemoveItem in Extract; null at every other time.
        /// </summary>
        [ThreadStatic] static Removal active;
        /// <summary>
        /// Set only around ItemDrop.DropItem in WorldShell and Extract.
        /// </summary>
        [ThreadStatic] static Creation creating;

        /// <summary>
        /// Private Humanoid fields read by reflection. If either lookup fails, Unequipped returns
        /// false, so no source ever counts as available.
        /// </summary>
        static readonly FieldInfo HiddenLeft = AccessTools.Field(typeof(Humanoid), "m_hiddenLeftItem");
        static readonly FieldInfo HiddenRight = AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem");
        /// <summary>
        /// Used only to inspect which Harmony patches sit on the native drop method.
        /// </summary>
        static readonly MethodInfo NativeDrop = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.DropItem),
            new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) });

        /// <summary>
        /// The item must not be equipped, must not be queued for an equip action, and must not be
        /// the object stored in either hidden hand field.
        /// </summary>
        static bool Unequipped(Player player, ItemDrop.ItemData source) => HiddenLeft != null &&
            HiddenRight != null && !player.IsItemEquiped(source) && !player.IsEquipActionQueued(source) &&
            HiddenLeft.GetValue(player) != source && HiddenRight.GetValue(player) != source;

        /// <summary>
        /// Claims only the first drop whose prefab name matches while a Creation is pending, and
        /// replaces its item data with the zero-stack receipt. A second matching drop in the same
        /// window is ignored because Shell is already set.
        /// </summary>
        internal static void InitializeShell(ItemDrop drop)
        {
            var create = creating;
            if (create == null || create.Shell != null ||
                Utils.GetPrefabName(drop.gameObject) != create.Prefab) return;
            create.Shell = drop;
            drop.m_itemData = create.Receipt;
        }

        /// <summary>
        /// Requires an ItemDrop, exactly one Rigidbody across the whole hierarchy, and at least one
        /// enabled non-trigger collider. Every such collider must resolve to the root's body and
        /// must support closest-point queries. A prefab with two bodies, or with only trigger
        /// colliders, is rejected.
        /// </summary>
        internal static bool SupportedPrefab(GameObject prefab)
        {
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null ||
                !QuickThrowTargeting.SupportedPrefab(prefab)) return false;
            var bodies = prefab.GetComponentsInChildren<Rigidbody>();
            if (bodies.Length != 1) return false;
            // The body is read from the root object only, and each solid collider is compared
            // against it.
            Rigidbody primary = prefab.GetComponent<Rigidbody>();
            bool collider = false;
            foreach (Collider candidate in prefab.GetComponentsInChildren<Collider>()) {
                if (!candidate.enabled || candidate.isTrigger) continue;
                if (TelekinesisGeometry.PrefabBody(candidate) != primary ||
                    !TelekinesisGeometry.SupportsClosest(candidate)) return false;
                collider = true;
            }
            return collider;
        }

        /// <summary>
        /// A missing item or missing shared data makes it ineligible. Equipment qualifies only as a
        /// single-item stack.
        /// </summary>
        internal static bool Eligible(ItemDrop.ItemData item) => item != null && item.m_shared != null &&
            InventoryQuickThrowRules.Eligible(item.m_stack, item.m_equipped, item.m_shared.m_questItem,
                SupportedPrefab(item.m_dropPrefab), InventoryQuickThrowRules.Equipment(item));

        /// <summary>
        /// Returns false if the native drop method could not be resolved, and true when it has no
        /// patches. Otherwise every prefix must either be nested in DreamItemBoundary or match
        /// IsKnownDropObserver. Postfixes and transpilers are not inspected.
        /// </summary>
        static bool DropPolicyKnown()
        {
            if (NativeDrop == null) return false;
            Patches owners = Harmony.GetPatchInfo(NativeDrop);
            if (owners == null) return true;
            foreach (Patch patch in owners.Prefixes)
                if (patch.PatchMethod.DeclaringType?.DeclaringType != typeof(DreamItemBoundary) &&
                    !IsKnownDropObserver(patch.PatchMethod)) {
                    QuickThrowDiagnostics.Inventory("Rejected reason=DropPolicyUnavailable owner=" + patch.owner);
                    return false;
                }
            return true;
        }

        /// <summary>
        /// Accepts one specific external prefix only by its exact declaring type name, assembly
        /// name and signature: static void Prefix(Humanoid, out long __state). A prefix with any
        /// other name, shape or assembly is rejected.
        /// </summary>
        internal static bool IsKnownDropObserver(MethodInfo prefix)
        {
            if (prefix == null || !prefix.IsStatic || prefix.ReturnType != typeof(void) ||
                prefix.Name != "Prefix" ||
                prefix.DeclaringType?.FullName != "PixlerValheim.Summoning.DropOwnerScope" ||
                prefix.DeclaringType.Assembly.GetName().Name != "PixlerValheim") return false;
            var parameters = prefix.GetParameters();
            return parameters.Length == 2 && parameters[0].ParameterType == typeof(Humanoid) &&
                parameters[1].Name == "__state" && parameters[1].IsOut &&
                parameters[1].ParameterType == typeof(long).MakeByRefType();
        }

        /// <summary>
        /// Does nothing outside Extract's RemoveItem window. The callback receives the removed unit
        /// and gives it to the shell. It advances the state to WorldPrepared and then writes the
        /// unit to the shell's ZDO. A failed save is only logged, so the confirmation still stands.
        /// </summary>
        internal static void RecordNativeRemoval(Inventory inventory)
        {
            var removal = active;
            removal?.Receipt.Confirm(inventory,
                unit => {
                    removal.Drop.m_itemData = unit;
                    removal.State.MoveTo(InventoryThrowPhase.WorldPrepared);
                    try { ItemDrop.SaveToZDO(unit, removal.Drop.GetComponent<ZNetView>().GetZDO()); }
                    catch (Exception exception) {
                        TelekinesisNetworkManager.Current?.Log.LogError(
                            "Inventory Quick Throw could not persist the removed world unit: " + exception);
                    }
                });
        }

        /// <summary>
        /// Uses the horizontal look direction, falling back to body forward when looking almost
        /// straight up or down. The spawn point sits radius + 0.8 ahead of the center point and
        /// 0.15 up; for a prefab radius of 0.25 the padded radius is 0.3 and the offset is 1.1 m.
        /// </summary>
        internal static bool Position(Player player, GameObject prefab, out Vector3 position)
        {
            Vector3 direction = player.GetLookDir();
            direction.y = 0;
            if (direction.sqrMagnitude < 0.01f) direction = player.transform.forward;
            direction.Normalize();
            float radius = TelekinesisNetworkObject.Radius(prefab) + 0.05f;
            position = player.GetCenterPoint() + direction * (radius + 0.8f) + Vector3.up * 0.15f;
            // A padded radius above 2, which means a prefab radius above 1.95, is rejected along
            // with non-finite points and placements denied by the permission check.
            if (!TelekinesisThrowMath.Finite(position) || radius > 2 ||
                !TelekinesisPermissions.Allowed(player.GetPlayerID(), player.transform.position, position, radius, false))
                return Blocked("SpawnPositionOrPermission");
            var eye = player.GetEyePoint();
            float span = Vector3.Distance(position, eye) + radius;
            // Casts against all layers from the eye toward the point, extended by the radius. Any
            // hit other than water or the player's own colliders blocks the spawn.
            foreach (RaycastHit hit in Physics.RaycastAll(eye, position - eye, span, ~0, QueryTriggerInteraction.Ignore)) {
                if (hit.collider.gameObject.layer == LayerMask.NameToLayer("Water")) continue;
                if (hit.collider.GetComponentInParent<Player>() == player) continue;
                return Blocked("SpawnPath collider=" + hit.collider.name + " layer=" + LayerMask.LayerToName(hit.collider.gameObject.layer));
            }
            return Free(position, radius, null);
        }

        /// <summary>
        /// Any enabled, non-water collider inside the sphere blocks the spawn. Triggers are ignored
        /// unless they belong to a Character, and the shell's own colliders are skipped when self
        /// is given.
        /// </summary>
        static bool Free(Vector3 position, float radius, ItemDrop self)
        {
            foreach (Collider candidate in Physics.OverlapSphere(position, radius, ~0, QueryTriggerInteraction.Collide)) {
                if (!candidate.enabled || candidate.gameObject.layer == LayerMask.NameToLayer("Water")) continue;
                if (candidate.isTrigger && candidate.GetComponentInParent<Character>() == null) continue;
                if (self != null && candidate.GetComponentInParent<ItemDrop>() == self) continue;
                return Blocked("SpawnOverlap collider=" + candidate.name + " layer=" + LayerMask.LayerToName(candidate.gameObject.layer));
            }
            // The ray starts radius + 10 above the center and runs 2·radius + 10 down, ending at
            // the sphere's bottom. For y = 10 and radius 0.5, any terrain hit above 9.5 blocks the
            // spawn.
            foreach (RaycastHit hit in Physics.RaycastAll(position + Vector3.up * (radius + 10), Vector3.down,
                radius * 2 + 10, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore))
                if (hit.point.y > position.y - radius) return Blocked("SpawnTerrain");
            return true;
        }

        /// <summary>
        /// Logs the reason and returns false, so callers can return its result directly.
        /// </summary>
        static bool Blocked(string reason)
        {
            QuickThrowDiagnostics.Inventory("Rejected reason=" + reason);
            return false;
        }

        /// <summary>
        /// Spawns and validates a zero-stack shell without touching the inventory. It returns the
        /// shell only when it was claimed, is owned, is still empty and has free space; otherwise
        /// the claimed shell is destroyed in the finally block.
        /// </summary>
        internal static ItemDrop WorldShell(Player player, ItemDrop.ItemData source)
        {
            if (!SupportedPrefab(source.m_dropPrefab) || !Position(player, source.m_dropPrefab, out Vector3 position)) return null;
            // Clearing the stack means the spawned object represents no items until a removal is
            // confirmed.
            ItemDrop.ItemData receipt = source.Clone();
            receipt.m_stack = 0;
            receipt.m_equipped = false;
            var create = new Creation { Prefab = source.m_dropPrefab.name, Receipt = receipt };
            var previous = creating;
            creating = create;
            ItemDrop drop = null;
            bool live = false;
            try {
                drop = ItemDrop.DropItem(receipt, 0, position, Quaternion.identity);
                var view = drop != null ? drop.GetComponent<ZNetView>() : null;
                live = drop != null && drop == create.Shell && view != null && view.IsValid() && view.IsOwner() &&
                    drop.m_itemData.m_stack == 0 &&
                    Free(position, TelekinesisNetworkObject.Radius(source.m_dropPrefab) + 0.05f, drop);
                if (live) {
                    // live is reset before OnPlayerDrop, so an exception there leaves it false and
                    // the finally block destroys the shell.
                    live = false;
                    drop.OnPlayerDrop();
                    live = true;
                }
                return live ? drop : null;
            } finally {
                creating = previous;
                if (!live && create.Shell != null) ZNetScene.instance.Destroy(create.Shell.gameObject);
            }
        }

        /// <summary>
        /// Rechecks the source and position, spawns a claimed shell, and verifies ownership, the
        /// empty stack, free space, the target adapter, synced position and rotation, and spatial
        /// targeting. It then tags the shell's ZDO with the operation id, rechecks the source and
        /// removes one unit. It returns the shell only if the removal receipt committed.
        /// </summary>
        internal static ItemDrop Extract(Player player, ItemDrop.ItemData source, Vector2i slot,
            string operation, InventoryThrowState state, QuickThrowCombatSettings combat)
        {
            Inventory inventory = player.GetInventory();
            if (RecallService.Current?.Ready != true || !SourceAvailable(player, inventory, source, slot) ||
                !Position(player, source.m_dropPrefab, out Vector3 position)) {
                QuickThrowDiagnostics.Inventory("ExtractionRejected operation=" + operation + " reason=SourceOrPositionChanged");
                return null;
            }
            ItemDrop drop = null;
            Removal removal = null;
            var previousRemoval = active;
            try {
                ItemDrop.ItemData receipt = source.Clone();
                receipt.m_stack = 0;
                receipt.m_equipped = false;
                var create = new Creation { Prefab = source.m_dropPrefab.name, Receipt = receipt };
                var previous = creating;
                creating = create;
                try {
                    drop = ItemDrop.DropItem(receipt, 0, position, Quaternion.identity);
                    // A drop other than the claimed shell means some other object was created, so
                    // the extraction is abandoned.
                    if (drop == null || drop != create.Shell) {
                        QuickThrowDiagnostics.Inventory("ExtractionRejected operation=" + operation + " reason=ShellNotCaptured");
                        return null;
                    }
                } finally {
                    creating = previous;
                    // If DropItem threw, drop picks up the claimed shell so the outer finally can
                    // destroy it. A claimed shell that differs from the returned drop is destroyed
                    // here.
                    if (drop == null) drop = create.Shell;
                    else if (create.Shell != null && drop != create.Shell)
                        ZNetScene.instance.Destroy(create.Shell.gameObject);
                }
                var view = drop != null ? drop.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid() || !view.IsOwner() || drop.m_itemData.m_stack != 0 ||
                    !Free(position, TelekinesisNetworkObject.Radius(source.m_dropPrefab) + 0.05f, drop)) return null;
                TelekinesisTargetAdapter adapter = TelekinesisTargets.Resolve(drop.GetComponent<Rigidbody>());
                var sync = drop.GetComponent<ZSyncTransform>();
                if (adapter == null || !adapter.AllowsQuickThrow || sync == null || !sync.enabled ||
                    !sync.m_syncPosition || !sync.m_syncRotation || !QuickThrowTargeting.Spatial(
                        adapter, player.transform.position, player.GetEyePoint(), QuickThrowService.Current.Config.SearchRadius.Value,
                        player.GetPlayerID(), combat, false)) {
                    QuickThrowDiagnostics.Inventory("ExtractionRejected operation=" + operation + " reason=ShellNotSuitable");
                    return null;
                }
                drop.OnPlayerDrop();

                removal = new Removal {
                    Receipt = new InventoryRemovalReceipt(inventory, source),
                    Drop = drop,
                    State = state
                };
                // The operation id is written before removal, so a filled shell always carries it.
                view.GetZDO().Set("torrorex.utilitysorcery.zdo.telekinesis.inventory_operation.v1", operation);
                // The spawn and the drop callbacks run between the first check and this point, so
                // the slot, the item and the drop policy are checked again.
                if (!SourceAvailable(player, inventory, source, slot)) {
                    QuickThrowDiagnostics.Inventory("ExtractionRejected operation=" + operation + " reason=SourceChanged");
                    return null;
                }
                active = removal;
                // While active is set, RecordNativeRemoval can confirm the receipt during this
                // call.
                inventory.RemoveItem(source, 1);
            } catch (Exception exception) {
                // Failures are logged; the inventory is not restored.
                TelekinesisNetworkManager.Current?.Log.LogError(
                    "Inventory Quick Throw extraction stopped; no automatic reconstruction: " + exception);
            } finally {
                active = previousRemoval;
                // Only shells that still have an empty stack are destroyed, so a shell that
                // already received the unit is kept even if a later step failed.
                if (drop != null && (removal == null || !removal.Receipt.Committed) && drop.m_itemData.m_stack == 0)
                    ZNetScene.instance.Destroy(drop.gameObject);
            }
            if (removal == null || !removal.Receipt.Committed) {
                QuickThrowDiagnostics.Inventory("ExtractionRejected operation=" + operation + " reason=NoRemovalReceipt");
                return null;
            }
            // After the commit, the owner saves the filled item data and force-sends the ZDO so
            // that peers see it at once.
            if (drop != null && drop.GetComponent<ZNetView>().IsOwner()) {
                ItemDrop.SaveToZDO(drop.m_itemData, drop.GetComponent<ZNetView>().GetZDO());
                ZDOMan.instance.ForceSendZDO(drop.GetComponent<ZNetView>().GetZDO().m_uid);
            }
            return drop;
        }

        /// <summary>
        /// The slot must still be the last normal slot and must still hold the very same item
        /// object, and the player must be the local owner, alive and not teleporting. The drop
        /// policy is evaluated again on each call.
        /// </summary>
        static bool SourceAvailable(Player player, Inventory inventory, ItemDrop.ItemData source, Vector2i slot)
        {
            Vector2i current = InventoryQuickThrowRules.SourceSlot(inventory);
            return PlayerAuthority.IsLocalOwner(player) && !player.IsDead() && !player.IsTeleporting() &&
                ReferenceEquals(player.GetInventory(), inventory) && current.x == slot.x && current.y == slot.y &&
                ReferenceEquals(inventory.GetItemAt(slot.x, slot.y), source) && Eligible(source) &&
                Unequipped(player, source) && DropPolicyKnown() && DreamItemBoundary.CanDrop(player, source);
        }
    }

    /// <summary>
    /// Phases advance one step at a time from Inventory to Recovered. Any phase ordered after
    /// Recovered can be entered from any earlier phase. Once Recovered or later is reached, no
    /// further move is accepted.
    /// </summary>
    sealed class InventoryThrowState
    {
        internal InventoryThrowPhase Phase { get; private set; }

        /// <summary>
        /// Returns false for repeats and disallowed jumps, without throwing.
        /// Inventory→WorldPrepared is accepted; repeating WorldPrepared, or
        /// Inventory→QuickThrowFlight, is refused.
        /// </summary>
        internal bool MoveTo(InventoryThrowPhase next)
        {
            if (Phase >= InventoryThrowPhase.Recovered || next == Phase) return false;
            bool allowed = next > InventoryThrowPhase.Recovered ||
                (Phase == InventoryThrowPhase.Inventory && next == InventoryThrowPhase.WorldPrepared) ||
                (Phase == InventoryThrowPhase.WorldPrepared && next == InventoryThrowPhase.QuickThrowFlight) ||
                (Phase == InventoryThrowPhase.QuickThrowFlight && next == InventoryThrowPhase.ImpactResolved) ||
                (Phase == InventoryThrowPhase.ImpactResolved && next == InventoryThrowPhase.Returning) ||
                (Phase == InventoryThrowPhase.Returning && next == InventoryThrowPhase.Recovered);
            if (!allowed) return false;
            Phase = next;
            return true;
        }
    }

    static class InventoryQuickThrowRules
    {
        /// <summary>
        /// Inventory throws are used only when the world throw failed, there was no world target
        /// and the feature is enabled.
        /// </summary>
        internal static bool UseInventory(bool success, bool noWorldTarget, bool enabled) =>
            !success && noWorldTarget && enabled;

        /// <summary>
        /// Bottom-right cell of the normal rows: width 8 with 4 rows gives (7,3). A single row or
        /// zero width yields (-1,-1), which matches no real slot.
        /// </summary>
        internal static Vector2i LastSlot(int width, int height) =>
            width <= 0 || height <= 1 ? new Vector2i(-1, -1) : new Vector2i(width - 1, height - 1);

        internal static Vector2i SourceSlot(Inventory inventory) =>
            LastSlot(inventory.GetWidth(), DreamInventoryPlacement.NormalRows(inventory));

        internal static Vector2i InventoryRecoverySlot(Inventory inventory, Vector2i preferred) =>
            RecoverySlot(inventory.GetWidth(), DreamInventoryPlacement.NormalRows(inventory), preferred,
                (x, y) => inventory.GetItemAt(x, y) == null);

        /// <summary>
        /// For example, count 3 with equipment true is ineligible, while count 3 of a non-equipment
        /// item is eligible.
        /// </summary>
        internal static bool Eligible(int count, bool equipped, bool quest, bool supported, bool equipment) =>
            count > 0 && !equipped && !quest && supported && (!equipment || count == 1);

        /// <summary>
        /// Equipable items count as equipment unless they are either ammo type.
        /// </summary>
        internal static bool Equipment(ItemDrop.ItemData item) => item != null && item.m_shared != null &&
            item.IsEquipable() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo &&
            item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable;

        /// <summary>
        /// For a single item, success means it is gone. Otherwise it must remain with one fewer:
        /// before 5, after 4, present gives true.
        /// </summary>
        internal static bool Removed(bool present, int before, int after) =>
            before == 1 ? !present : present && after == before - 1;

        /// <summary>
        /// Resolved once nothing is pending and, if settling, a receipt arrived.
        /// </summary>
        internal static bool Resolved(bool settling, bool receipt, bool pending) =>
            !pending && (!settling || receipt);

        /// <summary>
        /// Uses the preferred cell if it is in bounds and empty; otherwise scans row-major from
        /// (0,0). It returns (-1,-1) when no cell is empty.
        /// </summary>
        internal static Vector2i RecoverySlot(int width, int height, Vector2i preferred, Func<int, int, bool> empty)
        {
            if (preferred.x >= 0 && preferred.y >= 0 && preferred.x < width && preferred.y < height &&
                empty(preferred.x, preferred.y)) return preferred;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) if (empty(x, y)) return new Vector2i(x, y);
            return new Vector2i(-1, -1);
        }
    }

    /// <summary>
    /// Keeps at most one permit per peer.
    /// </summary>
    sealed class InventoryThrowPermits
    {
        internal sealed class Permit
        {
            internal string Id;
            internal int Prefab;
            internal bool Recall;
            internal double Until;
        }

        readonly Dictionary<long, Permit> pending = new Dictionary<long, Permit>();

        /// <summary>
        /// Refuses while an unexpired permit exists. An expired or absent permit is replaced, with
        /// expiry at now + lifetime.
        /// </summary>
        internal bool Issue(long peer, string id, int prefab, bool recall, double now, double lifetime)
        {
            if (pending.TryGetValue(peer, out Permit existing) && existing.Until > now) return false;
            pending[peer] = new Permit { Id = id, Prefab = prefab, Recall = recall, Until = now + lifetime };
            return true;
        }

        /// <summary>
        /// A mismatched id leaves the stored permit untouched. A matching id removes it even when
        /// expired, in which case null is returned.
        /// </summary>
        internal Permit Consume(long peer, string id, double now)
        {
            if (!pending.TryGetValue(peer, out Permit permit) || permit.Id != id) return null;
            pending.Remove(peer);
            return permit.Until > now ? permit : null;
        }

        internal void Cancel(long peer, string id)
        {
            if (pending.TryGetValue(peer, out Permit permit) && permit.Id == id) pending.Remove(peer);
        }

        /// <summary>
        /// Keys are copied first so entries can be removed during the loop. A permit whose expiry
        /// equals now is removed.
        /// </summary>
        internal void Prune(double now)
        {
            foreach (long peer in new List<long>(pending.Keys))
                if (pending[peer].Until <= now) pending.Remove(peer);
        }
    }

    /// <summary>
    /// Shared record passed between the session, the extraction, the flight component and the
    /// network manager.
    /// </summary>
    sealed class InventoryQuickThrowOperation
    {
        /// <summary>
        /// Used as the permit id and as the ZDO tag on the shell.
        /// </summary>
        internal readonly string Id = System.Guid.NewGuid().ToString("N");
        internal readonly InventoryThrowState State = new InventoryThrowState();
        internal Player Owner;
        internal Vector2i Slot;
        internal ItemDrop Drop;
        internal bool Permitted;
        internal bool Recall;
        internal bool Rejected;
        internal bool Resolved;
        internal bool Survived;
        internal bool PreparationCancelled;
        internal bool AcquireSent;
        internal bool ServerLaunched;
        internal uint Revision;

        /// <summary>
        /// Only the first grant counts, and no grant is accepted after a rejection.
        /// </summary>
        internal void Permit(bool recall)
        {
            if (Permitted || Rejected) return;
            Permitted = true;
            Recall = recall;
        }

        /// <summary>
        /// Accepted once, and only for the ZDO id of this operation's drop. A destroyed or missing
        /// drop makes it a no-op. Recall can be cleared here but never granted.
        /// </summary>
        internal void Resolve(ZDOID item, uint revision, bool survived, bool recallAuthorized, bool launched)
        {
            ZDO zdo = !Resolved && Drop ? Drop.GetComponent<ZNetView>().GetZDO() : null;
            if (zdo == null || zdo.m_uid != item) return;
            Resolved = true;
            Revision = revision;
            Survived = survived;
            Recall &= recallAuthorized;
            ServerLaunched = launched;
        }

        /// <summary>
        /// The state move is refused once Recovered or a later phase is reached, but the operation
        /// is still unregistered.
        /// </summary>
        internal void Cancel(InventoryThrowPhase reason = InventoryThrowPhase.Cancelled)
        {
            State.MoveTo(reason);
            TelekinesisNetworkManager.Current?.ForgetInventory(this);
        }
    }

    sealed class InventoryQuickThrowSession : IAbilitySession
    {
        readonly AbilityContext context;
        readonly TelekinesisConfig config;
        readonly QuickThrowCombatSettings combat;
        readonly ItemDrop.ItemData source;
        readonly InventoryQuickThrowOperation operation;
        /// <summary>
        /// Start time, in real seconds, for the network timeout.
        /// </summary>
        readonly float started = Time.realtimeSinceStartup;
        QuickThrowSession session;
        bool ended;

        public string AbilityId => "telekinesis";
        public bool CapturesScroll => false;

        internal InventoryQuickThrowSession(AbilityContext context, TelekinesisConfig config,
            QuickThrowCombatSettings combat, ItemDrop.ItemData source, Vector2i slot)
        {
            this.context = context;
            this.config = config;
            this.combat = combat;
            this.source = source;
            operation = new InventoryQuickThrowOperation { Owner = context.Player, Slot = slot };
            // The request is sent at construction; the operation counts as permitted only after
            // Permit is later called on it.
            TelekinesisNetworkManager.Current.RequestInventory(operation,
                source.m_dropPrefab.name.GetStableHashCode(), context.SkillLevel);
        }

        /// <summary>
        /// After the inner session exists, ticks are delegated to it, and the state advances to
        /// flight once it launches; repeated moves are refused. Before a permit arrives, each tick
        /// succeeds so the session keeps waiting, until rejection, disablement, an unavailable
        /// service, the timeout or a missing camera fails it. Once permitted, it checks the
        /// concentration cost, extracts, attaches the flight component, aims and starts the inner
        /// session.
        /// </summary>
        public AbilityResult FixedTick(float deltaTime)
        {
            if (ended) return AbilityResult.Failed(AbilityFailure.Rejected);
            if (session != null) {
                AbilityResult extended = session.FixedTick(deltaTime);
                if (session.Launched) operation.State.MoveTo(InventoryThrowPhase.QuickThrowFlight);
                return extended;
            }
            if (operation.Rejected || !config.Enabled.Value || QuickThrowService.Current?.Available(context.Player) != true ||
                Time.realtimeSinceStartup - started > config.NetworkTimeout.Value || !Utils.GetMainCamera())
                return AbilityResult.Failed(AbilityFailure.Rejected);
            if (!operation.Permitted) return AbilityResult.Succeeded();

            float cost = AbilityBalanceRuntime.Get(context.Player, "telekinesis", "quickThrow").Cost;
            if (ConcentrationService.Current?.CanSpend(context.Player, cost) != true)
                return AbilityResult.Failed(AbilityFailure.InsufficientConcentration);
            operation.Drop = InventoryQuickThrowExtraction.Extract(context.Player, source, operation.Slot,
                operation.Id, operation.State, combat);
            if (operation.Drop == null) return AbilityResult.Failed(AbilityFailure.Rejected);
            // Recall is kept only for equipment items.
            operation.Recall = operation.Recall && InventoryQuickThrowRules.Equipment(source);
            operation.Drop.gameObject.AddComponent<InventoryQuickThrowFlight>().Initialize(operation, config);
            TelekinesisTargetAdapter adapter = TelekinesisTargets.Resolve(operation.Drop.GetComponent<Rigidbody>());
            AbilityResult aimResult = QuickThrowTargeting.Aim(context.Player, adapter, out Vector3 aimPoint);
            if (!aimResult.Success) return aimResult;
            session = new QuickThrowSession(context, config, adapter, aimPoint, combat, operation.Id);
            operation.AcquireSent = true;
            return AbilityResult.Succeeded();
        }

        public void Scroll(float direction)
        {
        }

        /// <summary>
        /// Runs once. If nothing launched, the request is released. An extracted shell is only
        /// marked PreparationCancelled rather than cancelling the operation, while an operation
        /// without a shell is cancelled outright.
        /// </summary>
        public void End()
        {
            if (ended) return;
            ended = true;
            try {
                session?.End();
            } finally {
                if (session == null || !session.Launched) {
                    TelekinesisNetworkManager.Current?.Release(operation.Id);
                    if (operation.Drop != null) operation.PreparationCancelled = true;
                    else operation.Cancel();
                }
            }
        }
    }
}
