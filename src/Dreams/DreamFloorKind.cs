/*
 * A dream floor is either a dungeon or an arena; Dungeon is zero.
 */
namespace ElbeTec.Dreams;

internal enum DreamFloorKind
{
    Dungeon,
    Arena
}
