/*
 * Gives the Offensive Shift damage bonus to one melee swing or area attack by the local player.
 * Harmony patches the two private Attack methods that start those hits. The prefix consumes the
 * status effect and scales the attack's damage multiplier. The finalizer then puts the saved
 * multiplier back after the call, even when the call throws. AttackState carries the saved value
 * from prefix to finalizer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace ElbeTec.Abilities.Shift
{
    [HarmonyPatch]
    internal static class OffensiveShiftBuffHooks
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // A missing method throws while the targets are enumerated, so patching fails loudly
            // instead of patching nothing.
            yield return typeof(Attack).GetMethod("DoMeleeAttack", BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new MissingMethodException(typeof(Attack).FullName, "DoMeleeAttack");
            yield return typeof(Attack).GetMethod("DoAreaAttack", BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new MissingMethodException(typeof(Attack).FullName, "DoAreaAttack");
        }

        private static void Prefix(
            Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, out AttackState __state)
        {
            __state = default;
            if (___m_character is not Player player
                || !Core.PlayerAuthority.IsLocalOwner(player) || player.IsDead()
                || !OffensiveShiftRules.Melee(__instance.m_attackType, ___m_weapon?.m_shared?.m_skillType ?? global::Skills.SkillType.None))
            {
                return;
            }

            SEMan seMan = player.GetSEMan();
            if (seMan.GetStatusEffect(OffensiveShiftBuffService.EffectHash) is not OffensiveShiftBuff buff
                || !buff || buff.IsDone())
            {
                return; // Apply once per melee animation or area attack; not per target.
            }
            float multiplier = 1f + buff.BonusPercent / 100f; // Preserve outgoing-only scope.
            // The buff is removed before the multiplier changes, so a failed removal grants no
            // bonus and a removed buff cannot be used again. Example: BonusPercent 25 gives 1.25,
            // and a multiplier of 1.0 becomes 1.25 for this call only.
            if (!seMan.RemoveStatusEffect(buff))
            {
                return;
            }
            __state = new AttackState { Applied = true, Original = __instance.m_damageMultiplier };
            __instance.m_damageMultiplier *= multiplier;
        }

        private static Exception Finalizer(Attack __instance, AttackState __state, Exception __exception)
        {
            if (__state.Applied)
            {
                __instance.m_damageMultiplier = __state.Original;
            }
            return __exception;
        }

        internal struct AttackState
        {
            internal bool Applied;
            internal float Original;
        }
    }
}
