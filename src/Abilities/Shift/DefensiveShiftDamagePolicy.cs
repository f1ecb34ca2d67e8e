/*
 * Static checks the controller uses to decide whether a hit qualifies for passive protection and
 * whether it would actually hurt the player. Harmony binds the private current-blocker getter, the
 * block timer, the stagger accumulator and the stagger threshold. WouldDamage uses them to replay
 * shield, block, resistance and armor reduction on a copy of the hit, without changing the player.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace ElbeTec.Abilities.Shift
{
    internal static class DefensiveShiftDamagePolicy
    {
        private static readonly Func<Humanoid,ItemDrop.ItemData> Blocker=
            (Func<Humanoid,ItemDrop.ItemData>)Delegate.CreateDelegate(
                typeof(Func<Humanoid,ItemDrop.ItemData>),
                AccessTools.Method(typeof(Humanoid),"GetCurrentBlocker"));
        private static readonly AccessTools.FieldRef<Humanoid,float> BlockTimer=
            AccessTools.FieldRefAccess<Humanoid,float>("m_blockTimer");
        private static readonly AccessTools.FieldRef<Character,float> StaggerDamage=
            AccessTools.FieldRefAccess<Character,float>("m_staggerDamage");
        private static readonly Func<Character,float> StaggerThreshold=
            (Func<Character,float>)Delegate.CreateDelegate(
                typeof(Func<Character,float>),
                AccessTools.Method(typeof(Character),"GetStaggerTreshold"));

        /// <summary>
        /// Undefined hits count only when they carry an attacker or are ranged, dodgeable or
        /// blockable. The four listed attack types always count, and every other hit type never
        /// does.
        /// </summary>
        internal static bool Direct(HitData hit)
        {
            switch(hit.m_hitType)
            {
                case HitData.HitType.Undefined:
                    return hit.HaveAttacker()||hit.m_ranged||hit.m_dodgeable||
                        hit.m_blockable;
                case HitData.HitType.EnemyHit:
                case HitData.HitType.PlayerHit:
                case HitData.HitType.Turret:
                case HitData.HitType.Catapult:
                    return true;
                default:
                    return false;
            }
        }

        internal static bool WouldDamage(Player player,HitData original)
        {
            if(player.InGodMode()||player.IsDebugFlying()||
                original.GetTotalDamage()<=0f)
                return false;
            // Any active shield status effect counts as full absorption, whatever its remaining
            // strength.
            foreach(StatusEffect effect in player.GetSEMan().GetStatusEffects())
                if(effect is SE_Shield)
                    return false;
            HitData hit=original.Clone();
            // Blocking is previewed only for blockable hits whose direction opposes the player's
            // forward vector, that is, hits arriving from the front.
            if(hit.m_blockable&&player.IsBlocking()&&
                Vector3.Dot(hit.m_dir,player.transform.forward)<=0f)
                PreviewBlock(player,hit);
            hit.ApplyResistance(player.GetDamageModifiers(null),out _);
            hit.ApplyArmor(player.GetBodyArmor());
            return hit.GetTotalDamage()>0f;
        }

        /// <summary>
        /// Mirrors a block on the copy. A timed block needs a bonus above 1 and a block timer that
        /// is set and under 0.25 s.
        /// </summary>
        private static void PreviewBlock(Player player,HitData hit)
        {
            ItemDrop.ItemData currentBlocker=Blocker(player);
            if(currentBlocker==null)
                return;
            SEMan seMan=player.GetSEMan();
            bool timed=currentBlocker.m_shared.m_timedBlockBonus>1f&&
                BlockTimer(player)!=-1f&&
                BlockTimer(player)<0.25f;
            float blockPower=currentBlocker.GetBlockPower(
                player.GetSkillFactor(global::Skills.SkillType.Blocking));
            if(timed)
            {
                blockPower*=currentBlocker.m_shared.m_timedBlockBonus;
                seMan.ModifyTimedBlockBonus(ref blockPower);
            }
            HitData.DamageModifiers modifiers=new HitData.DamageModifiers();
            if(currentBlocker.m_shared.m_damageModifiers.Count>0)
            {
                modifiers.Apply(currentBlocker.m_shared.m_damageModifiers);
                hit.ApplyResistance(modifiers,out _);
            }
            // blocked is what armor at block power strips from the blockable part. For example,
            // blockable damage cut from 60 to 25 gives blocked 35, and with block power 50 the
            // stamina factor is 0.7.
            var unblockable=hit.m_damage.Clone();
            unblockable.ApplyArmor(blockPower);
            float originalBlockable=hit.GetTotalBlockableDamage();
            float blocked=originalBlockable-unblockable.GetTotalBlockableDamage();
            float factor=blockPower>0f?
                Mathf.Clamp01(blocked/blockPower):0f;
            // Perfect blocks drain a flat amount, while normal blocks scale the drain by that
            // factor; equipment, status and game-rate modifiers then apply.
            float stamina=timed?player.m_perfectBlockStaminaDrain:
                player.m_blockStaminaDrain*factor;
            stamina+=stamina*player.GetEquipmentBlockStaminaModifier();
            seMan.ModifyBlockStaminaUsage(stamina,ref stamina,false);
            if(stamina>0f)
                stamina*=Game.m_staminaRate;
            float stagger=unblockable.GetTotalStaggerDamage();
            seMan.ModifyStagger(stagger,ref stagger);
            // The block is subtracted only if stamina stays positive and accumulated stagger plus
            // this hit's stagger stays under the threshold. Otherwise the guard counts as broken
            // and full damage goes on.
            bool overloaded=player.m_staggerDamageFactor>0f&&
                StaggerDamage(player)+stagger>=StaggerThreshold(player);
            if(player.GetStamina()-stamina>0f&&!overloaded)
                hit.BlockDamage(blocked);
        }
    }
}
