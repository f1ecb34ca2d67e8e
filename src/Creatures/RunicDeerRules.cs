/*
 * Predicts a ballistic path over the horizon in eight straight segments and reports a threat when
 * any segment passes within radius of the center point. Gravity pulls along world down.
 */
using UnityEngine;

namespace ElbeTec.Creatures
{
    public static class RunicDeerRules
    {
        public static bool ProjectileThreat(Vector3 position, Vector3 velocity, float gravity, Vector3 center, float radius, float horizon)
        {
            // A near-zero velocity, a non-positive radius or a non-positive horizon counts as no
            // threat.
            if (velocity.sqrMagnitude < 0.01f || radius <= 0f || horizon <= 0f) return false;
            const int Steps = 8;
            Vector3 previous = position;
            for (int index = 1; index <= Steps; ++index)
            {
                // A 0.6 s horizon gives samples every 0.075 s.
                float time = horizon * index / Steps;
                Vector3 next = position + velocity * time + Vector3.down * (0.5f * gravity * time * time);
                Vector3 segment = next - previous;
                // Projects the center onto the segment, clamped to its ends, to get the closest
                // point for the distance test.
                float amount = segment.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(center - previous, segment) / segment.sqrMagnitude) : 0f;
                if ((previous + segment * amount - center).sqrMagnitude <= radius * radius) return true;
                previous = next;
            }
            return false;
        }
    }
}
