/*
 * Chooses an Offensive Shift destination behind the character or trader under the crosshair, plus
 * the rotation that faces it. Resolve aims from the screen centre and confirms the hit is also the
 * first thing seen from the player's eye. It merges the target's colliders into one bounds box and
 * tries a grid of points behind it through ShiftDestinationValidator, first on the ground and
 * then, if air shift is allowed, in the air. The first candidate that is in range, past the rear
 * boundary and has clear sight lines wins. Every rejection returns a NoSurface failure.
 */
using ElbeTec.Core;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace ElbeTec.Abilities.Shift
{
    internal sealed class OffensiveShiftTargetResolver
    {
        private readonly OffensiveShiftConfig config;
        private readonly ModConfig balance;

        internal OffensiveShiftTargetResolver(OffensiveShiftConfig config, ModConfig balance)
        {
            this.config = config;
            this.balance = balance;
        }

        internal ShiftTargetResult Resolve(Player player, float range, bool allowAir, out Quaternion facing)
        {
            facing = default;
            if (!config.Enabled.Value || !config.TargetingEnabled.Value
                || !Core.PlayerAuthority.IsLocalOwner(player) || !Core.PlayerAuthority.IsWorldReady
                || !player.GetCollider())
            {
                return Failed();
            }
            Camera camera = Utils.GetMainCamera();
            if (!camera || !GameCamera.instance)
            {
                return Failed();
            }

            ShiftDestinationValidator geometry = new ShiftDestinationValidator(player, balance.ShiftMaxSlope.Value);
            Ray ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            // The camera sits away from the player, so the ray is lengthened by the
            // camera-to-player distance. The target itself must still be within range of the
            // player.
            if (!FirstHit(geometry, ray.origin, ray.direction,
                    range + Vector3.Distance(ray.origin, player.transform.position), out RaycastHit first)
                || TargetOf(first.collider) is not Component target || !Valid(target, player)
                || Vector3.Distance(player.transform.position, target.transform.position) > range)
            {
                return Failed();
            }

            // The crosshair intersection must also be the first hit from the eye;
            // this prevents terrain visually overlapping a character from qualifying.
            Vector3 toHit = first.point - player.GetEyePoint();
            // The extra 0.01 m lets the eye ray reach the crosshair hit point itself. No hit at
            // all is accepted; only a different first object fails.
            if (FirstHit(geometry, player.GetEyePoint(), toHit.normalized, toHit.magnitude + 0.01f, out RaycastHit visible)
                && TargetOf(visible.collider) != target)
            {
                return Failed();
            }

            Collider root = target is Character character ? character.GetCollider()
                : target.GetComponent<Collider>();
            if (!root || !root.enabled)
            {
                return Failed();
            }
            Bounds bounds = root.bounds;
            foreach (Collider part in target.GetComponentsInChildren<Collider>())
            {
                // Combine active child hitboxes owned by the same target.
                if (part.enabled && (!part.isTrigger || part.GetComponentInParent<WeakSpot>())
                    && part.gameObject.activeInHierarchy && TargetOf(part) == target)
                {
                    // Triggers count only under a WeakSpot. Colliders that resolve to a different
                    // nested character or trader are left out.
                    bounds.Encapsulate(part.bounds);
                }
            }

            Vector3 forward = target.transform.forward;
            forward.y = 0f;
            // Flattened onto the ground plane; a target facing almost straight up or down has no
            // usable rear and fails.
            if (forward.sqrMagnitude < 0.0001f)
            {
                return Failed();
            }
            forward.Normalize();
            // Cross(up, forward) points to the target's right, so positive offsets step to its
            // right.
            Vector3 lateral = Vector3.Cross(Vector3.up, forward);
            // Seed on the rear-collider plane, then step back and sideways
            // in 0.375m increments during retries.
            Vector3 seed = OffensiveShiftRules.BehindPoint(
                bounds.center, bounds.extents, forward, config.BehindDistance.Value, target.transform.position.y);
            // Layer 0 searches the ground, and layer 1, tried only with allowAir, searches the
            // air. Each layer visits up to ten candidates.
            for (int layer = 0; layer < (allowAir ? 2 : 1); layer++)
            {
                for (int t = 0; t < 2; t++) for (int l = 0; l < 5; l++)
                {
                    // For l = 0..4 this yields 0, +0.375, -0.375, +0.75, -0.75, trying the centre
                    // first and then widening right and left in turn. The pass with t = 1 repeats
                    // the row 0.375 m further back.
                    float offset = l == 0 ? 0f : ((l + 1) / 2) * 0.375f * (l % 2 == 1 ? 1 : -1);
                    Vector3 candidate = seed - forward * (t * 0.375f) + lateral * offset;
                    ShiftTargetResult result;
                    if (layer == 0)
                    {
                        // Ground candidates must remain on the target's terrain
                        // level; a nearby trap floor or platform cannot satisfy
                        // the rear teleport.
                        if (!geometry.CastRay(candidate + Vector3.up, Vector3.down, 2f, out RaycastHit hit))
                        {
                            continue;
                        }
                        // The downward ray starts 1 m above the candidate and reaches 2 m, so only
                        // surfaces within 1 m above or below the candidate are found.
                        result = geometry.Surface(hit, range);
                        if (!result.Success || Mathf.Abs(result.Destination.y - target.transform.position.y) > 1f)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Air candidates keep the target's feet height from the seed when they are
                        // validated.
                        result = geometry.Validate(candidate, range, ShiftDestinationType.Air);
                    }

                    // These checks apply to the validated destination rather than the raw
                    // candidate: range from the player, position past the rear plane, and
                    // unobstructed sight lines.
                    if (!result.Success || !OffensiveShiftRules.InRange(geometry.Origin, target.transform.position,
                            result.Destination, range)
                        || !OffensiveShiftRules.BehindBoundary(
                            result.Destination, bounds.center, bounds.extents, forward, config.BehindDistance.Value)
                        || !ClearPath(geometry, player, target, bounds.center, result.Destination))
                    {
                        continue;
                    }
                    Vector3 towards = target.transform.position - result.Destination;
                    towards.y = 0f;
                    if (towards.sqrMagnitude < 0.0001f || !Valid(target, player)) // Recheck after collision/pose.
                    {
                        continue;
                    }
                    // Horizontal facing toward the target's pivot, returned through facing for the
                    // caller.
                    facing = Quaternion.LookRotation(towards);
                    return result;
                }
            }
            return Failed();
        }

        /// <summary>
        /// Resolves a collider to the Character above it, otherwise the Trader above it, and null
        /// when there is neither.
        /// </summary>
        private static Component TargetOf(Collider collider)
        {
            Character character = collider.GetComponentInParent<Character>();
            return character ? character : (Component)collider.GetComponentInParent<Trader>();
        }

        /// <summary>
        /// A target must be another active, enabled Behaviour with a valid ZNetView. Characters
        /// must also be alive, above zero health and not teleporting.
        /// </summary>
        private static bool Valid(Component target, Player player)
        {
            if (!target || target == player || target is not Behaviour behaviour
                || !behaviour.isActiveAndEnabled || !target.gameObject.activeInHierarchy)
            {
                return false;
            }
            if (target is Character character && (character.IsDead() || character.GetHealth() <= 0f
                || character.IsTeleporting()))
            {
                return false;
            }
            ZNetView view = target.GetComponent<ZNetView>();
            return view && view.IsValid();
        }

        /// <summary>
        /// Returns the nearest qualifying hit along the ray. The RaycastAll results are scanned for
        /// the smallest distance rather than relying on their order.
        /// </summary>
        private static bool FirstHit(
            ShiftDestinationValidator geometry, Vector3 start, Vector3 direction, float range, out RaycastHit closest)
        {
            closest = default;
            bool found = false;
            // A character's or trader's own trigger collider acts as an aiming
            // proxy; other triggers are skipped unless they are weak spots.
            foreach (RaycastHit hit in Physics.RaycastAll(start, direction, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide))
            {
                if (geometry.IsSelf(hit.collider))
                {
                    continue;
                }
                if (hit.collider.isTrigger && !hit.collider.GetComponentInParent<WeakSpot>())
                {
                    Component owner = TargetOf(hit.collider);
                    bool proxy = (owner is Character character && hit.collider == character.GetCollider())
                        || (owner is Trader trader && hit.collider == trader.GetComponent<Collider>());
                    if (!proxy)
                    {
                        continue;
                    }
                }
                if (!found || hit.distance < closest.distance)
                {
                    found = true;
                    closest = hit;
                }
            }
            return found;
        }

        /// <summary>
        /// Runs two checks, both ignoring triggers and using the validator's blocking mask. The
        /// first ray goes from the eye to the destination lifted to eye height, and the second from
        /// the destination's torso height to the target's bounds centre. Hits on the player or on
        /// the target itself do not block.
        /// </summary>
        private static bool ClearPath(
            ShiftDestinationValidator geometry, Player player, Component target,
            Vector3 targetCenter, Vector3 destination)
        {
            // Any solid surface between the eyes and the destination, or between
            // the destination and the target, is a wall/blocker.
            Vector3 eye = player.GetEyePoint();
            // Example: with the eye 1.6 m above the validator's origin, the ray ends 1.6 m above
            // the destination, so sight is tested at eye level rather than to the feet.
            Vector3 towardEye = destination + Vector3.up * (eye.y - geometry.Origin.y) - eye;
            foreach (RaycastHit hit in Physics.RaycastAll(eye, towardEye.normalized, towardEye.magnitude,
                geometry.BlockingMask, QueryTriggerInteraction.Ignore))
            {
                if (!geometry.IsSelf(hit.collider) && TargetOf(hit.collider) != target)
                {
                    return false;
                }
            }
            Vector3 torso = destination + Vector3.up * geometry.CenterOffset.y;
            Vector3 toTarget = targetCenter - torso;
            foreach (RaycastHit hit in Physics.RaycastAll(torso, toTarget.normalized, toTarget.magnitude,
                geometry.BlockingMask, QueryTriggerInteraction.Ignore))
            {
                if (!geometry.IsSelf(hit.collider) && TargetOf(hit.collider) != target)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Every rejection reports the same NoSurface reason, whatever the cause.
        /// </summary>
        private static ShiftTargetResult Failed() => ShiftTargetResult.Failed(ShiftFailure.NoSurface);
    }
}
