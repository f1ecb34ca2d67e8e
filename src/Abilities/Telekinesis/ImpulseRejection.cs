/*
 * Reasons an impulse can be refused, with None as the zero value.
 */
namespace ElbeTec.Abilities.Telekinesis;

public enum ImpulseRejection
{
    None,
    UnconfirmedSource,
    NotPlayerOwned,
    Magic,
    AreaEffect,
    UnsupportedCategory,
    InvalidLaunch
}
