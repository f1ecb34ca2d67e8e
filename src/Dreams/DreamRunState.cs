/*
 * Lifecycle states of a dream run; Preparing is the zero default.
 */
namespace ElbeTec.Dreams;

internal enum DreamRunState
{
    Preparing,
    Entering,
    Active,
    Suspended,
    Returning,
    RewardPending,
    DeathPending,
    Completed
}
