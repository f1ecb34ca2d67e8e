/*
 * Per-player component that runs the two defensive Shift behaviors for the local owner. The active
 * one turns a pending native dodge into a short, validated teleport with a timed invulnerability
 * window. The passive one teleports the player away from a qualifying hit once per cooldown. The
 * service creates it and calls Initialize, which restores the passive cooldown from the character
 * context, saved progression data or the player's ZDO. UpdateDodge and TryPrevent return true when
 * they have acted. The cooldown is kept in seconds in ready, while the ZDO mirrors it in ticks,
 * and Shutdown runs only once and also runs from OnDestroy.
 */
using HarmonyLib;
using ElbeTec.Core;
using ElbeTec.Dreams;
using ElbeTec.Equipment;
using ElbeTec.Progression;
using ElbeTec.Skills;
using ElbeTec.UI;
using System;
using UnityEngine;

namespace ElbeTec.Abilities.Shift
{
    [DisallowMultipleComponent]
    internal sealed class DefensiveShiftController:MonoBehaviour
    {
        /// <summary>
        /// Harmony field references into private Player dodge state. The controller reads the
        /// pending dodge timer and direction and writes the timer back, so these names must match
        /// the Player class.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player,float> QueueTimer=
            AccessTools.FieldRefAccess<Player,float>("m_queuedDodgeTimer");
        private static readonly AccessTools.FieldRef<Player,Vector3> QueueDirection=
            AccessTools.FieldRefAccess<Player,Vector3>("m_queuedDodgeDir");
        /// <summary>
        /// Cached native dodge-invincibility flag, written alongside the ZDO value so that local
        /// checks and network state agree.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player,bool> InvincibleCached=
            AccessTools.FieldRefAccess<Player,bool>("m_dodgeInvincibleCached");
        /// <summary>
        /// Delegate bound once to the private action-queue clear. It is called after an active
        /// Shift so that queued actions are dropped.
        /// </summary>
        private static readonly Action<Player> ClearActions=(Action<Player>)Delegate.CreateDelegate(
            typeof(Action<Player>),
            AccessTools.Method(
                typeof(Player),
                "ClearActionQueue"));
        private readonly DefensiveShiftTargetResolver resolver=
            new DefensiveShiftTargetResolver();
        private readonly ShiftTeleport teleport=new ShiftTeleport();
        private readonly DefensiveDodgeClock dodge=new DefensiveDodgeClock();
        private Player player;
        private ZNetView view;
        private DefensiveShiftService service;
        /// <summary>
        /// Network-time seconds before which the passive shift may not fire. TryPrevent and
        /// RestoreCooldown only raise it through Math.Max; SwitchCharacterContext and Reload can
        /// replace it.
        /// </summary>
        private double ready;
        private bool stopped;
        /// <summary>
        /// True only while this controller has written immunity on an owned view, so cleanup paths
        /// clear only the immunity it set.
        /// </summary>
        private bool ownsImmunity;
        /// <summary>
        /// Frame of the last successful passive shift; a second hit arriving in that same frame is
        /// not dodged again.
        /// </summary>
        private int lastPassiveFrame=-1;
        private float nextPassiveDiagnostic;
        private string lastPassiveDiagnostic;
        /// <summary>
        /// Set by the service each time it applies the reserve and cleared on death; TryPrevent
        /// refuses to act while it is false.
        /// </summary>
        internal bool ReserveAvailable;
        /// <summary>
        /// Only the local owner writes the indicator, and only when it changes. Disabled takes
        /// precedence; selected without enough reserve shows Unavailable.
        /// </summary>
        internal void PublishReserveState(bool selected)
        {
            if(!view||!view.IsValid()||!PlayerAuthority.IsLocalOwner(player))
                return;
            PassiveEffectState state=!selected?
                PassiveEffectState.Disabled:ReserveAvailable?
                    PassiveEffectState.Ready:PassiveEffectState.Unavailable;
            // The read default is Disabled, so a missing entry and an explicit Disabled compare
            // equal and no write is made.
            ZDO zdo=view.GetZDO();
            int value=(int)state;
            if(zdo.GetInt("torrorex.utilitysorcery.zdo.defensive_shift.passive_indicator",
                (int)PassiveEffectState.Disabled)!=value)
                zdo.Set("torrorex.utilitysorcery.zdo.defensive_shift.passive_indicator",value);
        }
        internal void Initialize(Player owner,DefensiveShiftService services)
        {
            player=owner;
            view=owner.GetComponent<ZNetView>();
            service=services;
            RestoreCooldown();
            owner.m_onDeath+=Death;
        }
        /// <summary>
        /// Converts network-time ticks to seconds; for example, 36,000,000,000 ticks gives 3600.0.
        /// Without a network instance it returns 0, which makes every cooldown look elapsed.
        /// </summary>
        internal static double Now=>
            ZNet.instance?ZNet.instance.GetTime().Ticks/(double)TimeSpan.TicksPerSecond:0.0;
        private void RestoreCooldown()
        {
            if(!ZNet.instance||!view||!view.IsValid())
                return;
            // A cooldown held by the character context wins outright and replaces ready instead of
            // being compared with it.
            if(DreamCharacterContext.TryGetPassiveCooldown(
                player,out double contextReady))
            {
                SwitchCharacterContext(contextReady);
                return;
            }
            PlayerSorceryData data=service.Progression.Snapshot(player);
            // Saved progression cooldowns count only when they were recorded for the current world
            // UID; otherwise 0 lets the ZDO decide.
            double stored=data!=null&&
                data.passiveDefensiveShiftCooldownWorld==
                    ZNet.instance.GetWorldUID()?
                data.passiveDefensiveShiftCooldownUntil:0.0;
            // Takes the later of the saved and live values. Saved 120.0 s and a ZDO value of
            // 1,000,000,000 ticks (100 s) give ready 120.0, and the owner then writes
            // 1,200,000,000 back so both stores agree.
            ready=Math.Max(stored,
                view.GetZDO().GetLong("torrorex.utilitysorcery.zdo.defensive_shift.cooldown",0L)/(double)TimeSpan.TicksPerSecond);
            if(PlayerAuthority.IsLocalOwner(player))
                view.GetZDO().Set("torrorex.utilitysorcery.zdo.defensive_shift.cooldown",(long)(ready*
                    TimeSpan.TicksPerSecond));
        }
        internal bool UpdateDodge(float dt)
        {
            // Shutting down or losing eligibility mid-dodge drops the invulnerability window at
            // once.
            if(stopped||!service.Eligible(player))
            {
                CancelDodge();
                return false;
            }
            if(dodge.Running)
            {
                // While the shift dodge runs, the native pending-dodge timer is aged by dt and
                // clamped at zero, and immunity follows the clock each tick. Returning true
                // reports the dodge as handled.
                dodge.Tick(dt);
                float advanced=QueueTimer(player)-dt;
                QueueTimer(player)=Mathf.Max(0f,advanced);
                SetImmunity(dodge.Invincible);
                return true;
            }
            // Releases immunity left over from a finished dodge, and also clears any nonzero
            // immunity expiry still stored in the ZDO.
            if(ownsImmunity)
                SetImmunity(false);
            if(view.GetZDO().GetLong("torrorex.utilitysorcery.zdo.defensive_shift.immunity_until",0L)!=0L)
                SetImmunity(false);
            // Acts only when the pending dodge outlives this frame and the player could dodge
            // natively. For example, a timer of 0.05 with dt 0.02 continues, but a timer of 0.015
            // does not.
            if(QueueTimer(player)-dt<=0f||
                !service.Config.ActiveDefensiveShiftEnabled.Value||
                !service.ModifierEnabled(player,
                    "activeDefensiveShift")||
                SorceryUI.GameplayBlocked||
                !player.IsOnGround()||player.InAttack()||player.IsEncumbered()||
                player.InDodge()||player.IsStaggering())
                return false;
            AbilityValues values=AbilityBalanceRuntime.Get(player,"shift",
                "activeDefensiveShift");
            float cost=values.Cost;
            var concentration=Concentration.ConcentrationService.Current;
            // Affordability and the destination are both checked before spending, so a rejected
            // target costs nothing.
            if(concentration?.CanSpend(player,cost)!=true||
                !resolver.TryResolve(player,QueueDirection(player),
                    service.Config.ActiveDefensiveShiftDistance.Value,
                    service.Balance.ShiftMaxSlope.Value,out Vector3 dest))
                return false;
            Vector3 start=player.transform.position;
            if(!concentration.TrySpend(player,cost))
                return false;
            // spent stays false on a failed teleport and on an exception, so the finally block
            // refunds the cost in both cases.
            bool spent=false;
            try
            {
                spent=teleport.Execute(player,start,dest,null,false).Success;
                if(!spent)
                {
                    dodge.Cancel();
                    return false;
                }
            }
            catch(Exception ex)
            {
                dodge.Cancel();
                service.Log.LogError(
                    "Active Defensive Shift execution failed: "+ex);
                return false;
            }
            finally
            {
                if(!spent)
                    concentration.Refund(player,cost);
            }
            // Zeroing the timer and clearing the action queue consumes the pending dodge input
            // once the shift has replaced it.
            QueueTimer(player)=0f;
            ClearActions(player);
            // Begin must come before SetImmunity, because SetImmunity reads the clock's remaining
            // immunity to stamp the expiry.
            dodge.Begin(values.AdditionalInvulnerability);
            SetImmunity(true);
            AwardShiftExperience();
            service.Effects.EmitDefensive(player,start,dest,false);
            return true;
        }
        private void SetImmunity(bool value)
        {
            // The cached flag is cleared even without ownership, so a stale local invincibility
            // cannot outlast the dodge.
            if(!value&&player)
                InvincibleCached(player)=false;
            // Non-owners cannot write the ZDO, so they only record that no immunity is owned.
            if(!view||!view.IsValid()||!view.IsOwner())
            {
                ownsImmunity=false;
                return;
            }
            InvincibleCached(player)=value;
            view.GetZDO().Set(ZDOVars.s_dodgeinv,value);
            // The expiry is stored in ticks, and 0 means none. For example, Now 1000.0 s with 0.4
            // s remaining stores 10,004,000,000.
            view.GetZDO().Set("torrorex.utilitysorcery.zdo.defensive_shift.immunity_until",
                value?(long)((Now+dodge.RemainingImmunity)*TimeSpan.TicksPerSecond):0L);
            ownsImmunity=value;
        }
        private void CancelDodge()
        {
            dodge.Cancel();
            if(ownsImmunity)
                SetImmunity(false);
        }
        internal bool TryPrevent(HitData hit)
        {
            if(stopped||!service.Eligible(player)||
                !service.Config.PassiveDefensiveShiftEnabled.Value||
                !service.ModifierEnabled(player,
                    "passiveDefensiveShift")||
                lastPassiveFrame==Time.frameCount)
                return false;
            // Picks up a later cooldown written to the ZDO by another writer before comparing with
            // Now.
            ready=Math.Max(ready,view.GetZDO().GetLong("torrorex.utilitysorcery.zdo.defensive_shift.cooldown",0L)/
                (double)TimeSpan.TicksPerSecond);
            // Skips hits outside the direct-damage policy, hits on a dead player, and dodgeable
            // hits that the native dodge invincibility already covers.
            if(Now<ready||!DefensiveShiftDamagePolicy.Direct(hit)||
                player.GetHealth()<=0f||
                hit.m_dodgeable&&player.IsDodgeInvincible())
                return false;
            Character attacker=hit.GetAttacker();
            // Not handled: an attacker that was recorded but no longer resolves, or a player
            // attacker while PvP is off and the hit does not ignore PvP.
            if(hit.HaveAttacker()&&!attacker||
                attacker is Player&&!player.IsPVPEnabled()&&!hit.m_ignorePVP)
                return false;
            // Awakening is recalculated before ReserveAvailable is read.
            service.Awakening.Recalculate(player);
            if(!ReserveAvailable)
            {
                DiagnosePassive("insufficient Concentration capacity for passive protection");
                return false;
            }
            if(player.InGodMode()||player.IsDebugFlying())
            {
                DiagnosePassive("god mode or debug flight is active; native protection takes priority");
                return false;
            }
            // The estimate is a clone, so the real hit is untouched. Attacks from non-players are
            // scaled by the position's difficulty multiplier and the enemy damage rate before
            // WouldDamage judges them.
            HitData estimate=hit.Clone();
            if(attacker&&!attacker.IsPlayer()&&Game.instance)
                estimate.ApplyModifier(
                    Game.instance.GetDifficultyDamageScalePlayer(player.transform.position)*
                    Game.m_enemyDamageRate);
            if(!DefensiveShiftDamagePolicy.WouldDamage(player,estimate))
            {
                DiagnosePassive("hit is absorbed by native block, shield or resistance");
                return false;
            }
            if(!resolver.TryEscape(player,hit,service.Config,
                service.Balance.ShiftMaxSlope.Value,out Vector3 dest))
            {
                DiagnosePassive("no safe supported escape destination/path");
                return false;
            }
            Vector3 start=player.transform.position;
            // Passive shifts cost no Concentration. A failed or throwing teleport returns false
            // with nothing to refund and no cooldown started.
            try
            {
                if(!teleport.Execute(player,start,dest,null,false).Success)
                    return false;
            }
            catch(Exception ex)
            {
                service.Log.LogError(
                    "Passive Defensive Shift execution failed: "+ex);
                return false;
            }
            // The cooldown starts only after success. For example, Now 500.0 with a 30 s cooldown
            // sets ready to 530.0 and stores 5,300,000,000 ticks.
            lastPassiveFrame=Time.frameCount;
            ready=Now+AbilityBalanceRuntime.Get(player,"shift",
                "passiveDefensiveShift").Cooldown;
            view.GetZDO().Set("torrorex.utilitysorcery.zdo.defensive_shift.cooldown",(long)(ready*TimeSpan.TicksPerSecond));
            // Progression data is written only when the character context does not take the
            // cooldown, and it is tagged with the world UID that RestoreCooldown checks. If both
            // fail, only the ZDO value remains.
            if(!DreamCharacterContext.TrySetPassiveCooldown(player,ready)&&
                !service.Progression.Update(player,delegate(
                    PlayerSorceryData data)
            {
                data.passiveDefensiveShiftCooldownWorld=
                    ZNet.instance.GetWorldUID();
                data.passiveDefensiveShiftCooldownUntil=ready;
                return true;
            }))
                service.Log.LogWarning(
                    "Passive Shift succeeded, but cooldown could not be saved; live ZDO cooldown retained.");
            AwardShiftExperience();
            service.Effects.EmitDefensive(player,start,dest,true);
            return true;
        }

        private void AwardShiftExperience()
        {
            // A zero or negative gain skips the award entirely.
            float gain=service.Balance.ShiftSkillGain.Value;
            if(gain>0f&&!service.Skills.AddExperience(player,"shift",gain))
                service.Log.LogWarning(
                    "Successful defensive Shift could not award native skill XP.");
        }

        private void DiagnosePassive(string reason)
        {
            // Logs only when debug mode or debug logging is on. The same reason is never repeated
            // back to back, and a new reason waits until 3 unscaled seconds after the last
            // message. So A, A, B within one second logs only the first A.
            if((!service.Balance.DebugMode.Value&&
                !service.Balance.EnableDebugLogging.Value)||
                lastPassiveDiagnostic==reason||
                Time.unscaledTime<nextPassiveDiagnostic)
                return;
            lastPassiveDiagnostic=reason;
            nextPassiveDiagnostic=Time.unscaledTime+3f;
            service.Log.LogInfo(
                "[Defensive Shift] Passive skipped: "+reason);
        }
        internal void Reload()
        {
            // Resetting ready to 0 lets RestoreCooldown rebuild it from stored values instead of
            // keeping a stale higher one.
            CancelDodge();
            ready=0.0;
            lastPassiveFrame=-1;
            RestoreCooldown();
        }

        /// <summary>
        /// Replaces ready outright, so a context switch can shorten the cooldown, and the owner's
        /// ZDO is overwritten to match.
        /// </summary>
        internal void SwitchCharacterContext(double until)
        {
            CancelDodge();
            ready=until;
            lastPassiveFrame=-1;
            if(view&&view.IsValid()&&PlayerAuthority.IsLocalOwner(player))
                view.GetZDO().Set("torrorex.utilitysorcery.zdo.defensive_shift.cooldown",(long)(until*TimeSpan.TicksPerSecond));
        }
        /// <summary>
        /// Death drops any shift immunity and the reserve flag before asking the service to
        /// recalculate.
        /// </summary>
        private void Death()
        {
            CancelDodge();
            ReserveAvailable=false;
            service.Recalculate(player);
        }
        internal void Shutdown()
        {
            // stopped makes Shutdown run once and also blocks UpdateDodge and TryPrevent
            // afterwards.
            if(stopped)
                return;
            stopped=true;
            CancelDodge();
            // Publishes Disabled so the indicator does not stay Ready after shutdown.
            PublishReserveState(false);
            if(player)
                player.m_onDeath-=Death;
        }
        private void OnDisable()
        {
            CancelDodge();
        }
        /// <summary>
        /// Per-frame guard that ends a running shift dodge when ownership, world readiness or the
        /// player's state no longer permits it.
        /// </summary>
        private void Update()
        {
            if(!dodge.Running)
                return;
            if(!PlayerAuthority.IsLocalOwner(player)||
                !PlayerAuthority.IsWorldReady||player.IsDead()||
                player.IsTeleporting()||player.InCutscene())
                CancelDodge();
        }
        private void OnDestroy()
        {
            Shutdown();
        }
    }
}
