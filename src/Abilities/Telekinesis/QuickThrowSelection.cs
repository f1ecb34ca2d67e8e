/*
 * Ranks quick-throw candidates: a finite, non-negative distance wins if it is shorter, and an
 * exact tie goes to the lower UserID, then the lower ID.
 */
namespace ElbeTec.Abilities.Telekinesis
{
    public static class QuickThrowSelection
    {
        public static bool Prefer(float distance, ZDOID id, float best, ZDOID bestId)
        {
            return TelekinesisBalance.Finite(distance) && distance >= 0f && (distance < best || distance == best &&
                (id.UserID < bestId.UserID || id.UserID == bestId.UserID && id.ID < bestId.ID));
        }
    }
}
