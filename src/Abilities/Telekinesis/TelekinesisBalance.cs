/*
 * Pure float formulas used by the telekinesis code to check for finite values, hold XP,
 * mass-scaled response, hold distance, damping gain and effective transport mass, with no state of
 * their own.
 */
using System;

namespace ElbeTec.Abilities.Telekinesis
{
    public static class TelekinesisBalance
    {
        public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        public static float HoldExperience(double seconds, float perSecond, float maximum)
        {
            // Negative durations count as zero and the result is capped; for example, 40 s at 0.1
            // per second gives 4, which a maximum of 3 cuts to 3.
            return (float)Math.Min(maximum, Math.Max(0.0, seconds) * perSecond);
        }

        public static float MassResponse(float mass, float reference, float exponent)
        {
            // Masses at or below the reference give 1, and heavier masses shrink the result; for
            // example, reference 20, mass 80 and exponent 0.65 give 0.25^0.65 ≈ 0.41.
            return (float)Math.Pow(reference / Math.Max(reference, mass), exponent);
        }

        public static float HoldDistance(float current, float wheelSteps, float step, float minimum, float range)
        {
            // Positive wheel steps pull the target closer, and the lower bound can never exceed
            // the range; for example, current 5, 2 steps of 1, minimum 2 and range 18 give 3.
            return Math.Max(Math.Min(minimum, range), Math.Min(range, current - wheelSteps * step));
        }

        public static float DampingGain(float damping, float response, float deltaTime)
        {
            // The divisor keeps gain × deltaTime below 1 however large the damping is; for
            // example, 7 × 1 / (1 + 7 × 0.02) ≈ 6.14.
            return damping * response / (1f + damping * response * deltaTime);
        }

        public static float TransportMass(float physical, float cargo,
            float nativeCargoFactor, float cargoMultiplier,
            float passengers, float passengerMultiplier)
        {
            // Takes out the body's native share of the cargo mass, adds the configured cargo and
            // passenger weights back in, and keeps the result at 0.1 or more.
            return Math.Max(0.1f, physical - cargo * nativeCargoFactor + cargo * cargoMultiplier +
                passengers * passengerMultiplier);
        }
    }
}
