/*
 * Units for ability stat values, such as metres, seconds or concentration.
 */
namespace ElbeTec.UI
{
    internal enum AbilityStatUnit
    {
        Concentration,
        ConcentrationPerSecond,
        Count,
        Metres,
        Seconds,
        MetresPerSecond,
        MetresPerSecondSquared,
        PercentBonus
    }
}
