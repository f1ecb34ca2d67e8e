/*
 * Status effect carrying a bonus percentage; its tooltip formats localized text with that bonus
 * and the effect's duration.
 */
using ElbeTec.Localization;

namespace ElbeTec.Abilities.Shift
{
    internal sealed class OffensiveShiftBuff:StatusEffect
    {
        internal float BonusPercent;
        public override string GetTooltipString()
        {
            return SorceryLocalization.Format(
                "$reddequs_modifier_offensive_shift_buff_description",
                BonusPercent,m_ttl);
        }
    }
}
