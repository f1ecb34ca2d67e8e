/*
 * Enumerates the outcomes an ability attempt can report.
 */
namespace ElbeTec.Abilities;

public enum AbilityFailure
{
    /// <summary>
    /// Zero value, so an unset failure reads as Unspecified, not None.
    /// </summary>
    Unspecified,
    None,
    NoLocalPlayer,
    PlayerUnavailable,
    NoAbilitySelected,
    Rejected,
    UnexpectedError,
    InsufficientConcentration,
    OnCooldown,
    InvalidTarget,
    Pending,
    SessionTransferred
}
