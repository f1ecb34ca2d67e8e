/*
 * Harmony patches that pass player dodge, damage, spawn and skill events to the defensive shift
 * service. The two prefixes skip the game's method only when a controller reports it handled the
 * event. The immunity postfix ends a remote player's dodge invincibility once its synced deadline
 * has passed. Spawn reloads and then recalculates, and raising the local player's shift or
 * telekinesis skill recalculates. Hooks that read DefensiveShiftService.Current leave game
 * behaviour unchanged when it is null.
 */
using HarmonyLib;

namespace ElbeTec.Abilities.Shift;

internal static class DefensiveShiftHooks
{
    [HarmonyPatch(typeof(Player), "UpdateDodge")]
    private static class Dodge
    {
        /// <summary>
        /// Returning false skips the game's UpdateDodge, which happens only when the controller's
        /// UpdateDodge returns true; a null service or controller yields null, which is not equal
        /// to true, so the original runs.
        /// </summary>
        private static bool Prefix(Player __instance, float dt)
        {
            var service = DefensiveShiftService.Current;
            return service?.Controller(__instance)?.UpdateDodge(dt) != true;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.IsDodgeInvincible))]
    private static class RemoteImmunity
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (!__result)
            {
                return;
            }

            var view = __instance.GetComponent<ZNetView>();
            // The owner's own result stands; only remote copies are checked against the synced
            // deadline.
            if (!view || !view.IsValid() || view.IsOwner())
            {
                return;
            }

            var until = view.GetZDO().GetLong(
                ElbeTec.Core.SorceryZdoKeys.DefensiveShift.ImmunityUntil);
            // The key holds ticks, and dividing by TicksPerSecond gives seconds, so 50,000,000
            // ticks revokes invincibility once Now reaches 5. A stored value of zero or less never
            // revokes.
            if (until > 0 &&
                DefensiveShiftController.Now >= until / (double)System.TimeSpan.TicksPerSecond)
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class IncomingHit
    {
        private static bool Prefix(Character __instance, HitData? hit)
        {
            // Only direct hits on a locally owned player go to the controller; all others take the
            // game's normal damage path.
            if (__instance is not Player player || hit is null ||
                !ElbeTec.Core.PlayerAuthority.IsLocalOwner(player) ||
                !DefensiveShiftDamagePolicy.Direct(hit))
            {
                return true;
            }

            var service = DefensiveShiftService.Current;
            return service?.Controller(player)?.TryPrevent(hit) != true;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class Spawn
    {
        private static void Postfix(Player __instance)
        {
            var service = DefensiveShiftService.Current;
            service?.Controller(__instance)?.Reload();
            service?.Recalculate(__instance);
        }
    }

    [HarmonyPatch(typeof(global::Skills), nameof(global::Skills.RaiseSkill))]
    private static class SkillChanged
    {
        private static void Postfix(
            global::Skills __instance,
            global::Skills.SkillType skillType)
        {
            var service = DefensiveShiftService.Current;
            var player = Player.m_localPlayer;
            // Ignores skill raises on any Skills object other than the local player's.
            if (service is null || !player ||
                !ReferenceEquals(__instance, player.GetSkills()))
            {
                return;
            }

            if (service.Skills.IsSkillForAbility(
                    skillType,
                    ElbeTec.Core.AbilityIds.Shift) ||
                service.Skills.IsSkillForAbility(
                    skillType,
                    ElbeTec.Core.AbilityIds.Telekinesis))
            {
                service.Recalculate(player);
            }
        }
    }
}
