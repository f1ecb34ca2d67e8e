/*
 * Names each localization token once as a constant, sorted by area into public static nested
 * classes; every value here starts with $reddequs_, is written in lower case with underscores, and
 * no two values are the same.
 */
namespace ElbeTec.Localization;

/// <summary>
/// Tokens that must have an English entry. Refresh checks every public const string beginning
/// with "$" in the public nested groups.
/// </summary>
internal static class SorceryLocalizationKeys
{
 /// <summary>
 /// Help tokens, one per command, plus a success and a failure text for reloading the config.
 /// </summary>
 public static class Commands
 {
  public const string ConfigReloadHelp="$reddequs_command_config_reload_help";
  public const string ConfigReloadSuccess="$reddequs_command_config_reload_success";
  public const string ConfigReloadFailure="$reddequs_command_config_reload_failure";
  public const string DebugSkillHelp="$reddequs_command_debug_skill_help";
  public const string DebugDreamHelp="$reddequs_command_debug_dream_help";
  public const string RunicDeerHelp="$reddequs_command_runic_deer_help";
  public const string RunicBearHelp="$reddequs_command_runic_bear_help";
 }
 /// <summary>
 /// A name and a description token for each of the two skills; the Skills and Abilities groups both
 /// have a ShiftName and a ShiftDescription, but their tokens differ in the skill or ability
 /// segment, so the same-named constants in the two groups cannot stand in for each other.
 /// </summary>
 public static class Skills
 {
  public const string ShiftName="$reddequs_skill_shift_name";
  public const string ShiftDescription="$reddequs_skill_shift_description";
  public const string TelekinesisName="$reddequs_skill_telekinesis_name";
  public const string TelekinesisDescription="$reddequs_skill_telekinesis_description";
 }
 /// <summary>
 /// The Shift ability and its modifiers, each as a name and description pair; the modifier tokens
 /// use modifier instead of ability, and the offensive modifier has a third token for its buff.
 /// </summary>
 public static class Abilities
 {
  public const string ShiftName="$reddequs_ability_shift_name";
  public const string ShiftDescription="$reddequs_ability_shift_description";
  public const string AirShiftName="$reddequs_modifier_air_shift_name";
  public const string AirShiftDescription="$reddequs_modifier_air_shift_description";
  public const string ActiveDefensiveShiftName="$reddequs_modifier_active_defensive_shift_name";
  public const string ActiveDefensiveShiftDescription="$reddequs_modifier_active_defensive_shift_description";
  public const string PassiveDefensiveShiftName="$reddequs_modifier_passive_defensive_shift_name";
  public const string PassiveDefensiveShiftDescription="$reddequs_modifier_passive_defensive_shift_description";
  public const string OffensiveShiftName="$reddequs_modifier_offensive_shift_name";
  public const string OffensiveShiftDescription="$reddequs_modifier_offensive_shift_description";
  public const string OffensiveShiftBuffDescription="$reddequs_modifier_offensive_shift_buff_description";
 }
 /// <summary>
 /// Name and description pairs for items, except the last constant, which has only a name.
 /// </summary>
 public static class Items
 {
  public const string RunicAntlerName="$reddequs_item_runic_antler_name";
  public const string RunicAntlerDescription="$reddequs_item_runic_antler_description";
  public const string RunicClawName="$reddequs_item_runic_claw_name";
  public const string RunicClawDescription="$reddequs_item_runic_claw_description";
  public const string SorceryDustName="$reddequs_item_sorcery_dust_name";
  public const string SorceryDustDescription="$reddequs_item_sorcery_dust_description";
  public const string TremblingDustName="$reddequs_item_trembling_dust_name";
  public const string TremblingDustDescription="$reddequs_item_trembling_dust_description";
  public const string WeightlessDustName="$reddequs_item_weightless_dust_name";
  public const string WeightlessDustDescription="$reddequs_item_weightless_dust_description";
  public const string TremblingNeckTailName="$reddequs_item_trembling_neck_tail_name";
  public const string TremblingNeckTailDescription="$reddequs_item_trembling_neck_tail_description";
  public const string DreamFragmentName="$reddequs_dream_fragment_name";
 }
}
