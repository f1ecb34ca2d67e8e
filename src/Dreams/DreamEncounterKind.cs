/*
 * Three kinds of dream encounter; Merchant is the zero default.
 */
namespace ElbeTec.Dreams;

internal enum DreamEncounterKind
{
    Merchant,
    Craftsman,
    Campfire
}
