/*
 * Dream music choice: keep, cancel pending, or queue; Keep is zero.
 */
namespace ElbeTec.Dreams;

internal enum DreamMusicSelection
{
    Keep,
    CancelPending,
    Queue
}
