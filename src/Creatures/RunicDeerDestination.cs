/*
 * Searches for a standable, unobstructed spot up to range away from origin, on the side opposite a
 * threat. The capsule size and collision mask come from the deer's collider and its physics layer;
 * with no deer, fallback values are used. It tries 12 directions fanned in 30-degree steps at
 * three shrinking distances. Each candidate is raycast down to ground and rejected if too steep,
 * on a creature, item or rigidbody, too far, unloaded or near liquid. A capsule overlap test must
 * then pass. The first spot that passes is returned as a transform position.
 */
using System;
using UnityEngine;

namespace ElbeTec.Creatures
{
    internal static class RunicDeerDestination
    {
        /// <summary>
        /// Used only for the ground raycast. Blocking is tested against the wider collision mask
        /// built below.
        /// </summary>
        private static readonly int GroundMask = LayerMask.GetMask("terrain", "static_solid", "piece");
        /// <summary>
        /// A 32-slot buffer shared by all calls. A full buffer is treated as blocked.
        /// </summary>
        private static readonly Collider[] Overlaps = new Collider[32];

        internal static bool Find(
            Character deer,
            Vector3 origin,
            Vector3 threat,
            float range,
            out Vector3 destination,
            float fallbackRadius = 0.6f,
            float fallbackHeight = 1.8f)
        {
            destination = default;
            // The flat direction points away from the threat. When the threat is within 0.1 m
            // horizontally, the deer's forward is used, or world forward when there is no deer.
            Vector3 direction = origin - threat;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f) direction = deer ? deer.transform.forward : Vector3.forward;
            direction.Normalize();
            CapsuleCollider cap = deer ? deer.GetCollider() : null;
            Vector3 scale = cap ? cap.transform.lossyScale : Vector3.one;
            // A capsule's direction 0, 1 or 2 means the X, Y or Z axis. Radius scales by the
            // larger of the two cross-axis scales, height by the axis scale. A Y capsule with
            // lossyScale (2,1,3) has its radius tripled and its height unchanged.
            float scaleRadius = cap && cap.direction == 0
                ? Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z))
                : cap && cap.direction == 2 ? Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y)) : Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float scaleHeight = cap && cap.direction == 0 ? Mathf.Abs(scale.x) : cap && cap.direction == 2 ? Mathf.Abs(scale.z) : Mathf.Abs(scale.y);
            float radius = cap ? cap.radius * scaleRadius : fallbackRadius;
            float height = cap ? cap.height * scaleHeight : fallbackHeight;
            Vector3 localAxis = cap
                ? cap.transform.TransformDirection(cap.direction == 0
                    ? Vector3.right
                    : cap.direction == 2 ? Vector3.forward : Vector3.up)
                : Vector3.up;
            // Half the distance between the end sphere centers, 0 when height is at most twice the
            // radius. The fallback gives 1.8/2 - 0.6 = 0.3.
            float axial = Mathf.Max(0f, height * 0.5f - radius);
            // The world offset from the transform origin to the collider center. The fallback is
            // half the height straight up, 0.9.
            Vector3 centerOffset = cap ? cap.transform.TransformPoint(cap.center) - deer.transform.position : Vector3.up * (height * 0.5f);
            float contact = cap ? Mathf.Max(cap.contactOffset, Physics.defaultContactOffset) : 0.03f;
            int collision = 0;
            if (cap)
            {
                // The mask includes each layer that the deer's own layer is set to collide with in
                // the layer collision matrix.
                for (int layer = 0; layer < 32; ++layer)
                    if (!Physics.GetIgnoreLayerCollision(cap.gameObject.layer, layer))
                        collision |= 1 << layer;
            }
            else
            {
                collision = LayerMask.GetMask("terrain", "static_solid", "piece", "Default", "character", "character_net", "vehicle");
            }
            for (int attempt = 0; attempt < 3; ++attempt)
            {
                for (int index = 0; index < 12; ++index)
                {
                    // Angles run 0, 30, -30, 60, -60, 90, -90, 120, -120, 150, -150, 180, so
                    // directions closest to straight away from the threat come first.
                    int angle = index == 0 ? 0 : ((index + 1) / 2) * 30 * (index % 2 == 0 ? -1 : 1);
                    // The distance shrinks each attempt, to range, 0.75 range, then 0.5 range.
                    // With range 3 that is 3, 2.25 and 1.5 m.
                    Vector3 search = origin + Quaternion.Euler(0f, angle, 0f) * direction * (range * (1f - attempt * 0.25f));
                    // The ray starts 3 m up and runs 7 m down, so it finds ground from 3 m above
                    // to 4 m below the point. A normal.y below 0.77 rejects slopes steeper than
                    // about 40 degrees.
                    if (!Physics.Raycast(search + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 7f, GroundMask, QueryTriggerInteraction.Ignore)
                        || hit.normal.y < 0.77f || hit.collider.GetComponentInParent<Character>() || hit.collider.GetComponentInParent<ItemDrop>() || hit.rigidbody)
                    {
                        continue;
                    }
                    // Here "feet" is the capsule center, lifted so the lowest point clears the
                    // ground. The lift is the vertical part of axial plus radius and contact
                    // offset, divided by normal.y, so it grows on slopes. On flat ground with the
                    // fallback capsule it is 0.3 + 0.63 = 0.93 m.
                    Vector3 feet = hit.point + Vector3.up *
                        (Mathf.Abs(Vector3.Dot(localAxis, Vector3.up)) * axial + (radius + contact) / hit.normal.y);
                    search = feet - centerOffset;
                    // The candidate is dropped if it lies beyond range in 3D, is more than 3 m
                    // above or below origin, or sits in an unloaded area. It is also dropped if
                    // the ground is less than 0.3 m above the liquid level.
                    if (Vector3.Distance(origin, search) > range || Mathf.Abs(search.y - origin.y) > 3f
                        || !ZNetScene.instance || !ZNetScene.instance.IsAreaReady(search)
                        || hit.point.y < Floating.GetLiquidLevel(hit.point, 1f, LiquidType.All) + 0.3f)
                    {
                        continue;
                    }
                    Vector3 top = feet + localAxis * axial;
                    Vector3 bottom = feet - localAxis * axial;
                    // A count equal to the buffer size may hide more hits, so that candidate is
                    // skipped.
                    int count = Physics.OverlapCapsuleNonAlloc(top, bottom, radius, Overlaps, collision, QueryTriggerInteraction.Ignore);
                    if (count >= Overlaps.Length) continue;
                    bool blocked = false;
                    for (int overlap = 0; overlap < count; ++overlap)
                    {
                        // The deer's own child colliders don't block, and neither do colliders set
                        // to ignore the capsule.
                        if (!Overlaps[overlap]) continue;
                        if (deer && Overlaps[overlap].transform.IsChildOf(deer.transform)) continue;
                        if (cap && Physics.GetIgnoreCollision(cap, Overlaps[overlap])) continue;
                        blocked = true;
                        break;
                    }
                    if (blocked) continue;
                    // This is the transform position, which is the collider center minus
                    // centerOffset.
                    destination = search;
                    return true;
                }
            }
            // Reached after all 36 candidates fail.
            return false;
        }
    }
}
