/*
 * Reasons a shift can fail; Unspecified is the default zero value.
 */
namespace ElbeTec.Abilities.Shift;

public enum ShiftFailure
{
    Unspecified,
    None,
    NoSurface,
    BlockedPath,
    OutOfRange,
    NoClearance,
    InvalidPlayer,
    NoCamera,
    InvalidSupport,
    AreaNotReady
}
