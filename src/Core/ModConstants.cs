/*
 * Plugin identity strings and shared input, sound and prefab names.
 */
namespace ElbeTec.Core;

public static class ModConstants
{
    /// <summary>
    /// The same text starts the skill, RPC, save and ZDO key literals, which are written out in
    /// full rather than built from this constant.
    /// </summary>
    public const string PluginGuid = "torrorex.utilitysorcery";
    public const string ConfigCommand = "sorcery";
    public const string PluginName = "Utility Sorcery";
    public const string PluginVersion = "0.13.0";
    public const string UseAbility       = "UseAbility";
    public const string SwitchAbility    = "SwitchAbility";
    public const string NativeButtonSoundPrefab = "sfx_gui_button";
    public const string TranceMistSourcePrefab = "vfx_mistlands_mist";
}
