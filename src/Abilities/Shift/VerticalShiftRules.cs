using System;

namespace ElbeTec.Abilities.Shift
{
    internal static class VerticalShiftRules
    {
        /// <summary>
        /// Vertical shift needs both air shift enabled and sneak held.
        /// </summary>
        internal static bool Enabled(bool airShiftEnabled, bool sneakHeld)
        {
            return airShiftEnabled && sneakHeld;
        }

        // Caps the rise below an obstruction, or returns 0 when the
        // usable rise is under one metre or the capsule radius.
        internal static float SafeHeight(
            float requested,
            float? obstruction,
            float skin,
            float radius)
        {
            if (!Finite(requested) || requested <= 0f
                || !Finite(skin) || skin < 0f
                || !Finite(radius) || radius <= 0f
                || (obstruction.HasValue
                    && (!Finite(obstruction.Value) || obstruction.Value < 0f)))
            {
                return 0f;
            }

            // For example, requested 5, obstruction 3.2 and skin 0.02 give 3.18. An obstruction at
            // 0.9 gives 0.88, which is under 1 and returns 0.
            float actual = obstruction.HasValue
                ? Math.Min(requested,
                    Math.Max(0f, obstruction.Value - skin))
                : requested;
            return actual >= Math.Max(1f, radius) ? actual : 0f;
        }

        // A landing below the takeoff ends one fall, never two.
        internal static float FallAltitude(
            float previous,
            float destination)
        {
            return Math.Max(previous, destination);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
