/*
 * Turns ability stat rows into localized display text: Number formats the value in a given
 * culture, UnitToken picks the localization token for the row's unit, and Value joins them, adding
 * a translated state when the row has one.
 */
using System;
using System.Globalization;
using ElbeTec.Abilities.Shift;
using ElbeTec.Abilities.Telekinesis;
using ElbeTec.Localization;
using ElbeTec.Skills;
using UnityEngine;

namespace ElbeTec.UI
{
    internal static class AbilityStatsFormatting
    {
        /// <summary>
        /// NaN and infinity throw. Non-zero magnitudes below 0.01 use two significant digits
        /// (0.0012345 gives "0.0012"); all other values get at most two decimals (1.256 gives
        /// "1.26", 3 gives "3"). With signed set, only positive values get "+"; negatives keep
        /// their minus and zero stays bare.
        /// </summary>
        internal static string Number(float value, CultureInfo culture, bool signed = false)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) throw new ArgumentOutOfRangeException(nameof(value));
            var format = Math.Abs(value) > 0 && Math.Abs(value) < 0.01f ? "G2" : "0.##";
            var result = value.ToString(format, culture);
            return signed && value > 0 ? "+" + result : result;
        }

        internal static string Value(AbilityStat row)
        {
            // Only percent bonuses are signed; separators follow the current culture.
            var number = Number(row.Value, CultureInfo.CurrentCulture, row.Unit == AbilityStatUnit.PercentBonus);
            var value = SorceryLocalization.Format(UnitToken(row.Unit), number);
            // With a null State only the unit text is returned; otherwise it is wrapped in the
            // state template together with the translated state.
            return row.State == null ? value
                : SorceryLocalization.Format("$reddequs_ui_stats_value_state", value, SorceryLocalization.Translate(row.State));
        }

        internal static string UnitToken(AbilityStatUnit unit)
        {
            switch (unit)
            {
                case AbilityStatUnit.Concentration: return "$reddequs_ui_stats_unit_concentration";
                case AbilityStatUnit.ConcentrationPerSecond: return "$reddequs_ui_stats_unit_concentration_per_second";
                case AbilityStatUnit.Count: return "$reddequs_ui_stats_unit_count";
                case AbilityStatUnit.Metres: return "$reddequs_ui_stats_unit_metres";
                case AbilityStatUnit.Seconds: return "$reddequs_ui_stats_unit_seconds";
                case AbilityStatUnit.MetresPerSecond: return "$reddequs_ui_stats_unit_speed";
                case AbilityStatUnit.MetresPerSecondSquared: return "$reddequs_ui_stats_unit_acceleration";
                case AbilityStatUnit.PercentBonus: return "$reddequs_ui_stats_unit_percent";
                // An unmapped unit throws instead of showing an unlabelled number.
                default: throw new ArgumentOutOfRangeException(nameof(unit));
            }
        }
    }
}
