/*
 * Input gesture kinds, tap or hold, with None as zero.
 */
namespace ElbeTec.Input;

public enum AbilityGestureAction
{
    None,
    Tap,
    Hold
}
