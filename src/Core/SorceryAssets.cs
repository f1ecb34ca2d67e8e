/*
 * Names the image and sound assets the plugin uses. Modifier icons use plain file names, while
 * rune textures and audio clips use namespace-qualified resource names. ModifierTextureFile turns
 * a modifier id into its icon file name, and the nested classes hold the constant names.
 */
namespace ElbeTec.Core;

/// <summary>
/// Embedded asset IDs and icon file names.
/// </summary>
public static class SorceryAssets
{
    /// <summary>
    /// Known ids map to their constants, and any other id falls back to the id plus .png.
    /// "quickThrow" gives quick_throw.png and "frost" gives frost.png. Matching is case-sensitive,
    /// so "QuickThrow" takes the fallback and gives QuickThrow.png.
    /// </summary>
    public static string ModifierTextureFile(string id) => id switch
    {
        "impulse" => Modifiers.Impulse,
        "recall" => Modifiers.Recall,
        "quickThrow" => Modifiers.QuickThrow,
        "suspension" => Modifiers.Suspension,
        "airShift" => Modifiers.AirShift,
        "activeDefensiveShift" => Modifiers.ActiveDefensiveShift,
        "passiveDefensiveShift" => Modifiers.PassiveDefensiveShift,
        "offensiveShift" => Modifiers.OffensiveShift,
        _ => $"{id}.png"
    };

    /// <summary>
    /// Modifier icon file names.
    /// </summary>
    public static class Modifiers
    {
        /// <summary>
        /// Bare file names with no resource prefix, unlike the Textures and Audio names.
        /// </summary>
        public const string Impulse = "impulse.png";
        public const string Recall = "recall.png";
        public const string QuickThrow = "quick_throw.png";
        public const string Suspension = "suspension.png";
        public const string AirShift = "air_shift.png";
        public const string ActiveDefensiveShift = "active_defensive_shift.png";
        public const string PassiveDefensiveShift = "passive_defensive_shift.png";
        public const string OffensiveShift = "offensive_shift.png";
    }
    /// <summary>
    /// Cast rune texture resource names.
    /// </summary>
    public static class Textures
    {
        /// <summary>
        /// Full resource names under ElbeTec.Assets, so each must match the embedded file's name
        /// exactly.
        /// </summary>
        public const string TelekinesisRune = "ElbeTec.Assets.telekinesis.png";
        public const string ShiftRune = "ElbeTec.Assets.shift.png";
        public const string SorcerersMarkRune = "ElbeTec.Assets.sorcerers_mark_t1.png";
    }

    /// <summary>
    /// Embedded WAV resource names.
    /// </summary>
    public static class Audio
    {
        /// <summary>
        /// Each name ends in .wav and uses the same ElbeTec.Assets prefix as the textures.
        /// </summary>
        public const string AbilityError = "ElbeTec.Assets.error.wav";
        public const string AbilitySwitch = "ElbeTec.Assets.rune_change.wav";
        public const string TelekinesisGrab = "ElbeTec.Assets.telekinesis_grab.wav";
        public const string TelekinesisThrow = "ElbeTec.Assets.telekinesis_throw_last.wav";
        public const string TelekinesisLoop = "ElbeTec.Assets.telekinesis_loop.wav";
        public const string Impulse = "ElbeTec.Assets.impulse.wav";
        public const string Recall = "ElbeTec.Assets.recall.wav";
        public const string RecallCatch = "ElbeTec.Assets.recall_catch.wav";
        public const string Shift = "ElbeTec.Assets.shift.wav";
        public const string TranceAmbient = "ElbeTec.Assets.trance_ambient.wav";
        public const string RunicBearAmbient = "ElbeTec.Assets.runic_bear_ambient.wav";
        public const string RunicDeerAmbient = "ElbeTec.Assets.runic_deer_ambient.wav";
        public const string RunicDeerShift = "ElbeTec.Assets.runic_deer_shift.wav";
    }
}
