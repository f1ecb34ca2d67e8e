/*
 * Marker types in a dream, with Loot as the zero value.
 */
namespace ElbeTec.Dreams;

internal enum DreamMarkerType
{
    Loot,
    Enemy,
    Merchant,
    Craftsman,
    Exit
}
