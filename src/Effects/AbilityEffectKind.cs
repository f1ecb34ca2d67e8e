/*
 * Ability effect kinds, where the last four members reuse earlier values.
 */
namespace ElbeTec.Effects;

internal enum AbilityEffectKind
{
    Selected,
    Failed,
    Activated,
    Deactivated,
    Grabbed,
    Released,
    Thrown,
    Interrupted,
    QuickThrown,
    QuickPreparing,
    ImpulseCommitted,
    RecallReturnStarted,
    RecallCaught,
    RecallCancelled,
    TelekinesisStateChanged,
    /// <summary>
    /// Aliases share values: AbilitySwitched is Selected, RecallReturnCaught is RecallCaught,
    /// RecallReturnFinished is RecallCancelled, and ActiveEnded is Released.
    /// </summary>
    AbilitySwitched = Selected,
    RecallReturnCaught = RecallCaught,
    RecallReturnFinished = RecallCancelled,
    ActiveEnded = Released
}
