/*
 * Contract for an ability with a definition and separate validate and execute steps.
 */
namespace ElbeTec.Abilities;

public interface IUtilityAbility
{
    AbilityDefinition Definition { get; }
    AbilityResult Validate(AbilityContext context);
    AbilityResult Execute(AbilityContext context);
}
