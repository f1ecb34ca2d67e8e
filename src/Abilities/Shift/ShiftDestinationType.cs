/*
 * Where a shift lands: nowhere, on a surface, or in the air.
 */
namespace ElbeTec.Abilities.Shift;

public enum ShiftDestinationType
{
    None,
    Surface,
    Air
}
