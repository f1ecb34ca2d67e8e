/*
 * Math helpers for quick-throw aiming and steering: Solve predicts where to aim at a moving
 * target, Track and Aim being its two modes, and the other methods gate, limit or compute
 * in-flight course corrections. None keep state, and most answer non-finite input with the raw
 * target, zero or false.
 */
using System;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    public static class QuickThrowPrediction
    {
        /// <summary>
        /// Predicts with the current velocity alone, adding no launch impulse; Aim below adds the
        /// impulse toward each guess.
        /// </summary>
        public static Vector3 Track(Vector3 origin, Vector3 velocity, Vector3 target, Vector3 targetVelocity,
            Vector3 gravity, float maximumTime)
        {
            return Solve(origin, velocity, 0f, 0f, target, targetVelocity, gravity, maximumTime,
                false, out _, out _);
        }

        public static Vector3 Aim(Vector3 origin, Vector3 velocity, float power, float limit, Vector3 target,
            Vector3 targetVelocity, Vector3 gravity, float maximumTime)
        {
            return Solve(origin, velocity, power, limit, target, targetVelocity, gravity, maximumTime,
                true, out _, out _);
        }

        /// <summary>
        /// Fixed-point search: each of up to four passes takes flight time as straight distance
        /// over expected speed, then moves the guess to where the target will be, lifted against
        /// gravity by half g t squared. With t = 0.5 and g = 9.81 downward the guess rises about
        /// 1.23 above the target's travelled position.
        /// </summary>
        public static Vector3 Solve(Vector3 origin, Vector3 velocity, float power, float limit,
            Vector3 target, Vector3 targetVelocity, Vector3 gravity, float maximumTime,
            bool launching, out float flightTime, out string reason)
        {
            flightTime = 0f;
            reason = "PredictionUnavailable";
            Vector3 targetOffset = target - origin;
            if (!TelekinesisThrowMath.Finite(targetOffset) || targetOffset.sqrMagnitude < 0.001f ||
                !TelekinesisThrowMath.Finite(targetVelocity) || !TelekinesisThrowMath.Finite(gravity) ||
                !TelekinesisThrowMath.Finite(velocity) || !TelekinesisBalance.Finite(maximumTime) || maximumTime <= 0f)
                return target;
            Vector3 prediction = target;
            float selected = 0f;
            for (int iteration = 0; iteration < 4; ++iteration)
            {
                Vector3 impulse = launching
                    ? TelekinesisThrowMath.ImpulseVelocity(velocity, prediction - origin, power, limit)
                    : Vector3.zero;
                Vector3 expectedVelocity = velocity + impulse;
                float speed = expectedVelocity.magnitude;
                // && binds first, so a negligible impulse rejects only while launching, while slow
                // or non-finite speed always does.
                if (launching && impulse.sqrMagnitude < 0.001f || speed < 0.1f ||
                    !TelekinesisBalance.Finite(speed))
                    return target;
                float time = Vector3.Distance(origin, prediction) / speed;
                if (!TelekinesisBalance.Finite(time))
                    return target;
                // When the flight would outlast maximumTime, half of maximumTime is used instead
                // and the search stops: with a limit of 2 and an estimate of 3, sample is 1.
                if (time > maximumTime)
                {
                    float sample = Mathf.Min(time, maximumTime) * 0.5f;
                    Vector3 shortened = target + targetVelocity * sample - gravity * (0.5f * sample * sample);
                    if (!TelekinesisThrowMath.Finite(shortened) || Vector3.Dot(shortened - origin, targetOffset) <= 0f)
                        return target;
                    flightTime = sample;
                    reason = "PredictionShortened";
                    return shortened;
                }
                selected = time;
                prediction = target + targetVelocity * time - gravity * (0.5f * time * time);
                // A guess lying behind the origin relative to the first target direction is
                // dropped in favour of the raw target.
                if (!TelekinesisThrowMath.Finite(prediction) || Vector3.Dot(prediction - origin, targetOffset) <= 0f)
                    return target;
            }
            flightTime = selected;
            reason = "PredictionFull";
            return prediction;
        }

        /// <summary>
        /// Raises the response, capped at 1, to the influence power: 0.25 with influence 0.5 gives
        /// 0.5, and influence 0 gives 1.
        /// </summary>
        public static float SteeringResponse(float response, float influence)
        {
            if (!TelekinesisBalance.Finite(response) || response <= 0f || !TelekinesisBalance.Finite(influence) ||
                influence < 0f || influence > 1f)
                return 0f;
            return (float)Math.Pow(Math.Min(response, 1f), influence);
        }

        /// <summary>
        /// Rate times dt clamped to the remaining time, never above what is left of total: rate 90,
        /// dt 0.02 and 10 of 10.5 spent give min(1.8, 0.5) = 0.5.
        /// </summary>
        public static float TurnAllowance(float rate, float dt, float remainingTime, float spent, float total)
        {
            return Math.Max(0f, Math.Min(rate * Math.Max(0f, Math.Min(dt, remainingTime)), total - spent));
        }

        public static bool OcclusionExpired(float hidden, float grace)
        {
            return hidden > grace;
        }

        public static bool InCone(Vector3 origin, Vector3 direction, Vector3 point, float angle, float range)
        {
            Vector3 offset = point - origin;
            // The direction must be longer than about 0.32 and the point must not sit on the
            // origin.
            return TelekinesisThrowMath.Finite(offset) && TelekinesisThrowMath.Finite(direction) &&
                direction.sqrMagnitude > 0.1f && offset.sqrMagnitude > 0.001f &&
                offset.magnitude <= range && Vector3.Angle(direction, offset) <= angle;
        }

        /// <summary>
        /// Returns the velocity change that turns velocity toward desired by at most degrees and
        /// caps speed at limit.
        /// </summary>
        public static Vector3 Correction(Vector3 velocity, Vector3 desired, float degrees, float limit)
        {
            if (!TelekinesisThrowMath.Finite(velocity) || !TelekinesisThrowMath.Finite(desired) ||
                !TelekinesisBalance.Finite(degrees) || !TelekinesisBalance.Finite(limit) ||
                degrees <= 0f || limit <= 0f || velocity.sqrMagnitude < 0.01f || desired.sqrMagnitude < 0.01f)
                return Vector3.zero;
            float speed = velocity.magnitude;
            // Speeds more than 5% over limit get no correction, while speeds just over it are
            // brought down to limit by the last line.
            if (speed > limit * 1.05f)
                return Vector3.zero;
            Vector3 current = velocity / speed;
            Vector3 target = desired.normalized;
            float cosine = Mathf.Clamp(Vector3.Dot(current, target), -1f, 1f);
            if (cosine <= 0f) return Vector3.zero;
            double angle = Math.Min(Math.Acos(cosine), degrees * Math.PI / 180.0);
            Vector3 axis = Vector3.Cross(current, target);
            Vector3 turned = current;
            if (axis.sqrMagnitude > 0.0000001f)
            {
                axis = axis.normalized;
                // The axis is perpendicular to current, so Rodrigues' rotation reduces to these
                // two terms; parallel vectors keep current.
                turned = current * (float)Math.Cos(angle) + Vector3.Cross(axis, current) * (float)Math.Sin(angle);
            }
            return turned * Math.Min(speed, limit) - velocity;
        }

        public static bool PreparationOffset(Vector3 delta, float height)
        {
            // Within 0.2 horizontally, and from 0.2 below to 0.2 above height.
            return TelekinesisThrowMath.Finite(delta) && Math.Abs(delta.x) <= 0.2f && Math.Abs(delta.z) <= 0.2f &&
                delta.y >= -0.2f && delta.y <= height + 0.2f;
        }

        public static bool PreparationTime(float elapsed, float duration)
        {
            return TelekinesisBalance.Finite(elapsed) && elapsed >= 0f && TelekinesisBalance.Finite(duration) &&
                duration > 0f && elapsed <= duration + 1.5f;
        }

        /// <summary>Distinguishes natural gravity from unrelated external velocity changes.</summary>
        public static bool Motion(Vector3 oldVelocity, Vector3 velocity, Vector3 gravity, float elapsed,
            float steeringSeconds, float turnRate, float limit)
        {
            if (!TelekinesisThrowMath.Finite(velocity) || !TelekinesisThrowMath.Finite(oldVelocity) ||
                !TelekinesisThrowMath.Finite(gravity) || !TelekinesisBalance.Finite(elapsed) || elapsed <= 0f)
                return false;
            // Speed may exceed limit only by what gravity adds over elapsed, plus 2.
            if (velocity.magnitude > limit + gravity.magnitude * elapsed + 2f)
                return false;
            Vector3 expected = oldVelocity + gravity * elapsed;
            // Below speed 2, expected or actual, the direction is not compared and the motion is
            // accepted.
            if (expected.sqrMagnitude < 4f || velocity.sqrMagnitude < 4f)
                return true;
            // Otherwise the direction may differ from old velocity plus gravity by the allowed
            // steering turn plus 6 degrees: turnRate 90 over 0.1 s allows 15.
            return Vector3.Angle(expected, velocity) <= turnRate * Math.Max(0f, steeringSeconds) + 6f;
        }
    }
}
