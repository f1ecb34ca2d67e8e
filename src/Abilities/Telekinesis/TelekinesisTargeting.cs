/*
 * Picks the telekinesis target under the center of the screen. A ray from the main camera through
 * the middle of the viewport collects all hits, which are then sorted by distance. The player's
 * own colliders are skipped, and the first other hit decides the result. A hit without a
 * rigidbody, or on a Character, ends the search as InvalidTarget. Otherwise the body must resolve
 * to an adapter, not already be mid-throw, be unlocked or reclaimable by this player, lie in
 * range, be requestable and pass the permission check.
 */
using System;
using ElbeTec.Core;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    internal static class TelekinesisTargeting
    {
        /// <summary>
        /// Water is left out of the mask, so the ray passes through water surfaces.
        /// </summary>
        private static readonly int TargetMask =
            Physics.DefaultRaycastLayers & ~LayerMask.GetMask("Water");
        internal static AbilityResult Resolve(
            Player player,
            float range,
            out TelekinesisTargetAdapter target)
        {
            // After a resolved body fails a later check, target still holds its adapter alongside
            // the failure result.
            target = null;
            Camera camera = Utils.GetMainCamera();
            if (!camera)
            {
                return AbilityResult.Failed(AbilityFailure.PlayerUnavailable);
            }
            Ray ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            // The ray length adds the distance from camera to eyes, so a camera sitting back from
            // the player does not shorten reach, plus 20 of margin; the real limit is the
            // DistanceTo check. With range 10 and the camera 4 behind the eyes, the cast is 34
            // long.
            RaycastHit[] hits = Physics.RaycastAll(
                ray.origin,
                ray.direction,
                range + Vector3.Distance(camera.transform.position, player.GetEyePoint()) + 20f,
                TargetMask,
                QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no guaranteed order, so they are sorted nearest first.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider.GetComponentInParent<Player>() == player)
                {
                    continue;
                }
                if (!hit.rigidbody || hit.collider.GetComponentInParent<Character>())
                {
                    break;
                }
                target = TelekinesisTargets.Resolve(hit.rigidbody);
                if (target == null)
                {
                    return AbilityResult.Failed(AbilityFailure.InvalidTarget);
                }
                TelekinesisLease locked =
                    target.View && target.View.IsValid()
                        ? TelekinesisNetworkManager.Locked(
                            target.View.GetZDO().m_uid)
                        : null;
                // A locked object can still be taken when the suspension service lets this player
                // reclaim that lease.
                bool reclaimable = locked != null &&
                    SuspensionService.Current &&
                    SuspensionService.Current.CanReclaim(
                        player,
                        locked.Id);
                if (TelekinesisImpactHandler.Find(target.Body) != null ||
                    (locked != null && !reclaimable))
                {
                    return AbilityResult.Failed(AbilityFailure.Rejected);
                }
                if (target.DistanceTo(player.transform.position) > range)
                {
                    return AbilityResult.Failed(AbilityFailure.InvalidTarget);
                }
                if (!target.CanRequest(player))
                {
                    return AbilityResult.Failed(AbilityFailure.Rejected);
                }
                // The permission check uses the same start and end point, because the body has not
                // moved yet.
                if (!TelekinesisPermissions.Allowed(
                        player.GetPlayerID(),
                        target.Body.position,
                        target.Body.position,
                        TelekinesisNetworkObject.Radius(target.Body.gameObject),
                        false))
                {
                    return AbilityResult.Failed(AbilityFailure.Rejected);
                }
                return AbilityResult.Succeeded();
            }
            return AbilityResult.Failed(AbilityFailure.InvalidTarget);
        }
    }
}
