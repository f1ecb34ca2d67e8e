/*
 * Config section names; each value equals its constant's name, so the section text and the code
 * name stay matched.
 */
namespace ElbeTec.Core;

public static class SorceryConfigSections
{
    /// <summary>
    /// A separate section from Progression further down.
    /// </summary>
    public const string ProgressionTestEconomy = "ProgressionTestEconomy";
    public const string Shift = "Shift";
    public const string Telekinesis = "Telekinesis";
        /// <summary>
        /// Impulse through TranceAudio are indented further but are ordinary members of the same
        /// class, not a nested group.
        /// </summary>
        public const string Impulse            = "Impulse";
        public const string Recall             = "Recall";
        public const string QuickThrow         = "QuickThrow";
        public const string Suspension         = "Suspension";
        public const string RunicDeer          = "RunicDeer";
        public const string RunicDeerVisual    = "RunicDeerVisual";
        public const string RunicBear          = "RunicBear";
        public const string RunicBearVisual    = "RunicBearVisual";
        /// <summary>
        /// The missing space before '=' here and on the next line has no effect on the values.
        /// </summary>
        public const string SorcerersMarkVisual= "SorcerersMarkVisual";
        public const string MarkAbilityReaction= "MarkAbilityReaction";
        public const string PassiveIndicators  = "PassiveIndicators";
        public const string TranceAudio        = "TranceAudio";
    public const string SorceryEffects = "SorceryEffects";
    public const string Progression = "Progression";
    public const string Food = "Food";
    public const string Equipment = "Equipment";
    public const string Input = "Input";
    public const string Debug = "Debug";
    public const string Vfx = "Vfx";
    public const string Audio = "Audio";
}
