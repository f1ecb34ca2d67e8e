/*
 * State of a passive effect; Disabled is the zero default.
 */
namespace ElbeTec.Equipment;

internal enum PassiveEffectState
{
    Disabled,
    Ready,
    Cooldown,
    Unavailable
}
