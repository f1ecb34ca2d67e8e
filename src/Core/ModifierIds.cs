/*
 * String ids for ability modifiers, camelCase unlike the snake_case debug ability ids.
 */
namespace ElbeTec.Core;

public static class ModifierIds
{
    /// <summary>
    /// Same text as SorceryAudioIds.Impulse, but the two are separate constants.
    /// </summary>
    public const string Impulse = "impulse";
    public const string Recall = "recall";
    public const string QuickThrow = "quickThrow";
    public const string Suspension = "suspension";
    public const string AirShift = "airShift";
    public const string ActiveDefensiveShift = "activeDefensiveShift";
    public const string PassiveDefensiveShift = "passiveDefensiveShift";
    public const string OffensiveShift = "offensiveShift";
}
