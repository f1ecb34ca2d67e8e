/*
 * Finds and validates quick-throw targets around a player. Resolve gathers colliders in a sphere
 * into a static buffer and evaluates each rigidbody once. It filters candidates with Suitable,
 * ranks them with QuickThrowSelection.Prefer and confirms range, permissions, a lift plan and line
 * of sight with Spatial, then Aim picks the crosshair point. The static buffer and set are cleared
 * after every search. SupportedPrefab and NetworkDistance judge a prefab, or a networked record,
 * without a live instance.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    internal static class QuickThrowTargeting
    {
        static Collider[] buffer = new Collider[128];
        private static readonly HashSet<Rigidbody> seen = new HashSet<Rigidbody>();
        /// <summary>
        /// Covers every layer except the ignore-raycast and water layers.
        /// </summary>
        private static readonly int Mask = ~Physics.IgnoreRaycastLayer & ~LayerMask.GetMask("Water");
        internal static bool Suitable(TelekinesisTargetAdapter target, Player player)
        {
            // Requires a live non-kinematic body and a valid network view, and rejects anything
            // under a ship or cart. The target must also be requestable by this player, have no
            // active impact handler, and be neither locked nor holding a pending item request.
            return target != null && (bool)target.Body && !target.Body.isKinematic && (bool)target.View && target.View.IsValid() && target.AllowsQuickThrow &&
                !(bool)target.Body.GetComponentInParent<Ship>() && !(bool)target.Body.GetComponentInParent<Vagon>() && target.CanRequest(player) &&
                !(bool)TelekinesisImpactHandler.Find(target.Body) && TelekinesisNetworkManager.Locked(target.View.GetZDO().m_uid) == null &&
                !TelekinesisNetworkManager.PendingItem(target.View.GetZDO().m_uid);
        }
        internal static bool Spatial(TelekinesisTargetAdapter target, Vector3 position, Vector3 eye, float range, long player,
            QuickThrowCombatSettings combat = null, bool prepared = false)
        {
            // The distance test runs first because it is the cheapest rejection.
            if (target.DistanceTo(position) > range) return false;
            var center = target.Body.worldCenterOfMass;
            if (!TelekinesisPermissions.Allowed(player, center, center, TelekinesisNetworkObject.Radius(target.Body.gameObject), false)) return false;
            float liftHeight = 0f;
            // The lift is planned only for combat throws that are not already prepared. Both the
            // failed plan and a forbidden lifted position reject the target.
            if (combat != null && combat.Lift && !prepared)
            {
                if (!QuickThrowLift.Plan(target, combat.LiftHeight, out liftHeight)) return false;
                if (!TelekinesisPermissions.Allowed(player, center, center + Vector3.up * liftHeight, TelekinesisNetworkObject.Radius(target.Body.gameObject), false)) return false;
            }
            bool terrain;
            // The direct line from the eye to the centre of mass is tried first; the improved
            // checks below run only if it is blocked.
            if (Clear(target, eye, center, player, out terrain)) return true;
            if (combat == null || !combat.ImprovedLOS) return false;
            foreach (var collider in target.Body.GetComponentsInChildren<Collider>())
            {
                if (!collider.enabled || collider.isTrigger || collider.attachedRigidbody != target.Body || !TelekinesisGeometry.SupportsClosest(collider)) continue;
                var bounds = collider.bounds;
                // For each solid collider, the point at 80% of its half-height above the bounds
                // centre is tried, then the surface point closest to the eye.
                Vector3 upper = bounds.center + Vector3.up * (bounds.extents.y * 0.8f);
                bool hitTerrain;
                if (Clear(target, eye, upper, player, out hitTerrain) ||
                    Clear(target, eye, collider.ClosestPoint(eye), player, out hitTerrain)) return true;
            }
            // As a last resort, if only terrain blocked the centre and a lift was planned, the
            // lifted centre is tested instead.
            return terrain && liftHeight > 0f && Clear(target, eye, center + Vector3.up * liftHeight, player, out terrain);
        }
        private static bool Clear(TelekinesisTargetAdapter target, Vector3 eye, Vector3 from, long player, out bool terrainOnly)
        {
            // terrainOnly stays true when every blocking hit lies under a Heightmap, and also when
            // nothing blocks at all.
            terrainOnly = true; bool ok = true;
            var direction = from - eye;
            foreach (var hit in Physics.RaycastAll(eye, direction.normalized, direction.magnitude, Mask, QueryTriggerInteraction.Ignore))
            {
                // Hits on the target itself and on the acting player's own colliders never block.
                if (hit.rigidbody == target.Body) continue;
                var character = hit.collider.GetComponentInParent<Player>();
                if (character == null || character.GetPlayerID() != player) { ok = false; if (!(bool)hit.collider.GetComponentInParent<Heightmap>()) terrainOnly = false; }
            }
            return ok;
        }
        internal static AbilityResult Resolve(Player player, float radius, out TelekinesisTargetAdapter target,
            out Vector3 aim, out bool noTarget, QuickThrowCombatSettings combat = null)
        {
            target = null; aim = Vector3.zero; noTarget = false;
            if (!TelekinesisBalance.Finite(radius) || radius <= 0f) return AbilityResult.Failed(AbilityFailure.InvalidTarget);
            int count = Physics.OverlapSphereNonAlloc(player.transform.position, radius, buffer, Mask, QueryTriggerInteraction.Ignore);
            // A full buffer may mean results were cut off, so its size doubles and the query
            // repeats: 128, 256 and so on. If 4096 entries are still full, the search gives up
            // with Rejected.
            for (; count >= buffer.Length; buffer = new Collider[buffer.Length * 2], count = Physics.OverlapSphereNonAlloc(player.transform.position, radius, buffer, Mask, QueryTriggerInteraction.Ignore))
                if (buffer.Length >= 4096) { Array.Clear(buffer, 0, buffer.Length); return AbilityResult.Failed(AbilityFailure.Rejected); }
            seen.Clear(); float nearest = float.PositiveInfinity; ZDOID nearestId = ZDOID.None;
            try {
            for (int i = 0; i < count; i++)
            {
                // Entries are nulled as they are read so the static buffer holds no colliders
                // afterward; the finally block clears the rest.
                var collider = buffer[i]; buffer[i] = null; var body = collider ? collider.attachedRigidbody : null;
                // A body with several colliders is evaluated only once.
                if (!(bool)body || !seen.Add(body)) continue;
                var candidate = TelekinesisTargets.Resolve(body);
                if (!Suitable(candidate, player)) continue;
                float distance = candidate.DistanceTo(player.transform.position);
                ZDOID id = candidate.View.GetZDO().m_uid;
                // Prefer runs before Spatial so the costly checks run only for a candidate that
                // would beat the current best. Only a candidate that passes both updates nearest.
                if (!QuickThrowSelection.Prefer(distance, id, nearest, nearestId) ||
                    !Spatial(candidate, player.transform.position, player.GetEyePoint(), radius, player.GetPlayerID(), combat)) continue;
                target = candidate; nearest = distance; nearestId = id;
            }
            } finally { seen.Clear(); Array.Clear(buffer, 0, count); }
            // noTarget marks the empty-search case apart from the other failures.
            if (target == null) { noTarget = true; return AbilityResult.Failed(AbilityFailure.InvalidTarget); }
            return Aim(player, target, out aim);
        }
        internal static AbilityResult Aim(Player player, TelekinesisTargetAdapter target, out Vector3 aim)
        {
            aim = Vector3.zero; var camera = Utils.GetMainCamera();
            if (!(bool)camera) return AbilityResult.Failed(AbilityFailure.PlayerUnavailable);
            // With nothing hit, the aim is 1000 m along the screen-centre ray.
            var ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f)); aim = ray.GetPoint(1000f);
            var hits = Physics.RaycastAll(ray.origin, ray.direction, 1000f, Mask, QueryTriggerInteraction.Collide);
            // RaycastAll returns hits in no set order, so they are sorted to make the first
            // accepted hit the nearest.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in hits)
                if (hit.collider.GetComponentInParent<Player>() != player && hit.rigidbody != target.Body &&
                    (!hit.collider.isTrigger || (bool)hit.collider.GetComponentInParent<Character>())) { aim = hit.point; break; }
            if (!TelekinesisThrowMath.Finite(aim)) return AbilityResult.Failed(AbilityFailure.InvalidTarget);
            return AbilityResult.Succeeded();
        }
        internal static bool SupportedPrefab(GameObject prefab)
        {
            // Rejects characters, ships and carts. It then requires a non-kinematic body, position
            // and rotation sync, and exactly one network view in the hierarchy before asking the
            // target adapter.
            if (!(bool)prefab || (bool)prefab.GetComponent<Character>() || (bool)prefab.GetComponent<Ship>() || (bool)prefab.GetComponent<Vagon>()) return false;
            var body = prefab.GetComponent<Rigidbody>(); var sync = prefab.GetComponent<ZSyncTransform>();
            if (!(bool)body || body.isKinematic || !(bool)sync || !sync.m_syncPosition || !sync.m_syncRotation || prefab.GetComponentsInChildren<ZNetView>().Length != 1) return false;
            return TelekinesisTargets.Resolve(body)?.AllowsQuickThrow == true;
        }
        internal static float NetworkDistance(GameObject prefab, ZDO zdo, Vector3 point)
        {
            // Each collider's offset from the prefab root is un-rotated by the prefab rotation,
            // then rotated and moved to the record's stored pose. The result is positive infinity
            // when no collider qualifies.
            var inverse = Quaternion.Inverse(prefab.transform.rotation); var rotation = zdo.GetRotation(); float nearest = float.PositiveInfinity;
            var body = prefab.GetComponent<Rigidbody>();
            foreach (var collider in prefab.GetComponentsInChildren<Collider>())
            {
                if (!collider.enabled || collider.isTrigger || TelekinesisGeometry.PrefabBody(collider) != body) continue;
                // Only box, sphere, capsule and convex mesh colliders are measured, the shapes
                // Physics.ClosestPoint accepts.
                if (!(collider is BoxCollider) && !(collider is SphereCollider) && !(collider is CapsuleCollider) && !(collider is MeshCollider mesh && mesh.convex)) continue;
                Vector3 position = zdo.GetPosition() + rotation * (inverse * (collider.transform.position - prefab.transform.position));
                Quaternion orientation = rotation * inverse * collider.transform.rotation;
                Vector3 closest = Physics.ClosestPoint(point, collider, position, orientation);
                nearest = Mathf.Min(nearest, Vector3.Distance(point, closest));
            }
            return nearest;
        }
    }
}
