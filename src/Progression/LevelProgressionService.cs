/*
 * Guards player-facing upgrade, power, slot and debug-fragment requests before handing them to
 * LevelProgressionRules or DreamProgressionEconomy inside persistence.Update. Valid checks that
 * the ability and modifier ids fit the upgrade kind and the registered ability definition.
 * Purchase and BuySlot share the busy flag and lastFrame. As a result at most one of them runs per
 * frame, and neither re-enters while the other is inside Update.
 */
using UnityEngine;
using ElbeTec.Abilities;
using ElbeTec.Core;
namespace ElbeTec.Progression;

internal sealed class LevelProgressionService
{
    internal readonly LevelProgressionRules Rules;
    private readonly SorceryPersistence persistence;
    private readonly TranceAccessService access;
    private readonly ProgressionService progression;
    private readonly AbilityRegistry registry;
    private bool busy;
    private int lastFrame = -1;
    internal LevelProgressionService(LevelProgressionRules rules, SorceryPersistence persistence,
        TranceAccessService access, ProgressionService progression, AbilityRegistry registry)
    { Rules = rules; this.persistence = persistence; this.access = access; this.progression = progression; this.registry = registry; }

    /// <summary>
    /// Mark kinds must come without ids. Ability needs no modifier, and Modifier needs an id that
    /// appears among the registered ability's parameters.
    /// </summary>
    private bool Valid(UpgradeKind kind, string? ability, string? modifier)
    {
        if (kind is UpgradeKind.Capacity or UpgradeKind.Regeneration) return ability == null && modifier == null;
        if (!AbilityBalance.Supports(ability, modifier)) return false;
        if (!registry.TryGet(ability!, out var definition)) return false;
        if (kind == UpgradeKind.Ability) return modifier == null;
        if (kind != UpgradeKind.Modifier) return false;
        foreach (var p in definition.Definition.Parameters) if (p.Id == modifier) return true;
        return false;
    }

    /// <summary>
    /// Invalid ids return the default quote without calling the rules.
    /// </summary>
    internal UpgradeQuote Quote(PlayerSorceryData data, UpgradeKind kind, string? ability = null, string? modifier = null) =>
        Valid(kind, ability, modifier) ? Rules.Quote(data, kind, ability, modifier) : default;

    internal bool Purchase(Player player, UpgradeKind kind, string? ability, string? modifier, long expectedLevel)
    {
        // The frame stamp is set before the update runs, so a second call in the same frame fails
        // even after the first one has finished.
        if (busy || lastFrame == Time.frameCount || !access.CanOpenTrance(player) || !Valid(kind, ability, modifier)) return false;
        busy = true; lastFrame = Time.frameCount;
        // busy is reset in finally, so an exception from the update does not block later
        // purchases.
        try { return persistence.Update(player, data => Rules.Purchase(data, kind, ability, modifier, expectedLevel)); }
        finally { busy = false; }
    }

    /// <summary>
    /// The kind passed to Valid depends on whether a modifier id is given.
    /// </summary>
    internal bool SelectPower(Player player, string ability, string? modifier, int power) =>
        access.CanOpenTrance(player) && Valid(modifier == null ? UpgradeKind.Ability : UpgradeKind.Modifier, ability, modifier) &&
        persistence.Update(player, data => Rules.SelectPower(data, ability, modifier, power));

    internal bool BuySlot(Player player, int expectedCount)
    {
        if (busy || lastFrame == Time.frameCount || !access.CanOpenTrance(player)) return false;
        busy = true; lastFrame = Time.frameCount;
        try { return persistence.Update(player, data => DreamProgressionEconomy.BuySlot(data, expectedCount)); }
        finally { busy = false; }
    }

    /// <summary>
    /// Debug grants are limited to 1..1,000,000 fragments per call and are refused when they would
    /// overflow the balance.
    /// </summary>
    internal bool GrantDebugFragments(Player player, long amount) =>
        progression.CanDebug(player) && amount > 0 && amount <= 1_000_000 &&
        persistence.Update(player, data => { if (data.fragments > long.MaxValue - amount) return false; data.fragments += amount; return true; });
}
