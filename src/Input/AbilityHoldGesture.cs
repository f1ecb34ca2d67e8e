/*
 * Tracks a single press of the ability key as a small state machine, telling a quick tap from a
 * hold past a time threshold. The caller presses with the current time, then ticks each frame with
 * the key state. Tap fires on release before the threshold, and Hold fires once when the threshold
 * is reached. After Hold or a cancel, the gesture waits for the key's release before returning to
 * Idle.
 */
namespace ElbeTec.Input;

public sealed class AbilityHoldGesture
{
    private enum State { Idle, Pressed, Triggered, Cancelled }
    private State state;
    private float started;
    private float threshold;
    private bool allowHold;

    public bool Pending => state == State.Pressed;
    public bool Active => state != State.Idle;

    public void Press(float now, float seconds, bool allowHold = true)
    {
        // Ignored unless Idle, so a repeated press cannot restart the timer.
        if (state != State.Idle) return;
        started = now;
        threshold = seconds;
        this.allowHold = allowHold;
        state = State.Pressed;
    }

    public void Cancel()
    {
        if (state != State.Idle) state = State.Cancelled;
    }

    public AbilityGestureAction Tick(bool mainHeld, bool modifiersHeld, float now)
    {
        if (state == State.Idle) return AbilityGestureAction.None;
        // The main key held without its modifiers cancels the gesture, so dropping a modifier
        // mid-press yields neither Tap nor Hold.
        if (!modifiersHeld && mainHeld) state = State.Cancelled;
        if (state == State.Pressed)
        {
            if (!mainHeld) { state = State.Idle; return AbilityGestureAction.Tap; }
            // Pressed at 10.0 with a threshold of 0.5, a tick at 10.5 returns Hold. With allowHold
            // false, only a release can end the press, as a Tap.
            if (allowHold && now - started >= threshold)
            { state = State.Triggered; return AbilityGestureAction.Hold; }
        }
        if (!mainHeld) state = State.Idle;
        return AbilityGestureAction.None;
    }

    public void Reset() => state = State.Idle;
}
