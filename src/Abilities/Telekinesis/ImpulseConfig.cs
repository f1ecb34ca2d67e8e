/*
 * Holds the Impulse settings, a single-use pay-then-apply transaction, the test for whether a
 * projectile came directly from the owner's weapon attack, and the Harmony hooks on
 * Projectile.Setup and Projectile.Awake. The Setup prefix and postfix work as a pair: the prefix
 * saves an enhanced projectile's velocity and damage, and the postfix writes them back, so a
 * repeated Setup keeps the enhancement. The Awake postfix passes each projectile to the visuals
 * tracker. The hooks are installed as a group, and Install returns null if any of them fails.
 */
namespace ElbeTec.Abilities.Telekinesis;
using System;
using UnityEngine;
using BepInEx.Configuration;
using Core;
/// <summary>
/// Enabled, SkillGain and UnlockCost are bound through ConfigBindings.Server, while DebugLogging is
/// bound directly with file.Bind.
/// </summary>
internal sealed class ImpulseConfig {
    internal readonly ConfigEntry<bool> Enabled, DebugLogging;
    internal readonly ConfigEntry<float> SkillGain;
    internal readonly ConfigEntry<int> UnlockCost;
    /// <summary>
    /// Clamps the float setting to the range 0 to max, so SkillGain accepts 0 to 100 with a default
    /// of 1.
    /// </summary>
    private static ConfigEntry<float> Balance(ConfigFile file,string key,float value,float max)=>ConfigBindings.Server(file,"Impulse",key,value,new ConfigDescription("Native XP per committed enhancement.",new AcceptableValueRange<float>(0,max)));
    internal ImpulseConfig(ConfigFile file){ const string section="Impulse";
        Enabled=ConfigBindings.Server(file,section,"Enabled",true,"Enable the learned Telekinesis Impulse modifier.");
        SkillGain=Balance(file,"SkillGain",1,100);
        UnlockCost=ConfigBindings.Server(file,section,"UnlockCost",5,new ConfigDescription("Weightless Dust consumed to learn Impulse.",new AcceptableValueRange<int>(1,100)));
        DebugLogging=file.Bind(section,"DebugLogging",false,"Log Impulse classification and transaction failures locally; no player popups.");
    }
}
/// <summary>
/// Latches after one successful apply, and busy turns away reentrant calls while the callbacks run.
/// </summary>
public sealed class ImpulsePayment {
    bool busy; public bool Applied{get;private set;}
    public bool TryApply(float cost,Func<float> current,Action<float> spend,Action<float> refund,Action apply,Action rollback){
        // Cost 3 with 2 available fails here before anything is spent; a NaN or negative amount or
        // cost also fails.
        if(Applied||busy)return false; float amount=current(); if(!ImpulseRules.CanPay(amount,cost))return false;
        bool applied=false,charged=false; float spent=0; busy=true;
        // The charge is measured as the drop in current() rather than taken from spend. With
        // amount 10 and cost 3: a balance of 7 gives spent 3 and passes; a balance of 8 gives
        // spent 2 and fails, because 8 is above 7; a balance of 10 gives spent 0 and fails. A cost
        // of 0 skips charging entirely.
        try { if(cost>0){ charged=true; try{spend(cost);} finally{spent=Math.Max(0,amount-current());} var after=current(); if(!ImpulseRules.Finite(spent)||spent<=0||!ImpulseRules.Finite(after)||after>Math.Max(0,amount-cost))return false;}
            // If apply is never reached or throws, the finally runs rollback and then refunds
            // exactly the measured spent amount. The refund sits in a nested finally, so it still
            // runs if rollback throws, and busy is cleared last in every case.
            apply(); applied=true; Applied=true; return true; }
        finally { try { if(!applied) try{rollback();} finally { if(charged&&ImpulseRules.Finite(spent)&&spent>0)refund(spent);} } finally{busy=false;} }
    }
}
internal static class ImpulseProjectileClassifier {
    /// <summary>
    /// Reads Attack's private m_character and m_weapon fields.
    /// </summary>
    static readonly HarmonyLib.AccessTools.FieldRef<Attack,Humanoid> Attacker=HarmonyLib.AccessTools.FieldRefAccess<Attack,Humanoid>("m_character");
    static readonly HarmonyLib.AccessTools.FieldRef<Attack,ItemDrop.ItemData> Weapon=HarmonyLib.AccessTools.FieldRefAccess<Attack,ItemDrop.ItemData>("m_weapon");
    internal static ImpulseRejection Classify(Projectile projectile,Character owner,HitData? hit,ItemDrop.ItemData? item,Attack? attack) {
        // This is true only when the attack, item data and hit all exist, the attack's weapon is
        // this same item, and both the attack's character and the hit's attacker are the owner.
        var direct=attack!=null&&item?.m_shared!=null&&hit!=null&&Weapon(attack)==item&&Attacker(attack)==owner&&hit.GetAttacker()==owner;
        if(!projectile)return ImpulseRejection.InvalidLaunch;
        // With no attack, the attack type is None, which the rules report as UnconfirmedSource. A
        // non-zero AoE, hitting mid-flight, or damage from spawned projectiles only each count as
        // an area effect.
        return ImpulseRules.Classify(direct,owner is Player,attack?.m_attackType??Attack.AttackType.None,item?.m_shared?.m_skillType??default,hit?.m_skill??default,attack?.m_attackEitr??0,projectile.m_type,projectile.m_aoe!=0||projectile.m_hitMidFlight||projectile.m_onlySpawnedProjectilesDealDamage);
    }
    internal static bool Finite(Vector3 value)=>ImpulseRules.Finite(value.x)&&ImpulseRules.Finite(value.y)&&ImpulseRules.Finite(value.z);
}
internal static class ImpulseRepeatSetup {
    /// <summary>
    /// __state starts as null, so if the capture throws, the postfix restores nothing. Errors go to
    /// Failure and never stop the native Setup.
    /// </summary>
    [HarmonyLib.HarmonyPriority(800)] static void Prefix(Projectile __instance,out ImpulseService.RepeatSetup? __state) { __state=null; try { __state=ImpulseService.CaptureRepeat(__instance); } catch(Exception exception){ImpulseService.Current?.Failure(exception);} }
    [HarmonyLib.HarmonyPriority(0)] static void Postfix(Projectile __instance,ImpulseService.RepeatSetup? __state){ try { ImpulseService.RestoreRepeat(__instance,__state); } catch(Exception exception){ImpulseService.Current?.Failure(exception);} }
}
internal static class ImpulseReplicaCreated { static void Postfix(Projectile __instance){ try { ImpulseService.Current?.Visuals?.Track(__instance); } catch(Exception exception){ImpulseService.Current?.Failure(exception);} } }
internal static class ImpulsePatchInstaller {
    internal static HarmonyLib.Harmony? Install(BepInEx.Logging.ManualLogSource log) {
        var patches=new HarmonyLib.Harmony("torrorex.utilitysorcery.impulse");
        try {
            patches.Patch(HarmonyLib.AccessTools.Method(typeof(Projectile),"Setup"),prefix:new(typeof(ImpulseRepeatSetup),"Prefix"){priority=HarmonyLib.Priority.First},postfix:new(typeof(ImpulseRepeatSetup),"Postfix"){priority=HarmonyLib.Priority.Last});
            patches.Patch(HarmonyLib.AccessTools.Method(typeof(Projectile),"Awake"),postfix:new(typeof(ImpulseReplicaCreated),"Postfix"));
            return patches;
        } catch(Exception exception) {
            // Removes any hook already applied, so a failure never leaves a half-patched state;
            // the null return makes ImpulseService.Ready false.
            try{patches.UnpatchSelf();}catch(Exception rollback){log.LogError("Impulse patch rollback failed: "+rollback);}
            log.LogError("Impulse disabled: optional Setup/Awake hooks could not be installed. Check Valheim version and other projectile patches. Shift, Telekinesis and other Utility Sorcery systems remain available. "+exception);
            return null;
        }
    }
}
