/*
 * Estimates a target's velocity from up to four recent timestamped positions, blended with the
 * engine-reported velocity. Sample is called on each update, and the result is cached in Velocity.
 * The history resets on bad input, on gaps or on sudden reversals.
 */
using Jotunn.Managers;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    public sealed class QuickThrowTargetMotion
    {
        private readonly Vector3[] positions = new Vector3[4];
        private readonly float[] times = new float[4];
        private int count;
        public Vector3 Velocity { get; private set; }
        public Vector3 Sample(Vector3 position, Vector3 nativeVelocity, float now)
        {
            // Any non-finite input, or a reported speed above 60 m/s, clears the history and
            // yields zero.
            if (!TelekinesisThrowMath.Finite(position) || !TelekinesisThrowMath.Finite(nativeVelocity) ||
                !TelekinesisBalance.Finite(now) || nativeVelocity.magnitude > 60f)
            { count = 0; return Velocity = Vector3.zero; }
            // A sample under 0.04 s after the last one is not recorded and returns the cached
            // estimate.
            if (count > 0 && now >= times[count - 1] && now - times[count - 1] < 0.04f) return Velocity;
            // The history restarts when it is empty, when time went backward or when the gap
            // exceeds 0.25 s, falling back to the native velocity.
            if (count == 0 || now < times[count - 1] || now - times[count - 1] > 0.25f)
            { count = 1; positions[0] = position; times[0] = now; return Velocity = nativeVelocity; }
            var derived = (position - positions[count - 1]) / (now - times[count - 1]);
            if (derived.magnitude > 60f) { count = 0; return Velocity = Vector3.zero; }
            // A sharp reversal, or an apparent stop while the last estimate was above 1 m/s,
            // restarts the history with half the derived velocity.
            if (Vector3.Dot(derived, Velocity) < -0.1f || (derived.sqrMagnitude < 0.04f && Velocity.sqrMagnitude > 1f))
            { count = 1; positions[0] = position; times[0] = now; return Velocity = derived * 0.5f; }
            // Samples older than 0.16 s are dropped, and a full buffer always loses one, so there
            // is room for the new sample.
            while (count > 0 && (now - times[0] > 0.16f || count == 4))
            {
                for (int i = 1; i < count; i++) { positions[i - 1] = positions[i]; times[i - 1] = times[i]; }
                count--;
            }
            // With the oldest sample at the origin at time 0, now 0.1 at (1,0,0) and native
            // (8,0,0), this gives 10*0.75 + 8*0.25 = 9.5 along x. If every sample aged out (a gap
            // between 0.16 and 0.25 s), the native velocity is used.
            Velocity = count > 0 ? (position - positions[0]) / (now - times[0]) * 0.75f + nativeVelocity * 0.25f : nativeVelocity;
            positions[count] = position; times[count] = now; count++;
            return Velocity;
        }
    }
}
