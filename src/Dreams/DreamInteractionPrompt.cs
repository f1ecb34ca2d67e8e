/*
 * Builds localized use-key prompts from a fixed prefix and a token, and swaps the action on the
 * use line of bed hover text.
 */
using System;
using System.Collections.Generic;

namespace ElbeTec.Dreams;

internal static class DreamInteractionPrompt
{
    internal const string UsePrefix = "[<color=yellow><b>$KEY_Use</b></color>] ";
    internal static string Action(string token) => global::Localization.instance.Localize(UsePrefix + token);
    internal static string ResumeBed(string hover, string action) =>
        ReplaceBedUseAction(hover, global::Localization.instance.Localize(UsePrefix), action);

    /// <summary>
    /// Keeps other lines, replaces the first line starting with prefix, drops further such lines
    /// and appends the action if none matched; empty hover gives only prefix plus action.
    /// </summary>
    internal static string ReplaceBedUseAction(string hover, string prefix, string action)
    {
        if (string.IsNullOrEmpty(hover)) return prefix + action;
        List<string> lines = new();
        bool replaced = false;
        foreach (string line in hover.Split('\n'))
            if (line.StartsWith(prefix, StringComparison.Ordinal)) { if (!replaced) lines.Add(prefix + action); replaced = true; }
            else lines.Add(line);
        if (!replaced) lines.Add(prefix + action);
        return string.Join("\n", lines);
    }
}
