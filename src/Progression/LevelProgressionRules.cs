/*
 * Prices and applies dream-fragment upgrades and power selection on a player's sorcery data. Quote
 * works out a kind's current level, optional cap and target level, and whether it can be bought.
 * Purchase runs Quote again and checks the caller's expected level. It then raises the level,
 * records the spend in the matching ledger and deducts the fragments. SelectPower lets a learned
 * ability or modifier run at any power from zero up to its level, bounded by the element cap. The
 * bool and the two int settings are bound under the ProgressionTestEconomy section.
 */
using System;
using BepInEx.Configuration;
using ElbeTec.Core;
namespace ElbeTec.Progression;

internal sealed class LevelProgressionRules
{
    internal readonly ConfigEntry<bool> TestEconomyEnabled;
    internal readonly ConfigEntry<int> TestBaseCost; internal readonly ConfigEntry<int> TestCostStep;

    internal LevelProgressionRules(ConfigFile file)
    {
        TestEconomyEnabled = ConfigBindings.Server(file,
            "ProgressionTestEconomy", "Enabled", true,
            "Legacy setting retained for config compatibility; dream progression ignores this switch.");
        TestBaseCost = Bind(file, "BaseUpgradeCost", 10, 1, 1000000,
            "Legacy setting, ignored. Dream upgrades cost their target level.");
        TestCostStep = Bind(file, "UpgradeCostStep", 5, 0, 1000000,
            "Legacy setting, ignored. Dream upgrades cost their target level.");
    }

    internal UpgradeQuote Quote(PlayerSorceryData data, UpgradeKind kind, string? ability = null, string? modifier = null)
    {
        // Kinds outside the Capacity..Modifier range get an empty default quote.
        if (kind is < UpgradeKind.Capacity or > UpgradeKind.Modifier) return new();
        var skill = ability == null ? null : SorceryProgression.FindAbility(data, ability);
        var mod = modifier == null ? null : data.learnedModifiers.Find(m => m.abilityId == ability && m.id == modifier);
        // Capacity and Regeneration belong to the permanent mark rather than to an ability, so
        // they use the mark's level and have no cap.
        var owned = kind is UpgradeKind.Capacity or UpgradeKind.Regeneration;
        // For Ability the learned skill must exist; for Modifier both the skill and a learned
        // modifier with the same ability id must exist.
        var featureOwned = owned ? SorceryProgression.HasPermanentMark(data) : skill != null && (kind == UpgradeKind.Ability || mod != null);
        var level = owned ? SorceryProgression.MarkLevel(data) :
            kind == UpgradeKind.Ability ? skill?.level ?? 0 : mod?.level ?? 0;
        long? cap = owned ? null : SorceryProgression.MaximumElementLevel;
        // Target is level + 1: level 3 gives target 4, and buying it needs at least 4 fragments. A
        // level out of range makes the target long.MaxValue, so that quote can never be bought.
        var valid = level >= 0 && level < long.MaxValue;
        var target = valid ? level + 1 : long.MaxValue;
        // Only the mark kinds use an int upgrade counter, so only they can run out of room;
        // ability and modifier kinds always have room here.
        var hasRoom = kind == UpgradeKind.Capacity ? data.capacityUpgrades < int.MaxValue
            : kind != UpgradeKind.Regeneration || data.regenUpgrades < int.MaxValue;
        // Buying also requires the data to be at CurrentVersion and the first awakening to be
        // finished, and capped kinds must still be below MaximumElementLevel.
        return new(level, cap, target, data.version == PlayerSorceryData.CurrentVersion && data.FirstAwakeningCompleted && featureOwned && level >= 0 && (!cap.HasValue || level < cap.Value) && hasRoom && valid && data.fragments >= target);
    }

    internal bool Purchase(PlayerSorceryData data, UpgradeKind kind, string? ability, string? modifier, long expectedLevel)
    {
        // Comparing against expectedLevel makes a request built from an older quote fail instead
        // of buying the next level.
        var preview = Quote(data, kind, ability, modifier); if (!preview.CanPurchase || preview.Level != expectedLevel) return false;
        var skill = ability == null ? null : SorceryProgression.FindAbility(data, ability);
        var parameter = modifier == null ? null : data.learnedModifiers.Find(m => m.abilityId == ability && m.id == modifier);
        // The null-forgiving reads hold because CanPurchase required the skill (Ability) or the
        // learned modifier (Modifier) to exist.
        long ledger = kind == UpgradeKind.Ability ? skill!.fragmentsSpent
            : kind == UpgradeKind.Regeneration ? data.regenFragmentsSpent
            : kind == UpgradeKind.Capacity ? data.capacityFragmentsSpent
            : parameter!.fragmentsSpent;
        // Rejects the purchase before anything changes when adding the cost would overflow the
        // ledger.
        if (ledger > long.MaxValue - preview.Cost) return false;
        switch (kind)
        {
            case UpgradeKind.Capacity:
                data.capacityUpgrades++;
                data.capacityFragmentsSpent += preview.Cost; break;
            case UpgradeKind.Regeneration:
                data.regenUpgrades++;
                data.regenFragmentsSpent += preview.Cost; break;
            case UpgradeKind.Ability:
                // A power that sat at the old level follows the level up, so 2/2 becomes 3/3; a
                // lower chosen power, such as 1 at level 2, stays where it is.
                if (skill!.power == skill.level) skill.power++;
                skill.level++;
                skill.fragmentsSpent += preview.Cost; break;
            case UpgradeKind.Modifier:
                if (parameter!.power == parameter.level) parameter.power++;
                parameter.level++;
                parameter.fragmentsSpent += preview.Cost; break;
            default: return false;
        }
        // Fragments are deducted only after a recognised kind was applied; the default branch
        // returns before this line.
        data.fragments -= preview.Cost;
        return true;
    }

    internal bool SelectPower(PlayerSorceryData data, string ability, string? modifier, int power)
    {
        var skill = SorceryProgression.FindAbility(data, ability);
        var parameter = modifier == null ? null : data.learnedModifiers.Find(m => m.abilityId == ability && m.id == modifier);
        if (modifier == null)
        {
            // Rejects powers outside 0..min(MaximumElementLevel, level) and a power equal to the
            // current one, so false also means nothing changed.
            if (skill == null || power < 0 || power > Math.Min(SorceryProgression.MaximumElementLevel, skill.level) || skill.power == power) return false;
            skill.power = power;
        }
        else
        {
            if (skill == null || parameter == null || power < 0 || power > Math.Min(SorceryProgression.MaximumElementLevel, parameter.level) || parameter.power == power) return false;
            parameter.power = power;
        }
        return true;
    }

    /// <summary>
    /// Binds an int setting through ConfigBindings.Server in the ProgressionTestEconomy section,
    /// limited by AcceptableValueRange to min..max.
    /// </summary>
    private static ConfigEntry<int> Bind(ConfigFile file, string key, int value, int min, int max, string help) =>
        ConfigBindings.Server(file, "ProgressionTestEconomy", key, value,
            new ConfigDescription(help, new AcceptableValueRange<int>(min, max)));
}
