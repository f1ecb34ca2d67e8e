/*
 * Turns a shift request into a validated destination, either straight up (ResolveVertical) or
 * along the camera's centre ray (Resolve). Both first check authority, finite inputs, and a
 * capsule that is enabled, Y-aligned and upright. They then build one ShiftDestinationValidator
 * that fixes the player's shape and origin for the rest of the call. Resolve clips the aim ray to
 * a sphere around the player and shortens it at the first blocker. It then walks back from the far
 * end in steps, probing down for surfaces; if none succeeds and air is allowed, it tests the same
 * points again as airborne spots.
 */
using ElbeTec.Core;
using UnityEngine;

namespace ElbeTec.Abilities.Shift
{
    internal sealed class ShiftTargetResolver
    {
        /// <summary>
        /// Upper bound on search steps. Because each step is at least half the radius, short spans
        /// use fewer steps.
        /// </summary>
        private const int MaxSearchIntervals = 128;


        private readonly ModConfig config;

        public ShiftTargetResolver(ModConfig config)
        {
            this.config = config;
        }

        /// <summary>
        /// Sweeps up, trims the rise with SafeHeight, and validates the point straight above the
        /// origin. The range passed is height plus Skin, so a full-height rise is never rejected by
        /// the range check.
        /// </summary>
        internal ShiftTargetResult ResolveVertical(
            Player player,
            float height)
        {
            if (!PlayerAuthority.IsLocalOwner(player)
                || !PlayerAuthority.IsWorldReady
                || float.IsNaN(height) || float.IsInfinity(height)
                || height <= 0f
                || float.IsNaN(config.ShiftMaxSlope.Value))
            {
                return ShiftTargetResult.Failed(
                    ShiftFailure.InvalidPlayer);
            }

            CapsuleCollider capsule = player.GetCollider();
            // The validator's math assumes a vertical Y-axis capsule. The dot-product test allows
            // about 2.6 degrees of tilt from world up.
            if (!capsule || !capsule.enabled || capsule.direction != 1
                || Vector3.Dot(capsule.transform.up, Vector3.up)
                   < 0.999f)
            {
                return ShiftTargetResult.Failed(
                    ShiftFailure.InvalidPlayer);
            }

            ShiftDestinationValidator validator =
                new ShiftDestinationValidator(
                    player,
                    config.ShiftMaxSlope.Value);

            // Example: with height 5, an obstruction at 3 and skin 0.01, the rise becomes 2.99.
            // With an obstruction at 0.8 the rise would be 0.79, under one metre, so it becomes 0
            // and the call returns BlockedPath.
            float actualHeight = VerticalShiftRules.SafeHeight(
                height,
                validator.UpwardObstruction(height),
                validator.Skin,
                validator.Radius);
            if (actualHeight <= 0f)
            {
                return ShiftTargetResult.Failed(
                    ShiftFailure.BlockedPath);
            }

            Vector3 elevated =
                validator.Origin + Vector3.up * actualHeight;
            return validator.Validate(
                elevated,
                height + validator.Skin,
                ShiftDestinationType.Air);
        }

        /// <summary>
        /// The order of checks matters: the camera must exist before the capsule is examined, and a
        /// blocked camera-to-player line fails before any search starts.
        /// </summary>
        public ShiftTargetResult Resolve(
            Player player,
            float range,
            bool allowAir)
        {
            if (!PlayerAuthority.IsLocalOwner(player)
                || !PlayerAuthority.IsWorldReady)
            {
                return ShiftTargetResult.Failed(
                    ShiftFailure.InvalidPlayer);
            }
            if (float.IsNaN(range) || float.IsInfinity(range) || range <= 0f
                || float.IsNaN(config.ShiftProbeDepth.Value)
                || float.IsNaN(config.ShiftMaxSlope.Value))
            {
                return ShiftTargetResult.Failed(
                    ShiftFailure.InvalidPlayer);
            }

            Camera camera = Utils.GetMainCamera();
            CapsuleCollider capsule = player.GetCollider();
            if (camera == null || GameCamera.instance == null)
            {
                return ShiftTargetResult.Failed(
                    ShiftFailure.NoCamera);
            }
            if (!capsule || !capsule.enabled || capsule.direction != 1
                || Vector3.Dot(capsule.transform.up, Vector3.up)
                   < 0.999f)
            {
                return ShiftTargetResult.Failed(
                    ShiftFailure.InvalidPlayer);
            }

            ShiftDestinationValidator validator =
                new ShiftDestinationValidator(
                    player,
                    config.ShiftMaxSlope.Value);

            // aimOriginDistance is how far along the ray the eye projects, clamped at zero.
            // aimStart is the ray point nearest the eye, so the search skips the span between the
            // camera and the player.
            Ray aim = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f));
            Vector3 eye = player.GetEyePoint();
            float aimOriginDistance = Mathf.Max(
                0f,
                Vector3.Dot(eye - aim.origin, aim.direction));
            Vector3 aimStart = aim.GetPoint(aimOriginDistance);
            // Both the eye-to-aimStart line and the camera-to-aimStart line must be clear, so a
            // target cannot be picked through a wall between the camera and the player.
            if (!validator.ClearLine(eye, aimStart)
                || !validator.ClearLine(aim.origin, aimStart))
            {
                return ShiftTargetResult.Failed(
                    ShiftFailure.BlockedPath);
            }

            // Intersects the aim ray with a sphere of radius range plus probe depth around Origin
            // and takes the far root. Example: with the camera 4 behind the origin along the aim,
            // projection is -4 and the horizon is 10. The discriminant is 16 - (16 - 100) = 100,
            // so the distance is 4 + 10 = 14, ending 10 past the origin.
            float horizon = range + config.ShiftProbeDepth.Value;
            Vector3 toOrigin = aim.origin - validator.Origin;
            float projection = Vector3.Dot(toOrigin, aim.direction);
            float discriminant = projection * projection
                                 - (toOrigin.sqrMagnitude
                                    - horizon * horizon);
            // A negative discriminant means the ray misses the sphere entirely.
            if (discriminant < 0f)
            {
                return ShiftTargetResult.Failed(ShiftFailure.OutOfRange);
            }
            float intersectionDistance =
                -projection + Mathf.Sqrt(discriminant);
            ShiftFailure failure = ShiftFailure.NoSurface;
            // A blocker before the sphere's edge pulls the far end back to Skin short of the hit.
            // In that case the default failure becomes BlockedPath instead of NoSurface.
            if (validator.CastRay(
                    aimStart,
                    aim.direction,
                    Mathf.Max(
                        0f,
                        intersectionDistance - aimOriginDistance),
                    out RaycastHit limitHit))
            {
                intersectionDistance =
                    aimOriginDistance + limitHit.distance
                    - validator.Skin;
                failure = ShiftFailure.BlockedPath;
            }
            if (intersectionDistance <= aimOriginDistance)
            {
                return ShiftTargetResult.Failed(failure);
            }
            // Example: a 40 m span with Radius 0.5 gives max(0.25, 0.3125), so 128 steps. A 10 m
            // span gives max(0.25, 0.078), so 40 steps.
            float intervalStep = Mathf.Max(
                validator.Radius * 0.5f,
                (intersectionDistance - aimOriginDistance)
                / MaxSearchIntervals);
            int intervals = Mathf.CeilToInt(
                (intersectionDistance - aimOriginDistance)
                / intervalStep);

            // The locked feet height decides whether a surface is above.
            float originGround = validator.Origin.y
                                 + validator.CenterOffset.y
                                 - validator.HalfSegment
                                 - validator.Radius;
            // Goes from the far end back toward aimStart, with the last probe clamped onto
            // aimStart. The first success is returned, so the farthest usable surface wins. Each
            // probe casts down by the probe depth.
            for (int index = 0; index <= intervals; index++)
            {
                float distance = Mathf.Max(
                    aimOriginDistance,
                    intersectionDistance - index * intervalStep);
                Vector3 probeStart = aim.GetPoint(distance);
                if (validator.CastRay(
                        probeStart,
                        Vector3.down,
                        config.ShiftProbeDepth.Value,
                        out RaycastHit surface)
                    && ShiftSurfacePolicy.IsSuitable(
                        allowAir,
                        aim.direction.y,
                        originGround,
                        surface.point.y,
                        validator.Skin))
                {
                    ShiftTargetResult result = validator.Surface(
                        surface,
                        range);
                    if (result.Success)
                    {
                        return result;
                    }
                    // Keeps the reason from the most recent rejected surface, so the reported
                    // failure reflects the nearest probe that found ground.
                    failure = result.FailureReason;
                }
            }

            if (!allowAir)
            {
                return ShiftTargetResult.Failed(failure);
            }

            // The air pass treats each ray point as the capsule center and subtracts CenterOffset
            // to get the feet position. Validate then checks range, bounds, loaded area and
            // clearance without requiring support.
            for (int index = 0; index <= intervals; index++)
            {
                float distance = Mathf.Max(
                    aimOriginDistance,
                    intersectionDistance - index * intervalStep);
                Vector3 feet = aim.GetPoint(distance)
                               - validator.CenterOffset;
                ShiftTargetResult result = validator.Validate(
                    feet,
                    range,
                    ShiftDestinationType.Air);
                if (result.Success)
                {
                    return result;
                }
                failure = result.FailureReason;
            }

            return ShiftTargetResult.Failed(failure);
        }
    }
}
