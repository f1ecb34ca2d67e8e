/*
 * Harmony patches that shield the player during dream teleports. A Hud postfix keeps the loading
 * screen at least as dark as the candle fade while a protected teleport is running. A
 * Player.UpdateTeleport prefix lets both the run and showroom teleport services gate every frame.
 * A TakeInput prefix blocks input for the player being teleported. An ApplyDamage prefix cancels
 * damage while the showroom is busy, during a protected run teleport, or when the run manager
 * protects the character, and otherwise leaves the decision to DreamEnemyRuntime.
 */
using HarmonyLib;
using UnityEngine;

namespace ElbeTec.Dreams
{
    internal static class DreamSafetyHooks
    {
        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateBlackScreen))]
        private static class CandleBlackScreen
        {
            private static void Postfix(Hud __instance, Player player)
            {
                DreamRunManager manager = DreamRunManager.Current;
                if (!manager || !manager.isActiveAndEnabled)
                {
                    return;
                }
                DreamTeleportService teleport = manager.Teleport;
                if (teleport == null || !teleport.Protected
                    || teleport.Player != player
                    || !teleport.CandleFade.Active)
                {
                    return;
                }
                CanvasGroup black = __instance.m_loadingScreen;
                if (!black)
                {
                    return;
                }
                black.gameObject.SetActive(true);
                // Taking the maximum means the fade only darkens what the game already set. Real
                // time keeps the fade moving regardless of time scale.
                black.alpha = Mathf.Max(
                    black.alpha,
                    teleport.CandleFade.Alpha(Time.realtimeSinceStartup));
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        private static class PortalReadiness
        {
            private static void Prefix(Player __instance, float dt)
            {
                // Both services are called every frame, and each gate decides for itself whether
                // it applies to this player.
                DreamRunManager.Current?.Teleport.Gate(__instance, dt);
                DreamRoomShowroom.Current?.Teleport.Gate(__instance, dt);
            }
        }

        // A late space-hold input must not become an arena attack.
        [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
        private static class TransitionInput
        {
            private static bool Prefix(Player __instance, ref bool __result)
            {
                // The showroom's service is used while it is protected; otherwise the run's
                // service is used, which may be null.
                DreamTeleportService teleport =
                    DreamRoomShowroom.Current?.Teleport.Protected == true
                        ? DreamRoomShowroom.Current.Teleport
                        : DreamRunManager.Current?.Teleport;
                if (teleport == null || !teleport.Protected
                    || teleport.Player != __instance)
                {
                    return true;
                }
                // Reports that no input was taken and skips the original method.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class TransitionDamage
        {
            private static bool Prefix(Character __instance, HitData hit)
            {
                // A busy showroom protects only the local player, not other characters.
                if (DreamRoomShowroom.Current
                    && DreamRoomShowroom.Current.Busy
                    && __instance == Player.m_localPlayer)
                {
                    return false;
                }
                DreamTeleportService teleport =
                    DreamRunManager.Current?.Teleport;
                if (teleport != null && teleport.Protected
                    && teleport.Player == __instance)
                {
                    return false;
                }
                if (DreamRunManager.ProtectsFromDamage(__instance))
                {
                    return false;
                }
                // If none of the protections apply, DreamEnemyRuntime makes the final decision,
                // and its false result also blocks the damage.
                return DreamEnemyRuntime.AllowsDamage(__instance, hit);
            }
        }
    }
}
