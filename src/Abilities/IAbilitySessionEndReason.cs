/*
 * Contract for ending something, told whether the end was an interruption.
 */
namespace ElbeTec.Abilities;

public interface IAbilitySessionEndReason
{
    void End(bool interrupted);
}
