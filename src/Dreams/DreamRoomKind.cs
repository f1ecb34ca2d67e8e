/*
 * Pieces of a dream layout: corridor, room or end cap.
 */
namespace ElbeTec.Dreams;

internal enum DreamRoomKind
{
    Corridor,
    Room,
    EndCap
}
