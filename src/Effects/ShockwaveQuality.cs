/*
 * Shockwave quality levels, from Off at zero up to High.
 */
namespace ElbeTec.Effects;

internal enum ShockwaveQuality
{
    Off,
    Low,
    High
}
