/*
 * Harmony patches on Bed that route bed use into the active dream run. The hover-text postfix adds
 * a resume prompt while the run can resume. The interaction prefix takes a first press from the
 * locally owned player when the run can resume or the player has the dreaming status effect, and
 * only if the manager accepts the bed; in every other case the game's own Bed.Interact runs.
 */
using HarmonyLib;
using ElbeTec.Core;
using ElbeTec.Localization;
using UnityEngine;

namespace ElbeTec.Dreams
{
    internal static class DreamBedPatch
    {
        [HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverText))]
        private static class ResumeHint
        {
            private static void Postfix(ref string __result)
            {
                if (DreamRunManager.Current?.CanResume == true)
                {
                    __result = DreamInteractionPrompt.ResumeBed(
                        __result,
                        SorceryLocalization.Translate(
                            "$reddequs_dream_resume"));
                }
            }
        }

        [HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
        private static class Interaction
        {
            private static bool Prefix(
                Bed __instance,
                Humanoid human,
                bool repeat,
                ref bool __result)
            {
                // Held repeat presses, non-player humanoids and players not owned locally fall
                // through to the normal bed logic.
                if (repeat || human is not Player player
                    || !PlayerAuthority.IsLocalOwner(player))
                {
                    return true;
                }
                DreamRunManager manager = DreamRunManager.Current;
                // The manager is tested with Unity's object truth check, so a destroyed manager
                // counts as absent.
                bool active = manager
                    && (manager.CanResume
                        || player.GetSEMan().HaveStatusEffect(
                            "TorrorexUS_SE_Dreaming".GetStableHashCode()));
                if (!active || !manager.RequestBed(__instance, player))
                {
                    return true;
                }
                // Returning false skips the original method, and false is reported as the
                // interaction result.
                __result = false;
                return false;
            }
        }
    }
}
