/*
 * Pure decision helpers for recall: stall timing and the end of outbound flight, ownership and
 * retention checks, unlock state, and the amount held back from a maximum. Each one reads only its
 * arguments and the progression data passed in.
 */
using ElbeTec.Progression;
using ElbeTec.Skills;

namespace ElbeTec.Abilities.Telekinesis;

public static class RecallRules
{
    public static float StalledSeconds(float previous, float moved, float deltaTime)
    {
        return moved < .001f ? previous + deltaTime : 0f;
    }

    public static bool EndOutbound(bool outsideActiveArea, float stalledSeconds)
    {
        // Outbound flight ends on leaving the active area or after 2 seconds of accumulated stall.
        return outsideActiveArea || stalledSeconds >= 2f;
    }

    public static bool CanChangeOwner(long current, long requested, long keepAliveUntil, long now)
    {
        // Ownership may change when the requester already holds it, when nobody does (0), or once
        // the keep-alive deadline is reached; a deadline equal to now counts as expired.
        return current == requested || current == 0L || keepAliveUntil <= now;
    }

    public static bool CanRetain(bool localObjectOwner, bool worldReady,
        bool effectAvailable, RecallPhase phase)
    {
        return localObjectOwner && worldReady && effectAvailable &&
            phase != RecallPhase.Recovered && phase != RecallPhase.Cancelled;
    }

    public static bool RestoreScheduledExpiry(bool armed, bool dropAttempted, RecallPhase phase)
    {
        // Only an armed expiry whose drop was never attempted, in phase Launched or Cancelled, is
        // restored.
        return armed && !dropAttempted && (phase == RecallPhase.Launched ||
            phase == RecallPhase.Cancelled);
    }

    public static bool Available(PlayerSorceryData data)
    {
        return data != null && data.FirstAwakeningCompleted &&
            SorceryProgression.FindAbility(data, "telekinesis") != null &&
            data.slots.Exists(s => s.abilityId == "telekinesis") &&
            SorceryProgression.Parameter(data, "telekinesis", "recall");
    }

    public static bool CanReserve(float maximum, float reserve)
    {
        return ImpulseRules.Finite(maximum) && ImpulseRules.Finite(reserve) &&
            reserve >= 0f && maximum >= reserve;
    }

    public static float Reserve(float maximum, float reserve, bool enabled, out bool available)
    {
        available = enabled && CanReserve(maximum, reserve);
        // Maximum 100 with reserve 25 gives 75. Reserve 120 fails CanReserve, so the full 100
        // comes back and available is false.
        return available ? maximum - reserve : maximum;
    }

    public static bool Removed(bool sourceStillInInventory, int originalCount, int remainingCount)
    {
        // A launch count of zero or less never counts as removed.
        return originalCount > 0 && (!sourceStillInInventory || remainingCount < originalCount);
    }
}
