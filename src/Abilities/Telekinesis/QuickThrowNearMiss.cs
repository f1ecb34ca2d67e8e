/*
 * Decides whether a quick throw's held object, moving between two path samples, passes close
 * enough to its combat target's capsule to count as a near miss, and reports the contact point,
 * surface normal, relative velocity and gap. Contact rebuilds the enemy capsule in the later
 * sample's pose and reduces the held colliders to one conservative sphere. It sweeps that sphere
 * relative to the enemy through the QuickThrowNearMissGeometry helpers, then checks the travelled
 * path for obstacles with Clear.
 */
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    internal static class QuickThrowNearMiss
    {
        /// <summary>
        /// Shared result buffer for Clear's sphere cast; its 64 slots also set the limit used to
        /// detect an overfull cast.
        /// </summary>
        private static readonly RaycastHit[] obstacles = new RaycastHit[64];

        /// <summary>
        /// True only for a quick-throw lease whose combat settings enable both assist and near miss
        /// and that has a combat target.
        /// </summary>
        internal static bool Enabled(TelekinesisLease lease)
        {
            return lease != null && lease.Quick && lease.Combat.Assist &&
                lease.Combat.NearMiss && lease.QuickTarget != ZDOID.None;
        }

        internal static bool Contact(TelekinesisTargetAdapter source, Character enemy, QuickThrowPathSample from,
            QuickThrowPathSample to, QuickThrowCombatSettings settings, Character attacker, out Vector3 point,
            out Vector3 normal, out Vector3 relative, out float gap, out string reason)
        {
            point = normal = relative = Vector3.zero;
            gap = float.PositiveInfinity;
            reason = "GeometryUnavailable";
            float deltaTime = to.Time - from.Time;
            // The samples must be in time order and at most 0.25 s apart, the physics body must
            // share the view's transform, and the target owner must not change between them;
            // otherwise the step is not compared.
            if (deltaTime <= 0f || deltaTime > 0.25f || !source.Body || source.Body.transform != source.View.transform ||
                !enemy || from.TargetOwner != to.TargetOwner)
                return false;
            CapsuleCollider capsule = enemy.GetCollider();
            if (capsule is null || !capsule.enabled || capsule.isTrigger)
                return false;
            // Mirrored scale is made positive. The radius grows with the larger of the two scale
            // axes across the capsule direction, and half is the axis segment between the cap
            // centres: height 2 and radius 0.5 at unit scale give 2 * 0.5 - 0.5 = 0.5, and a
            // capsule shorter than its diameter gives 0.
            Vector3 scale = capsule.transform.lossyScale;
            scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            Vector3 axis = capsule.direction == 0 ? Vector3.right : capsule.direction == 1 ? Vector3.up : Vector3.forward;
            float axisScale = capsule.direction == 0 ? scale.x : capsule.direction == 1 ? scale.y : scale.z;
            float transverse = capsule.direction == 0 ? Mathf.Max(scale.y, scale.z) : capsule.direction == 1 ?
                Mathf.Max(scale.x, scale.z) : Mathf.Max(scale.x, scale.y);
            float radius = capsule.radius * transverse;
            float half = Mathf.Max(0f, capsule.height * axisScale * 0.5f - radius);
            if (settings.SmallOnly && radius > settings.SmallRadius)
            {
                reason = "TargetTooLarge";
                return false;
            }
            // The capsule centre and axis are kept relative to the enemy's view transform so they
            // can be rebuilt from the sampled target position and rotation.
            var torso = QuickThrowCombatTargeting.View(enemy).transform;
            Vector3 localCenter = Quaternion.Inverse(torso.rotation) *
                (capsule.transform.TransformPoint(capsule.center) - torso.position);
            Vector3 localAxis = Quaternion.Inverse(torso.rotation) * capsule.transform.TransformDirection(axis);
            Vector3 worldAxis = to.TargetRotation * localAxis;
            // The sweep treats the enemy as not turning during the step, so a turn of more than
            // 0.1 degree between samples rejects it.
            if (Vector3.Angle(from.TargetRotation * localAxis, worldAxis) > 0.1f)
                return false;
            Vector3 center = to.Target + to.TargetRotation * localCenter;

            float coincidentRadius = 0f;
            Vector3 coincidentCenter = Vector3.zero;
            // Each solid collider on the held body is reduced to a sphere inside it: a sphere by
            // its smallest scale axis, a box by half its shortest scaled edge, a capsule by the
            // smaller of radius and half height.
            foreach (Collider shapeCollider in source.ShapeColliders)
            {
                if (!shapeCollider || !shapeCollider.enabled || shapeCollider.isTrigger ||
                    shapeCollider.attachedRigidbody != source.Body)
                    continue;
                Vector3 colliderScale = shapeCollider.transform.lossyScale;
                float scaleBasis = Mathf.Min(Mathf.Abs(colliderScale.x), Mathf.Min(Mathf.Abs(colliderScale.y),
                    Mathf.Abs(colliderScale.z)));
                Vector3 shapeCenter;
                float shapeRadius;
                if (shapeCollider is SphereCollider sphere)
                {
                    shapeCenter = sphere.center;
                    shapeRadius = sphere.radius * scaleBasis;
                }
                else if (shapeCollider is BoxCollider box)
                {
                    shapeCenter = box.center;
                    shapeRadius = Mathf.Min(Mathf.Abs(colliderScale.x) * box.size.x,
                        Mathf.Min(Mathf.Abs(colliderScale.y) * box.size.y,
                        Mathf.Abs(colliderScale.z) * box.size.z)) * 0.5f;
                }
                else if (shapeCollider is CapsuleCollider heldCapsule)
                {
                    shapeCenter = heldCapsule.center;
                    shapeRadius = Mathf.Min(heldCapsule.radius, heldCapsule.height * 0.5f) * scaleBasis;
                }
                else
                    continue;
                Vector3 shapeOffset = Quaternion.Inverse(source.View.transform.rotation) *
                    (shapeCollider.transform.TransformPoint(shapeCenter) - source.View.transform.position);
                // The sweep is a straight line between the two poses, but a point at distance r
                // from the view origin turning by angle θ bows away from that line by up to r(1 -
                // cos(θ/2)); shrinking the radius by that much keeps the sphere within the real
                // path. At r = 1 and a 60° turn it loses about 0.134.
                shapeRadius -= shapeOffset.magnitude * (1f - Mathf.Cos(Quaternion.Angle(from.SourceRotation,
                    to.SourceRotation) * Mathf.Deg2Rad * 0.5f));
                if (shapeRadius <= coincidentRadius)
                    continue;
                coincidentRadius = shapeRadius;
                coincidentCenter = shapeOffset;
            }
            // Only the largest surviving sphere is kept; if none stays positive there is nothing
            // to test.
            if (coincidentRadius <= 0f)
                return false;
            Vector3 start = from.Source + from.SourceRotation * coincidentCenter;
            Vector3 end = to.Source + to.SourceRotation * coincidentCenter;
            // Adding the enemy's own displacement to the start gives the held sphere's motion
            // relative to an enemy held still at its later pose.
            Vector3 targetDelta = to.Target - from.Target;
            Vector3 relativeStart = start + targetDelta;
            gap = QuickThrowNearMissGeometry.Gap(relativeStart, end,
                center - worldAxis * half, center + worldAxis * half, coincidentRadius, radius, out float fraction,
                out Vector3 sourcePoint, out Vector3 enemyPoint);
            Vector3 separation = sourcePoint - enemyPoint;
            point = enemyPoint + separation.normalized * radius - targetDelta * (1f - fraction);
            if (!QuickThrowNearMissGeometry.Permitted(gap, settings.Tolerance, settings.MaxTolerance, radius, settings.SmallOnly, settings.SmallRadius))
            {
                reason = "OutsideNearMissTolerance";
                return false;
            }
            // The fraction is moved to where the sweep first comes within the smaller of the two
            // tolerances, and the enemy-side point for that single sphere position becomes the
            // contact reference.
            fraction = QuickThrowNearMissGeometry.EntryFraction(relativeStart, end, center - worldAxis * half,
                center + worldAxis * half, coincidentRadius, radius, Mathf.Min(settings.Tolerance, settings.MaxTolerance), fraction);
            Vector3 enemyContact = relativeStart + (end - relativeStart) * fraction;
            QuickThrowNearMissGeometry.Gap(enemyContact, enemyContact, center - worldAxis * half,
                center + worldAxis * half, coincidentRadius, radius, out _, out _,
                out Vector3 contactCenter);
            Vector3 sourceVelocity = (end - start) / deltaTime;
            Vector3 targetVelocity = targetDelta / deltaTime;
            // center minus targetDelta is the capsule centre at the earlier sample; a source
            // moving sideways to or away from it has passed the target.
            if (Vector3.Dot(sourceVelocity, center - targetDelta - start) <= 0f)
            {
                reason = "TargetPassed";
                return false;
            }
            // The second sample has advanced the enemy. Convert the contact
            // point from that advanced pose into the launch pose without
            // changing the measured surface gap.
            Vector3 launchTargetDelta = targetDelta * (1f - fraction);
            Vector3 contactSeparation = enemyContact - contactCenter;
            normal = contactSeparation.normalized;
            // A zero separation normalizes to a zero vector, so the normal falls back to facing
            // against the source's motion.
            if (normal.sqrMagnitude < 0.5f)
                normal = -sourceVelocity.normalized;
            // At fraction 0.25 the contact is moved back by three quarters of the enemy's step.
            point = contactCenter + normal * radius - launchTargetDelta;
            relative = sourceVelocity - targetVelocity;
            // The same fraction on the world-space sweep, so Clear only checks the path travelled
            // before contact.
            Vector3 intersection = start + (end - start) * fraction;
            if (!Clear(start, intersection, source, enemy, attacker, coincidentCenter.magnitude) ||
                !QuickThrowCombatTargeting.Visible(enemyContact - launchTargetDelta, point, attacker, enemy, source.Body))
            {
                reason = "EnvironmentImpact";
                return false;
            }
            reason = "NearMiss";
            return true;
        }

        /// <summary>
        /// True when the cast from from to to meets nothing but the held body, the enemy or the
        /// attacker. Its radius is the largest reach of any solid held collider from the body
        /// position, at least 0.03, plus the chosen sphere's offset from the view origin; a
        /// zero-length path counts as blocked.
        /// </summary>
        private static bool Clear(Vector3 from, Vector3 to, TelekinesisTargetAdapter source, Character enemy,
            Character attacker, float centerOffset)
        {
            Vector3 delta = to - from;
            if (delta.sqrMagnitude < 0.000001f)
                return false;
            float expansion = 0.03f;
            foreach (Collider shapeCollider in source.ShapeColliders)
            {
                if (shapeCollider && shapeCollider.enabled && !shapeCollider.isTrigger &&
                    shapeCollider.attachedRigidbody == source.Body)
                    expansion = Mathf.Max(expansion, shapeCollider.bounds.extents.magnitude + Vector3.Distance(
                        shapeCollider.bounds.center, source.Body.position));
            }
            expansion += centerOffset;
            int count = Physics.SphereCastNonAlloc(from, expansion, delta.normalized, obstacles,
                delta.magnitude, Physics.DefaultRaycastLayers & ~LayerMask.GetMask("Water"), QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so it counts as blocked.
            if (count == obstacles.Length)
                return false;
            for (int index = 0; index < count; ++index)
            {
                RaycastHit hit = obstacles[index];
                if (!hit.collider || hit.rigidbody == source.Body)
                    continue;
                // Any hit on scenery, or on a character other than the enemy and the attacker,
                // blocks the path; water and triggers are left out of the cast.
                Character character = hit.collider.GetComponentInParent<Character>();
                if (!character || (character != enemy && character != attacker))
                    return false;
            }
            return true;
        }
    }
}
