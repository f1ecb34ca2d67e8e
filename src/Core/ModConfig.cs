/*
 * Binds every setting the plugin reads to the BepInEx config file and exposes each entry as a
 * read-only property. All entries are created in the constructor, so they exist before
 * ConfigReloadService takes its snapshot. The section and key given here are the names
 * ConfigReloadValidation.Timing matches on. The ranges from AcceptableValueRange are what Valid
 * checks at startup and on each reload.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ElbeTec.Core;

/// <summary>
/// Central BepInEx configuration but not player progress.
/// </summary>
public sealed class ModConfig
{
    /// <summary>
    /// Binds a [Shift] float through ConfigBindings.Server with an inclusive range. For example,
    /// Cooldown defaults to 0 and accepts 0 to 600, so a file value of 700 makes a reload reject
    /// the whole file.
    /// </summary>
    static ConfigEntry<float> Balance(ConfigFile config, string key,
        float value, float min, float max, string description) =>
        ConfigBindings.Server(config, "Shift", key, value,
            new ConfigDescription(description,
                new AcceptableValueRange<float>(min, max)));

    public ModConfig(ConfigFile config)
    {
        // The Progression section is not listed in Timing, so this entry applies immediately.
        DebugMode = config.Bind("Progression", "DebugMode", false,
            new ConfigDescription("Allow seated trance access for everyone and progression tools for administrators. Does not grant progress automatically.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        // Vfx and Audio entries take effect on the next action under Timing.
        ShiftVfxEnabled = config.Bind("Vfx", "ShiftVfxEnabled", true,
            "Show Shift particles locally. Other clients retain their own preference.");
        // A reload with a count outside 4 to 80 is rejected by Parse.
        ShiftVfxParticleCount = config.Bind("Vfx", "ShiftVfxParticleCount", 24,
            new ConfigDescription("Particles per departure/arrival burst.", new AcceptableValueRange<int>(4, 80)));
        ShiftVfxScale = config.Bind("Vfx", "ShiftVfxScale", 1f,
            new ConfigDescription("Particle size and burst radius multiplier.", new AcceptableValueRange<float>(0.25f, 3f)));
        ShiftVfxLifetimeMultiplier = config.Bind("Vfx", "ShiftVfxLifetimeMultiplier", 1f,
            new ConfigDescription("Particle lifetime multiplier.", new AcceptableValueRange<float>(0.25f, 3f)));
        ShiftVfxStartSpeedMultiplier = config.Bind("Vfx", "ShiftVfxStartSpeedMultiplier", 1f,
            new ConfigDescription("Particle start speed multiplier.", new AcceptableValueRange<float>(0.25f, 3f)));
        ShiftSoundEnabled = config.Bind("Audio", "ShiftSoundEnabled", true,
            "Play Shift events locally. Other clients retain their own sound preference.");
        ShiftSoundVolume = config.Bind("Audio", "ShiftSoundVolume", 0.7f,
            new ConfigDescription("Shift sound volume.", new AcceptableValueRange<float>(0f, 1f)));
        ShiftSoundPitch = config.Bind("Audio", "ShiftSoundPitch", 1f,
            new ConfigDescription("Shift sound pitch.", new AcceptableValueRange<float>(0.25f, 3f)));
        ShiftSoundMinDistance = config.Bind("Audio", "ShiftSoundMinDistance", 2f,
            new ConfigDescription("Full-volume distance in metres.", new AcceptableValueRange<float>(0.1f, 100f)));
        // This range only bounds each distance on its own; Parse checks an ordering only for the
        // RunicBear distance pair.
        ShiftSoundMaxDistance = config.Bind("Audio", "ShiftSoundMaxDistance", 25f,
            new ConfigDescription("Linear falloff limit in metres; clamped to at least min distance.", new AcceptableValueRange<float>(0.1f, 100f)));
        // These four are stored as Shift.Cooldown, Shift.SkillGain, Shift.ProbeDepth and
        // Shift.MaxSlope, and take effect on the next action.
        ShiftCooldown = Balance(config, "Cooldown", 0f, 0f, 600f, "Cooldown in seconds after success.");
        ShiftSkillGain = Balance(config, "SkillGain", 1f, 0f, 100f, "Temporary native skill gain per successful Shift.");
        ShiftProbeDepth = Balance(config, "ProbeDepth", 4f, 0.1f, 10f, "Maximum downward surface search in metres.");
        ShiftMaxSlope = Balance(config, "MaxSlope", 45f, 0f, 60f, "Maximum support slope in degrees; conservative standing limit.");
        // Stored as Debug.EnableLogging, which is not AbilityCount, so it applies immediately.
        EnableDebugLogging = config.Bind("Debug", "EnableLogging", false,
            "Log cast/target failures and successful cast ownership/resource/XP counters at Debug level; enable BepInEx Debug logging to see them.");
        // On reload, the shortcut text is converted through TomlTypeConverter to KeyboardShortcut.
        UseAbility = config.Bind("Input", "UseAbility",
            new KeyboardShortcut(KeyCode.G), "Use the selected Utility Sorcery ability.");
        SwitchAbility = config.Bind("Input", "SwitchAbility",
            new KeyboardShortcut(KeyCode.H), "Select the next Utility Sorcery ability.");
        // This is the only entry timed as Restart, so a changed value keeps its active value until
        // the game restarts.
        DebugAbilityCount = config.Bind("Debug", "AbilityCount", 0,
            new ConfigDescription("Test-only abilities: 0 = none, 1 = successful no-op, 2 = add rejected no-op. Restart required.",
                new AcceptableValueRange<int>(0, 2)));
        EnableDebugCommands = config.Bind("Debug", "EnableCommands", false,
            "Enable the rus_debug console command. Debug-only; applies immediately.");
    }

    /// <summary>
    /// Each property is assigned once in the constructor, while the entries' values still change on
    /// reload or sync.
    /// </summary>
    public ConfigEntry<bool> DebugMode { get; }
    public ConfigEntry<KeyboardShortcut> UseAbility { get; }
    public ConfigEntry<KeyboardShortcut> SwitchAbility { get; }
    public ConfigEntry<int> DebugAbilityCount { get; }
    public ConfigEntry<bool> EnableDebugCommands { get; }
    public ConfigEntry<bool> ShiftVfxEnabled { get; }
    public ConfigEntry<int> ShiftVfxParticleCount { get; }
    public ConfigEntry<float> ShiftVfxScale { get; }
    public ConfigEntry<float> ShiftVfxLifetimeMultiplier { get; }
    public ConfigEntry<float> ShiftVfxStartSpeedMultiplier { get; }
    public ConfigEntry<bool> ShiftSoundEnabled { get; }
    public ConfigEntry<float> ShiftSoundVolume { get; }
    public ConfigEntry<float> ShiftSoundPitch { get; }
    public ConfigEntry<float> ShiftSoundMinDistance { get; }
    public ConfigEntry<float> ShiftSoundMaxDistance { get; }
    public ConfigEntry<float> ShiftCooldown { get; }
    public ConfigEntry<float> ShiftSkillGain { get; }
    public ConfigEntry<float> ShiftProbeDepth { get; }
    public ConfigEntry<float> ShiftMaxSlope { get; }
    public ConfigEntry<bool> EnableDebugLogging { get; }
}
