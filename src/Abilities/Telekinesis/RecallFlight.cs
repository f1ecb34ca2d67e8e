/*
 * Moves one recalled item back to its thrower's hand after a recall shot lands. Initialize binds
 * the component to a RecallService shot and sets a start time after the configured delay.
 * FixedUpdate then calls Tick each physics step. The first tick past the delay moves the shot from
 * Landed to Returning, makes the body kinematic and non-colliding, and measures a bent path to the
 * hand. Later ticks advance progress by speed over path length, and once progress reaches 1 near
 * the hand they attempt the inventory transfer. Each exit goes through Cancel, which restores
 * saved physics, clears the returning lease and destroys the component.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using ElbeTec.Core;
using ElbeTec.Effects;
using ElbeTec.Skills;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis;

internal sealed class RecallFlight:MonoBehaviour
{
    RecallService service;
    RecallService.Shot shot;
    ItemDrop drop;
    ZNetView view;
    Rigidbody body;
    float start;
    float speed;
    float catchDistance;
    float renew;
    bool kinematic;
    bool collisions;
    bool autoPickup;
    bool changed;
    bool inventoryTransferInProgress;
    RecallEffectEvents effects;
#pragma warning disable CS0618
    RigidbodyConstraints constraints;
#pragma warning restore CS0618
    Transform rightHand;
    Vector3 pathOrigin;
    Vector3 pathRight;
    Vector3 lastHandTarget;
    float pathProgress;
    /// <summary>
    /// Filled by RecallReturnPath.Measure when the return starts, then read by
    /// RecallReturnPath.Parameter each tick to turn progress into a path parameter.
    /// </summary>
    readonly float[] pathLengths=new float[33];
    float pathLength;
    float pathHeight;
    float pathWidth;
    readonly RecallMovementWatch movement=new RecallMovementWatch();
    internal float AudioSecondsRemaining
    {
        get
        {
            // Seconds left is the larger of the remaining path length and the straight distance to
            // the hand, divided by speed. With pathLength 10, progress 0.4, distance 4 and speed
            // 12, that is max(6,4)/12 = 0.5 s. It is 0 without a body or owner.
            return
                !body||shot?.Owner==null
                    ?0f
            :Mathf.Max(
                (1f-pathProgress)*pathLength,
                Vector3.Distance(body.position,HandPosition())
            )/speed;
        }
    }
    internal static long Now
    {
        get
        {
            // Network time in ticks, used for lease expiry values; it is 0 before a ZNet instance
            // exists.
            return ZNet.instance?ZNet.instance.GetTime().Ticks:0L;
        }
    }
    internal static bool Locked(ItemDrop item)
    {
        ZNetView view=item?item.GetComponent<ZNetView>():null;
        // True only when the item has a valid network view and its lease reads as a returning
        // item.
        return view&&view.IsValid()
            &&RecallLease.Returning(view.GetZDO());
    }
    /// <summary>
    /// Must run right after the component is added; until then service and shot are null and
    /// FixedUpdate does nothing.
    /// </summary>
    internal void Initialize(RecallService service,RecallService.Shot shot)
    {
        this.service=service;this.shot=shot;
        // The callback reads pathLength and speed when an effect is emitted, so the duration it
        // reports is computed at that moment.
        effects=new(kind=>
        AbilityEffectEvents.Emit(
            kind,shot.Owner,"telekinesis",
            body,shot.Id,pathLength/speed
        ));
        drop=GetComponent<ItemDrop>();view=GetComponent<ZNetView>();
        body=GetComponent<Rigidbody>();
        start=Time.time+service.Config.ReturnDelay.Value;
        speed=AbilityBalanceRuntime
            .Get(shot.Owner,"telekinesis","recall")
            .ReturnSpeed;
        catchDistance=service.Config.CatchDistance.Value;
        // A missing rigidbody, or a start, speed or catch distance that is non-finite, or a speed
        // or catch distance at or below zero, ends the recall at once.
        if(!body||!ImpulseRules.Finite(start)||
            !ImpulseRules.Finite(speed)||speed<=0f||
            !ImpulseRules.Finite(catchDistance)||catchDistance<=0f)
            Cancel();
    }
    void FixedUpdate()
    {
        if(service==null||shot==null)return;
        // Any exception in Tick cancels the recall, so the item stays in the world with its
        // physics restored.
        try{Tick();}
        catch(Exception e)
        {service.Log.LogError(
            "Recall cancelled; keeping the native world item: "+e);
            Cancel();}
    }
    void Tick()
    {
        // Speed is refetched every tick, so balance changes apply mid-flight.
        if(shot.Owner)
            speed=AbilityBalanceRuntime
                .Get(shot.Owner,"telekinesis","recall")
                .ReturnSpeed;
        // The item is abandoned if this client loses network ownership, the stack is not exactly
        // one, or another telekinesis operation holds or awaits it.
        if(!drop||!view||!view.IsValid()||!view.IsOwner()||
            !service.Available(shot.Owner)||!PlayerAuthority.IsWorldReady||
            drop.m_itemData.m_stack!=1||
            TelekinesisNetworkManager.Locked(view.GetZDO().m_uid)!=null||
            TelekinesisNetworkManager.PendingItem(view.GetZDO().m_uid))
        {Cancel();return;}
        if(Time.time<start)return;
        // This block runs once, because the phase leaves Landed here; a failed phase move on
        // either the shot or its inventory operation cancels.
        if(shot.State.Phase==RecallPhase.Landed)
        {
            if(!shot.State.MoveTo(RecallPhase.Returning))
            {Cancel();return;}
            if(shot.InventoryOperation!=null&&
                !shot.InventoryOperation.State.MoveTo(
                    InventoryThrowPhase.Returning)
            )
            {Cancel();return;}
            // The original physics and pickup settings are saved and changed is set, so Cancel
            // knows to put them back.
            kinematic=body.isKinematic;collisions=body.detectCollisions;
            constraints=body.constraints;
            autoPickup=drop.m_autoPickup;changed=true;
            body.linearVelocity=Vector3.zero;
            body.detectCollisions=false;
            body.constraints=RigidbodyConstraints.None;
            // A kinematic, non-colliding body is driven only by MovePosition below; auto pickup is
            // turned off for the whole flight.
            body.isKinematic=true;drop.m_autoPickup=false;
            RecallWorldTracking.PublishReturning(gameObject);
            RecallVfxNotifications.Notify(view);
            VisEquipment visuals=
                shot.Owner.GetVisEquipment();
            rightHand=visuals?visuals.m_rightHand:null;
            pathOrigin=body.position;
            pathRight=shot.Owner.transform.right;
            lastHandTarget=HandPosition();
            float distance=Vector3.Distance(pathOrigin,lastHandTarget);
            pathRight=RecallReturnPath.BendDirection(
                pathOrigin,lastHandTarget,pathRight);
            pathHeight=RecallReturnPath.Height(distance);
            pathWidth=RecallReturnPath.Width(distance);
            // The floor of 0.1 keeps the progress step below from dividing by zero.
            pathLength=Mathf.Max(.1f,RecallReturnPath.Measure(
                pathOrigin,lastHandTarget,pathRight,pathHeight,
                pathWidth,pathLengths));
            effects.Start();
        }
        // The returning lease is written 6 s ahead and renewed every 2 s, so it lapses within 6 s
        // if ticks stop.
        if(Time.time>=renew)
        {view.GetZDO().Set("torrorex.utilitysorcery.zdo.recall.returning_until",
            Now+TimeSpan.FromSeconds(6).Ticks);
            renew=Time.time+2f;}
        Vector3 target=HandPosition();Vector3 position=body.position;
        // Arrival compares against the previous tick's hand target: the item must be within
        // min(catchDistance, 0.2) of it, and the hand must have moved no more than 0.5 since.
        bool arrived=Vector3.Distance(position,lastHandTarget)<=
            Mathf.Min(catchDistance,.2f)&&
            Vector3.Distance(lastHandTarget,target)<=.5f;
        lastHandTarget=target;
        // With speed 10, a fixed step of 0.02 and pathLength 8, progress grows by 0.025 per step
        // and reaches 1 after 40 steps.
        pathProgress=Mathf.Clamp01(
            pathProgress+speed*Time.fixedDeltaTime/pathLength);
        float parameter=RecallReturnPath.Parameter(pathProgress,pathLengths);
        // The path end uses the current hand position, so the curve follows a moving hand.
        Vector3 path=RecallReturnPath.Point(
            pathOrigin,target,pathRight,parameter,pathHeight,pathWidth);
        // MoveTowards caps each step at speed times the fixed step, so a jump in the hand position
        // cannot teleport the item.
        Vector3 next=Vector3.MoveTowards(
            position,path,speed*Time.fixedDeltaTime);
        Vector3 direction=next-position;
        if(direction.sqrMagnitude>.001f)
            body.MoveRotation(Quaternion.LookRotation(direction));
        body.MovePosition(next);
        // When the movement watch reports a correction is needed, the position and rotation are
        // also set directly on the body.
        if(movement.NeedsCorrection(position,Time.fixedDeltaTime))
            CorrectPosition(next,direction);
        // Transfer needs full progress, a distance within catchDistance, and either arrival or a
        // distance within min(catchDistance, 0.2).
        if(pathProgress<1f||
            Vector3.Distance(position,target)>catchDistance||
            !arrived&&Vector3.Distance(position,target)>
                Mathf.Min(catchDistance,.2f))return;
        // These values are captured first, because Cancel clears service.
        ItemDrop.ItemData item=drop.m_itemData;Player player=shot.Owner;
        ManualLogSource log=service.Log;
        SkillService skills=service.Skills;
        float gain=service.Config.SkillGain.Value;
        bool transferred=false;
        effects.BeginTransfer();
        try
        {
            // While this flag is set, a Cancel raised during the transfer leaves the inventory
            // operation alone; the finally block then cancels it only if the transfer failed.
            inventoryTransferInProgress=
                shot.InventoryOperation!=null;
            transferred=RecallTransfer.TryTransfer(
                player,drop,shot.Slot,log,
                shot.InventoryOperation!=null);
        }
        finally
        {
            effects.Transferred(transferred);
            inventoryTransferInProgress=false;
            if(!transferred)
                shot.InventoryOperation?.State.MoveTo(
                    InventoryThrowPhase.Cancelled);
        }
        if(transferred)
        {
            shot.State.MoveTo(RecallPhase.Recovered);
            shot.InventoryOperation?.State.MoveTo(
                InventoryThrowPhase.Recovered);
            // RecoveryAwarded keeps experience to one award per shot.
            if(!shot.RecoveryAwarded)
            {
                shot.RecoveryAwarded=true;
                if(gain>0f)skills.AddExperience(player,"telekinesis",gain);
            }
            // Auto-equip runs only for throws that have no inventory operation.
            if(shot.InventoryOperation==null)
                RecallEquipment.TryEquip(player,item,log);
        }
        // Cancel runs on success too, to restore physics, clear the lease and remove the
        // component.
        Cancel();
    }
    Vector3 HandPosition()
    {
        // Without a right-hand bone, the target is the owner's center point shifted 0.3 to the
        // owner's right.
        return rightHand?rightHand.position:
            shot.Owner.GetCenterPoint()+shot.Owner.transform.right*.3f;
    }
    void CorrectPosition(Vector3 next,Vector3 direction)
    {
        body.position=next;
        if(direction.sqrMagnitude>.001f)
            body.rotation=Quaternion.LookRotation(direction);
    }
    internal void Cancel()
    {
        effects?.Cancel();
        // Service is cleared first, so the OnDisable raised by disabling below does not call
        // Cancel again.
        ManualLogSource log=service?.Log;service=null;
        RecallWorldTracking.Release(gameObject);
        shot?.State.MoveTo(RecallPhase.Cancelled);
        if(!inventoryTransferInProgress)
            shot?.InventoryOperation?.State.MoveTo(
                InventoryThrowPhase.Cancelled);
        // Clearing the lease writes 0; if that fails, the lease still expires on its own within
        // its 6 s window.
        try{if(view&&view.IsValid()&&view.IsOwner())
                view.GetZDO().Set("torrorex.utilitysorcery.zdo.recall.returning_until",0L);}
        catch(Exception e)
        {if(log!=null)log.LogError(
            "Recall lease cleanup failed; lease will expire: "+e);}
        try{if(changed)
            {
                if(drop)drop.m_autoPickup=autoPickup;
                if(body)
                {body.isKinematic=kinematic;body.detectCollisions=collisions;
                    body.constraints=constraints;
                    // A body that was not kinematic before also gets zero velocity when it is
                    // handed back to physics.
                    if(!kinematic)body.linearVelocity=Vector3.zero;}
                changed=false;
            }}
        catch(Exception e)
        {if(log!=null)log.LogError(
            "Recall could not restore world item physics: "+e);}
        enabled=false;Destroy(this);
    }
    internal Player Owner{get{return shot?.Owner;}}
    void OnDisable()
    {
        // OnDisable cancels only while the recall is still active; after Cancel, service is null.
        if(service!=null)Cancel();
    }
}
