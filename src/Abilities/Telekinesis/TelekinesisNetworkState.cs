namespace ElbeTec.Abilities.Telekinesis;

/// <summary>
/// The host's phase machine for one lease. Acquiring goes to Held; Held goes to Preparing,
/// Launching or Suspended; Preparing goes to Launching; Launching to Launched; Launched to
/// Settling; Suspended back to Held. Any phase but Released may go to Released, which is final.
/// </summary>
internal sealed class TelekinesisNetworkState
{
    private int lastImpact;
    internal TelekinesisPhase Phase { get; private set; }

    internal bool Transition(TelekinesisPhase next)
    {
        bool allowed = next == TelekinesisPhase.Released ? Phase != TelekinesisPhase.Released :
            Phase == TelekinesisPhase.Acquiring ? next == TelekinesisPhase.Held :
            Phase == TelekinesisPhase.Held ? next == TelekinesisPhase.Preparing ||
                next == TelekinesisPhase.Launching || next == TelekinesisPhase.Suspended :
            Phase == TelekinesisPhase.Preparing ? next == TelekinesisPhase.Launching :
            Phase == TelekinesisPhase.Launching ? next == TelekinesisPhase.Launched :
            Phase == TelekinesisPhase.Launched ? next == TelekinesisPhase.Settling :
            Phase == TelekinesisPhase.Suspended && next == TelekinesisPhase.Held;
        if (!allowed) return false;
        Phase = next;
        return true;
    }

    /// <summary>
    /// Impacts count only in flight (Launching, Launched or Settling) and their sequence may never
    /// go back: 3 after 5 is refused. The same sequence is taken again, so a near contact can be
    /// judged against an older sample pair under its one number.
    /// </summary>
    internal bool AcceptImpact(int sequence)
    {
        if (Phase != TelekinesisPhase.Launching && Phase != TelekinesisPhase.Launched &&
            Phase != TelekinesisPhase.Settling) return false;
        if (sequence <= 0 || sequence < lastImpact) return false;
        lastImpact = sequence;
        return true;
    }

    /// <summary>
    /// Finite and within minimum..maximum, both ends included. NaN and infinity always fail.
    /// </summary>
    internal static bool ValidScalar(float value, float minimum, float maximum) =>
        TelekinesisBalance.Finite(value) && value >= minimum && value <= maximum;

    /// <summary>
    /// True once more than window seconds have passed since updated. For example, updated at 3
    /// with a window of 10 expires after 13.
    /// </summary>
    internal static bool Expired(float now, float updated, float window) => now - updated > window;

    /// <summary>
    /// The hand-over to the server is complete once the server owns the object and its data has
    /// reached the revision the previous owner reported.
    /// </summary>
    internal static bool TransferReady(long owner, long server, uint revision, uint preparedRevision) =>
        owner == server && revision >= preparedRevision;
}
