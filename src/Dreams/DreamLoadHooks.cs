/*
 * Removes two dream save keys from the player's custom data before Player.Load runs and puts back
 * the captured values only if Load threw, so after a successful load the keys stay removed.
 * Returning the exception from the finalizer rethrows it.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace ElbeTec.Dreams
{
  [HarmonyPatch(typeof(Player), nameof(Player.Load))]
  internal static class DreamLoadHooks
  {
    static void Prefix(Player __instance, out Dictionary<string, string> __state)
    {
      __state = new();
      foreach (string key in new[] { "torrorex.utilitysorcery.save.dream_runs", "torrorex.utilitysorcery.save.dream_deaths" })
      {
        if (__instance.m_customData.TryGetValue(key, out string v)) __state[key] = v;
        __instance.m_customData.Remove(key);
      }
    }
    static System.Exception Finalizer(Player __instance, Dictionary<string, string> __state, System.Exception __exception)
    {
      if (__exception != null && __state != null)
        foreach (var e in __state) __instance.m_customData[e.Key] = e.Value;
      return __exception;
    }
  }
}
