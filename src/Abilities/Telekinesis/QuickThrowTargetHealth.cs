/*
 * Classifies a target as TargetDead, TargetHealthUnavailable or TargetConfirmed. It uses live
 * health for a loaded target and stored health otherwise, and treats a missing or non-finite value
 * as unavailable.
 */
namespace ElbeTec.Abilities.Telekinesis
{
    public static class QuickThrowTargetHealth
    {
        public static string Decision(bool live, bool nativeDead, float liveHealth, bool hasHealth, float zdoHealth)
        {
            if (live && nativeDead) return "TargetDead";
            float health = live ? liveHealth : zdoHealth;
            if ((!live && !hasHealth) || !TelekinesisBalance.Finite(health)) return "TargetHealthUnavailable";
            return health <= 0f ? "TargetDead" : "TargetConfirmed";
        }
    }
}
