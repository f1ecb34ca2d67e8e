/*
 * Sends debug progression requests from a client to the server for authorization and applies them
 * locally once the server agrees. Update registers the two routed RPCs whenever the ZRoutedRpc
 * instance changes. It also expires a pending request on timeout or when the player, character or
 * server no longer match. Only one request is pending at a time. Its id, player, character, server
 * and saved progression string are kept until a reply, a timeout or a reset. The server only
 * answers yes or no, and the client then calls ProgressionService.CompleteDebug.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn;
using UnityEngine;

namespace ElbeTec.Progression;

internal sealed class ProgressionDebugNetwork : MonoBehaviour
{
    /// <summary>
    /// Per-sender time before which further requests are ignored; only the server fills it.
    /// </summary>
    private readonly Dictionary<long, float> nextRequest = new();
    private Core.ModConfig? config;
    private ProgressionService? service;
    private ManualLogSource? logger;
    private ZRoutedRpc? router;
    private Player? pendingPlayer;
    private ZDOID pendingCharacter;
    private string? pendingId, pendingAbility, pendingModifier, pendingSave;
    private DebugProgressionOperation pendingOperation;
    private float deadline;
    private long pendingServer;

    internal void Initialize(Core.ModConfig config,ProgressionService service,ManualLogSource logger)
    {
        this.config=config;this.service=service;this.logger=logger;service.DebugNetwork=this;
    }

    /// <summary>
    /// A host uses its own UID and a client uses the server peer's UID; 0 means no server is known.
    /// </summary>
    private long Server => ZNet.instance && ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance?.GetServerPeer()?.m_uid ?? 0;
    private void Update()
    {
        if(config==null)return;
        if(!ZNet.instance||!ZNetScene.instance||ZRoutedRpc.instance==null){router=null;ClearPending();nextRequest.Clear();return;}
        // A new router means a new session, so the handlers are registered on it and old pending
        // state and rate limits are dropped.
        if(!ReferenceEquals(router,ZRoutedRpc.instance)){ClearPending();nextRequest.Clear();router=ZRoutedRpc.instance;
            router.Register<ZPackage>("torrorex.utilitysorcery.rpc.progression_debug.request.v1",ReceiveRequest);router.Register<ZPackage>("torrorex.utilitysorcery.rpc.progression_debug.reply.v1",ReceiveReply);}
        // A pending request fails after 10 seconds, or once the player can no longer debug, has
        // switched character or the server has changed. Pending state is cleared before
        // CompleteDebug is called with false.
        if(pendingId!=null&&(Time.realtimeSinceStartup>=deadline||!service!.CanDebug(pendingPlayer)||
            pendingPlayer!.GetZDOID()!=pendingCharacter||Server!=pendingServer))
        {var player=pendingPlayer;var op=pendingOperation;var ability=pendingAbility;var modifier=pendingModifier;ClearPending();service!.CompleteDebug(player!,op,ability,modifier,false);}
    }

    internal bool Request(Player player,DebugProgressionOperation operation,string? ability,string? modifier)
    {
        if(router==null||pendingId!=null||!service!.CanDebug(player)||Server==0)return false;
        // On the host no round trip is needed, so the operation completes at once as authorized.
        if(ZNet.instance!.IsServer()){service!.CompleteDebug(player,operation,ability,modifier,true);return true;}
        // The 32-character Guid in N format is the request id, which the server checks and sends
        // back.
        pendingPlayer=player;pendingCharacter=player.GetZDOID();pendingServer=Server;pendingId=Guid.NewGuid().ToString("N");
        pendingOperation=operation;pendingAbility=ability;pendingModifier=modifier;deadline=Time.realtimeSinceStartup+10;
        // The saved progression string is kept so that the reply can be rejected if the save
        // changed in the meantime.
        player.m_customData.TryGetValue("torrorex.utilitysorcery.save.progression",out pendingSave);
        var package=new ZPackage();package.Write(pendingId);package.Write(pendingCharacter);package.Write((int)operation);package.Write(ability);package.Write(modifier);
        router.InvokeRoutedRPC(pendingServer,"torrorex.utilitysorcery.rpc.progression_debug.request.v1",package);
        return true;
    }

    private void ReceiveRequest(long sender,ZPackage package)
    {
        if(!this||!isActiveAndEnabled||!ZNet.instance||!ZNet.instance.IsServer())return;
        if(!(ZNet.instance.GetPeer(sender) is {} peer)||peer.m_server)return;
        // Requests from the same peer that arrive less than 0.1 seconds apart are dropped.
        if(nextRequest.TryGetValue(sender,out var next)&&Time.realtimeSinceStartup<next)return;
        nextRequest[sender]=Time.realtimeSinceStartup+.1f;
        try{
        if(package.Size()>1024)return;
        var id=package.ReadString();
        var character=package.ReadZDOID();
        var operation=(DebugProgressionOperation)package.ReadInt();
        var ability=package.ReadString();
        var modifier=package.ReadString();
        // The id must have the 32-character form, and the character in the request must be the
        // peer's own character.
        if(id.Length!=32||character!=peer.m_characterID)return;
        var zdo=ZDOMan.instance?.GetZDO(character);
        // Authorization needs debug mode on the server, an admin sender that owns the character's
        // ZDO, and an operation that ValidOperation accepts.
        var authorized=config!.DebugMode.Value&&ZNet.instance.IsAdmin(sender)&&zdo!=null&&zdo.GetOwner()==sender&&service!.ValidOperation(operation,ability,modifier);
        var reply=new ZPackage();reply.Write(id);reply.Write(authorized);
        router!.InvokeRoutedRPC(sender,"torrorex.utilitysorcery.rpc.progression_debug.reply.v1",reply);}
        catch(Exception exception){logger!.LogWarning($"Malformed progression debug request from peer {sender}: {exception.Message}");}
    }

    private void ReceiveReply(long sender,ZPackage package)
    {
        // A reply counts only if it comes from the server the request was sent to, and that server
        // must still be the current one.
        if(!this||!isActiveAndEnabled||pendingId==null||sender!=pendingServer||sender!=Server)return;
        try{
        if(package.Size()>128||package.ReadString()!=pendingId)return;
        var authorized=package.ReadBool();
        var player=pendingPlayer;var op=pendingOperation;var ability=pendingAbility;var modifier=pendingModifier;
        // Success also requires that the reply came before the deadline, that the player can still
        // debug with the same character, and that the saved progression string still matches the
        // one taken in Request.
        var success=authorized&&Time.realtimeSinceStartup<deadline&&service!.CanDebug(player)&&
            player!.GetZDOID()==pendingCharacter&&(player.m_customData.TryGetValue("torrorex.utilitysorcery.save.progression",out var save)?save:null)==pendingSave;
        ClearPending();service!.CompleteDebug(player!,op,ability,modifier,success);}
        catch(Exception exception){logger!.LogWarning($"Malformed progression debug reply: {exception.Message}");ClearPending();}
    }

    /// <summary>
    /// A null pendingId means no request is pending.
    /// </summary>
    private void ClearPending(){pendingId=null;pendingPlayer=null;pendingSave=null;}
    private void OnDisable(){ClearPending();nextRequest.Clear();}
}
