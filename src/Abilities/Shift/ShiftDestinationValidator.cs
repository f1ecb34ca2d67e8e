/*
 * Holds a snapshot of the player's capsule, taken at construction in world scale and rotation, and
 * uses it for the physics queries behind a shift. Its ray and capsule casts skip the player's own
 * colliders and keep the nearest hit. Surface turns a downward hit into a feet position resting on
 * that hit and passes it to Validate. Validate checks, in order, the dream-run bounds, the maximum
 * range, the minimum distance, whether the area is loaded, and whether the capsule overlaps
 * anything. Origin is fixed when the object is built, so one instance serves one resolution pass.
 */
using ElbeTec.Dreams;
using UnityEngine;

namespace ElbeTec.Abilities.Shift
{
    /// <summary>Validates shapes and areas without resolving an aim.</summary>
    internal sealed class ShiftDestinationValidator
    {
        private readonly Player player;
        private readonly CapsuleCollider capsule;
        /// <summary>
        /// Layers a landing surface must be on. Surface rejects a hit on any other layer before
        /// doing any other test.
        /// </summary>
        private readonly int supportMask;
        /// <summary>
        /// Cosine of the maximum slope. A surface normal whose y part falls below this value is too
        /// steep; for example, 45 degrees gives about 0.707.
        /// </summary>
        private readonly float minimumNormalY;


        /// <summary>
        /// The player's transform position at construction. Every range and minimum-distance check
        /// measures from this point.
        /// </summary>
        public Vector3 Origin { get; }
        /// <summary>
        /// World-space vector from the transform position to the capsule center, with rotation and
        /// scale applied. Adding it to a feet position gives the capsule center there.
        /// </summary>
        public Vector3 CenterOffset { get; }
        /// <summary>
        /// Scaled by the larger absolute x or z scale, so a non-uniform scale never produces a
        /// capsule thinner than the real one.
        /// </summary>
        public float Radius { get; }
        /// <summary>
        /// Half the distance between the two end-sphere centers, clamped at zero. For example,
        /// height 2, y scale 1 and radius 0.5 give 0.5.
        /// </summary>
        public float HalfSegment { get; }
        /// <summary>
        /// Clearance margin: the larger of the collider's contact offset and the global default.
        /// </summary>
        public float Skin { get; }
        /// <summary>
        /// Every layer that the collision matrix lets the player's layer collide with, built in the
        /// constructor.
        /// </summary>
        public int BlockingMask { get; }

        public ShiftDestinationValidator(Player player, float maxSlope)
        {
            this.player = player;
            capsule = player.GetCollider();
            Origin = player.transform.position;
            Vector3 scale = capsule.transform.lossyScale;
            Radius = capsule.radius
                     * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            HalfSegment = Mathf.Max(
                0f,
                capsule.height * Mathf.Abs(scale.y) * 0.5f - Radius);
            CenterOffset = capsule.transform.TransformPoint(capsule.center)
                           - Origin;
            Skin = Mathf.Max(
                capsule.contactOffset,
                Physics.defaultContactOffset);
            minimumNormalY = Mathf.Cos(maxSlope * Mathf.Deg2Rad);
            supportMask = LayerMask.GetMask(
                "terrain",
                "static_solid",
                "piece");

            // Walks all 32 layers so that BlockingMask matches the physics collision matrix for
            // the capsule's layer.
            for (int layer = 0; layer < 32; layer++)
            {
                if (!Physics.GetIgnoreLayerCollision(
                        capsule.gameObject.layer,
                        layer))
                {
                    BlockingMask |= 1 << layer;
                }
            }
        }

        /// <summary>
        /// True for the capsule itself or any collider in the player's hierarchy, so casts never
        /// stop on the player's own body or attachments.
        /// </summary>
        public bool IsSelf(Collider other)
        {
            return other == capsule
                || other.transform.IsChildOf(player.transform);
        }

        /// <summary>
        /// RaycastAll does not guarantee the order of its hits, so the loop keeps the nearest hit
        /// that is not the player. It returns false, with a default hit, when nothing else is
        /// struck.
        /// </summary>
        public bool CastRay(
            Vector3 origin,
            Vector3 direction,
            float distance,
            out RaycastHit closest)
        {
            closest = default;
            bool found = false;
            foreach (RaycastHit hit in Physics.RaycastAll(
                origin,
                direction,
                distance,
                BlockingMask,
                QueryTriggerInteraction.Ignore))
            {
                if (IsSelf(hit.collider))
                {
                    continue;
                }

                if (!found || hit.distance < closest.distance)
                {
                    closest = hit;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Coinciding endpoints count as clear, which avoids normalizing a zero vector. Otherwise
        /// the line is clear when no non-self collider lies between the points.
        /// </summary>
        public bool ClearLine(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            return delta.sqrMagnitude == 0f
                   || !CastRay(from, delta.normalized, delta.magnitude, out _);
        }

        // Horizontal last-point linecasts can miss a swept-volume blocker.
        internal float? UpwardObstruction(float height)
        {
            // Sweeps the capsule straight up from where it stands now and returns the distance to
            // the nearest blocker, or null if there is none. Colliders that the player ignores by
            // layer or by an ignore-collision pair are skipped.
            Vector3 center = Origin + CenterOffset;
            float? closest = null;
            // The sweep reaches Skin past the requested height, so a blocker just above the target
            // still shows up and SafeHeight can subtract Skin from its distance.
            foreach (RaycastHit hit in Physics.CapsuleCastAll(
                                           center + Vector3.up * HalfSegment,
                                           center - Vector3.up * HalfSegment,
                                           Radius,
                                           Vector3.up,
                                           height + Skin,
                                           BlockingMask,
                                           QueryTriggerInteraction.Ignore))
            {
                if (IsSelf(hit.collider)
                    || Physics.GetIgnoreCollision(capsule, hit.collider))
                {
                    continue;
                }

                if (closest == null || hit.distance < closest.Value)
                {
                    closest = hit.distance;
                }
            }

            return closest;
        }

        /// <summary>
        /// Rejects hits on non-support layers, on characters, item drops, projectiles, any collider
        /// with an attached rigidbody, or on slopes steeper than the maximum. The 1e-5 tolerance
        /// lets a slope exactly at the limit pass.
        /// </summary>
        public ShiftTargetResult Surface(RaycastHit hit, float range)
        {
            Collider collider = hit.collider;
            if ((supportMask & (1 << collider.gameObject.layer)) == 0
                || collider.GetComponentInParent<Character>() != null
                || collider.GetComponentInParent<ItemDrop>() != null
                || collider.GetComponentInParent<Projectile>() != null
                || collider.attachedRigidbody != null
                || hit.normal.y + 1e-05f < minimumNormalY)
            {
                return ShiftTargetResult.Failed(ShiftFailure.InvalidSupport);
            }

            // Subtracting CenterOffset puts the capsule center on the hit point. The lift then
            // lets the bottom sphere clear the surface by Skin; dividing by normal.y adds height
            // on slopes. On flat ground with HalfSegment 0.5, Radius 0.5 and Skin 0.01 the center
            // rises 1.01; at normal.y 0.5 the radius part doubles to 1.02.
            Vector3 destination = hit.point - CenterOffset;
            destination.y += HalfSegment
                             + (Radius + Skin) / hit.normal.y;
            return Validate(
                destination,
                range,
                ShiftDestinationType.Surface);
        }

        /// <summary>
        /// The first failing check decides the failure reason, so a destination both out of range
        /// and blocked reports OutOfRange.
        /// </summary>
        public ShiftTargetResult Validate(
            Vector3 destination,
            float range,
            ShiftDestinationType type)
        {
            // The bounds check applies only while a dream run with a RunId exists. It passes -0.4
            // as the margin to Inside, and a failure here is reported as OutOfRange.
            if (DreamRunManager.Current?.RunId != null
                && !DreamRunManager.Current.Inside(
                    destination,
                    -0.4f))
            {
                return ShiftTargetResult.Failed(
                    ShiftFailure.OutOfRange);
            }
            // Compares squared lengths to avoid a square root. The distance is measured between
            // feet positions, not capsule centers.
            if ((destination - Origin).sqrMagnitude > range * range)
            {
                return ShiftTargetResult.Failed(
                    ShiftFailure.OutOfRange);
            }
            // A destination within one Radius of the origin is rejected as NoClearance.
            if ((destination - Origin).sqrMagnitude < Radius * Radius)
            {
                return ShiftTargetResult.Failed(
                    ShiftFailure.NoClearance);
            }
            if (ZNetScene.instance == null
                || !ZNetScene.instance.IsAreaReady(destination))
            {
                return ShiftTargetResult.Failed(
                    ShiftFailure.AreaNotReady);
            }

            // Tests the capsule at the destination. Any overlapping collider that is neither the
            // player nor an ignored pair fails the whole destination.
            Vector3 center = destination + CenterOffset;
            foreach (Collider overlap in Physics.OverlapCapsule(
                                               center + Vector3.up * HalfSegment,
                                               center - Vector3.up * HalfSegment,
                                               Radius,
                                               BlockingMask,
                                               QueryTriggerInteraction.Ignore))
            {
                if (!IsSelf(overlap)
                    && !Physics.GetIgnoreCollision(capsule, overlap))
                {
                    return ShiftTargetResult.Failed(
                        ShiftFailure.NoClearance);
                }
            }

            return ShiftTargetResult.Found(destination, type);
        }
    }
}
