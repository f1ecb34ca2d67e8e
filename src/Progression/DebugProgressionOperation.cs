namespace ElbeTec.Progression;

/// <summary>
/// Sent as an int over the debug RPC. Grant* are the trance screen's names for the Unlock*
/// values.
/// </summary>
internal enum DebugProgressionOperation
{
    UnlockAbility,
    RevokeAbility,
    UnlockModifier,
    RevokeModifier,
    AddSlot,
    RemoveSlot,
    GrantAbility = UnlockAbility,
    GrantModifier = UnlockModifier
}
