/*
 * Acquiring aliases Requesting, so both share the zero value.
 */
namespace ElbeTec.Abilities.Telekinesis;

public enum TelekinesisPhase
{
    Requesting,
    Held,
    Launching,
    Launched,
    Settling,
    Released,
    Preparing,
    Suspended,
    Acquiring = Requesting
}
