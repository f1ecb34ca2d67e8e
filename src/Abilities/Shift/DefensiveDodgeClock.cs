/*
 * Runs a short dodge timer whose remaining time doubles as the invincibility window, and binds the
 * server-side Shift settings for the active and passive defensive modifiers. The clock is started
 * with Begin, counted down by Tick with each frame's elapsed time, and stopped early by Cancel or
 * by an invalid time step. The settings class binds all seven entries under the "Shift" section
 * when it is built, routing the float entries and the unlock-cost entries through two helpers that
 * attach range limits.
 */
using System;
using BepInEx.Configuration;
using ElbeTec.Core;

namespace ElbeTec.Abilities.Shift
{
    /// <summary>
    /// Begin arms the countdown, Tick drains it, and the timer counts as running and invincible
    /// while any time is left, so every read-only property comes from the single remaining field.
    /// </summary>
    internal sealed class DefensiveDodgeClock
    {
        internal const float Duration = 0.35f;
        private float remaining;
        internal bool Running => remaining > 0f;
        internal bool Invincible => Running;
        internal float RemainingImmunity => remaining;

        /// <summary>
        /// Negative extra immunity is raised to zero, so a dodge always lasts at least Duration;
        /// for example Begin(0.15f) gives 0.5 s, two Tick(0.2f) calls leave 0.1 s, and a third
        /// clamps to 0.
        /// </summary>
        internal void Begin(float additionalImmunity = 0f) => remaining = Duration + Math.Max(0f, additionalImmunity);
        internal void Tick(float dt)
        {
            // A NaN, infinite or negative step ends the dodge at once rather than leaving
            // remaining in an undefined or growing state.
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt < 0f) { Cancel(); return; }
            remaining = Math.Max(0f, remaining - dt);
        }
        internal void Cancel() => remaining = 0f;
    }

    internal sealed class DefensiveShiftConfig
    {
        internal ConfigEntry<bool> ActiveDefensiveShiftEnabled { get; }
        internal ConfigEntry<float> ActiveDefensiveShiftDistance { get; }
        internal ConfigEntry<int> ActiveDefensiveShiftUnlockCost { get; }
        internal ConfigEntry<bool> PassiveDefensiveShiftEnabled { get; }
        internal ConfigEntry<float> PassiveDefensiveShiftMinDistance { get; }
        internal ConfigEntry<float> PassiveDefensiveShiftMaxDistance { get; }
        internal ConfigEntry<int> PassiveDefensiveShiftUnlockCost { get; }

        internal DefensiveShiftConfig(ConfigFile config)
        {
            ActiveDefensiveShiftEnabled = ConfigBindings.Server(config, "Shift", nameof(ActiveDefensiveShiftEnabled), true, new ConfigDescription("Enable the learned active defensive modifier."));
            ActiveDefensiveShiftDistance = Float(config, nameof(ActiveDefensiveShiftDistance), 3f, 0.5f, 10f, "Maximum active defensive Shift range in metres. Searches for a safe landing within this range, with +/-1 metre lateral and height tolerance; does not scale with skill.");
            ActiveDefensiveShiftUnlockCost = Cost(config, nameof(ActiveDefensiveShiftUnlockCost));
            PassiveDefensiveShiftEnabled = ConfigBindings.Server(config, "Shift", nameof(PassiveDefensiveShiftEnabled), true, new ConfigDescription("Enable the learned passive defensive modifier."));
            PassiveDefensiveShiftMinDistance = Float(config, nameof(PassiveDefensiveShiftMinDistance), 2f, 0.5f, 10f, "Minimum passive escape distance in metres.");
            PassiveDefensiveShiftMaxDistance = Float(config, nameof(PassiveDefensiveShiftMaxDistance), 3f, 0.5f, 10f, "Maximum passive escape distance, at least the minimum.");
            PassiveDefensiveShiftUnlockCost = Cost(config, nameof(PassiveDefensiveShiftUnlockCost));
        }

        /// <summary>
        /// Binds a server-side float entry in the "Shift" section with an inclusive accepted range,
        /// so the ranges for the distances are 0.5 to 10 metres.
        /// </summary>
        private static ConfigEntry<float> Float(ConfigFile config, string name, float value, float min, float max, string description) =>
            ConfigBindings.Server(config, "Shift", name, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));

        /// <summary>
        /// Every unlock cost shares one description, a default of 5 and an accepted range of 1 to
        /// 100.
        /// </summary>
        private static ConfigEntry<int> Cost(ConfigFile config, string name) =>
            ConfigBindings.Server(config, "Shift", name, 5, new ConfigDescription("Trembling Dust consumed once to learn this modifier.", new AcceptableValueRange<int>(1, 100)));
    }
}
