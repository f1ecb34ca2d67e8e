/*
 * Registers a console command named "sorcery" and routes it by its first argument. "deer" and
 * "bear" pass the whole argument array to their debug helpers. "dream" goes first to the active
 * showroom and otherwise to the current dream run. Only the exact pair "config reload" triggers a
 * reload, which prints a localized success or failure message.
 */
using Jotunn.Entities;
using ElbeTec.Creatures;
using ElbeTec.Dreams;
using ElbeTec.Localization;
using UnityEngine;

namespace ElbeTec.Core;

internal sealed class ConfigReloadCommand : ConsoleCommand
{
    private readonly ConfigReloadService service;
    private readonly RunicDeerDebug deer;
    private readonly RunicBearDebug bear;
    public override string Name => "sorcery";
    public override string Help => SorceryLocalization.Translate("$reddequs_command_config_reload_help") + "\n" +
        SorceryLocalization.Translate("$reddequs_command_runic_deer_help") + "\n" +
        SorceryLocalization.Translate("$reddequs_command_debug_dream_help") + "\n" +
        SorceryLocalization.Translate("$reddequs_command_runic_bear_help");
    internal ConfigReloadCommand(ConfigReloadService service, RunicDeerDebug deer, RunicBearDebug bear)
    { this.service = service; this.deer = deer; this.bear = bear; }
    public override void Run(string[] args)
    {
        if (args.Length > 0 && args[0] == "deer") { deer.Run(args); return; }
        if (args.Length > 0 && args[0] == "bear") { bear.Run(args); return; }
        if (args.Length > 0 && args[0] == "dream")
        {
            if (DreamRoomShowroom.Current && DreamRoomShowroom.Current.Command(args)) return;
            // The dream run only sees the command when the showroom is absent or declines it. It
            // also needs exactly one word after "dream".
            if (args.Length == 2) DreamRunManager.Current?.DebugCommand(args[1]);
            return;
        }
        // Empty arguments, extra words or any other subcommand all fall through to printing the
        // combined help. Printing is skipped when no console instance exists.
        if (args.Length != 2 || args[0] != "config" || args[1] != "reload") { if (Console.instance) Console.instance.Print(Help); return; }
        string key = service.Reload(true) ? "$reddequs_command_config_reload_success" : "$reddequs_command_config_reload_failure";
        if (Console.instance) Console.instance.Print(SorceryLocalization.Translate(key));
    }
}
