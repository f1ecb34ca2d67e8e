/*
 * Decides, for each button read, whether the game should see interaction input. A captured press
 * is latched so it is invoked once and suppressed until all interaction buttons are up on a later
 * frame.
 */
namespace ElbeTec.Input;

public sealed class InteractionPressLatch
{
    private bool consumed;
    private int consumedFrame = -1;

    public bool Consume(bool gameplay, bool captures, bool downRead, bool value,
        bool anyHeld, int frame, out bool invoke)
    {
        invoke = false;
        // Reads within the latching frame keep the latch even after a release, so every read in
        // that frame agrees.
        if (consumedFrame != frame && !anyHeld) consumed = false;
        if (!gameplay) return false;
        if (consumed) return true;
        if (!captures) return false;
        if (downRead && value) { consumed = true; consumedFrame = frame; invoke = true; }
        return true;
    }
}
