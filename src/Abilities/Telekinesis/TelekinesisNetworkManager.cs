/*
 * Routes telekinesis requests from the local player to the server peer and applies the server's
 * replies on this machine, for both world objects and inventory quick throws. Update runs every
 * 0.2 s of real time. When the routed RPC instance changes, it clears all state and registers the
 * request and reply handlers; on the server it also creates a new epoch and server object. It then
 * sends a Hello every 3 s, and every second it sends heartbeats for local leases and retries
 * pending item corrections. Every message goes through Send with an op, epoch and id header, and
 * replies whose epoch does not match the current one are dropped. Leases, receipts and the id sets
 * are kept per world session and are all emptied by ResetWorld.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using ElbeTec.Core;
using ElbeTec.Effects;
using ElbeTec.Progression;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis {
    internal sealed class TelekinesisNetworkManager : MonoBehaviour {
        internal static bool ChangingOwner;
        /// <summary>
        /// The routed RPC instance the handlers were registered on. Update compares it by reference
        /// with the live instance to detect a new world session.
        /// </summary>
        private ZRoutedRpc router;
        private TelekinesisServer server;
        /// <summary>
        /// On the server this is a new 32-character "N" GUID for each session; on a client it is
        /// copied from the Welcome reply. While it is null, Ready is false.
        /// </summary>
        private string epoch;
        /// <summary>
        /// Incremented before each acquire, inventory request and resume, so the server receives
        /// strictly rising order values from this peer.
        /// </summary>
        private long requestOrder;
        private float nextTick, nextHeartbeat, nextHello;
        internal static TelekinesisNetworkManager Current { get; private set; }
        internal TelekinesisConfig Config { get; private set; }
        internal ManualLogSource Log { get; private set; }
        /// <summary>
        /// Keyed by request id. A Lease reply replaces the whole entry, keeping only the local-only
        /// fields copied in ReceiveReply.
        /// </summary>
        internal readonly Dictionary<string, TelekinesisLease> Leases = new Dictionary<string, TelekinesisLease>();
        /// <summary>
        /// Maps each lease id to its damage sequence numbers and whether damage was applied, so a
        /// resent ApplyDamage gets the stored answer instead of dealing damage again.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, bool>> receipts = new Dictionary<string, Dictionary<int, bool>>();
        /// <summary>
        /// Ids this machine started through Acquire. Only these get heartbeats and are released on
        /// Shutdown.
        /// </summary>
        private readonly HashSet<string> localRequests = new HashSet<string>();
        /// <summary>
        /// "ended" holds ids whose Release was already sent, so each is sent once. "released" holds
        /// ids the server reported Released, so later non-Released updates for them are dropped.
        /// </summary>
        private readonly HashSet<string> ended = new HashSet<string>(), released = new HashSet<string>();
        /// <summary>
        /// Maps each item ZDO to the data revision it must reach before the loaded item reloads its
        /// data.
        /// </summary>
        private readonly Dictionary<ZDOID, uint> corrections = new Dictionary<ZDOID, uint>();
        /// <summary>
        /// Highest Result order seen per item; equal or older results are ignored.
        /// </summary>
        private readonly Dictionary<ZDOID, long> resultOrder = new Dictionary<ZDOID, long>();
        private readonly Dictionary<string, InventoryQuickThrowOperation> inventoryOperations = new Dictionary<string, InventoryQuickThrowOperation>();
        private readonly Dictionary<string, QuickThrowWorldSplit> worldSplits = new Dictionary<string, QuickThrowWorldSplit>();
        /// <summary>
        /// True while any registered operation is still in the Inventory or WorldPrepared phase.
        /// </summary>
        internal bool InventoryPending {
            get {
                foreach (var operation in inventoryOperations.Values) if (operation.State.Phase == InventoryThrowPhase.Inventory || operation.State.Phase == InventoryThrowPhase.WorldPrepared) return true;
                return false;
            }
        }
        internal void RequestInventory(InventoryQuickThrowOperation operation, int prefab, float skill) {
            // Dictionary.Add throws on a duplicate id. The entry is registered before sending so a
            // fast permit reply can find it, and it is removed again if Send throws.
            inventoryOperations.Add(operation.Id, operation);
            try { Send(ServerPeer, TelekinesisMessage.InventoryRequest, operation.Id, p => { p.Write(++requestOrder); p.Write(prefab); p.Write(skill); }, false); } catch { inventoryOperations.Remove(operation.Id); throw; }
        }
        internal void ForgetInventory(InventoryQuickThrowOperation operation) {
            // The cancel is sent only for an operation that was still registered, so a second call
            // does nothing.
            if (!inventoryOperations.Remove(operation.Id)) return;
            if (Ready) Send(ServerPeer, TelekinesisMessage.InventoryCancel, operation.Id, null, false);
        }
        /// <summary>
        /// A client becomes Ready only after a Welcome reply has set the epoch.
        /// </summary>
        internal bool Ready => router != null && epoch != null && ZNet.instance && ZNetScene.instance && isActiveAndEnabled;
        /// <summary>
        /// The server addresses itself by its own UID. A client with no server peer gets 0, and
        /// Send drops requests addressed to 0.
        /// </summary>
        internal long ServerPeer => ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0;

        /// <summary>
        /// Update does nothing until Config is set here.
        /// </summary>
        internal void Initialize(TelekinesisConfig config, ManualLogSource log) { Config = config; Log = log; Current = this; }

        void Update() {
            // Real time is used, so throttling ignores time scale and pauses.
            if (Config == null || Time.realtimeSinceStartup < nextTick) return;
            nextTick = Time.realtimeSinceStartup + 0.2f;
            // Without the network singletons, all session state is dropped. The router becomes
            // null so the next usable tick registers again.
            if (!ZNet.instance || !ZNetScene.instance || ZRoutedRpc.instance == null) { ResetWorld(); return; }
            try {
                TelekinesisPowerState.Publish(Player.m_localPlayer);
                // A quick-throw publish failure disables only that service, and the rest of the
                // tick continues.
                try { QuickThrowService.Current?.Publish(Player.m_localPlayer); }
                catch (Exception exception) { QuickThrowService.Current?.Disable(exception, Log); }
                if (router != ZRoutedRpc.instance) {
                    ResetWorld(); router = ZRoutedRpc.instance; TelekinesisPermissions.Initialize();
                    // Only the server creates an epoch here; clients wait for Welcome.
                    if (ZNet.instance.IsServer()) { epoch = Guid.NewGuid().ToString("N"); server = new TelekinesisServer(this); }
                    router.Register("torrorex.utilitysorcery.rpc.telekinesis.request.v1", new Action<long, ZPackage>(ReceiveRequest));
                    router.Register("torrorex.utilitysorcery.rpc.telekinesis.reply.v1", new Action<long, ZPackage>(ReceiveReply));
                    // Resetting the deadline makes the Hello below go out on this same tick.
                    nextHello = 0;
                }
                server?.Tick();
                // A Hello is sent with an empty id. ReceiveRequest accepts Hello even when the
                // epoch does not match, so a client that has no epoch yet can still reach the
                // server.
                if (Time.realtimeSinceStartup >= nextHello) { nextHello = Time.realtimeSinceStartup + 3f; Send(ServerPeer, TelekinesisMessage.Hello, "", null, false); }
                if (Time.realtimeSinceStartup >= nextHeartbeat) {
                    nextHeartbeat = Time.realtimeSinceStartup + 1f;
                    // The keys are copied because CorrectLoadedItem removes entries. A loaded item
                    // is corrected, an item whose ZDO is gone is dropped, and any entry still left
                    // re-requests its ZDO each second.
                    foreach (var id in new List<ZDOID>(corrections.Keys)) {
                        var loaded = ZNetScene.instance.FindInstance(id);
                        if (loaded && loaded.GetComponent<ItemDrop>()) CorrectLoadedItem(loaded.GetComponent<ItemDrop>());
                        else if (ZDOMan.instance.GetZDO(id) == null) corrections.Remove(id);
                        if (corrections.ContainsKey(id)) ZDOMan.instance.RequestZDO(id);
                    }
                    // Each local request that has not ended gets a heartbeat with held seconds,
                    // concentration spent and the suspension meter. If the local player no longer
                    // qualifies, the request is released instead. An id whose lease is already
                    // gone sends nothing.
                    foreach (var id in new List<string>(localRequests)) {
                        if (ended.Contains(id)) continue;
                        TelekinesisLease lease = Get(id);
                        if (!LocalPlayerValid(lease)) { Release(id); continue; }
                        if (lease != null) {
                            float held = lease.HeldSeconds;
                            float spent = lease.ConcentrationSpent;
                            float meter = SuspensionService.Current ? SuspensionService.Current.Level(Player.m_localPlayer) : 0f;
                            Send(ServerPeer, TelekinesisMessage.Heartbeat, id, p => { p.Write(held); p.Write(spent); p.Write(meter); }, false);
                        }
                    }
                }
                // A lease expires when it has not been updated for twice NetworkTimeout; for
                // example, a 5 s timeout gives 10 s. Expiry removes it from Leases, receipts and
                // localRequests, but not from ended or released.
                foreach (var lease in new List<TelekinesisLease>(Leases.Values))
                    if (TelekinesisNetworkState.Expired(Time.realtimeSinceStartup, lease.Updated, Config.NetworkTimeout.Value * 2f)) { lease.Diagnostics?.Finish("LeaseExpired"); Leases.Remove(lease.Id); receipts.Remove(lease.Id); localRequests.Remove(lease.Id); }
            } catch (Exception e) { Log.LogError("Telekinesis network tick: " + e); }
        }
        /// <summary>
        /// The checks run in order: world ready, local ownership, alive, not teleporting or in a
        /// cutscene, an active ability controller, the ability condition, then awakening.
        /// </summary>
        private bool LocalPlayerValid(TelekinesisLease lease) {
            var player = Player.m_localPlayer;
            var controller = player ? player.GetComponent<AbilityController>() : null;
            if (!PlayerAuthority.IsWorldReady || !PlayerAuthority.IsLocalOwner(player) || player.IsDead() || player.IsTeleporting() || player.InCutscene() || !controller || !controller.isActiveAndEnabled) return false;
            // A suspended lease needs the suspension service enabled for the player. Any other
            // state, including no lease, needs telekinesis to be the selected ability.
            if (!(lease != null && lease.Phase == TelekinesisPhase.Suspended ? SuspensionService.Current && SuspensionService.Current.Enabled(player) : controller.SelectedAbilityId == "telekinesis")) return false;
            return SorceryAwakeningService.Current?.IsAwakened(player) ?? false;
        }

        internal TelekinesisLease Get(string id) => id != null && Leases.TryGetValue(id, out var lease) ? lease : null;
        /// <summary>
        /// Returns the first lease on this object that is not Released and was updated within twice
        /// the timeout. Returns null whenever the manager is missing or not Ready.
        /// </summary>
        internal static TelekinesisLease Locked(ZDOID id) {
            if (!Current || !Current.Ready) return null;
            foreach (var lease in Current.Leases.Values)
                if (lease.Object == id && lease.Phase != TelekinesisPhase.Released && Time.realtimeSinceStartup - lease.Updated <= Current.Config.NetworkTimeout.Value * 2f)
                    return lease;
            return null;
        }
        internal static bool PendingItem(ZDOID id) => Current && Current.corrections.ContainsKey(id);

        /// <summary>
        /// The lease is added locally at once with this peer and character, before any server
        /// answer; later Lease replies replace it. An inventory throw reuses the operation id, so
        /// replies for the operation and the lease share one key.
        /// </summary>
        internal string Acquire(Player player, TelekinesisTargetAdapter target, float skill, bool quick = false, Vector3 aim = default, ZDOID opponent = default, Vector3 viewOrigin = default, Vector3 viewDirection = default, string inventoryOperation = null) {
            TelekinesisPowerState.Publish(player);
            string id = inventoryOperation ?? Guid.NewGuid().ToString("N");
            localRequests.Add(id);
            Leases[id] = new TelekinesisLease { Id = id, Object = target.View.GetZDO().m_uid, Peer = ZNet.GetUID(), Character = player.GetZDOID(), PlayerId = player.GetPlayerID(), Updated = Time.realtimeSinceStartup };
            // The payload is the order, the target ZDO and the skill. Quick throws add the aim,
            // the opponent and the view ray, and inventory throws add the target's data revision.
            Send(ServerPeer, inventoryOperation != null ? TelekinesisMessage.InventoryAcquire : quick ? TelekinesisMessage.QuickAcquire : TelekinesisMessage.Acquire, id, p => {
                p.Write(++requestOrder); p.Write(target.View.GetZDO().m_uid); p.Write(skill);
                if (quick) { p.Write(aim); p.Write(opponent); p.Write(viewOrigin); p.Write(viewDirection); }
                if (inventoryOperation != null) p.Write((long)target.View.GetZDO().DataRevision);
            }, false);
            return id;
        }
        internal void Launch(string id) { Send(ServerPeer, TelekinesisMessage.Launch, id, null, false); }
        internal void Suspend(string id) { Send(ServerPeer, TelekinesisMessage.Suspend, id, null, false); }
        /// <summary>
        /// The new order is stored on the lease so that ReceiveResumeResult can match the server's
        /// answer to this attempt. Any earlier rejection is cleared.
        /// </summary>
        internal void Resume(string id, float skill) {
            var lease = Get(id);
            if (lease == null) return;
            TelekinesisPowerState.Publish(Player.m_localPlayer);
            lease.ResumeOrder = ++requestOrder;
            lease.ResumeRejected = false;
            long order = lease.ResumeOrder;
            Send(ServerPeer, TelekinesisMessage.Resume, id, p => { p.Write(order); p.Write(skill); }, false);
        }
        internal void Launched(string id) { Send(ServerPeer, TelekinesisMessage.Launched, id, null, false); }
        internal void QuickPrepare(string id) { Send(ServerPeer, TelekinesisMessage.QuickPrepare, id, null, false); }
        /// <summary>
        /// ended.Add returns false for a repeat, so at most one Release goes out per id. When not
        /// Ready, nothing is sent and the id is not marked.
        /// </summary>
        internal void Release(string id) { if (Ready && id != null && ended.Add(id)) Send(ServerPeer, TelekinesisMessage.Release, id, null, false); }
        internal void Impact(string id, Collider collider, Vector3 point, Vector3 normal, Vector3 relative) {
            var lease = Get(id);
            // Impacts are reported only for launching or launched leases that have not ended.
            if (lease == null || (lease.Phase != TelekinesisPhase.Launched && lease.Phase != TelekinesisPhase.Launching) || ended.Contains(id)) return;
            GameObject root = Projectile.FindHitObject(collider);
            var hitCharacter = root ? root.GetComponent<Character>() : null;
            // A character's view override takes precedence over the view on the hit root.
            ZNetView view = hitCharacter && hitCharacter.m_nViewOverride
                ? hitCharacter.m_nViewOverride
                : root ? root.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid()) return;
            // Impact and NearImpact share this counter, so every report gets a new sequence.
            // ReceiveReply carries the counter over when a lease is replaced.
            int sequence = ++lease.ImpactSequence;
            Send(ServerPeer, TelekinesisMessage.Impact, id, p => { p.Write(sequence); p.Write(view.GetZDO().m_uid); p.Write(point); p.Write(normal); p.Write(relative); }, false);
        }
        internal bool NearImpact(string id) {
            var lease = Get(id);
            // Returns false without sending when near misses are not enabled for the lease, the
            // lease has ended, or it is not in flight. True means a report was sent.
            if (!QuickThrowNearMiss.Enabled(lease) || ended.Contains(id) || (lease.Phase != TelekinesisPhase.Launched && lease.Phase != TelekinesisPhase.Launching)) return false;
            int sequence = ++lease.ImpactSequence;
            Send(ServerPeer, TelekinesisMessage.NearImpact, id, p => { p.Write(sequence); p.Write(lease.QuickTarget); }, false);
            return true;
        }

        /// <summary>
        /// Writes the header as the op int, the epoch (or "" when there is none) and the id,
        /// followed by the optional payload. Requests to peer 0 are skipped, but replies are sent
        /// to any peer.
        /// </summary>
        internal void Send(long peer, TelekinesisMessage op, string id, Action<ZPackage> write, bool reply) {
            if (router == null || (peer == 0 && !reply)) return;
            var p = new ZPackage(); p.Write((int)op); p.Write(epoch ?? ""); p.Write(id); write?.Invoke(p);
            router.InvokeRoutedRPC(peer, reply ? "torrorex.utilitysorcery.rpc.telekinesis.reply.v1" : "torrorex.utilitysorcery.rpc.telekinesis.request.v1", p);
        }
        private void ReceiveRequest(long sender, ZPackage p) {
            // Only an active server with a server object handles requests. Packets over 66000
            // bytes are dropped.
            if (!this || !isActiveAndEnabled || !ZNet.instance || server == null || !ZNet.instance.IsServer() || p.Size() > 66000) return;
            // Ids and epochs longer than 32 characters are dropped. A read error from a short
            // packet ends in the warning below.
            try { var op = (TelekinesisMessage)p.ReadInt(); var e = p.ReadString(); var id = p.ReadString(); if (id.Length > 32 || e.Length > 32 || op != TelekinesisMessage.Hello && e != epoch) return; server.Receive(sender, op, id, p); }
            catch (Exception e) { Log.LogWarning("Telekinesis rejected malformed request from " + sender + ": " + e.Message); }
        }
        private void ReceiveReply(long sender, ZPackage p) {
            // Replies are accepted only from the current server peer.
            if (!this || !isActiveAndEnabled || !ZNet.instance || !ZNetScene.instance || sender != ServerPeer || p.Size() > 66000) return;
            try {
                var op = (TelekinesisMessage)p.ReadInt(); var e = p.ReadString(); var id = p.ReadString();
                // Welcome sets the epoch from its header without any other check.
                if (op == TelekinesisMessage.Welcome) { epoch = e; return; }
                if (e != epoch || id.Length > 32) return;
                switch (op) {
                    case TelekinesisMessage.InventoryPermit: {
                        bool recall = p.ReadBool();
                        if (inventoryOperations.TryGetValue(id, out var operation)) operation.Permit(recall);
                        break; }
                    case TelekinesisMessage.InventoryResolved: {
                        var item = p.ReadZDOID(); long revision = p.ReadLong(); bool survived = p.ReadBool();
                        bool recallAuthorized = p.ReadBool();
                        bool launched = p.ReadBool();
                        // Revisions outside uint range are ignored before the cast.
                        if (revision >= 0 && revision <= uint.MaxValue && inventoryOperations.TryGetValue(id, out var operation)) operation.Resolve(item, (uint)revision, survived, recallAuthorized, launched);
                        break; }
                    case TelekinesisMessage.Lease: {
                        var lease = TelekinesisLease.Read(p);
                        // Once an id has been seen as Released, only further Released updates for
                        // it are accepted.
                        if (lease.Phase != TelekinesisPhase.Released && released.Contains(lease.Id)) return;
                        var old = Get(lease.Id);
                        // Older revisions are dropped, and an equal revision still replaces the
                        // stored lease.
                        if (old != null && old.Revision > lease.Revision) return;
                        // The lease read from the packet is a new object, so the fields kept only
                        // on this machine are copied from the previous one.
                        lease.ImpactSequence = old != null ? old.ImpactSequence : 0;
                        lease.Diagnostics = old != null ? old.Diagnostics : null;
                        lease.Motion = old != null ? old.Motion : null;
                        lease.ResumeOrder = old != null ? old.ResumeOrder : 0;
                        lease.ResumeRejected = old != null && old.ResumeRejected;
                        lease.Diagnostics?.Confirm(lease);
                        // For this peer's own lease, held time and concentration keep the larger
                        // value, so a server copy cannot move local counters backwards.
                        if (lease.Peer == ZNet.GetUID() && old != null) { lease.HeldSeconds = Mathf.Max(lease.HeldSeconds, old.HeldSeconds); lease.ConcentrationSpent = Mathf.Max(lease.ConcentrationSpent, old.ConcentrationSpent); }
                        Leases[lease.Id] = lease;
                        // A Released lease stays in Leases but is marked released and removed from
                        // the request, receipt and split tables.
                        if (lease.Phase == TelekinesisPhase.Released) { lease.Diagnostics?.Finish("LeaseEndedWithoutConfirmedHit"); released.Add(lease.Id); localRequests.Remove(lease.Id); receipts.Remove(lease.Id); worldSplits.Remove(lease.Id); }
                        AbilityEffectEvents.Emit(AbilityEffectKind.TelekinesisStateChanged, null, "telekinesis");
                        break; }
                    case TelekinesisMessage.ResumeResult: {
                        long order = p.ReadLong();
                        bool success = p.ReadBool();
                        // Passes the order along so the lease can match it against its stored
                        // ResumeOrder.
                        Get(id)?.ReceiveResumeResult(order, success);
                        break; }
                    case TelekinesisMessage.Prepare: Prepare(id); break;
                    case TelekinesisMessage.LaunchCharge: ChargeLaunch(id, p); break;
                    case TelekinesisMessage.SplitPrepare: SplitWorld(id, p.ReadInt()); break;
                    case TelekinesisMessage.NearResult: {
                        bool success = p.ReadBool();
                        var reason = p.ReadString();
                        var point = p.ReadVector3();
                        var near = Get(id);
                        if (success && near != null) near.Diagnostics?.Mark(point);
                        // Only this peer's own quick lease, on a "ConfirmedNearHit", stops its
                        // object locally. Every near result still finishes diagnostics.
                        if (success && reason == "ConfirmedNearHit" && near != null && near.Quick && near.Peer == ZNet.GetUID()) {
                            var local = TelekinesisNetworkObject.Instance(near.Object);
                            TelekinesisImpactStop.Apply(local, null);
                        }
                        if (near != null) near.Diagnostics?.Finish(reason);
                        break; }
                    case TelekinesisMessage.ApplyDamage: ApplyDamage(id, p); break;
                    case TelekinesisMessage.Result: {
                        // Results are ordered per item; for example, order 7 arriving after order
                        // 9 is ignored. The stored revision waits until CorrectLoadedItem sees the
                        // ZDO reach it.
                        long order = p.ReadLong(); var item = p.ReadZDOID(); var rev = (uint)p.ReadLong();
                        if (resultOrder.TryGetValue(item, out long old) && order <= old) return;
                        resultOrder[item] = order; corrections[item] = rev; ZDOMan.instance.RequestZDO(item); break; }
                    case TelekinesisMessage.Reject: {
                        var reason = p.ReadString();
                        // A rejection marks the inventory operation and sets the local lease to
                        // Released without adding it to the released set.
                        if (inventoryOperations.TryGetValue(id, out var operation)) operation.Rejected = true;
                        var rejected = Get(id);
                        rejected?.Diagnostics?.Finish("ServerRequestRejected");
                        if (rejected != null) rejected.Phase = TelekinesisPhase.Released;
                        localRequests.Remove(id); break; }
                }
            } catch (Exception e) { Log.LogError("Telekinesis server response failed: " + e); }
        }
        /// <summary>
        /// Checks that this machine can control the object and that the player may act at its
        /// position. A quick lease that is still acquiring also runs spatial targeting from the
        /// character's position and 1.6 m above it. On success the item data and revision are
        /// captured before ownership passes to the server peer. The Prepared reply carries ok, the
        /// data (empty on failure) and the revision (0 on failure).
        /// </summary>
        private void Prepare(string id) {
            var lease = Get(id);
            if (lease == null) return;
            var target = TelekinesisNetworkObject.Instance(lease.Object);
            // target != null short-circuits the calls on target.
            bool ok = target != null && target.CanControl(null) && TelekinesisPermissions.Allowed(lease.PlayerId, target.Body.position, target.Body.position, lease.Radius, false);
            if (ok && lease.Quick && lease.Phase == TelekinesisPhase.Acquiring) {
                var character = ZDOMan.instance.GetZDO(lease.Character);
                ok = character != null && target.AllowsQuickThrow && QuickThrowTargeting.Spatial(target, character.GetPosition(), character.GetPosition() + Vector3.up * 1.6f, lease.QuickRadius, lease.PlayerId, lease.Combat);
            }
            var data = ok ? TelekinesisNetworkObject.SaveLoadedItem(target.View.GetZDO()) : Array.Empty<byte>();
            uint revision = 0;
            if (ok) {
                revision = target.View.GetZDO().DataRevision;
                TelekinesisNetworkObject.SetOwner(target.View.GetZDO(), ServerPeer);
            }
            Send(ServerPeer, TelekinesisMessage.Prepared, id, p => { p.Write(ok); p.Write(data); p.Write((long)revision); }, false);
        }

        /// <summary>
        /// Runs only for this peer's own launched lease on an object whose view this machine owns.
        /// The charge is applied only when the stack, quality and durability exactly match the
        /// server's values. The lease id is stored in the ZDO, so a repeated message skips the
        /// charge but still confirms it.
        /// </summary>
        private void ChargeLaunch(string id, ZPackage packet) {
            var amount = packet.ReadInt();
            var quality = packet.ReadInt();
            var durability = packet.ReadSingle();
            var lease = Get(id);
            var target = lease != null ? TelekinesisNetworkObject.Instance(lease.Object) : null;
            if (lease == null || lease.Phase != TelekinesisPhase.Launched || lease.Peer != ZNet.GetUID() || target == null || !target.View.IsOwner()) return;
            var item = target.Body.GetComponent<ItemDrop>();
            if (!item) return;
            var zdo = target.View.GetZDO();
            var data = item.m_itemData;
            bool committed = zdo.GetString("torrorex.utilitysorcery.zdo.telekinesis.committed_lease", "") == id;
            if (!committed && data.m_stack == amount && data.m_quality == quality && data.m_durability == durability) {
                bool spent = TelekinesisLaunchCost.Apply(data);
                zdo.Set("torrorex.utilitysorcery.zdo.telekinesis.committed_lease", id);
                zdo.Set("torrorex.utilitysorcery.zdo.telekinesis.spent", spent);
                TelekinesisLaunchCost.Save(data, zdo);
                committed = true;
            }
            // On a mismatch with nothing committed, no reply is sent.
            if (!committed) return;
            // The ZDO is pushed before the reply, and the reply reports the data revision the
            // server should wait for.
            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            Send(ServerPeer, TelekinesisMessage.LaunchCharged, id, p => p.Write((long)zdo.DataRevision), false);
        }

        /// <summary>
        /// The first message for an id runs the split. Later messages reuse the stored split and
        /// resend its result without splitting again.
        /// </summary>
        private void SplitWorld(string id, int count) {
            var lease = Get(id);
            if (lease == null || lease.Phase != TelekinesisPhase.Acquiring || !lease.Quick) return;
            if (!worldSplits.TryGetValue(id, out var split)) {
                split = new QuickThrowWorldSplit();
                worldSplits.Add(id, split);
                // The split stays stored after an exception, and its result is still sent.
                try { split.Execute(lease, count); }
                catch (Exception exception) { Log.LogError("Quick Throw world split stopped; preserving committed world items: " + exception); }
            }
            Send(ServerPeer, TelekinesisMessage.SplitPrepared, id, p => {
                p.Write(split.Committed); p.Write(split.Child); p.Write((long)split.SourceRevision); p.Write((long)split.ChildRevision);
            }, false);
        }

        /// <summary>
        /// For each sequence, the first message decides whether damage is applied and records the
        /// result, and duplicates resend that result. A missing or Released lease gets no receipt.
        /// </summary>
        private void ApplyDamage(string id, ZPackage p) {
            var sequence = p.ReadInt(); var target = p.ReadZDOID(); var point = p.ReadVector3(); var relative = p.ReadVector3();
            var types = TelekinesisThrowDamage.Read(p);
            var lease = Get(id);
            if (lease == null || lease.Phase == TelekinesisPhase.Released) return;
            if (!receipts.TryGetValue(id, out var items)) receipts[id] = items = new Dictionary<int, bool>();
            if (!items.TryGetValue(sequence, out bool applied)) {
                // The entry is set to false before the attempt, so if damage throws, later
                // duplicates answer false instead of retrying.
                items[sequence] = false;
                var loaded = ZNetScene.instance.FindInstance(target);
                var attackerObject = ZNetScene.instance.FindInstance(lease.Character);
                var attacker = attackerObject ? attackerObject.GetComponent<Player>() : null;
                Collider impactedCollider = null;
                float bestDistance = float.PositiveInfinity;
                var targetCharacter = loaded ? loaded.GetComponent<Character>() : null;
                if (loaded)
                    foreach (var candidate in loaded.GetComponentsInChildren<Collider>()) {
                        if (!candidate.enabled || !TelekinesisGeometry.SupportsClosest(candidate)) continue;
                        if (candidate.isTrigger && (!targetCharacter || candidate.GetComponentInParent<Character>() != targetCharacter)) continue;
                        float distance = (candidate.ClosestPoint(point) - point).sqrMagnitude;
                        if (distance < bestDistance) {
                            impactedCollider = candidate;
                            bestDistance = distance;
                        }
                    }

                // Squared distance, so the limit is 3 m. A closest point 2 m away gives 4 and
                // qualifies; 3.5 m gives 12.25 and does not.
                const float maxDistanceSquared = 9f;
                bool typed = bestDistance <= maxDistanceSquared &&
                    impactedCollider &&
                    attacker;
                if (typed &&
                    TelekinesisDamagePolicy.TryDamage(impactedCollider, attacker, point, -relative, types, Config, out float appliedDamage)) applied = true;
                items[sequence] = applied;
                QuickThrowDiagnostics.Server(lease, "DamageReceipt target=" + target + " object=" + (loaded ? loaded.name : "unavailable") + " applied=" + applied + " geometry=" + (impactedCollider ? impactedCollider.GetType().Name : "unsupported-or-missing") + " distanceSquared=" + bestDistance + " attackerAvailable=" + (bool)attacker);
            }
            // The receipt goes out both for the first message and for duplicates.
            Send(ServerPeer, TelekinesisMessage.Receipt, id, reply => { reply.Write(sequence); reply.Write(applied); }, false);
        }

        /// <summary>
        /// Reloads item data only once the ZDO reaches the awaited revision. If 12 is awaited,
        /// revision 11 waits and revision 12 reloads and clears the entry.
        /// </summary>
        internal void CorrectLoadedItem(ItemDrop item) {
            var view = item.GetComponent<ZNetView>();
            if (view && view.IsValid() && corrections.TryGetValue(view.GetZDO().m_uid, out uint revision) && view.GetZDO().DataRevision >= revision) {
                ItemDrop.LoadFromZDO(item.m_itemData, view.GetZDO());
                corrections.Remove(view.GetZDO().m_uid);
            }
        }

        void ResetWorld() {
            // Operations are cancelled before the table is cleared, so each one receives the
            // Cancelled phase.
            foreach (var operation in new List<InventoryQuickThrowOperation>(inventoryOperations.Values)) operation.Cancel(InventoryThrowPhase.Cancelled);
            inventoryOperations.Clear(); worldSplits.Clear();
            TelekinesisImpactHandler.StopAll();
            // With router and epoch cleared, Ready is false until a new session registers again.
            server = null; router = null; epoch = null; Leases.Clear(); receipts.Clear(); localRequests.Clear(); ended.Clear(); released.Clear(); corrections.Clear(); resultOrder.Clear();
            TelekinesisPermissions.Clear(); TelekinesisNetworkObject.Clear();
        }
        /// <summary>
        /// Local requests are released first, while router and epoch still make Ready true. After
        /// the reset, the component disables itself so Update stops.
        /// </summary>
        internal void Shutdown() { if (Ready) foreach (var id in new List<string>(localRequests)) Release(id); server?.Shutdown(); ResetWorld(); if (Current == this) Current = null; enabled = false; }
        void OnDestroy() { Shutdown(); }
    }
}
