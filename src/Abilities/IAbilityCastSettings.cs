/*
 * Lets an ability supply cast settings computed from the given context.
 */
namespace ElbeTec.Abilities;

public interface IAbilityCastSettings
{
    AbilityCastSettings GetCastSettings(AbilityContext context);
}
