/*
 * Launched aliases Thrown's value, so the two compare equal.
 */
namespace ElbeTec.Abilities.Telekinesis;

public enum RecallPhase
{
    Thrown,
    Landed,
    Returning,
    Recovered,
    Cancelled,
    Launched = Thrown
}
