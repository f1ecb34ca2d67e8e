/*
 * Four kinds; each member's int value is its position, from zero.
 */
namespace ElbeTec.UI
{
    internal enum TranceAstralKind
    {
        Mark,
        Ability,
        Modifier,
        Slot
    }
}
