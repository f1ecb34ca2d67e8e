/*
 * Sound effect commands, with None as the zero default.
 */
namespace ElbeTec.Audio;

internal enum SfxCommand
{
    None,
    Hold,
    Prepare,
    Release,
    Interrupt,
    Launch,
    Feedback,
    RecallStart,
    RecallCaught,
    RecallCancel
}
