/*
 * Two float constants for dream timing: potion duration 180 and transition timeout 20.
 */
namespace ElbeTec.Dreams;

internal static class DreamSettings
{
    internal const float PotionDuration = 180f;
    internal const float TransitionTimeout = 20f;
}
