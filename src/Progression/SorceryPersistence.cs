/*
 * Stores each player's sorcery progression as JSON in the player's custom data and parses it on
 * demand. Parsed data is cached per player, keyed by the exact JSON string, so any change to that
 * string forces a fresh read. Reading migrates older versions step by step and validates the
 * result. Any failure produces a placeholder with version -1, which makes CanWrite false: every
 * query then returns its neutral default, and Update refuses to overwrite the stored text. Writes
 * go only through Update, which changes a copy, validates it, checks a serialization round trip,
 * backs up older text, then stores, caches and announces the result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using ElbeTec.Core;
using ElbeTec.Dreams;

namespace ElbeTec.Progression;

public sealed class SorceryPersistence {
    private readonly ManualLogSource logger;
    /// <summary>
    /// ConditionalWeakTable holds players weakly, so a cache entry does not keep a destroyed player
    /// alive.
    /// </summary>
    private readonly ConditionalWeakTable<Player, CachedProgression> cache = [];

    public SorceryPersistence(ManualLogSource logger) { this.logger = logger; }

    private PlayerSorceryData Read(Player player) {
        player.m_customData.TryGetValue("torrorex.utilitysorcery.save.progression", out string json);
        // A cache hit needs the stored JSON to be identical, including both being null for a
        // player with no saved progression.
        if (cache.TryGetValue(player, out CachedProgression cached) && cached.Json == json) return cached.Data;
        cache.Remove(player);
        PlayerSorceryData data;
        try {
            // A player with no saved progression gets a fresh record at the current version.
            if (json == null) data = new PlayerSorceryData { version = PlayerSorceryData.CurrentVersion };
            else {
                data = SorceryDataCodec.Deserialize(json, out bool repaired);
                if (repaired) logger.LogWarning("Recovered scalar-only 0.2.0 Sorcery progression; Slot 1 restored.");
            }
            // Only versions 1 to 6 get past this check. Validate accepts only versions 3 to 6, so
            // it is first called after the version 1 and 2 steps, then again after each later
            // migration.
            if (data == null || data.version is < 1 or > 6) throw new FormatException("Unsupported progression version.");
            if (data.version == 1) SorceryProgression.MigrateVersionOne(data);
            if (data.version == 2) SorceryProgression.MigrateVersionTwo(data);
            Validate(data);
            if (data.version == 3) SorceryProgression.MigrateVersionThree(data);
            Validate(data);
            if (data.version == 4) SorceryProgression.MigrateVersionFour(data);
            Validate(data);
            if (data.version == 5) SorceryProgression.MigrateVersionFive(data);
            Validate(data);
        } catch (Exception error) {
            logger.LogError("Cannot read Utility Sorcery progression; original save preserved: " + error);
            // Version -1 never equals the current version, so CanWrite fails for this player and
            // the stored text is never overwritten. The placeholder is cached under the same JSON,
            // so unreadable text is not parsed again until it changes.
            data = new PlayerSorceryData { version = -1 };
        }
        cache.Add(player, new CachedProgression { Json = json, Data = data });
        return data;
    }

    internal static void Validate(PlayerSorceryData data) {
        if (data == null || (data.version is not 3 and not 4 and not 5 and not 6))
            throw new FormatException("Unsupported progression version.");
        // From version 4 on, the upgrade, fragment and spending counters must all be zero or more.
        if (data.version >= 4 && (data.capacityUpgrades < 0 || data.regenUpgrades < 0 ||
            data.fragments < 0 || data.capacityFragmentsSpent < 0 || data.regenFragmentsSpent < 0 ||
            data.slotFragmentsSpent < 0))
            throw new FormatException("Invalid Concentration progression.");
        // The cooldown time must be finite and not negative.
        if (double.IsNaN(data.passiveDefensiveShiftCooldownUntil) ||
            double.IsInfinity(data.passiveDefensiveShiftCooldownUntil) ||
            data.passiveDefensiveShiftCooldownUntil < 0)
            throw new FormatException("Invalid defensive Shift cooldown.");
        if (data.slots == null || data.learnedAbilities == null || data.learnedModifiers == null ||
            data.abilities?.shift == null) throw new FormatException("Incomplete progression data.");
        HashSet<int> slots = [];
        foreach (AbilitySlotState slot in data.slots)
            if (slot == null || slot.id < 1 || !slots.Add(slot.id)) throw new FormatException("Invalid slots.");
        HashSet<string> abilities = new(StringComparer.Ordinal);
        foreach (LearnedAbilityState ability in data.learnedAbilities) {
            if (ability == null || string.IsNullOrEmpty(ability.id) || !abilities.Add(ability.id) ||
                ability.parameters == null) throw new FormatException("Invalid learned abilities.");
            // Level bounds are checked only from version 4 on, and version 4 uses the wider legacy
            // ranges.
            if (data.version >= 4) ValidateLevel(ability.level, ability.power, ability.fragmentsSpent, data.version == 4);
            HashSet<string> parameters = new(StringComparer.Ordinal);
            foreach (AbilityParameterState parameter in ability.parameters)
                if (parameter == null || string.IsNullOrEmpty(parameter.id) || !parameters.Add(parameter.id))
                    throw new FormatException("Invalid ability parameters.");
        }
        HashSet<string> modifiers = new(StringComparer.Ordinal);
        foreach (LearnedModifierState modifier in data.learnedModifiers) {
            if (modifier == null || string.IsNullOrEmpty(modifier.abilityId) ||
                string.IsNullOrEmpty(modifier.id) || !modifiers.Add(modifier.abilityId + "\n" + modifier.id))
                throw new FormatException("Invalid learned modifiers.");
            if (data.version >= 4) ValidateLevel(modifier.level, modifier.power, modifier.fragmentsSpent, data.version == 4);
        }
        if (data.highestUnlockedMarkTier < 0 || (data.initiated && data.highestUnlockedMarkTier < 1))
            throw new FormatException("Invalid initiation state.");
        if (data.dreamRewardReceipts != null) {
            HashSet<string> receipts = [];
            // Payout receipts must be 32 hex digits with no hyphens (the "N" format) and unique. A
            // null list is allowed.
            foreach (string receipt in data.dreamRewardReceipts)
                if (!Guid.TryParseExact(receipt, "N", out _) || !receipts.Add(receipt))
                    throw new FormatException("Invalid dream payout receipts.");
        }
        if (data.dreamBossReceipts != null) {
            HashSet<string> receipts = [];
            foreach (DreamBossReceipt receipt in data.dreamBossReceipts)
                if (receipt == null || !DreamBossRewards.ValidId(receipt.id) || !receipts.Add(receipt.id) ||
                    float.IsNaN(receipt.target) || float.IsInfinity(receipt.target) ||
                    float.IsNaN(receipt.from) || float.IsInfinity(receipt.from) ||
                    receipt.from < 0 || receipt.from >= 100 || receipt.target < 0 || receipt.target > 100 ||
                    ((receipt.skill == 0 && (receipt.target != 0 || receipt.from != 0)) ||
                    (receipt.skill != 0 && (receipt.target != Math.Min(100, receipt.from + 1) ||
                    (receipt.unlock && receipt.skill != 0)))))
                    throw new FormatException("Invalid dream boss receipt.");
        }
    }

    private static void ValidateLevel(int level, int power, long spent, bool legacy) {
        // Legacy (version 4) allows level 1 to 10000 and power of at least 1; later versions allow
        // level 0 to 100 and power of at least 0. In both, power may not exceed level, so level
        // 150 with power 3 passes only in version 4.
        if (level < (legacy ? 1 : 0) || level > (legacy ? 10000 : 100) || power < (legacy ? 1 : 0) ||
            power > level || spent < 0) throw new FormatException("Invalid learned level, power or spending record.");
    }

    /// <summary>
    /// Serves only the character-select preview player and skips the ownership check. visible is
    /// filled even for a non-current record, but the result is true only for current data that has
    /// a permanent mark.
    /// </summary>
    internal bool TryGetPreviewMark(Player player, out bool visible) {
        visible = false;
        if (!player || !FejdStartup.instance || FejdStartup.instance.GetPreviewPlayer() != player) return false;
        PlayerSorceryData data = Read(player);
        visible = SorceryProgression.IsMarkVisible(data);
        return data.version == PlayerSorceryData.CurrentVersion && SorceryProgression.HasPermanentMark(data);
    }

    /// <summary>
    /// Hands out a deep copy, so callers cannot alter the cached data. Non-owners get null.
    /// </summary>
    public PlayerSorceryData Snapshot(Player player) =>
        PlayerAuthority.IsLocalOwner(player) ? SorceryDataCodec.Copy(Read(player)) : null;

    public bool CanWrite(Player player) => PlayerAuthority.IsLocalOwner(player) && Read(player).version == PlayerSorceryData.CurrentVersion;

    /// <summary>
    /// Read migrates only in memory. If the stored text still has an older version, this no-op
    /// Update rewrites it at the current version, which also stores the one-time backup.
    /// </summary>
    internal void FlushMigration(Player player) {
        if (!CanWrite(player) || !player.m_customData.TryGetValue("torrorex.utilitysorcery.save.progression", out string json)) return;
        if (SorceryDataCodec.Deserialize(json, out _).version < PlayerSorceryData.CurrentVersion)
            Update(player, _ => true);
    }

    internal int Power(Player player, string ability, string modifier = null) =>
        CanWrite(player) ? SorceryProgression.Power(Read(player), ability, modifier) : 0;

    internal int LearnedLevel(Player player, string ability, string modifier = null) {
        // -1 means the data is not writable or the ability or modifier was never learned.
        if (!CanWrite(player)) return -1;
        PlayerSorceryData data = Read(player);
        return modifier != null
            ? data.learnedModifiers.Find(item => item.abilityId == ability && item.id == modifier)?.level ?? -1
            : SorceryProgression.FindAbility(data, ability)?.level ?? -1;
    }

    internal float MaximumConcentration(Player player) =>
        CanWrite(player) ? SorceryProgression.MaxConcentration(Read(player)) : 0;

    internal float ConcentrationRegen(Player player) =>
        CanWrite(player) ? SorceryProgression.BaseConcentrationRegen(Read(player)) : 0;

    internal bool IsAwakened(Player player) =>
        CanWrite(player) && SorceryProgression.HasPermanentMark(Read(player));

    internal bool IsMarkVisible(Player player) =>
        CanWrite(player) && SorceryProgression.IsMarkVisible(Read(player));

    internal bool IsTranceUnlocked(Player player) => CanWrite(player) && Read(player).TranceUnlocked;

    internal event Action<Player> SelectedAbilityChanged;
    internal event Action<Player> Changed;

    /// <summary>
    /// The change callback edits a copy. If it returns false or throws, nothing is stored and the
    /// cache keeps the previous data.
    /// </summary>
    internal bool Update(Player player, Func<PlayerSorceryData, bool> change) {
        if (!CanWrite(player)) return false;
        try {
            PlayerSorceryData data = Snapshot(player);
            string previousSelection = SorceryProgression.Selected(data);
            if (!change(data)) return false;
            Validate(data);
            string value = SorceryDataCodec.Serialize(data);
            // Re-reading the serialized text checks that what will be stored parses back into
            // valid data before it replaces the old save.
            Validate(SorceryDataCodec.Deserialize(value, out _));
            if (player.m_customData.TryGetValue("torrorex.utilitysorcery.save.progression", out string old)) {
                int version = SorceryDataCodec.Deserialize(old, out _).version;
                // Versions 5 and 4 each have their own backup key, and any other older version
                // shares one. A backup is written only when the old text is below the current
                // version and that key is still empty, so the first pre-upgrade text is kept.
                string backup = version == 5 ? "torrorex.utilitysorcery.save.progression_backup_vfive"
                    : version == 4 ? "torrorex.utilitysorcery.save.progression_backup_vfour"
                    : "torrorex.utilitysorcery.save.progression_backup";
                if (version < PlayerSorceryData.CurrentVersion && !player.m_customData.ContainsKey(backup))
                    player.m_customData[backup] = old;
            }
            player.m_customData["torrorex.utilitysorcery.save.progression"] = value;
            cache.Remove(player);
            // The cache is refilled with the data just written, keyed by the new JSON, so the next
            // Read does not parse it again.
            cache.Add(player, new CachedProgression { Json = value, Data = data });
            if (previousSelection != SorceryProgression.Selected(data)) NotifySelectionChanged(player);
            // A listener exception is only logged, so the save still reports success once the text
            // is stored.
            try { Changed?.Invoke(player); }
            catch (Exception error) { logger.LogWarning("Progression notification failed: " + error); }
            return true;
        }
        catch (Exception error) { logger.LogError("Cannot save Utility Sorcery progression: " + error); return false; }
    }

    private void NotifySelectionChanged(Player player) {
        try { SelectedAbilityChanged?.Invoke(player); }
        catch (Exception error) { logger.LogWarning("Selection visual notification failed: " + error); }
    }

    public string SelectedAbility(Player player) => CanWrite(player) ? SorceryProgression.Selected(Read(player)) : null;

    public bool AllowsAirShift(Player player) => CanWrite(player) &&
        SorceryProgression.Parameter(Read(player), "shift", "airShift");

    internal bool ModifierEnabled(Player player, string abilityId, string id) =>
        CanWrite(player) && SorceryProgression.Parameter(Read(player), abilityId, id);

    internal bool AbilityAssigned(Player player, string id) =>
        CanWrite(player) && Read(player).slots.Exists(slot => slot.abilityId == id);

    private sealed class CachedProgression {
        internal string Json;
        internal PlayerSorceryData Data;
    }
}
