/*
 * Full skill id strings, each prefixed with the plugin GUID text.
 */
namespace ElbeTec.Core;

public static class SkillIds
{
    public const string Shift = "torrorex.utilitysorcery.skill.shift";
    public const string Telekinesis = "torrorex.utilitysorcery.skill.telekinesis";
}
