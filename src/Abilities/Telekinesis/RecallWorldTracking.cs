/*
 * Keeps a thrown or landed recall object alive and leased to its shot while the local owner may
 * retain it. Each tracker joins a static set on Initialize, renews two ZDO values every 2 seconds
 * from FixedUpdate, and leaves the set through Stop, which clears its own lease and restores
 * projectile settings. The static members work over that set: gathering active shots, adding
 * tracked ZDOs to a near-object list, and stopping trackers by item, owner or all at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using BepInEx.Logging;
using ElbeTec.Core;
using ElbeTec.Skills;
using ElbeTec.Progression;

namespace ElbeTec.Abilities.Telekinesis
{
    internal sealed class RecallWorldTracking : MonoBehaviour
    {
        /// <summary>
        /// Every tracker between Initialize and Stop; the static helpers read only trackers that
        /// still pass Authorized.
        /// </summary>
        private static readonly HashSet<RecallWorldTracking> Tracked = new HashSet<RecallWorldTracking>();
        private RecallService service; private RecallService.Shot shot; private ZNetView view; private Projectile projectile;
        /// <summary>
        /// originalSpawnOnTtl and ttlBeforeExpiry hold the projectile's own settings so Stop can
        /// put them back.
        /// </summary>
        private bool originalSpawnOnTtl, stopped, expiryArmed; private Vector3 previous;
        private float stalled, renew, ttlBeforeExpiry;
        internal void Initialize(RecallService service, RecallService.Shot shot, Projectile projectile = null)
        {
            this.service = service; this.shot = shot; this.projectile = projectile; view = GetComponent<ZNetView>();
            previous = transform.position;
            // Spawn on expiry is forced on while tracked, so a projectile that times out still
            // leaves its item.
            if (projectile) { originalSpawnOnTtl = projectile.m_spawnOnTtl; projectile.m_spawnOnTtl = true; }
            Tracked.Add(this); Renew();
        }
        private bool Authorized { get { return !stopped && service != null && shot != null && view && view.IsValid() && RecallRules.CanRetain(view.IsOwner(), PlayerAuthority.IsWorldReady, service.Available(shot.Owner), shot.State.Phase); } }
        private void Renew()
        {
            // Both values expire 6 seconds ahead and are renewed every 2, so two renewals can be
            // missed before the lease lapses.
            if (view && view.IsValid() && view.IsOwner() && (projectile || shot.State.Phase == RecallPhase.Returning)) view.GetZDO().Set("torrorex.utilitysorcery.zdo.recall.keep_alive_until", RecallFlight.Now + TimeSpan.FromSeconds(6d).Ticks);
            if (view && view.IsValid() && view.IsOwner())
            {
                ZDO zdo = view.GetZDO();
                // The lease kind follows the state: a live projectile, an item flying back, or an
                // item lying on the ground.
                RecallObjectKind kind = projectile ? RecallObjectKind.Projectile : shot.State.Phase == RecallPhase.Returning ? RecallObjectKind.ReturningItem : RecallObjectKind.LandedItem;
                zdo.Set("torrorex.utilitysorcery.zdo.recall.ownership_lease.v1", new RecallLeaseMarker(shot.Id, zdo.m_uid, shot.Owner.GetZDOID(), zdo.GetOwner(), zdo.GetPrefab(), kind, RecallFlight.Now + TimeSpan.FromSeconds(6d).Ticks).Encode());
            }
            // Set even when this peer is not the owner, so a non-owner retries every 2 seconds.
            renew = Time.time + 2f;
        }
        private void FixedUpdate()
        {
            try
            {
                if (!Authorized) { Stop(); return; }
                if (Time.time >= renew) Renew();
                // Stall and out-of-area detection applies only to a launched projectile and arms at
                // most once.
                if (!projectile || shot.State.Phase != RecallPhase.Launched || expiryArmed) return;
                Vector3 current = projectile.transform.position;
                // previous is updated every step, so the stall count is based on the distance
                // moved in one physics step.
                stalled = RecallRules.StalledSeconds(stalled, Vector3.Distance(previous, current), Time.fixedDeltaTime);
                previous = current;
                if (!RecallRules.EndOutbound(ZNetScene.instance && ZNetScene.instance.OutsideActiveArea(current), stalled)) return;
                // A ttl of one physics step makes the projectile expire on the next step and spawn
                // its item; expiryArmed stops this from running twice.
                expiryArmed = true; ttlBeforeExpiry = projectile.m_ttl; projectile.m_spawnOnTtl = true; projectile.m_ttl = Time.fixedDeltaTime;
            }
            catch (Exception error) { if (service != null) service.Log.LogError("Recall world tracking stopped: " + error); Stop(); }
        }
        internal static void CollectActiveShots(List<RecallService.Shot> result)
        {
            result.Clear();
            foreach (RecallWorldTracking tracker in Tracked)
            {
                if (!tracker || !tracker.Authorized) continue;
                RecallService.Shot candidate = tracker.shot;
                // Only shots that RecallRules.Removed accepts for the owner's inventory are added,
                // each shot at most once.
                if (RecallRules.Removed(candidate.Owner.GetInventory().ContainsItem(candidate.Original), candidate.Count, candidate.Original.m_stack) && !result.Contains(candidate)) result.Add(candidate);
            }
        }
        internal static void KeepLoaded(List<ZDO> currentNearObjects)
        {
            foreach (RecallWorldTracking tracker in Tracked)
            {
                if (!tracker || !tracker.Authorized) continue;
                ZDO zdo = tracker.view.GetZDO();
                // Adds each authorized tracker's ZDO without duplicates.
                if (!currentNearObjects.Contains(zdo)) currentNearObjects.Add(zdo);
            }
        }
        internal static void Release(GameObject item) { if (!item) return; RecallWorldTracking tracker = item.GetComponent<RecallWorldTracking>(); if (tracker) tracker.Stop(); }
        /// <summary>
        /// Renews at once so the lease marks the item as ReturningItem without waiting up to 2
        /// seconds.
        /// </summary>
        internal static void PublishReturning(GameObject item) { RecallWorldTracking tracker = item ? item.GetComponent<RecallWorldTracking>() : null; if (tracker && tracker.Authorized) tracker.Renew(); }
        /// <summary>
        /// Iterates a copy because Stop removes trackers from Tracked.
        /// </summary>
        internal static void Shutdown() { foreach (RecallWorldTracking tracker in new List<RecallWorldTracking>(Tracked)) { if (tracker) tracker.Stop(); } Tracked.Clear(); }
        /// <summary>
        /// The shot is cancelled before Stop, so Stop restores the projectile for a cancelled
        /// phase.
        /// </summary>
        internal static void ReleaseForTransition(Player player) { foreach (RecallWorldTracking tracker in new List<RecallWorldTracking>(Tracked)) { if (tracker && tracker.shot?.Owner == player) { tracker.shot.State.MoveTo(RecallPhase.Cancelled); tracker.Stop(); } } }
        private void Stop()
        {
            if (stopped) return; stopped = true; Tracked.Remove(this);
            try
            {
                // The lease is cleared only when it still names this shot, so a newer shot's lease
                // on the object stays.
                if (view && view.IsValid() && view.IsOwner()) { ZDO zdo = view.GetZDO(); zdo.Set("torrorex.utilitysorcery.zdo.recall.keep_alive_until", 0L); RecallLeaseMarker marker; if (RecallLeaseMarker.TryParse(zdo.GetString("torrorex.utilitysorcery.zdo.recall.ownership_lease.v1", ""), out marker) && marker.Throw == shot.Id) zdo.Set("torrorex.utilitysorcery.zdo.recall.ownership_lease.v1", ""); }
                if (projectile)
                {
                    // Once a drop has been attempted, expiry spawning stays off so a second item
                    // cannot appear.
                    projectile.m_spawnOnTtl = !shot.State.DropAttempted && originalSpawnOnTtl;
                    if (RecallRules.RestoreScheduledExpiry(expiryArmed, shot.State.DropAttempted, shot.State.Phase)) projectile.m_ttl = ttlBeforeExpiry;
                }
            }
            catch (Exception error) { if (service != null) service.Log.LogError("Recall keep-alive cleanup failed; lease will expire: " + error); }
            // Setting enabled to false calls OnDisable, which calls Stop again and returns at the
            // stopped guard.
            enabled = false; Destroy(this);
        }
        private void OnDisable() { Stop(); }
    }
}
