/*
 * Strengthens a local player's direct, non-magic weapon projectile once, in exchange for
 * Concentration. TryEnhance runs a chain of checks on authority, network ownership,
 * classification, progression and finite values, precomputes the scaled state, then lets
 * ImpulsePayment either commit that state together with a ZDO flag or restore the originals and
 * refund. The static Shots table and the Current property let the Harmony hooks reach
 * per-projectile state and the live service, so a repeated Setup keeps an applied enhancement.
 * Dispose removes the hooks and visuals.
 */
namespace ElbeTec.Abilities.Telekinesis;
using System;
using UnityEngine;
using BepInEx.Logging;
using Concentration;
using Core;
using Effects;
using Progression;
using Skills;
internal sealed class ImpulseService:IDisposable {
    /// <summary>
    /// Each projectile gets one payment record, and the weak table does not keep destroyed
    /// projectiles alive.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Projectile,ImpulsePayment> Shots=new();
    static readonly HarmonyLib.AccessTools.FieldRef<Projectile,Vector3> Velocity=HarmonyLib.AccessTools.FieldRefAccess<Projectile,Vector3>("m_vel");
    internal readonly ImpulseConfig Config; internal static ImpulseService? Current{get;private set;}
    readonly SorceryPersistence progression; readonly SkillService skills; readonly ManualLogSource log;
    readonly HarmonyLib.Harmony? patches; internal ImpulseVfx? Visuals; bool busy,errorLogged;
    internal bool Ready=>patches!=null&&WeaponProjectileLaunch.Ready;
    /// <summary>
    /// Current is set before the patches install, so the most recently built service is the one the
    /// hooks reach.
    /// </summary>
    internal ImpulseService(ImpulseConfig config,SorceryPersistence progression,SkillService skills,ManualLogSource log){Config=config;this.progression=progression;this.skills=skills;this.log=log;Current=this;patches=ImpulsePatchInstaller.Install(log);}
    internal void TryEnhance(Projectile projectile,Character? owner,HitData? hit,ItemDrop.ItemData? item,Attack? attack) {
        if(!Ready||busy||!projectile||!Config.Enabled.Value||owner is not Player localPlayer||!PlayerAuthority.IsLocalOwner(localPlayer)||!PlayerAuthority.IsWorldReady||localPlayer.IsDead()||localPlayer.IsTeleporting()||localPlayer.InCutscene()||!progression.CanWrite(localPlayer)) return;
        var view=projectile.GetComponent<ZNetView>(); if(!view||!view.IsValid()||!view.IsOwner()||!projectile.GetComponent<ZSyncTransform>()) return;
        // There are two guards against a double apply: the in-memory payment and the applied flag
        // stored on the projectile's ZDO.
        var zdo=view.GetZDO(); var payment=Shots.GetOrCreateValue(projectile); if(payment.Applied||zdo.GetBool("torrorex.utilitysorcery.zdo.impulse.applied",false))return;
        var rejection=ImpulseProjectileClassifier.Classify(projectile,owner,hit,item,attack);
        if(rejection!=ImpulseRejection.None) { if(Config.DebugLogging.Value)log.LogDebug("Impulse rejected: "+rejection); return; }
        var data=progression.Snapshot(localPlayer); if(!ImpulseRules.Available(data))return;
        // A VelocityBonusPercent of 25 gives a multiplier of 1.25; a bonus below -100 gives a
        // negative multiplier, which ValidBalance then rejects.
        var values=AbilityBalanceRuntime.Get(localPlayer,"telekinesis","impulse"); var charge=values.Cost; var velocityMultiplier=1+values.VelocityBonusPercent/100f; var damageMultiplier=1+values.DamageBonusPercent/100f;
        var gain=Config.SkillGain.Value; var resource=ConcentrationService.Current;
        // With no Concentration service, the comparison with true fails and the method returns.
        if(!ImpulseRules.ValidBalance(charge,velocityMultiplier,damageMultiplier)||resource?.CanSpend(localPlayer,charge)!=true)return;
        var originalVelocity=Velocity(projectile); var nextVelocity=ImpulseRules.LaunchVelocity(originalVelocity,velocityMultiplier);
        var originalDamage=projectile.m_damage; var nextDamage=ImpulseRules.DirectDamage(originalDamage,damageMultiplier);
        // Only a non-kinematic rigidbody is scaled; otherwise both body vectors are zero, which
        // passes the finite check.
        var body=projectile.GetComponent<Rigidbody>(); var moveBody=body&&!body.isKinematic; var originalBody=moveBody?body.linearVelocity:Vector3.zero; var nextBody=ImpulseRules.LaunchVelocity(originalBody,velocityMultiplier);
        // A projectile with zero velocity is left unchanged, because scaling it has no effect.
        if(!ImpulseProjectileClassifier.Finite(originalVelocity)||!ImpulseProjectileClassifier.Finite(nextVelocity)||originalVelocity.sqrMagnitude<=0||!ImpulseRules.FiniteDamage(nextDamage)||(moveBody&&!ImpulseProjectileClassifier.Finite(nextBody)))return;
        var applied=false; busy=true;
        try {
            // The boolean result of TrySpend is ignored; TryApply judges the charge by how much
            // the balance actually dropped.
            applied=payment.TryApply(charge,()=>resource.Amount(localPlayer),amount=>resource.TrySpend(localPlayer,amount),amount=>resource.Refund(localPlayer,amount),()=>{
                Velocity(projectile)=nextVelocity;projectile.m_damage=nextDamage;if(moveBody)body!.linearVelocity=nextBody;
                zdo.Set("torrorex.utilitysorcery.zdo.impulse.applied",true);
            },()=>{
                // Puts back the values captured before the transaction and clears the ZDO flag.
                Velocity(projectile)=originalVelocity;projectile.m_damage=originalDamage;if(moveBody)body!.linearVelocity=originalBody;
                zdo.Set("torrorex.utilitysorcery.zdo.impulse.applied",false);
            });
        } finally{busy=false;}
        // Runs only after busy is cleared; the effect event and the shockwave each get their own
        // new Guid.
        if(applied) { if(gain>0)skills.AddExperience(localPlayer,"telekinesis",gain); AbilityEffectEvents.Emit(AbilityEffectKind.ImpulseCommitted,localPlayer,"telekinesis",body,Guid.NewGuid(),0); ShockwaveLaunch.Publish(view,Guid.NewGuid(),projectile.transform.position,nextVelocity,ShockwaveAction.ImpulseProjectile); Visuals?.Track(projectile); }
    }
    internal static RepeatSetup? CaptureRepeat(Projectile projectile) {
        // Returns null for a projectile that was not enhanced, so RestoreRepeat leaves it alone.
        if(!Shots.TryGetValue(projectile,out var payment)||!payment.Applied)return null;
        var body=projectile.GetComponent<Rigidbody>(); return new RepeatSetup { Velocity=Velocity(projectile),Damage=projectile.m_damage,Body=body,BodyVelocity=body&&!body.isKinematic?body.linearVelocity:Vector3.zero };
    }
    internal static void RestoreRepeat(Projectile projectile,RepeatSetup? snapshot) { if(snapshot==null||!projectile)return; Velocity(projectile)=snapshot.Velocity; projectile.m_damage=snapshot.Damage; if(snapshot.Body&&!snapshot.Body.isKinematic)snapshot.Body.linearVelocity=snapshot.BodyVelocity; }
    /// <summary>
    /// The first error is always logged; later errors are logged only when DebugLogging is on.
    /// </summary>
    internal void Failure(Exception error){ if(errorLogged&&!Config.DebugLogging.Value)return; errorLogged=true; log.LogError("Impulse enhancement failed; native weapon launch continues: "+error); }
    /// <summary>
    /// Clears Current only if it still points to this instance.
    /// </summary>
    public void Dispose() { if(Current==this)Current=null; try{patches?.UnpatchSelf();}catch(Exception error){log.LogError("Impulse patch removal failed: "+error);} if(Visuals){Visuals.Shutdown();UnityEngine.Object.Destroy(Visuals);} Visuals=null; }
    internal sealed class RepeatSetup { internal Vector3 Velocity,BodyVelocity; internal HitData.DamageTypes Damage; internal Rigidbody? Body; }
}
