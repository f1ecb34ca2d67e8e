/*
 * Contract for a running ability: fixed ticks, scroll input, and ending.
 */
namespace ElbeTec.Abilities;

public interface IAbilitySession
{
    string AbilityId { get; }
    bool CapturesScroll { get; }

    AbilityResult FixedTick(float deltaTime);
    void Scroll(float direction);
    void End();
}
