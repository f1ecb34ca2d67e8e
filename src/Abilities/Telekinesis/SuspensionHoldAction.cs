/*
 * Actions a suspension hold may take, with None as zero.
 */
namespace ElbeTec.Abilities.Telekinesis;

internal enum SuspensionHoldAction
{
    None,
    Suspend,
    Release,
    QuickThrow
}
