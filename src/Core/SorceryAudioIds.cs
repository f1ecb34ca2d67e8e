/*
 * Snake_case string ids for the mod's sounds, covering errors, switching, telekinesis, recall,
 * quick throw, shift, trance and the two runic creatures.
 */
namespace ElbeTec.Core;

public static class SorceryAudioIds
{
    public const string AbilityError = "ability_error";
    public const string AbilitySwitch = "ability_switch";
    /// <summary>
    /// Grab, throw, release and loop share the telekinesis_ prefix, while the quick throw and
    /// recall ids use their own prefixes.
    /// </summary>
    public const string TelekinesisGrab = "telekinesis_grab";
    public const string TelekinesisThrow = "telekinesis_throw";
    public const string TelekinesisRelease = "telekinesis_release";
    public const string TelekinesisLoop = "telekinesis_loop";
    public const string Impulse = "impulse";
    public const string RecallFlight = "recall_flight";
    public const string RecallCatch = "recall_catch";
    public const string QuickThrowPrepare = "quick_throw_prepare";
    public const string QuickThrowLaunch = "quick_throw_launch";
    public const string ShiftCast = "shift_cast";
    public const string TranceAmbient = "trance_ambient";
    /// <summary>
    /// Creature ids follow runic_creature_event; the bear has separate cast start, cast hold,
    /// launch and hit ids, and the deer has only ambient and shift.
    /// </summary>
    public const string RunicDeerAmbient = "runic_deer_ambient";
    public const string RunicDeerShift = "runic_deer_shift";
    public const string RunicBearAmbient = "runic_bear_ambient";
    public const string RunicBearCastStart = "runic_bear_cast_start";
    public const string RunicBearCastHold = "runic_bear_cast_hold";
    public const string RunicBearLaunch = "runic_bear_launch";
    public const string RunicBearHit = "runic_bear_hit";
}
