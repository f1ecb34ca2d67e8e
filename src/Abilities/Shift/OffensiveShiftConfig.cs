/*
 * Binds the five Offensive Shift settings, all in the Shift section, through
 * ConfigBindings.Server. BuffDuration ranges from 0.1 to 30 seconds (default 3), BehindDistance
 * from 0.5 to 4 metres (default 1.5), and UnlockCost from 1 to 100 (default 5).
 */
using BepInEx.Configuration;
using ElbeTec.Core;

namespace ElbeTec.Abilities.Shift
{
    internal sealed class OffensiveShiftConfig
    {
        internal ConfigEntry<bool> Enabled { get; }
        internal ConfigEntry<bool> TargetingEnabled { get; }
        internal ConfigEntry<int> UnlockCost { get; }
        /// <summary>
        /// Added to the projected rear extent of the target's bounds. A target reaching 0.8 m
        /// behind its centre, with the default 1.5, puts the seed point 2.3 m behind the centre.
        /// </summary>
        internal ConfigEntry<float> BehindDistance { get; }
        /// <summary>
        /// Read both when the status effect is registered and again on every grant.
        /// </summary>
        internal ConfigEntry<float> BuffDuration { get; }

        internal OffensiveShiftConfig(ConfigFile file)
        {
            BuffDuration = ConfigBindings.Server(
                file, "Shift", "OffensiveShiftBuffDuration", 3f,
                new ConfigDescription(
                    "Seconds to use one melee attack after a successful rear teleport.",
                    new AcceptableValueRange<float>(0.1f, 30f)));
            Enabled = ConfigBindings.Server(file, "Shift", "OffensiveShiftEnabled", true,
                new ConfigDescription("Enable the learned Offensive Shift modifier."));
            TargetingEnabled = ConfigBindings.Server(file, "Shift", "OffensiveShiftTargetingEnabled", true,
                new ConfigDescription("Use the character directly under the crosshair; otherwise use ordinary Shift."));
            UnlockCost = ConfigBindings.Server(file, "Shift", "OffensiveShiftUnlockCost", 5,
                new ConfigDescription("Trembling Dust consumed once to learn Offensive Shift.",
                    new AcceptableValueRange<int>(1, 100)));
            BehindDistance = ConfigBindings.Server(file, "Shift", "OffensiveShiftBehindDistance", 1.5f,
                new ConfigDescription("Distance behind the rear collider boundary, not the character centre.",
                    new AcceptableValueRange<float>(0.5f, 4f)));
        }
    }
}
