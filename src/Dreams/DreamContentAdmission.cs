/*
 * Three-way choice for dream content; Reject is the zero default.
 */
namespace ElbeTec.Dreams;

internal enum DreamContentAdmission
{
    Reject,
    Apply,
    Replay
}
