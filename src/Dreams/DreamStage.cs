/*
 * Named stages of dream generation and validation, with Rooms as the zero value.
 */
namespace ElbeTec.Dreams;

internal enum DreamStage
{
    Rooms,
    Caps,
    Exits,
    Sync,
    CapsValidation,
    Grid,
    Physics,
    Connectivity,
    ExitValidation,
    Terrain,
    Decorations,
    Colliders,
    ArenaValidation,
    Atmosphere,
    ArenaCatalog,
    Region
}
