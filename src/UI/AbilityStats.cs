/*
 * Builds the labelled stat rows that describe an ability and its modifier, and draws a
 * concentration bar in the game HUD. AbilityStatsProvider.Get reads the player's skill level, any
 * live reserve state stored on the player's ZDO, and ability power, then hands them to Calculate.
 * Calculate gets derived numbers from AbilityBalance and emits rows with units, dropping values
 * that are not finite and negative values that are not percent bonuses. AbilityStats is a
 * read-only snapshot, and SameAs compares two snapshots row by row. ConcentrationHud clones the
 * eitr bar whenever the HUD or the local player changes, and on every LateUpdate it fills the
 * clone from the concentration pool, overlays the reserved part and fades it after a second
 * without change.
 */
using System.Collections.Generic;
using ElbeTec.Abilities;
using ElbeTec.Abilities.Shift;
using ElbeTec.Abilities.Telekinesis;
using ElbeTec.Core;
using ElbeTec.Skills;
using UnityEngine;

namespace ElbeTec.UI
{
    /// <summary>
    /// One display row. Label and State are localization tokens, and State stays null unless the
    /// row reports a reserve status. Value is the raw number, which is formatted according to Unit.
    /// </summary>
    internal readonly struct AbilityStat
    {
        internal readonly string Label;
        internal readonly string State;
        internal readonly float Value;
        internal readonly AbilityStatUnit Unit;

        internal AbilityStat(string label, float value, AbilityStatUnit unit, string state = null)
        {
            Label = label;
            Value = value;
            Unit = unit;
            State = state;
        }
    }

    internal sealed class AbilityStats
    {
        /// <summary>
        /// Shared result for invalid or unsupported input: a null skill level and a zero-length row
        /// array, so Rows is never null for it.
        /// </summary>
        internal static readonly AbilityStats Empty = new AbilityStats(null, System.Array.Empty<AbilityStat>());
        internal readonly float? SkillLevel;
        internal readonly IReadOnlyList<AbilityStat> Rows;

        internal AbilityStats(float? skillLevel, IReadOnlyList<AbilityStat> rows)
        {
            SkillLevel = skillLevel;
            Rows = rows;
        }

        /// <summary>
        /// Compares snapshots exactly: skill level, row count, then every field of each row in
        /// order. Floats use ==, so 1.0 and 1.0000001 count as different. A null argument returns
        /// false.
        /// </summary>
        internal bool SameAs(AbilityStats other)
        {
            if (other == null || SkillLevel != other.SkillLevel || Rows.Count != other.Rows.Count) return false;
            for (int index = 0; index < Rows.Count; index++)
            {
                AbilityStat a = Rows[index], b = other.Rows[index];
                if (a.Label != b.Label || a.Value != b.Value || a.Unit != b.Unit || a.State != b.State) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Holds the skill service and one config per ability or modifier. Calculate adds no rows for a
    /// modifier whose config is null.
    /// </summary>
    internal sealed class AbilityStatsProvider
    {
        private readonly SkillService skills;
        private readonly Core.ModConfig shift;
        private readonly DefensiveShiftConfig defense;
        private readonly OffensiveShiftConfig offense;
        private readonly TelekinesisConfig telekinesis;
        private readonly QuickThrowConfig quick;
        private readonly ImpulseConfig impulse;
        private readonly RecallConfig recall;
        private readonly SuspensionConfig suspension;

        internal AbilityStatsProvider(SkillService skills, Core.ModConfig shift, DefensiveShiftConfig defense,
                                      OffensiveShiftConfig offense, TelekinesisConfig telekinesis,
                                      QuickThrowConfig quick, ImpulseConfig impulse, RecallConfig recall,
                                      SuspensionConfig suspension)
        {
            this.skills = skills;
            this.shift = shift;
            this.defense = defense;
            this.offense = offense;
            this.telekinesis = telekinesis;
            this.quick = quick;
            this.impulse = impulse;
            this.recall = recall;
            this.suspension = suspension;
        }

        /// <summary>
        /// Returns Empty if the player object is gone, there is no skill service, the player has no
        /// skills, or the ability name maps to SkillType.None. Reserve data is read only when the
        /// player's network view is valid.
        /// </summary>
        internal AbilityStats Get(Player player, string ability, string modifier, int? previewPower = null)
        {
            if (!player || skills == null || player.GetSkills() == null || skills.GetSkillType(ability) == global::Skills.SkillType.None) return AbilityStats.Empty;
            string reserveState = null;
            float? reserved = null;
            ZNetView view = player.GetComponent<ZNetView>();
            if (view && view.IsValid())
            {
                ZDO zdo = view.GetZDO();
                if (ability == "shift" && modifier == "passiveDefensiveShift" && Abilities.Shift.DefensiveShiftService.Current != null)
                {
                    // Maps the passive indicator onto ReserveState's codes. Stored value 1 becomes
                    // 2 (active), 3 becomes 1 (unavailable), and anything else, including the
                    // default 0, shows as inactive.
                    int state = zdo.GetInt("torrorex.utilitysorcery.zdo.defensive_shift.passive_indicator", 0);
                    reserveState = ReserveState(state == 1 ? 2 : state == 3 ? 1 : 0);
                }
                else if (ability == "telekinesis" && modifier == "recall" && RecallService.Current != null)
                {
                    // The recall indicator already uses ReserveState's codes, so it is passed
                    // through unchanged.
                    reserveState = ReserveState(zdo.GetInt("torrorex.utilitysorcery.zdo.recall.indicator", 0));
                }
                else if (ability == "telekinesis" && modifier == "suspension" && SuspensionService.Current)
                {
                    // Suspension reports a concentration amount rather than a state. It becomes
                    // the extra "active reserve" row.
                    reserved = SuspensionService.Current.ReservedConcentration(player);
                }
            }
            // A previewPower overrides only the power of the requested ability and modifier. The
            // base shift and telekinesis powers always come from the player.
            return Calculate(ability, modifier, skills.GetLevel(player, ability), reserveState, reserved,
                             previewPower ?? AbilityBalanceRuntime.Power(player, ability, modifier),
                             AbilityBalanceRuntime.Power(player, "shift", null),
                             AbilityBalanceRuntime.Power(player, "telekinesis", null));
        }

        /// <summary>
        /// Level must be finite and within 0–100, otherwise the result is Empty. Apart from the
        /// configs, the output depends only on the arguments, so callers can pass hypothetical
        /// levels.
        /// </summary>
        internal AbilityStats Calculate(string ability, string modifier, float level, string reserveState = null,
                                        float? reserved = null, int power = 0, int shiftPower = 0,
                                        int telekinesisPower = 0)
        {
            if (!TelekinesisBalance.Finite(level) || level < 0 || level > 100) return AbilityStats.Empty;
            var rows = new List<AbilityStat>();
            if (!AbilityBalance.Supports(ability, modifier) ||
                ability == "shift" && shift == null || ability == "telekinesis" && telekinesis == null) return AbilityStats.Empty;
            // Offensive shift combines the base shift power with the modifier power. Every other
            // case uses the configured base throw power, or 18 when there is no telekinesis
            // config.
            AbilityValues values = modifier == "offensiveShift"
                ? AbilityBalance.Offensive(shiftPower, power, level)
                : AbilityBalance.Calculate(ability, modifier, power, level, telekinesis?.BaseThrowPower.Value ?? 18f);
            // Example: a skill multiplier of 0.8 gives 100 × (1 − 0.8) = 20 percent. A multiplier
            // above 1 gives a negative value, which Add keeps because the unit is PercentBonus.
            Add("$reddequs_ui_stats_discount", 100.0f * (1 - AbilityBalance.SkillMultiplier(level)), AbilityStatUnit.PercentBonus);
            // The base cost, drain and reserve rows are added only when AbilityBalance gives a
            // positive value, so each ability shows just the base figures that apply to it.
            if (values.BaseCost > 0) Add("$reddequs_ui_stats_base_cost", values.BaseCost, AbilityStatUnit.Concentration);
            if (values.BaseDrain > 0) Add("$reddequs_ui_stats_base_drain", values.BaseDrain, AbilityStatUnit.ConcentrationPerSecond);
            if (values.BaseReserve > 0) Add("$reddequs_ui_stats_base_reserve", values.BaseReserve, AbilityStatUnit.Concentration);

            if (ability == "shift")
            {
                if (modifier == null && shift != null)
                {
                    Add("$reddequs_ui_stats_cost", values.Cost, AbilityStatUnit.Concentration);
                    Add("$reddequs_ui_stats_range", values.Range, AbilityStatUnit.Metres);
                    // The cooldown comes straight from config rather than from AbilityBalance, and
                    // a zero cooldown is not shown.
                    if (shift.ShiftCooldown.Value > 0) Add("$reddequs_ui_stats_cooldown", shift.ShiftCooldown.Value, AbilityStatUnit.Seconds);
                }
                else if (modifier == "airShift") Add("$reddequs_ui_stats_vertical_shift_height", values.VerticalHeight, AbilityStatUnit.Metres);
                else if (modifier == "activeDefensiveShift" && defense != null)
                {
                    Add("$reddequs_ui_stats_cost", values.Cost, AbilityStatUnit.Concentration);
                    Add("$reddequs_ui_stats_additional_invulnerability", values.AdditionalInvulnerability, AbilityStatUnit.Seconds);
                }
                else if (modifier == "passiveDefensiveShift" && defense != null)
                {
                    // The reserve state token is attached to this row so it can be shown beside
                    // the amount.
                    Add("$reddequs_ui_stats_reserve", values.Reserve, AbilityStatUnit.Concentration, reserveState);
                    Add("$reddequs_ui_stats_cooldown", values.Cooldown, AbilityStatUnit.Seconds);
                }
                else if (modifier == "offensiveShift" && offense != null)
                {
                    Add("$reddequs_ui_stats_cost", values.Cost, AbilityStatUnit.Concentration);
                    Add("$reddequs_ui_stats_range", values.Range, AbilityStatUnit.Metres);
                    Add("$reddequs_ui_stats_damage_bonus", values.DamageBonusPercent, AbilityStatUnit.PercentBonus);
                }
            }
            else if (ability == "telekinesis")
            {
                if (modifier == null && telekinesis != null)
                {
                    Add("$reddequs_ui_stats_drain", values.Drain, AbilityStatUnit.ConcentrationPerSecond);
                    Add("$reddequs_ui_stats_capture_hold_range", values.Range, AbilityStatUnit.Metres);
                    Add("$reddequs_ui_stats_throw_cost", values.Cost, AbilityStatUnit.Concentration);
                    Add("$reddequs_ui_stats_throw_power", values.ThrowPower, AbilityStatUnit.MetresPerSecond);
                    // Speed limit, control speed and acceleration are read from the telekinesis
                    // config at the current power, not from AbilityValues.
                    Add("$reddequs_ui_stats_speed_limit", telekinesis.ThrowSpeedLimit(power), AbilityStatUnit.MetresPerSecond);
                    Add("$reddequs_ui_stats_control_speed", telekinesis.ControlSpeed(power), AbilityStatUnit.MetresPerSecond);
                    Add("$reddequs_ui_stats_control_acceleration", telekinesis.ControlAcceleration(power), AbilityStatUnit.MetresPerSecondSquared);
                }
                else if (modifier == "quickThrow" && quick != null)
                {
                    Add("$reddequs_ui_stats_cost", values.Cost, AbilityStatUnit.Concentration);
                    // Quick throw shows the same ThrowSpeed value as both throw power and speed
                    // limit.
                    Add("$reddequs_ui_stats_throw_power", values.ThrowSpeed, AbilityStatUnit.MetresPerSecond);
                    Add("$reddequs_ui_stats_speed_limit", values.ThrowSpeed, AbilityStatUnit.MetresPerSecond);
                }
                else if (modifier == "impulse" && impulse != null)
                {
                    Add("$reddequs_ui_stats_cost", values.Cost, AbilityStatUnit.Concentration);
                    Add("$reddequs_ui_stats_speed_bonus", values.VelocityBonusPercent, AbilityStatUnit.PercentBonus);
                    Add("$reddequs_ui_stats_direct_damage_bonus", values.DamageBonusPercent, AbilityStatUnit.PercentBonus);
                }
                else if (modifier == "recall" && recall != null)
                {
                    Add("$reddequs_ui_stats_reserve", values.Reserve, AbilityStatUnit.Concentration, reserveState);
                    Add("$reddequs_ui_stats_return_speed", values.ReturnSpeed, AbilityStatUnit.MetresPerSecond);
                }
                else if (modifier == "suspension" && suspension != null)
                {
                    Add("$reddequs_ui_stats_reserve_per_object", values.Reserve, AbilityStatUnit.Concentration);
                    Add("$reddequs_ui_stats_max_suspended", values.MaxSuspendedObjects, AbilityStatUnit.Count);
                    // This row is present only when Get managed to read a reserved amount, which
                    // needs a suspension service and a valid view.
                    if (reserved.HasValue) Add("$reddequs_ui_stats_active_reserve", reserved.Value, AbilityStatUnit.Concentration);
                    // Range uses the base telekinesis power, not the suspension modifier power.
                    if (telekinesis != null) Add("$reddequs_ui_stats_range", telekinesis.Range(telekinesisPower), AbilityStatUnit.Metres);
                }
            }
            // If every row was filtered out or skipped, for example because a modifier's config is
            // null, the result is Empty instead of a snapshot with no rows.
            return rows.Count == 0 ? AbilityStats.Empty : new AbilityStats(level, rows.ToArray());

            // Drops non-finite values in every case, and negative values unless the unit is
            // PercentBonus. For example, a Range of −1 is dropped, while a discount of −10 is
            // kept.
            void Add(string label, float value, AbilityStatUnit unit, string state = null)
            {
                if (TelekinesisBalance.Finite(value) && (value >= 0 || unit == AbilityStatUnit.PercentBonus))
                    rows.Add(new AbilityStat(label, value, unit, state));
            }
        }

        private static bool Valid(float value) => TelekinesisBalance.Finite(value) && value >= 0;
        /// <summary>
        /// State codes: 2 means active, 1 means unavailable, and any other value means inactive.
        /// </summary>
        internal static string ReserveState(int state) => state == 2 ? "$reddequs_ui_stats_reserve_active" :
            state == 1 ? "$reddequs_ui_stats_reserve_unavailable" : "$reddequs_ui_stats_reserve_inactive";
    }
    /// <summary>
    /// Draws a concentration bar below the stamina bar for the local player, cloned from the HUD's
    /// eitr bar.
    /// </summary>
    internal sealed class ConcentrationHud : MonoBehaviour
    {
        /// <summary>
        /// Accessor for Hud's private border buffer. It is added to the bar width each frame so the
        /// clone's frame is padded the same way.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Hud, float> BorderBuffer = HarmonyLib.AccessTools.FieldRefAccess<Hud, float>("m_staminaBarBorderBuffer");
        private RectTransform root;
        private RectTransform template;
        private RectTransform content;
        private RectTransform reserve;
        private GuiBar[] bars;
        private Player owner;
        private CanvasGroup visibility;
        private long lastNumber = -1;
        private System.Action<string> setNumber;
        private float idleTime, lastReserved = -1, lastAvailable = -1;

        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            // A pool is used only when the world is ready, the player is locally owned and the
            // player is alive. In every other case the bar is hidden.
            var pool = PlayerAuthority.IsWorldReady && PlayerAuthority.IsLocalOwner(player) &&
                !player.IsDead() ? Concentration.ConcentrationService.Current?.Get(player) : null;
            Hud hud = Hud.instance;
            if (pool == null || hud == null || hud.m_rootObject == null ||
                hud.m_staminaBar2Root == null || hud.m_eitrBarRoot == null)
            {
                if (root) root.gameObject.SetActive(false);
                // Clearing owner forces Create on the next frame that has a valid pool.
                owner = null;
                return;
            }

            // Rebuilds when the clone was destroyed, the player changed, the HUD's eitr root was
            // replaced, or the stamina bar moved to another parent.
            if (!root || owner != player || template != hud.m_eitrBarRoot ||
                root.parent != hud.m_staminaBar2Root.parent)
            {
                // If Create fails, owner stays unchanged, so a mismatch usually persists and
                // Create is retried on a later frame.
                if (!Create(hud)) { if (root) root.gameObject.SetActive(false); return; }
                owner = player;
            }
            root.gameObject.SetActive(hud.IsVisible() && !Hud.IsUserHidden() && !SorceryUI.GameplayBlocked);
            // activeInHierarchy also becomes false when a parent is hidden, so layout work is
            // skipped in that case too.
            if (!root.gameObject.activeInHierarchy) return;

            // The bar is 32 UI units per 25 concentration. For example, a maximum of 100 gives a
            // width of 128.
            float width = pool.Maximum / 25.0f * 32.0f;
            root.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width + BorderBuffer(hud));
            RectTransform source = hud.m_staminaBar2Root;
            root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, source.rect.height);
            root.anchorMin = source.anchorMin; root.anchorMax = source.anchorMax;
            root.pivot = source.pivot; root.localScale = source.localScale;
            root.localRotation = source.localRotation; root.anchoredPosition = source.anchoredPosition;
            RectTransform ownBar = (RectTransform)hud.m_staminaBar2Fast.transform.parent;
            float gapToEitr = Mathf.Abs(((RectTransform)hud.m_eitrBarFast.transform.parent).anchoredPosition.y - ownBar.anchoredPosition.y);
            // Shifts the bar content down by the vertical distance between the eitr and stamina
            // bars, so it sits one bar step below the stamina bar.
            content.anchoredPosition = ownBar.anchoredPosition + Vector2.down * gapToEitr;

            foreach (var bar in bars)
            {
                bar.SetWidth(width);
                // Fill fraction. A maximum of zero shows an empty bar instead of dividing by zero.
                bar.SetValue(pool.Maximum > 0 ? pool.Current / pool.Maximum : 0);
            }

            RectTransform bg = bars[0].m_bar;
            // Reserved share of the width. For example, 25 reserved out of 100 on a 128-wide bar
            // gives 32 units.
            reserve.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                pool.Maximum > 0 ? width * pool.Reserved / pool.Maximum : 0);
            // The overlay's pivot is on its right edge, set in Create. Placing that pivot at the
            // bar's right end makes the reserved part grow leftward from the full end.
            reserve.localPosition = bg.localPosition + Vector3.right * (width * (1 - bg.pivot.x));
            long number = DisplayedNumber(pool.Current);
            // The text is rewritten only when the floored number changes.
            if (number != lastNumber) { lastNumber = number; setNumber(number.ToString()); }

            // The pool counts as active while it is below its available maximum or while the
            // reserve or available maximum changed since the last frame.
            bool changed = pool.Current < pool.AvailableMaximum ||
                           pool.Reserved != lastReserved ||
                           pool.AvailableMaximum != lastAvailable;
            idleTime = changed ? 0 : idleTime + Time.deltaTime;
            lastReserved = pool.Reserved;
            lastAvailable = pool.AvailableMaximum;
            // After one second idle, the alpha falls toward 0 at 5 per second. Unscaled time keeps
            // the fade moving when game time is scaled.
            visibility.alpha = Mathf.MoveTowards(visibility.alpha, idleTime < 1 ? 1 : 0,
                Time.unscaledDeltaTime * 5);
        }

        /// <summary>
        /// FloorToInt cannot represent values at or above int.MaxValue, so those are floored as
        /// doubles instead. For example, 12.9 shows 12, and 3e9 shows 3000000000.
        /// </summary>
        internal static long DisplayedNumber(float current) =>
            current >= int.MaxValue ? (long)System.Math.Floor(current) : Mathf.FloorToInt(current);

        private bool Create(Hud hud)
        {
            // Any earlier clone is destroyed first, so at most one copy exists per component.
            if (root) Destroy(root.gameObject);
            template = hud.m_eitrBarRoot;
            root = Instantiate(template, hud.m_staminaBar2Root.parent, false);
            root.name = "UtilitySorceryConcentration";
            root.gameObject.SetActive(true);
            // Disables every Animator copied from the template, matching it by its full type name.
            foreach (Behaviour behaviour in root.GetComponentsInChildren<Behaviour>(true))
                if (behaviour.GetType().FullName == "UnityEngine.Animator") behaviour.enabled = false;
            foreach (CanvasGroup group in root.GetComponentsInChildren<CanvasGroup>(true))
            {
                group.alpha = 1; group.interactable = false; group.blocksRaycasts = false;
            }
            bars = root.GetComponentsInChildren<GuiBar>(true);
            content = (RectTransform)bars[0].transform.parent;
            content.gameObject.SetActive(true);
            UnityEngine.UI.Graphic label = null;
            foreach (var graphic in root.GetComponentsInChildren<UnityEngine.UI.Graphic>(true))
            {
                graphic.raycastTarget = false;
                if (graphic is UnityEngine.UI.Text || graphic.GetType().FullName == "TMPro.TextMeshProUGUI")
                    label = graphic;
            }
            // Without a text graphic the number cannot be shown, so the clone stays hidden and the
            // method reports failure.
            if (!label) { root.gameObject.SetActive(false); return false; }
            foreach (var bar in bars)
                bar.SetColor(bar.m_smoothDrain ? new Color(.12f, .43f, .49f) : new Color(.20f, .78f, .86f));
            RectTransform background = bars[0].m_bar;
            // The reserve overlay is a copy of the first bar's background. Its GuiBar components
            // are disabled so only this class sizes it, and moving it to the last sibling draws it
            // on top.
            reserve = Instantiate(background, background.parent, false);
            reserve.name = "ReservedConcentration"; reserve.pivot = new Vector2(1, background.pivot.y);
            foreach (GuiBar bar in reserve.GetComponentsInChildren<GuiBar>(true)) bar.enabled = false;
            foreach (var graphic in reserve.GetComponentsInChildren<UnityEngine.UI.Graphic>(true))
            { graphic.color = new Color(.27f, .39f, .42f); graphic.raycastTarget = false; }
            reserve.SetAsLastSibling();
            label.gameObject.SetActive(true); label.enabled = true; label.raycastTarget = false;
            System.Type type = label.GetType();
            // Binds the text property setter through reflection, so the same call works for Unity
            // Text and TextMeshPro labels.
            setNumber = (System.Action<string>)System.Delegate.CreateDelegate(typeof(System.Action<string>), label,
                type.GetProperty("text").GetSetMethod());
            // The CanvasGroup drives the idle fade and never takes input.
            visibility = root.GetComponent<CanvasGroup>() ?? root.gameObject.AddComponent<CanvasGroup>();
            visibility.interactable = visibility.blocksRaycasts = false; visibility.alpha = 1;
            // Resets the tracking fields so the first frame after a rebuild redraws the number and
            // restarts the fade timer.
            idleTime = 0; lastReserved = lastAvailable = -1; lastNumber = -1;
            return true;
        }

        /// <summary>
        /// Removes the cloned bar together with this component.
        /// </summary>
        private void OnDestroy()
        { if (root) Destroy(root.gameObject); }
    }
}
