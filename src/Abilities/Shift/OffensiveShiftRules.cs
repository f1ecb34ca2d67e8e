/*
 * Geometry and classification helpers for Offensive Shift. They decide which attacks receive the
 * bonus, where the point behind a target lies, whether a point clears the rear boundary, and
 * whether both ends of a shift are within range.
 */
using UnityEngine;

namespace ElbeTec.Abilities.Shift
{
    internal static class OffensiveShiftRules
    {
        /// <summary>
        /// True only for horizontal, vertical or area attacks made with one of the eight listed
        /// weapon or tool skills.
        /// </summary>
        internal static bool Melee(Attack.AttackType attack, global::Skills.SkillType skill)
        {
            return (attack == Attack.AttackType.Horizontal || attack == Attack.AttackType.Vertical
                || attack == Attack.AttackType.Area)
                && (skill == global::Skills.SkillType.Swords || skill == global::Skills.SkillType.Knives
                || skill == global::Skills.SkillType.Clubs || skill == global::Skills.SkillType.Axes
                || skill == global::Skills.SkillType.Polearms || skill == global::Skills.SkillType.Spears
                || skill == global::Skills.SkillType.Unarmed || skill == global::Skills.SkillType.Pickaxes);
        }

        internal static float RearExtent(Vector3 extents, Vector3 forward)
        {
            // Depth of an axis-aligned box along a horizontal direction. Forward (0,0,1) with
            // extents x 0.5 and z 0.8 gives 0.8; forward (0.707,0,0.707) with both extents 0.5
            // gives about 0.707.
            return Mathf.Abs(forward.x) * extents.x + Mathf.Abs(forward.z) * extents.z;
        }

        internal static Vector3 BehindPoint(
            Vector3 center, Vector3 extents, Vector3 forward, float gap, float feetHeight)
        {
            // Subtract the complete projected rear length, then add the configured
            // body gap. This is required for rotated capsules and oriented boxes.
            Vector3 point = center - forward * (RearExtent(extents, forward) + gap);
            point.y = feetHeight;
            return point;
        }

        internal static bool BehindBoundary(
            Vector3 point, Vector3 center, Vector3 extents, Vector3 forward, float gap)
        {
            const float tolerance = 0.001f;
            // Uses the same rear plane as BehindPoint, with 1 mm of slack so a point produced by
            // BehindPoint passes despite float rounding.
            return Vector3.Dot(point - center, forward) <= -RearExtent(extents, forward) - gap + tolerance;
        }

        internal static bool InRange(Vector3 origin, Vector3 target, Vector3 destination, float range)
        {
            // Distances are compared squared, so no square root is taken.
            return (target - origin).sqrMagnitude <= range * range
                && (destination - origin).sqrMagnitude <= range * range;
        }
    }
}
