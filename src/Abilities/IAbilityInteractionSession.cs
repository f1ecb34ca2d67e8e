/*
 * Contract for a session that handles an interaction and reports a result.
 */
namespace ElbeTec.Abilities;

public interface IAbilityInteractionSession
{
    AbilityResult Interact();
}
