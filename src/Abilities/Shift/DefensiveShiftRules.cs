/*
 * Pure numeric rules for active-shift destinations and for shrinking the Concentration maximum by
 * the passive reserve.
 */
using System;

namespace ElbeTec.Abilities.Shift
{
    internal static class DefensiveShiftRules
    {
        internal const float ActiveHeightTolerance=1f;

        /// <summary>
        /// Example: with minimum 0.5 and range 4, distanceSquared 0.2 is rejected and 9.0 is
        /// accepted, provided height is within ±1.
        /// </summary>
        internal static bool ActiveDestinationAllowed(
            float distanceSquared,float height,float minimumDistance,
            float range)
        {
            return !float.IsNaN(distanceSquared)&&
                !float.IsInfinity(distanceSquared)&&
                !float.IsNaN(height)&&!float.IsInfinity(height)&&
                Math.Abs(height)<=ActiveHeightTolerance&&
                distanceSquared>=minimumDistance*minimumDistance&&
                distanceSquared<=range*range;
        }

        /// <summary>
        /// Example: total 100 with reserve 30 and selected gives 70. Total 20 stays 20, because the
        /// reserve cannot be held.
        /// </summary>
        internal static float AvailableMaximum(float total,float reserve,
            bool selected)
        {
            return selected&&total>=reserve?Math.Max(0f,total-reserve):total;
        }
    }
}
