/*
 * Binds every telekinesis setting to the "Telekinesis" section of a BepInEx config file, all
 * marked admin-only. Float settings go through one helper that adds a range and swaps a non-finite
 * value for its default. The Range, ControlSpeed and ControlAcceleration methods add
 * power-dependent values from AbilityBalance to these bases, and ThrowSpeedLimit adds the power
 * itself.
 */
using BepInEx.Configuration;
using System;
namespace ElbeTec.Abilities.Telekinesis;

internal sealed class TelekinesisConfig
{
    /// <summary>
    /// Validate checks Enabled before anything else, so turning it off rejects every capture.
    /// </summary>
    internal readonly ConfigEntry<bool> Enabled, NetworkDebugLogging;
    internal readonly ConfigEntry<float> NetworkTimeout, WeaponMinimumDamage, AmmoDamageMultiplier, MiscBaseDamage, MiscMassDamageScale, MiscMaximumDamage, QuickDamagePerLevel, XPPerSecond, MaximumHoldXPPerSession, MinimumHoldDistance, ScrollDistanceStep, BaseControlForce, MassInfluence, MassReference, MaximumMovementSpeed, MaximumAcceleration, Damping, CargoMassMultiplier, PassengerMassMultiplier, BaseThrowPower, ThrowMassInfluence, ThrowVelocityLimit, BaseDamageMultiplier, DamageMassExponent, MinimumImpactSpeed, MaximumImpactDamage, CharacterDamageMultiplier, StructureDamageMultiplier, ResourceDamageMultiplier, EquipmentDurabilityMultiplier, DurabilityLossMinimumPercent, DurabilityLossMaximumPercent, DurabilityLossPercentPerDamage, StackLossMinimumFraction, StackLossMaximumFraction, StackLossReferenceDamage, XPPerThrow,
        ProjectileLifetime, RepeatImpactInterval;
    /// <summary>
    /// TelekinesisDamagePolicy.PermittedPrefab splits this value on commas and compares each
    /// trimmed entry with a Destructible's prefab name.
    /// </summary>
    internal readonly ConfigEntry<string> AllowedResourcePrefabs;
    internal TelekinesisConfig(ConfigFile file)
    {
        // The key string, not the field name, decides which stored entry is read, and some keys
        // differ in case from their fields (XpPerSecond for XPPerSecond), so renaming a key loses
        // values that players have already set.
        WeaponMinimumDamage = Bind(file, "WeaponMinimumDamage", 40f, 0f, 10000f,
            "Minimum native weapon damage before the Quick Throw bonus; original damage type ratios are retained.");
        AmmoDamageMultiplier = Bind(file, "AmmoDamageMultiplier", 0.55f, 0f, 10f,
            "Native arrow/bolt damage multiplier; no bow or crossbow damage is added.");
        MiscBaseDamage = Bind(file, "MiscBaseDamage", 5f, 0f, 1000f,
            "Base blunt damage for non-offensive items and physical objects.");
        MiscMassDamageScale = Bind(file, "MiscMassDamageScale", 3f, 0f, 100f,
            "Blunt damage added per square root of unit mass.");
        MiscMaximumDamage = Bind(file, "MiscMaximumDamage", 35f, 0f, 10000f,
            "Maximum physical-model base damage before the Quick Throw bonus.");
        QuickDamagePerLevel = Bind(file, "QuickDamagePerLevel", 0.012f, 0f, 1f,
            "Additive damage multiplier per selected Quick Throw power level (0 to 100).");
        // Boolean and string entries are bound directly and get no range check, unlike the floats
        // that go through Bind.
        Enabled = file.Bind("Telekinesis", "Enabled", true,
            new ConfigDescription("Enable Telekinesis captures.", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        // Accepted values run from 3 to 30 seconds, and anything outside that is clamped into the
        // range.
        NetworkTimeout = Bind(file, "NetworkTimeout", 8f, 3f, 30f,
            "Seconds before an unresponsive network session is cancelled.");
        NetworkDebugLogging = file.Bind("Telekinesis", "NetworkDebugLogging", false,
            new ConfigDescription("Log network session transitions (not frame updates).", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        AllowedResourcePrefabs = file.Bind("Telekinesis", "AllowedResourcePrefabs", string.Empty, new ConfigDescription("Optional comma-separated Destructible resource prefabs allowed in addition to ordinary wood/stone drops. Tool tier and ore restrictions still apply.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        // Per-second hold XP and the per-session cap below are the kind of inputs
        // TelekinesisBalance.HoldExperience combines, by taking the smaller of seconds × rate and
        // the cap.
        XPPerSecond = Bind(file, "XpPerSecond", 0.1f, 0f, 10f,
            "Native skill XP per successful second, granted once on release.");
        MaximumHoldXPPerSession = Bind(file, "MaximumHoldXpPerSession", 3f, 0f, 100f, "Maximum holding XP per session.");
        // The description's clamp to the current range matches TelekinesisBalance.HoldDistance,
        // which limits the lower bound to the range.
        MinimumHoldDistance = Bind(file, "MinimumHoldDistance", 2f, 0.5f, 20f, "Minimum target distance; clamped to current range.");
        ScrollDistanceStep = Bind(file, "ScrollDistanceStep", 1f, 0.1f, 10f, "Metres per wheel step.");
        BaseControlForce = Bind(file, "BaseControlForce", 12f, 0.1f, 100f, "Position gain at reference mass (acceleration per metre).");
        MassInfluence = Bind(file, "MassInfluence", 0.65f, 0.1f, 2f, "Exponent reducing response as effective mass increases.");
        MassReference = Bind(file, "MassReference", 20f, 0.1f, 1000f, "Reference mass in kilograms.");
        // This is only the base speed; ControlSpeed adds a bonus that depends on power.
        MaximumMovementSpeed = Bind(file, "MaximumMovementSpeed", 10f, 0.5f, 30f,
            "Level-zero maximum commanded speed in m/s; selected power adds 0.05 m/s per level. External impacts are braked with limited force.");
        // This is only the base acceleration; ControlAcceleration adds a bonus that depends on
        // power.
        MaximumAcceleration = Bind(file, "MaximumAcceleration", 25f, 1f, 100f, "Level-zero maximum control acceleration at reference mass in m/s squared; selected power adds 0.1 per level. Gravity compensation is separate.");
        Damping = Bind(file, "Damping", 7f, 0.1f, 50f, "Linear velocity damping at reference mass. Never damps angular velocity.");
        CargoMassMultiplier = Bind(file, "CargoMassMultiplier", 1f, 0.1f, 10f, "Cargo weight contribution to effective transport mass.");
        PassengerMassMultiplier = Bind(file, "PassengerMassMultiplier", 1f, 0.1f, 10f, "Passenger body and carried inventory mass contribution.");
        BaseThrowPower = Bind(file, "BaseThrowPower", 18f, 0.1f, 100f,
            "Level-zero impulse velocity gain at reference mass in metres per second.");
        ThrowMassInfluence = Bind(file, "ThrowMassInfluence", 0.65f, 0.1f, 2f,
            "Mass response exponent for throwing only.");
        // ThrowSpeedLimit adds the power level to this base, so the resulting limit can go beyond
        // this entry's own maximum of 100.
        ThrowVelocityLimit = Bind(file, "ThrowVelocityLimit", 30f, 1f, 100f, "Maximum resulting speed from the launch impulse.");
        BaseDamageMultiplier = Bind(file, "BaseDamageMultiplier", 0.15f, 0f, 10f,
            "Legacy compatibility setting; unused by the current throw damage and launch expenditure model.");
        DamageMassExponent = Bind(file, "DamageMassExponent", 0.5f, 0f, 1f,
            "Legacy compatibility setting; unused by the current throw damage and launch expenditure model.");
        // The minimum is 0.1, so zero and negative thresholds are never accepted.
        MinimumImpactSpeed = Bind(file, "MinimumImpactSpeed", 2f, 0.1f, 30f, "Minimum normal relative contact speed for damage.");
        MaximumImpactDamage = Bind(file, "MaximumImpactDamage", 250f, 0f, 10000f, "Legacy compatibility setting; unused by the current throw damage and launch expenditure model.");
        CharacterDamageMultiplier = Bind(file, "CharacterDamageMultiplier", 1f, 0f, 10f, "Damage multiplier against characters, including permitted PvP targets.");
        StructureDamageMultiplier = Bind(file, "StructureDamageMultiplier", 0.5f, 0f, 10f, "Damage multiplier against permitted structures.");
        ResourceDamageMultiplier = Bind(file, "ResourceDamageMultiplier", 1f, 0f, 10f, "Damage multiplier against permitted natural targets.");
        EquipmentDurabilityMultiplier = Bind(file, "EquipmentDurabilityMultiplier", 1f, 0f, 10f,
            "Legacy compatibility setting; unused by the current throw damage and launch expenditure model.");
        DurabilityLossMinimumPercent = Bind(file, "DurabilityLossMinimumPercent", 4f, 0f, 100f,
            "Legacy compatibility setting; unused by the current throw damage and launch expenditure model.");
        DurabilityLossMaximumPercent = Bind(file, "DurabilityLossMaximumPercent", 25f, 0f, 100f,
            "Legacy compatibility setting; unused by the current throw damage and launch expenditure model.");
        DurabilityLossPercentPerDamage = Bind(file, "DurabilityLossPercentPerDamage", 0.1f, 0f, 10f,
            "Legacy compatibility setting; unused by the current throw damage and launch expenditure model.");
        StackLossMinimumFraction = Bind(file, "StackLossMinimumFraction", 0.05f, 0f, 1f,
            "Legacy compatibility setting; unused by the current throw damage and launch expenditure model.");
        StackLossMaximumFraction = Bind(file, "StackLossMaximumFraction", 0.5f, 0f, 1f,
            "Legacy compatibility setting; unused by the current throw damage and launch expenditure model.");
        StackLossReferenceDamage = Bind(file, "StackLossReferenceDamage", 60f, 0.1f, 10000f,
            "Legacy compatibility setting; unused by the current throw damage and launch expenditure model.");
        // The description counts misses as launches, so this XP does not depend on any damage
        // being dealt.
        XPPerThrow = Bind(file, "XpPerThrow", 0.5f, 0f, 100f, "Native skill XP per successful launch, including a miss.");
        ProjectileLifetime = Bind(file, "ProjectileLifetime", 10f, 0.5f, 30f,
            "Maximum seconds with additional projectile damage.");
        // RepeatImpactInterval has the same role as the separationInterval that
        // TelekinesisContactLedger.Enter compares against a target's last separation time.
        RepeatImpactInterval = Bind(file, "RepeatImpactInterval", 0.25f, 0.05f, 5f,
            "Minimum separation time before a large projectile may hit the same non-character target again. Characters can be hit only once per throw.");
    }

    /// <summary>
    /// Every float entry gets the same section, a FiniteRange whose fallback is the default value,
    /// and the admin-only flag, so the default always lies inside its own range.
    /// </summary>
    private static ConfigEntry<float> Bind(ConfigFile file, string key, float value, float min,
        float max, string description)
    {
        return file.Bind("Telekinesis", key, value, new ConfigDescription(description,
            new FiniteRange(min, max, value),
            new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    /// <summary>
    /// A non-float or non-finite value becomes the default before normal clamping; for example, NaN
    /// for ScrollDistanceStep becomes 1, while 50 is clamped to 10.
    /// </summary>
    private sealed class FiniteRange : AcceptableValueRange<float>
    {
        private readonly float fallback;
        internal FiniteRange(float min, float max, float fallback) : base(min, max) => this.fallback = fallback;
        public override object Clamp(object value)
        {
            float result = value is float number && TelekinesisBalance.Finite(number) ? number : fallback;
            return base.Clamp(result);
        }
        /// <summary>
        /// IsValid rejects NaN and infinities before the inherited range check runs.
        /// </summary>
        public override bool IsValid(object value)
        {
            return value is float number && TelekinesisBalance.Finite(number) && base.IsValid(number);
        }
    }

    /// <summary>
    /// Only the Range field of the AbilityBalance result is used here; the two methods below call
    /// Calculate with the same arguments and read other fields.
    /// </summary>
    internal float Range(int power)
    {
        return ElbeTec.AbilityBalance.Calculate("telekinesis", null, power, 0f, 18f).Range;
    }
    internal float ControlSpeed(int power)
    {
        return MaximumMovementSpeed.Value + ElbeTec.AbilityBalance.Calculate("telekinesis", null, power, 0f, 18f).ControlSpeedBonus;
    }
    internal float ControlAcceleration(int power)
    {
        return MaximumAcceleration.Value + ElbeTec.AbilityBalance.Calculate("telekinesis", null, power, 0f, 18f).ControlAccelerationBonus;
    }
    /// <summary>
    /// The limit grows by one per power level with no clamp; for example, base 30 at power 50 gives
    /// 80.
    /// </summary>
    internal float ThrowSpeedLimit(int power) => ThrowVelocityLimit.Value + power;
}
