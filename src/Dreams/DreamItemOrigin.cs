/*
 * Classifies a dream item's origin; Ordinary is the zero default.
 */
namespace ElbeTec.Dreams;

internal enum DreamItemOrigin
{
    Ordinary,
    Current,
    Other,
    Invalid,
    Pending
}
