/*
 * Sells modifiers for dream fragments under registered requirements keyed by ability and modifier
 * id. Inspect reports the cost, the fragment balance and whether the prerequisites hold. Purchase
 * relies on Inspect before calling DreamProgressionEconomy.BuyModifier inside persistence.Update.
 * The constructor registers the shift/airShift requirement, which needs the shift ability to be
 * learned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ElbeTec.Abilities;

namespace ElbeTec.Progression;

internal sealed class ResourceProgressionService
{
    internal sealed class Requirement
    {
        internal string Ability = null!;
        internal string Modifier = null!;
        internal Func<PlayerSorceryData, bool> Prerequisite = null!;
    }

    private readonly SorceryPersistence persistence;
    private readonly TranceAccessService access;
    private bool busy;
    private readonly List<Requirement> requirements = new();
    private int lastFrame = -1;

    internal ResourceProgressionService(SorceryPersistence persistence, TranceAccessService access)
    {
        this.persistence = persistence; this.access = access;
        Register(new() { Ability = "shift", Modifier = "airShift",
            Prerequisite = data => SorceryProgression.FindAbility(data, "shift") != null });
    }

    internal void Register(Requirement requirement)
    {
        // A null, empty or duplicate ability/modifier pair throws instead of being ignored.
        if (requirement == null || string.IsNullOrEmpty(requirement.Ability) || string.IsNullOrEmpty(requirement.Modifier) ||
            requirements.Exists(r => r.Ability == requirement.Ability && r.Modifier == requirement.Modifier))
            throw new ArgumentException("Invalid or duplicate modifier requirement.");
        requirements.Add(requirement);
    }

    /// <summary>
    /// Returns the same fragment name key for every ability and modifier.
    /// </summary>
    internal string ItemName(string ability, string? modifier = null) => "$reddequs_dream_fragment_name";

    internal bool Inspect(Player? player, string ability, string? modifier, out int required, out long owned, out bool prerequisites)
    {
        required = 0; owned = 0; prerequisites = false;
        // Registered requirements always have a non-empty modifier, so a null modifier matches
        // none and Inspect returns false.
        var requirement = requirements.Find(r => r.Ability == ability && r.Modifier == modifier);
        var data = player ? persistence.Snapshot(player!) : null;
        if (requirement == null || data == null) return false;
        required = DreamProgressionEconomy.ModifierCost(data, ability);
        owned = data.fragments;
        // Prerequisites need the first awakening, the trance unlock, trance access, a modifier not
        // yet learned and the requirement's own check; the fragment balance is not compared here.
        prerequisites = data.FirstAwakeningCompleted && data.TranceUnlocked && access.CanOpenTrance(player) &&
            !SorceryProgression.ModifierLearned(data, ability, modifier) &&
            (requirement.Prerequisite == null || requirement.Prerequisite(data));
        return required > 0;
    }

    internal bool Purchase(Player? player, string ability, string? modifier = null)
    {
        // Uses the same one-per-frame and busy guard as the level purchases; canBuy is the
        // prerequisites result from Inspect.
        if (busy || lastFrame == Time.frameCount || !access.CanOpenTrance(player) ||
            !Inspect(player, ability, modifier, out _, out _, out var canBuy) || !canBuy) return false;
        busy = true; lastFrame = Time.frameCount;
        try { return persistence.Update(player, data => DreamProgressionEconomy.BuyModifier(data, ability, modifier)); }
        finally { busy = false; }
    }
}
