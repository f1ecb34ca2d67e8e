/*
 * Stages of an inventory throw, from inventory through flight to recovery or loss.
 */
namespace ElbeTec.Abilities.Telekinesis;

internal enum InventoryThrowPhase
{
    Inventory,
    WorldPrepared,
    QuickThrowFlight,
    ImpactResolved,
    Returning,
    Recovered,
    Cancelled,
    Destroyed,
    OwnershipLost
}
