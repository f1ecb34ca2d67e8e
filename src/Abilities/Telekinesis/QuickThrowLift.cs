/*
 * Raises a rigidbody straight up by a collision-checked height before launch. Plan sweeps the body
 * upward and trims the height to the first blocking hit, then FreeEndpoints tests the combined
 * start and raised volume. The constructor saves the body's position and velocities and makes it
 * kinematic. Tick eases the body toward origin plus height with SmoothStep, and re-plans each
 * remaining upward step. Dispose makes the body non-kinematic again and restores the saved
 * velocities.
 */
using System;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    internal sealed class QuickThrowLift : IDisposable
    {
        private readonly Rigidbody body;
        private readonly Vector3 origin, velocity, angular;
        private readonly float height, duration;
        private float elapsed;
        private bool disposed;
        internal QuickThrowLift(TelekinesisTargetAdapter target, float height, float duration)
        {
            body = target.Body;
            origin = body.position;
            velocity = body.linearVelocity;
            angular = body.angularVelocity;
            this.height = height;
            this.duration = duration;
            body.isKinematic = true;
        }
        /// <summary>
        /// Gives up for a missing or non-colliding body and for a non-finite, zero or negative
        /// desired height. Otherwise height holds the largest clear lift found.
        /// </summary>
        internal static bool Plan(TelekinesisTargetAdapter target, float desired, out float height)
        {
            height = desired;
            if (target == null || !target.Body || !target.Body.detectCollisions || !TelekinesisBalance.Finite(desired) || desired <= 0f ||
                !TelekinesisThrowMath.Finite(target.Body.position) || !TelekinesisThrowMath.Finite(target.Body.linearVelocity))
                return false;
            // The sweep reaches .03 beyond the desired height so that a surface just past the
            // endpoint still counts.
            RaycastHit[] hits = target.Body.SweepTestAll(Vector3.up, desired + .03f, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                // Hits that are skipped: the body's own colliders, the Water layer, and triggers
                // that do not belong to a Character.
                Collider collider = hit.collider; if (!collider || collider.attachedRigidbody == target.Body || collider.gameObject.layer == LayerMask.NameToLayer("Water") ||
                    collider.isTrigger && !collider.GetComponentInParent<Character>()) continue;
                // A contact within .03 whose normal faces mostly up is treated as a floor and
                // ignored. Any other hit lowers the height to .04 short of that hit.
                if (hit.distance <= .03f && Vector3.Dot(hit.normal, Vector3.up) > .5f) continue; height = Mathf.Min(height, Mathf.Max(0f, hit.distance - .04f));
            }
            // Example: with desired 1.2 and a ceiling 0.7 away, height becomes .66, which passes
            // the .2 minimum. With desired .1, the minimum is .05.
            return height >= Mathf.Min(.2f, desired * .5f) && FreeEndpoints(target, height);
        }
        /// <summary>
        /// Shared static buffer. A full buffer is rejected, because the overlap results could have
        /// been cut off.
        /// </summary>
        private static readonly Collider[] overlaps = new Collider[256];
        private static bool Relevant(TelekinesisTargetAdapter target, Collider collider) => collider && collider.enabled && collider.attachedRigidbody != target.Body && collider.gameObject.layer != LayerMask.NameToLayer("Water") && (!collider.isTrigger || collider.GetComponentInParent<Character>());
        /// <summary>
        /// Only works with the body's own enabled, solid colliders that are boxes, spheres,
        /// capsules or convex meshes. Any other shape, or having no such collider at all, fails.
        /// </summary>
        private static bool FreeEndpoints(TelekinesisTargetAdapter target, float height)
        {
            Bounds bounds = default; bool any = false;
            foreach (Collider collider in target.ShapeColliders) if (collider && collider.enabled && collider.gameObject.activeInHierarchy && !collider.isTrigger && collider.attachedRigidbody == target.Body)
                {
                    if (!(collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider || collider is MeshCollider mesh && mesh.convex)) return false;
                    if (!any) { bounds = collider.bounds; any = true; } else bounds.Encapsulate(collider.bounds);
                }
            if (!any) return false;
            // This box covers both the current bounds and the same bounds raised by height.
            Bounds swept = bounds; swept.Encapsulate(new Bounds(bounds.center + Vector3.up * height, bounds.size));
            int count = Physics.OverlapBoxNonAlloc(swept.center, swept.extents + Vector3.one * .01f, overlaps, Quaternion.identity, -1, QueryTriggerInteraction.Ignore);
            try
            {
                if (count == overlaps.Length) return false;
                for (int i = 0; i < count; ++i)
                {
                    Collider wall = overlaps[i]; if (!Relevant(target, wall)) continue;
                    bool terrain = wall.GetComponentInParent<Heightmap>();
                    foreach (Collider source in target.ShapeColliders) if (source && source.enabled && source.gameObject.activeInHierarchy && !source.isTrigger && source.attachedRigidbody == target.Body)
                        {
                            if (terrain)
                            {
                                // The raised endpoint must have continuous terrain support directly underneath.
                                Bounds b = source.bounds; Vector3 sc = b.center;
                                Vector3 bc = source.ClosestPoint(new Vector3(sc.x, b.min.y - 1f, sc.z));
                                Vector3 top = new Vector3(bc.x, b.max.y + height + 1f, bc.z);
                                // Rejected when the terrain surface found below the raised
                                // collider lies more than .25 above the collider's lowest point.
                                if (wall.Raycast(new Ray(top, Vector3.down), out RaycastHit below, height + source.bounds.size.y + 2f) && below.point.y - bc.y > .25f) return false;
                            }
                            // Shallow upward contact with terrain is acceptable; any other current penetration is rejected.
                            if (Physics.ComputePenetration(source, source.transform.position, source.transform.rotation,
                                    wall, wall.transform.position, wall.transform.rotation, out Vector3 currentOverlap, out float current) &&
                                current > .02f && !(terrain && currentOverlap.y >= .5f && current <= .25f)) return false;
                            // The raised pose may overlap any relevant collider by at most .005.
                            if (Physics.ComputePenetration(source, source.transform.position + Vector3.up * height, source.transform.rotation,
                                    wall, wall.transform.position, wall.transform.rotation,
                                    out Vector3 o, out float p) && p > .005f) return false;
                        }
                }
                return true;
            }
            finally { Array.Clear(overlaps, 0, count); }
        }
        /// <summary>
        /// Returns -1 to abort, 0 while still moving and 1 when the lift is done. Example: with
        /// height 1.2 and duration .18, elapsed .09 eases to .5 and targets origin + .6.
        /// </summary>
        internal int Tick(TelekinesisTargetAdapter target, float dt)
        {
            if (disposed || !body) return -1;
            elapsed += dt;
            float eased = Mathf.SmoothStep(0, 1, Mathf.Clamp01(elapsed / duration));
            Vector3 desired = origin + Vector3.up * height * eased;
            Vector3 needed = desired - body.position;
            // Aborts when QuickThrowPrediction.PreparationOffset rejects the body's current offset
            // from origin.
            if (!QuickThrowPrediction.PreparationOffset(body.position - origin, height)) return -1;
            // Only upward steps are checked again. The step fails if Plan fails or allows more
            // than .01 less than the step needs.
            if (needed.y > .001f && (!Plan(target, needed.y, out float possible) || possible + .01f < needed.y)) return -1;
            body.MovePosition(desired);
            if (elapsed < duration) return 0;
            // Once duration has passed, success means being within .06 of the top. Up to .2 s more
            // still returns 0; after that it returns -1.
            return Vector3.Distance(body.position, origin + Vector3.up * height) < .06f ? 1 : elapsed <= duration + .2f ? 0 : -1;
        }
        public void Dispose()
        {
            // Safe to call twice. A destroyed body is skipped.
            if (disposed) return; disposed = true; if (!body) return;
            body.isKinematic = false; body.linearVelocity = velocity; body.angularVelocity = angular;
        }
    }
}
