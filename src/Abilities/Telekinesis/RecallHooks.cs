/*
 * Installs the Harmony patches that connect recall to native projectile, item, network, scene and
 * inventory code. Install applies five patches as a set; if any step throws, it unpatches what it
 * applied and returns null, so recall stays off while ordinary throws still work. The transpiler
 * reroutes the single native DropItem call in Projectile.SpawnOnHit through Drop, which adds the
 * projectile so the spawned item can be tied to its recall shot. The other patches forward scene
 * unloading, network data, inventory changes and item start to recall helpers; the unload and item
 * start hooks turn their exceptions into log entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis;

internal static class RecallHooks
{
    /// <summary>
    /// Only the first KeepLoaded failure is logged; Install resets the flag.
    /// </summary>
    static bool retentionFailureLogged;

    internal static Harmony Install(ManualLogSource log)
    {
        retentionFailureLogged=false;
        Harmony h=new("torrorex.utilitysorcery.recall");
        try
        {
            h.Patch(
                AccessTools.Method(typeof(Projectile),"SpawnOnHit"),
                transpiler:new(typeof(RecallHooks),
                    nameof(Transpiler)));
            h.Patch(
                AccessTools.Method(typeof(ItemDrop),"Start"),
                postfix:new(typeof(RecallHooks),
                    nameof(ItemStarted)));
            h.Patch(
                AccessTools.Method(
                    typeof(ZDO),"Deserialize",new[]{typeof(ZPackage)}),
                postfix:new(typeof(RecallHooks),
                    nameof(NetworkDataReceived)));
            h.Patch(
                AccessTools.Method(typeof(ZNetScene),"RemoveObjects"),
                prefix:new(typeof(RecallHooks),
                    nameof(KeepLoaded)));
            h.Patch(
                AccessTools.Method(
                    typeof(Inventory),"Changed",
                    new[]{typeof(bool),typeof(bool)}),
                prefix:new(typeof(RecallHooks),
                    nameof(InventoryChanging)));
            return h;
        }
        catch(Exception e)
        {
            // Rollback removes every patch made under this Harmony id; a rollback failure is
            // logged, and the original error is still reported.
            try{h.UnpatchSelf();}
            catch(Exception rollback)
            {log.LogError("Recall rollback failed: "+rollback);}
            log.LogError(
                "Recall disabled: projectile/item hooks are incompatible; "+
                "ordinary throws remain available. "+e);
            return null;
        }
    }

    internal static IEnumerable<CodeInstruction>
        Transpiler(IEnumerable<CodeInstruction> input)
    {List<CodeInstruction> instructions=input.ToList();
        MethodInfo drop=typeof(ItemDrop).GetMethod(
            nameof(ItemDrop.DropItem),
            new[]{typeof(ItemDrop.ItemData),typeof(int),
                typeof(Vector3),typeof(Quaternion)});
        // Zero or several matching calls throw, which makes Install roll back and disable recall.
        if(instructions.Count(i=>i.Calls(drop))!=1)
            throw new InvalidOperationException(
                "Recall expected one native item-respawn call in "+
                "Projectile.SpawnOnHit.");
        foreach(CodeInstruction instruction in instructions)
        {
            if(!instruction.Calls(drop))
            {yield return instruction;continue;}
            // The call is rewritten in place, which keeps its labels and exception blocks. It
            // becomes ldarg.0, pushing the projectile after DropItem's four arguments, and a call
            // to Drop follows, whose parameter list matches that stack.
            instruction.opcode=OpCodes.Ldarg_0;
            instruction.operand=null;
            yield return instruction;
            yield return new CodeInstruction(OpCodes.Call,
                typeof(RecallHooks).GetMethod(nameof(Drop),
                    BindingFlags.Static|BindingFlags.NonPublic));
        }
    }

    /// <summary>
    /// Works when no shot matches: the ticket state may be null. The result is whatever
    /// RecallDropAttempt.Execute returns, given callbacks that perform the native drop, report it
    /// to the service, release the projectile's world tracking and log a failure.
    /// </summary>
    static ItemDrop Drop(
        ItemDrop.ItemData source,int amount,Vector3 position,
        Quaternion rotation,Projectile projectile)
    {
        RecallService.Shot ticket=
            RecallService.Current?.DropTicket(projectile,source);
        return RecallDropAttempt.Execute(
            ticket?.State,
            ()=>ItemDrop.DropItem(source,amount,position,rotation),
            result=>RecallService.Current?.Dropped(
                projectile,source,result),
            ()=>{if(projectile)
                RecallWorldTracking.Release(
                    projectile.gameObject);},
            error=>
            {
                RecallService service=RecallService.Current;
                if(service!=null)service.Log.LogError(
                    "Recall native drop attempt failed; no retry: "+error);
            });
    }

    static void NetworkDataReceived(ZDO __instance)
    {RecallVfxNotifications.NetworkDataReceived(__instance);}

    /// <summary>
    /// Prefix on ZNetScene.RemoveObjects that receives its list of nearby objects; exceptions are
    /// caught so scene unloading still runs.
    /// </summary>
    static void KeepLoaded(List<ZDO> currentNearObjects)
    {
        try{RecallWorldTracking.KeepLoaded(currentNearObjects);}
        catch(Exception e)
        {
            if(retentionFailureLogged)return;
            retentionFailureLogged=true;
            RecallService service=RecallService.Current;
            if(service!=null)service.Log.LogError(
                "Recall could not retain distant weapon: "+e);
        }
    }

    /// <summary>
    /// Prefix, so both recorders run before Inventory.Changed does.
    /// </summary>
    static void InventoryChanging(Inventory __instance)
    {
        RecallTransfer.RecordNativeCommit(__instance);
        InventoryQuickThrowExtraction.RecordNativeRemoval(
            __instance);
    }

    static void ItemStarted(ItemDrop __instance)
    {
        try{RecallVfxNotifications.Attach(__instance);}
        catch(Exception e)
        {
            RecallService service=RecallService.Current;
            if(service!=null)service.Log.LogWarning(
                "Recall visual observation failed: "+e);
        }
    }
}
