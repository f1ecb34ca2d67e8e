/*
 * Watches a thrown inventory item's networked object on each physics step on the thrower's machine
 * and decides how the throw ends. Initialize stores the operation and a real-time deadline.
 * FixedUpdate then runs Tick, which cancels on a lost view or item, a dead or teleporting owner, a
 * timeout, a foreign ZDO owner or a rejected acquisition. Otherwise Tick waits for the server's
 * resolution. Once the ZDO is locally owned, up to date, unlocked and free of any impact handler,
 * it reloads the item data, advances the phase to ImpactResolved and hands the operation to the
 * recall service. Every exit that did not hand off cancels the operation from OnDestroy or
 * OnDisable.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using ElbeTec.Core;
using ElbeTec.Dreams;

namespace ElbeTec.Abilities.Telekinesis
{
    // Local owner observes the already-launched simulation and then yields to
    // the inventory throw's impact recall.
    internal sealed class InventoryQuickThrowFlight : MonoBehaviour
    {
        private InventoryQuickThrowOperation operation;
        private ZNetView view;
        private float deadline;
        /// <summary>
        /// Set only when the recall service accepts the operation, so that OnDestroy and OnDisable
        /// do not cancel a throw that now belongs to the return.
        /// </summary>
        private bool handedOff;
        /// <summary>
        /// True from WorldPrepared up to but not including ImpactResolved, so it depends on the
        /// phase enum keeping that order.
        /// </summary>
        internal bool Protects => operation != null && operation.State.Phase >= InventoryThrowPhase.WorldPrepared && operation.State.Phase < InventoryThrowPhase.ImpactResolved;
        internal void Initialize(InventoryQuickThrowOperation operation, TelekinesisConfig config)
        {
            this.operation = operation;
            view = GetComponent<ZNetView>();
            // Unscaled real time: projectile lifetime plus four network timeouts, e.g. a 10 s
            // lifetime and a 2 s timeout give 18 s before Tick cancels.
            deadline = Time.realtimeSinceStartup + config.ProjectileLifetime.Value + config.NetworkTimeout.Value * 4f;
        }
        private void FixedUpdate()
        {
            // An exception ends observation with a cancel instead of leaving the operation in
            // flight; the null-conditional also covers a call before Initialize.
            try { Tick(); }
            catch (Exception exception)
            {
                TelekinesisNetworkManager.Current?.Log.LogError("Inventory Quick Throw observer stopped; preserving world item: " + exception);
                operation?.Cancel(InventoryThrowPhase.Cancelled);
                Destroy(this);
            }
        }
        private void Tick()
        {
            if (operation == null) return;
            if (!view || !view.IsValid() || !operation.Drop) { operation.Cancel(InventoryThrowPhase.Destroyed); Destroy(this); return; }
            // Returning or any later phase means another path already owns the item, so the
            // observer only removes itself.
            if (operation.State.Phase >= InventoryThrowPhase.Returning) { Destroy(this); return; }
            var manager = TelekinesisNetworkManager.Current;
            if (!manager || !manager.Ready || !PlayerAuthority.IsWorldReady || !PlayerAuthority.IsLocalOwner(operation.Owner) || operation.Owner.IsDead() || operation.Owner.IsTeleporting() || Time.realtimeSinceStartup > deadline)
            { operation.Cancel(InventoryThrowPhase.Cancelled); Destroy(this); return; }
            var z = view.GetZDO();
            // Either this client or the server peer may own the ZDO; any other owner means the
            // item moved away.
            if (z.GetOwner() != ZNet.GetUID() && z.GetOwner() != manager.ServerPeer)
            { operation.Cancel(InventoryThrowPhase.OwnershipLost); Destroy(this); return; }
            // Preparation was cancelled, and no acquire went out, or it was rejected, or it
            // resolved without a server launch, so the item goes straight back to its slot.
            if (operation.PreparationCancelled && (!operation.AcquireSent || operation.Rejected || operation.Resolved && !operation.ServerLaunched))
            {
                // Returns without cancelling, and so retries next step, until this client owns the
                // ZDO at the operation's revision or later and no lock or pending entry remains.
                if (!view.IsOwner() || z.DataRevision < operation.Revision || TelekinesisNetworkManager.Locked(z.m_uid) != null || TelekinesisNetworkManager.PendingItem(z.m_uid)) return;
                ItemDrop.LoadFromZDO(operation.Drop.m_itemData, z);
                // The transfer runs only if the item may be dropped and the position is permitted;
                // otherwise the operation is cancelled and the world item stays.
                if (DreamItemBoundary.CanDrop(operation.Owner, operation.Drop.m_itemData) && TelekinesisPermissions.Allowed(operation.Owner.GetPlayerID(), operation.Drop.transform.position, operation.Owner.transform.position, 0.5f, false))
                    RecallTransfer.TryTransfer(operation.Owner, operation.Drop, operation.Slot, manager.Log, true);
                operation.Cancel(InventoryThrowPhase.Cancelled);
                Destroy(this);
                return;
            }
            // A rejected acquisition grants no release authority.
            if (operation.Rejected) { operation.Cancel(InventoryThrowPhase.Cancelled); Destroy(this); return; }
            if (!operation.Resolved) return;
            if (!operation.Survived) { operation.Cancel(InventoryThrowPhase.Cancelled); Destroy(this); return; }
            // Same wait as above, plus the phase must still be QuickThrowFlight and no impact
            // handler may remain on this body.
            if (operation.State.Phase != InventoryThrowPhase.QuickThrowFlight || !view.IsOwner() || z.DataRevision < operation.Revision || TelekinesisNetworkManager.Locked(z.m_uid) != null || TelekinesisNetworkManager.PendingItem(z.m_uid) || TelekinesisImpactHandler.Find(GetComponent<Rigidbody>())) return;
            ItemDrop.LoadFromZDO(operation.Drop.m_itemData, z);
            // Only a single unit can be returned, so any other stack count ends the throw as
            // Destroyed.
            if (operation.Drop.m_itemData.m_stack != 1) { operation.Cancel(InventoryThrowPhase.Destroyed); Destroy(this); return; }
            // If the phase move fails, the observer stays and tries again on the next step.
            if (!operation.State.MoveTo(InventoryThrowPhase.ImpactResolved)) return;
            if ((operation.Recall && RecallService.Current?.BeginInventoryReturn(operation) == true)) handedOff = true;
            else operation.Cancel(InventoryThrowPhase.Cancelled);
            // The manager forgets the operation whether it was handed off or cancelled.
            manager.ForgetInventory(operation);
            Destroy(this);
        }
        private void OnDestroy() { if (!handedOff) operation?.Cancel(InventoryThrowPhase.Cancelled); }
        private void OnDisable() { if (!handedOff) operation?.Cancel(InventoryThrowPhase.Cancelled); }
    }
}
