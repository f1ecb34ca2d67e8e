/*
 * Measures how close a moving source passes a target, for near-miss checks.
 * QuickThrowPathSample.Native reads the positions, rotations, velocity and target owner of the
 * lease's object and target from ZDOMan. Gap finds the closest points between the source's
 * movement segment and the target's segment, then subtracts both radii, which treats them as
 * capsules. Permitted decides whether a gap counts. EntryFraction bisects along the movement to
 * find where the gap first becomes small enough.
 */
using System;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    internal struct QuickThrowPathSample
    {
        internal Vector3 Source, Target, Velocity;
        internal Quaternion SourceRotation, TargetRotation;
        internal float Time;
        internal long TargetOwner;

        internal static QuickThrowPathSample Native(TelekinesisLease lease, float now)
        {
            ZDO source = ZDOMan.instance.GetZDO(lease.Object), destination = ZDOMan.instance.GetZDO(lease.QuickTarget);
            return new QuickThrowPathSample
            {
                Source = source.GetPosition(), SourceRotation = source.GetRotation(),
                Target = destination.GetPosition(), TargetRotation = destination.GetRotation(),
                Velocity = source.GetVec3(ZDOVars.s_bodyVelHash, source.GetVec3(ZDOVars.s_velHash, Vector3.zero)),
                Time = now, TargetOwner = destination.GetOwner()
            };
        }
    }

    public static class QuickThrowNearMissGeometry
    {
        /// <summary>
        /// Returns positive infinity for non-finite input or negative radii. fraction is the
        /// position along from-to, from 0 to 1, where the closest point lies.
        /// </summary>
        public static float Gap(Vector3 from, Vector3 to, Vector3 a, Vector3 b,
            float sourceRadius, float targetRadius, out float fraction,
            out Vector3 sourcePoint, out Vector3 targetPoint)
        {
            fraction = 0f; sourcePoint = from; targetPoint = a;
            if (!TelekinesisThrowMath.Finite(from) || !TelekinesisThrowMath.Finite(to) || !TelekinesisThrowMath.Finite(a) ||
                !TelekinesisThrowMath.Finite(b) || !TelekinesisBalance.Finite(sourceRadius) || !TelekinesisBalance.Finite(targetRadius) ||
                sourceRadius < 0f || targetRadius < 0f) return float.PositiveInfinity;
            Vector3 d1 = to - from, d2 = b - a, r = from - a;
            float aa = Vector3.Dot(d1, d1), bb = Vector3.Dot(d2, d2), f = Vector3.Dot(d1, d2), c = Vector3.Dot(d1, r), e = Vector3.Dot(d2, r);
            float s, t;
            // A segment whose squared length is below 1e-6 is treated as a single point.
            if (aa < 1e-6f) { s = 0; t = bb > 0 ? Mathf.Clamp01(e / bb) : 0; }
            else if (bb < 1e-6f) { s = Mathf.Clamp01(-c / aa); t = 0; }
            else
            {
                float denominator = aa * bb - f * f;
                // Nearly parallel segments give a denominator close to zero, so s starts at 0. t
                // is then clamped and s solved again.
                s = denominator > 1e-6f ? Mathf.Clamp01((f * e - c * bb) / denominator) : 0f;
                t = (f * s + e) / bb;
                if (t < 0) { t = 0; s = Mathf.Clamp01(-c / aa); }
                else if (t > 1) { t = 1; s = Mathf.Clamp01((f - c) / aa); }
            }
            sourcePoint = from + d1 * s; targetPoint = a + d2 * t; fraction = s;
            // Overlapping capsules report 0. Example: a point at the origin against a segment from
            // (1,0,0) to (1,2,0) with radii .2 and .3 gives t=0, a distance of 1 and a gap of .5.
            return Mathf.Max(0, Vector3.Distance(sourcePoint, targetPoint) - sourceRadius - targetRadius);
        }

        /// <summary>
        /// The gap has to be finite and non-negative, within both the tolerance and the cap, and
        /// never above .35. With smallOnly set, the target radius must also be no more than
        /// smallRadius.
        /// </summary>
        public static bool Permitted(float gap, float tolerance, float cap, float radius, bool smallOnly, float smallRadius)
            => TelekinesisBalance.Finite(gap) && gap >= 0 && gap <= Mathf.Min(tolerance, cap) && gap <= .35f &&
                (!smallOnly || radius <= smallRadius);

        // Bisect only a clean outside-to-permitted transition.
        public static float EntryFraction(Vector3 from, Vector3 to, Vector3 a, Vector3 b,
            float sourceRadius, float targetRadius, float tolerance, float closest)
        {
            float low = 0, high = closest;
            // A start point already within tolerance enters at fraction 0.
            if (Gap(from, from, a, b, sourceRadius, targetRadius, out _, out _, out _) <= tolerance) return 0;
            // Sixteen halvings narrow the range to closest/65536. high is returned, so the result
            // lies on the permitted side as long as the gap at closest is permitted.
            for (int i = 0; i < 16; ++i)
            {
                float mid = (low + high) * .5f; Vector3 p = from + (to - from) * mid;
                if (Gap(p, p, a, b, sourceRadius, targetRadius, out _, out _, out _) <= tolerance) high = mid; else low = mid;
            }
            return high;
        }
    }
}
