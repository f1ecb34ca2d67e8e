/*
 * Resolves $-prefixed localization tokens through the mod's Jotunn localization, with bracketed
 * fallbacks and one-time warnings. Initialize binds the logger and the localization before
 * anything else. Each Refresh pushes localized help onto live console commands and checks declared
 * token constants against the English table, and Shutdown unhooks and resets that state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Managers;

namespace ElbeTec.Localization;
internal static class SorceryLocalization
{
 static Jotunn.Entities.CustomLocalization? localization;
 static readonly HashSet<string> reported=new(StringComparer.Ordinal);
 static ManualLogSource? logger;
 /// <summary>
 /// Terminal's private static command table, read by reflection; null if the field is not found.
 /// </summary>
 static readonly FieldInfo? consoleCommands=typeof(Terminal).GetField("commands",BindingFlags.NonPublic|BindingFlags.Static);

 internal static void Initialize(ManualLogSource log)
 {
  logger=log;localization=LocalizationManager.Instance.GetLocalization();
  LocalizationManager.OnLocalizationAdded+=Refresh;
 }
 internal static void Refresh()
 {
  if(localization==null||localization.GetTranslations("English").Count==0)return;
  // Copies this mod's help text onto the matching live console commands, so help that is already
  // registered picks up the new language.
  if(consoleCommands?.GetValue(null) is Dictionary<string,Terminal.ConsoleCommand> terminalCommands)
  {
   foreach(var custom in CommandManager.Instance.CustomCommands)
    if(custom.SourceMod.GUID=="torrorex.utilitysorcery"&&terminalCommands.TryGetValue(custom.Name,out var terminalCommand))
     terminalCommand.Description=custom.Help;
  }
  else Report("console-api","Console command registry unavailable; localized help will refresh on console recreation.");
  // Checks every string constant starting with $ in SorceryLocalizationKeys' public nested
  // classes.
  foreach(var group in typeof(SorceryLocalizationKeys).GetNestedTypes(BindingFlags.Public))
   foreach(var field in group.GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static))
    if(field.IsLiteral&&field.FieldType==typeof(string)&&field.GetRawConstantValue() is string key&&key.StartsWith("$",StringComparison.Ordinal))
     if(!localization.Contains("English",key)) Report("missing:"+key,"Missing English localization token: "+key);
 }

 internal static void Shutdown()
 {
  LocalizationManager.OnLocalizationAdded-=Refresh;localization=null;logger=null;reported.Clear();
 }
 internal static string Translate(string token)
 {
  if(string.IsNullOrEmpty(token))return string.Empty;
  if(!token.StartsWith("$",StringComparison.Ordinal))return token;
  var value=localization?.TryTranslate(token);
  // A result equal to the token or to its bracketed form counts as missing; for example, a missing
  // $foo returns [foo].
  if(value!=null&&value!=token&&value!="["+token+"]"&&value!="["+token.Substring(1)+"]")return value;
  Report("missing:"+token,"Missing localization token: "+token);return "["+token.Substring(1)+"]";
 }
 internal static string Format(string token,params object?[] arguments)
 {
  var format=Translate(token);
  try{return string.Format(CultureInfo.CurrentCulture,format,arguments);}
  catch(FormatException error)
  {
   Report("format:"+token+":"+format,"Invalid localization format for "+token+": "+error.Message);
   // On a bad translated format, the English text (keyed without $) is tried before the bracketed
   // token.
   if(localization!=null&&localization.GetTranslations("English").TryGetValue(token.TrimStart('$'),out var english))
    try{return string.Format(CultureInfo.CurrentCulture,english,arguments);}
    catch(FormatException fallback){Report("fallback:"+token+":"+english,"Invalid English localization format for "+token+": "+fallback.Message);}
   return"["+token.TrimStart('$')+"]";
  }
 }
 /// <summary>
 /// Each id warns only once until Shutdown clears the set.
 /// </summary>
 static void Report(string id,string message){if(reported.Add(id))logger?.LogWarning(message);}
}
