/*
 * Values start at 1, so a default zero matches no named kind.
 */
namespace ElbeTec.Abilities.Telekinesis;

public enum RecallObjectKind
{
    Projectile = 1,
    LandedItem = 2,
    ReturningItem = 3
}
