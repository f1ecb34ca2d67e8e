namespace ElbeTec.Abilities;

/// <summary>
/// Outcome of a validation, cast, tick or interaction. A default value is an Unspecified failure.
/// </summary>
public readonly struct AbilityResult
{
    public bool Success { get; }
    public AbilityFailure Failure { get; }
    public string MessageToken { get; }

    private AbilityResult(bool success, AbilityFailure failure, string messageToken)
    {
        Success = success;
        Failure = failure;
        MessageToken = messageToken;
    }

    public static AbilityResult Succeeded() => new(true, AbilityFailure.None, null);

    public static AbilityResult Failed(AbilityFailure failure, string messageToken = null) =>
        new(false, failure, messageToken);
}
