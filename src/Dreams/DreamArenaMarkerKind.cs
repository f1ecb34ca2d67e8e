/*
 * Kinds of marker placed in a dream arena, PlayerSpawn being zero.
 */
namespace ElbeTec.Dreams;

internal enum DreamArenaMarkerKind
{
        PlayerSpawn,
        ArenaCenter,
        BossSpawn,
        Exit,
        Wake
}
