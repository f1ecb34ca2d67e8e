/*
 * One-way phase machine for a recall: Launched, then Landed, then Returning, then Recovered.
 * Cancelled is reachable from any non-terminal phase, terminal phases accept nothing, and a drop
 * begins once, only while Launched.
 */
namespace ElbeTec.Abilities.Telekinesis;

public sealed class RecallState
{
    public RecallPhase Phase { get; private set; }
    public bool DropAttempted { get; private set; }

    public bool TryBeginDrop()
    {
        if (DropAttempted || Phase != RecallPhase.Launched) return false;
        DropAttempted = true;
        return true;
    }

    public bool MoveTo(RecallPhase next)
    {
        if (Phase == RecallPhase.Recovered || Phase == RecallPhase.Cancelled) return false;
        if (next != RecallPhase.Cancelled && !(Phase == RecallPhase.Launched && next == RecallPhase.Landed) &&
            !(Phase == RecallPhase.Landed && next == RecallPhase.Returning) &&
            !(Phase == RecallPhase.Returning && next == RecallPhase.Recovered)) return false;
        Phase = next;
        return true;
    }
}
