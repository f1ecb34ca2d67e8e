/*
 * Enumerates telekinesis message kinds and holds one network string constant.
 */
namespace ElbeTec.Abilities.Telekinesis;

internal enum TelekinesisMessage
{
    /// <summary>
    /// Values are implicit and positional, so inserting a member shifts the value of every later
    /// one.
    /// </summary>
    Hello,
    Acquire,
    Prepared,
    Heartbeat,
    Launch,
    Launched,
    Release,
    Impact,
    Receipt,
    Welcome,
    Lease,
    Prepare,
    ApplyDamage,
    Result,
    Reject,
    QuickAcquire,
    QuickPrepare,
    NearImpact,
    NearResult,
    Suspend,
    Resume,
    ResumeResult,
    InventoryRequest,
    InventoryPermit,
    InventoryAcquire,
    InventoryResolved,
    InventoryCancel,
    LaunchCharge,
    LaunchCharged,
    SplitPrepare,
    SplitPrepared
}

internal static class TelekinesisNetworkIds
{
    internal const string WardPlayerPrefix = "pu_id";
}
