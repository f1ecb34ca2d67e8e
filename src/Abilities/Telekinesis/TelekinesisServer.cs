/*
 * Runs the server-side authority for telekinesis leases. It takes client messages from the network
 * manager, checks the caster's identity, object ownership, range, build permissions and reported
 * motion, and broadcasts each lease's state to every peer. A lease is created by Acquire through
 * one of three paths: direct, quick throw, or an inventory permit. The held object's ZDO ownership
 * then moves through prepare and grant handshakes, and the lease passes through Held, Suspended,
 * Preparing, Launching and Launched until Finish releases it. Item throws add a launch-charge
 * handshake and settle the item back before damage goes to the target's owner. Tick drives every
 * deferred completion and timeout.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using ElbeTec.Abilities;
using ElbeTec.Core;
using ElbeTec.Progression;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis
{
    /// <summary>
    /// Keeps all lease state in memory, keyed by lease id. The sessions, pending, hits and
    /// separated maps are added together in Acquire and removed together in Finish, so any lookup
    /// of one by a live lease id can index the others.
    /// </summary>
    internal sealed class TelekinesisServer
    {
        internal TelekinesisServer(TelekinesisNetworkManager network) { this.network = network; }

        private readonly TelekinesisNetworkManager network;
        /// <summary>
        /// Read through the network manager on every access, so config entries are fetched fresh
        /// each time they are used.
        /// </summary>
        private TelekinesisConfig Config { get { return network.Config; } }
        /// <summary>
        /// Every timestamp stored on a lease or permit comes from this clock, so every comparison
        /// in this class must also use Now.
        /// </summary>
        private static float Now { get { return Time.realtimeSinceStartup; } }
        /// <summary>
        /// Active leases keyed by their id, which Acquire only accepts in the 32-hex-digit Guid "N"
        /// format.
        /// </summary>
        private readonly Dictionary<string, TelekinesisLease> sessions = new Dictionary<string, TelekinesisLease>();
        /// <summary>
        /// Authorized impacts still waiting for a receipt, keyed by impact sequence. An entry
        /// leaves on a matching Receipt or when Tick drops it after NetworkTimeout.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, Impact>> pending = new Dictionary<string, Dictionary<int, Impact>>();
        /// <summary>
        /// Time of the last authorized hit per target, used to refuse repeat hits on characters and
        /// to space out repeat hits on other objects.
        /// </summary>
        private readonly Dictionary<string, Dictionary<ZDOID, float>> hits = new Dictionary<string, Dictionary<ZDOID, float>>();
        /// <summary>
        /// Non-character targets that Tick has seen move apart from the held object since their
        /// last hit. A repeat hit on such a target requires membership here, and a hit removes it
        /// again.
        /// </summary>
        private readonly Dictionary<string, HashSet<ZDOID>> separated = new Dictionary<string, HashSet<ZDOID>>();
        /// <summary>
        /// Time of each peer's last accepted acquire or inventory request, used for the 0.25 second
        /// throttle.
        /// </summary>
        private readonly Dictionary<long, float> rates = new Dictionary<long, float>();
        /// <summary>
        /// Per-peer request ordering. Accept gates every acquire, inventory and resume message by
        /// the order number the client sends.
        /// </summary>
        private readonly TelekinesisRequestOrder requests = new TelekinesisRequestOrder();
        private readonly TelekinesisReservationBook reservations = new TelekinesisReservationBook();
        /// <summary>
        /// Short-lived permits from InventoryRequest that a later InventoryAcquire must consume.
        /// Tick prunes expired ones.
        /// </summary>
        private readonly InventoryThrowPermits inventoryPermits = new InventoryThrowPermits();
        /// <summary>
        /// At most one queued inventory acquire per peer, held until the exposed ZDO reaches the
        /// revision the client reported.
        /// </summary>
        private readonly Dictionary<long, InventoryAcquireRequest> inventoryAcquires =
            new Dictionary<long, InventoryAcquireRequest>();
        /// <summary>
        /// Serial number for Result messages, incremented before each send so the first result
        /// carries 1.
        /// </summary>
        private long resultOrder;

        /// <summary>
        /// Resolves a peer to its character ZDO. The local host uses its own player character id;
        /// any other peer uses its peer record, and an unknown peer gives a default id. Succeeds
        /// only when the character is valid, owned by that peer, and has a nonzero player id. When
        /// a peer record exists with a nonzero player id, that id must also match the character's,
        /// so a peer recorded as player 5 steering a character stamped 7 fails.
        /// </summary>
        private bool Identity(long peer, out ZDO character, out long player)
        {
            ZNetPeer net = ZNet.instance.GetPeer(peer);
            ZDOID id = peer == ZNet.GetUID() ? ZNet.instance.LocalPlayerCharacterID : net?.m_characterID ?? default(ZDOID);
            character = ZDOMan.instance.GetZDO(id);
            player = character?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
            return character != null && character.IsValid() && character.GetOwner() == peer && player != 0L
                && (net == null || net.m_playerID == 0L || net.m_playerID == player);
        }

        /// <summary>
        /// Adds lease-specific checks on top of Identity: the global Enabled switch, the same
        /// player and character the lease was created for, health above zero, and the published
        /// awakened state. When Enabled is off, character stays null, so callers use it only after
        /// a true result.
        /// </summary>
        private bool PlayerAllowed(TelekinesisLease lease, out ZDO character)
        {
            character = null;
            long player;
            return Config.Enabled.Value && Identity(lease.Peer, out character, out player) && player == lease.PlayerId
                && character.m_uid == lease.Character && character.GetFloat(ZDOVars.s_health, 0f) > 0f
                && SorceryAwakeningService.IsPublishedAwakened(character);
        }

        /// <summary>
        /// Dispatches client messages in three groups. Hello, inventory requests and acquires need
        /// no lease. SplitPrepared, Prepared, Receipt and LaunchCharged need a lease but come from
        /// the previous owner, the damage recipient or the caster, so each checks its sender
        /// itself. Every later op must come from the lease's caster and pass PlayerAllowed, which
        /// is why those first groups are handled before that gate.
        /// </summary>
        internal void Receive(long peer, TelekinesisMessage op, string id, ZPackage p)
        {
            if (op == TelekinesisMessage.Hello)
            {
                // Ignores a Hello from a remote peer the network no longer knows. The local host
                // has no peer record of its own, so it is let through.
                if (peer != ZNet.GetUID() && ZNet.instance.GetPeer(peer) == null) return;
                network.Send(peer, TelekinesisMessage.Welcome, "", null, true);
                // A newly connected peer first gets Welcome and then a replay of every active
                // lease, so it sees leases that started before it joined.
                foreach (TelekinesisLease item in sessions.Values) network.Send(peer, TelekinesisMessage.Lease, item.Id, item.Write, true);
                return;
            }
            if (op == TelekinesisMessage.InventoryRequest)
            {
                InventoryRequest(peer, id, p);
                return;
            }
            if (op == TelekinesisMessage.InventoryCancel)
            {
                inventoryPermits.Cancel(peer, id);
                InventoryAcquireRequest pending;
                // The queued acquire is dropped only when its id matches, so cancelling an older
                // request cannot remove a newer one from the same peer.
                if (inventoryAcquires.TryGetValue(peer, out pending) && pending.Id == id)
                    inventoryAcquires.Remove(peer);
                return;
            }
            if (op == TelekinesisMessage.InventoryAcquire)
            {
                QueueInventoryAcquire(peer, id, p);
                return;
            }
            if (op == TelekinesisMessage.Acquire || op == TelekinesisMessage.QuickAcquire)
            {
                Acquire(peer, id, p, op == TelekinesisMessage.QuickAcquire);
                return;
            }

            TelekinesisLease lease;
            // Lease-bound messages for an unknown or already finished lease are dropped without a
            // reply.
            if (!sessions.TryGetValue(id, out lease)) return;
            if (op == TelekinesisMessage.SplitPrepared)
            {
                bool ok = p.ReadBool();
                ZDOID child = p.ReadZDOID();
                long sourceRevision = p.ReadLong();
                long childRevision = p.ReadLong();
                // Accepted once per split, and only from the peer that owned the source object
                // when the lease began.
                if (!lease.SplitPending || lease.SplitAcknowledged || peer != lease.PreviousOwner)
                    return;
                // Revisions arrive as longs and must fit a uint. A failed split, a child equal to
                // the source or an empty child id ends the lease.
                if (!ok || child == lease.Object || child == ZDOID.None || sourceRevision < 0L ||
                    sourceRevision > uint.MaxValue || childRevision < 0L || childRevision > uint.MaxValue)
                {
                    Finish(lease);
                    return;
                }
                lease.SplitAcknowledged = true;
                lease.SplitChild = child;
                lease.SplitSourceRevision = (uint)sourceRevision;
                lease.SplitChildRevision = (uint)childRevision;
                // The child ZDO is requested so that CompleteSplit can see it. Until both ZDOs
                // reach the acknowledged revisions CompleteSplit returns early, and Tick calls it
                // again.
                ZDOMan.instance.RequestZDO(child);
                CompleteSplit(lease);
                return;
            }
            if (op == TelekinesisMessage.Prepared)
            {
                TelekinesisPhase expected = lease.State.Phase;
                // While Acquiring, the previous owner hands the object to the server. While
                // Settling, the caster hands it back after an impact. The Prepared flag refuses a
                // second reply for the same handshake.
                if ((expected != TelekinesisPhase.Acquiring && expected != TelekinesisPhase.Settling) ||
                    lease.Prepared || peer != (expected == TelekinesisPhase.Settling ? lease.Peer : lease.PreviousOwner)) return;
                bool exists = p.ReadBool();
                byte[] bytes = p.ReadByteArray();
                long revision = p.ReadLong();
                // A missing object or item data over 64 KiB ends the lease rather than leaving the
                // handshake open.
                if (!exists || bytes.Length > 65536) { Finish(lease); return; }
                if (revision < 0L || revision > uint.MaxValue) { Finish(lease); return; }
                lease.Prepared = true;
                lease.PreparedRevision = (uint)revision;
                lease.ItemBytes = bytes;
                // CompletePrepare may wait for ownership and revision to arrive; Tick retries it.
                CompletePrepare(lease);
                return;
            }
            if (op == TelekinesisMessage.Receipt) { Receipt(lease, peer, p); return; }
            if (op == TelekinesisMessage.LaunchCharged)
            {
                long revision = p.ReadLong();
                // A charge acknowledgement counts only from the caster, after TryChargeLaunch has
                // sent the request, with a revision that fits a uint.
                if (peer != lease.Peer || !lease.LaunchChargeSent || revision < 0L || revision > uint.MaxValue) return;
                lease.LaunchChargeAck = true;
                lease.LaunchChargeRevision = (uint)revision;
                CompleteLaunch(lease);
                return;
            }
            ZDO caster;
            if (peer != lease.Peer || !PlayerAllowed(lease, out caster))
            {
                // When the caster itself fails the check, the lease is marked releasing and
                // finished at once unless impacts still await receipts. Messages from any other
                // peer are simply ignored.
                if (peer == lease.Peer) { lease.Releasing = true; if (!HasPending(lease)) Finish(lease); }
                return;
            }
            if (op == TelekinesisMessage.QuickPrepare)
            {
                // Preparing is the lift phase of a quick throw. It exists only when the captured
                // combat settings enable lift, and Valid must pass before the transition.
                if (!lease.Quick || !lease.Combat.Lift || !Valid(lease) ||
                    !lease.State.Transition(TelekinesisPhase.Preparing)) return;
                lease.QuickPrepareStarted = Now;
                ZDO held = ZDOMan.instance.GetZDO(lease.Object);
                // The start time and origin recorded here are what TryQuickLaunch and Valid
                // measure the lift's rise and duration against.
                lease.QuickPrepareOrigin = held.GetPosition();
                lease.Updated = Now;
                Broadcast(lease);
                return;
            }
            if (op == TelekinesisMessage.Heartbeat)
            {
                float held = p.ReadSingle();
                float spent = p.ReadSingle();
                float skill = p.ReadSingle();
                // Held seconds must not fall below the last value or exceed the lease's age plus
                // two seconds. Concentration spent must not fall, and skill must lie from 0 to
                // 100. A failing heartbeat is dropped without refreshing Updated, so repeated bad
                // heartbeats end in a Tick timeout.
                if (!TelekinesisNetworkState.ValidScalar(held, lease.HeldSeconds, Now - lease.Started + 2f) ||
                    !TelekinesisNetworkState.ValidScalar(spent, lease.ConcentrationSpent, float.MaxValue) ||
                    !TelekinesisNetworkState.ValidScalar(skill, 0f, 100f)) return;
                // Skill from heartbeats is taken only while Suspended; in other phases the value
                // from Acquire or Resume stays.
                if (lease.State.Phase == TelekinesisPhase.Suspended) lease.Skill = skill;
                lease.HeldSeconds = held;
                lease.ConcentrationSpent = spent;
                lease.Updated = Now;
                Broadcast(lease);
                return;
            }
            if (op == TelekinesisMessage.Suspend) { Suspend(lease); return; }
            if (op == TelekinesisMessage.Resume) { Resume(lease, p); return; }
            if (op == TelekinesisMessage.Launch)
            {
                // A quick launch must come from Preparing when lift is on, or from Held when it is
                // off. It is only marked pending here, and TryQuickLaunch, retried by Tick, fires
                // it once the lift has risen long and high enough.
                if (lease.Quick)
                {
                    if (lease.State.Phase != (lease.Combat.Lift ? TelekinesisPhase.Preparing : TelekinesisPhase.Held)) return;
                    lease.QuickLaunchPending = true;
                    TryQuickLaunch(lease);
                    return;
                }
                if (!Valid(lease) || !lease.State.Transition(TelekinesisPhase.Launching)) return;
                ZDO held = ZDOMan.instance.GetZDO(lease.Object);
                // The revision and position captured at the launch request are the baseline
                // TryChargeLaunch needs. It waits for a newer revision and bounds the distance
                // moved from this origin.
                lease.LaunchMotionRevision = held.DataRevision;
                lease.LaunchMotionOrigin = held.GetPosition();
                lease.LaunchRequestedAt = Now;
                lease.Updated = Now;
                Broadcast(lease);
                return;
            }
            if (op == TelekinesisMessage.Launched)
            {
                // Launched is reported by the caster and accepted only as a valid transition from
                // the current phase.
                if (!Valid(lease) || !lease.State.Transition(TelekinesisPhase.Launched)) return;
                ZDO zdo = ZDOMan.instance.GetZDO(lease.Object);
                lease.Launched = Now;
                // Quick leases keep the Origin set by TryQuickLaunch at the launch request.
                if (!lease.Quick) lease.Origin = zdo.GetPosition();
                lease.Mass = TelekinesisNetworkObject.Mass(zdo, Config);
                // Non-item throws count as confirmed at once. Item throws stay in AwaitingLaunch
                // until CompleteLaunch confirms the expenditure or Tick reaches the evidence
                // deadline.
                lease.LaunchConfirmed = !lease.Item;
                lease.LaunchEvidenceDeadline = Now + Config.NetworkTimeout.Value;
                if (lease.Quick)
                {
                    // A QuickMotionAt of zero sends the next QuickMotion call into its
                    // first-sample branch, which checks the initial direction against the aim.
                    lease.QuickMotionAt = 0f;
                    lease.QuickObservedTurn = 0f;
                    lease.QuickMotionRevision = zdo.DataRevision;
                    lease.QuickMotionPosition = zdo.GetPosition();
                    lease.QuickMotionSampleAt = Now;
                }
                // Quick leases call ReleasePlayer once in flight. The object reservation is
                // released with the lease in Finish.
                if (lease.Quick) reservations.ReleasePlayer(lease.Peer, lease.Id);
                if (QuickThrowNearMiss.Enabled(lease)) RecordNearPath(lease);
                Broadcast(lease);
                // Item launches start the charge handshake at once if the caster's motion update
                // has already arrived; otherwise Tick retries.
                if (lease.Item) TryChargeLaunch(lease);
                return;
            }
            if (op == TelekinesisMessage.Release)
            {
                lease.Releasing = true;
                // Release is deferred while impacts await receipts or an item launch is
                // unconfirmed. Receipt, CompleteLaunch or Tick finishes the lease later.
                if (!HasPending(lease) && !AwaitingLaunch(lease))
                    Finish(lease);
                return;
            }
            if (op == TelekinesisMessage.Impact) { Authorize(lease, p); return; }
            if (op == TelekinesisMessage.NearImpact)
            {
                int sequence = p.ReadInt();
                ZDOID target = p.ReadZDOID();
                // A near-miss claim is allowed once per lease. It must name the locked quick
                // target, carry a positive sequence, and come before any hit or pending impact.
                // TryNearImpact then judges it from server-side path samples within a short
                // window.
                if (QuickThrowNearMiss.Enabled(lease) && !lease.NearAttempted && !lease.Releasing &&
                    lease.State.Phase == TelekinesisPhase.Launched && target == lease.QuickTarget &&
                    sequence > 0 && hits[lease.Id].Count == 0 && !HasPending(lease))
                {
                    lease.NearAttempted = true;
                    lease.NearPending = true;
                    lease.NearSequence = sequence;
                    lease.NearRequestedAt = Now;
                    TryNearImpact(lease);
                }
            }
        }

        /// <summary>
        /// Quick-throw leases also need the quick-throw service to be operational and the caster's
        /// ZDO to still publish the quick-throw-available flag.
        /// </summary>
        private bool QuickAllowed(TelekinesisLease lease)
        {
            ZDO character;
            return (QuickThrowService.Current?.Operational ?? false) && PlayerAllowed(lease, out character) &&
                character.GetBool("torrorex.utilitysorcery.zdo.telekinesis.quick_throw_available", false);
        }

        /// <summary>
        /// First step of an inventory quick throw. Nothing is created here; a permit is issued for
        /// one prefab, and the client must then expose the item as a world object and send
        /// InventoryAcquire naming this id. Every check below rejects with a reply, except a
        /// malformed id or out-of-order request, which is dropped silently.
        /// </summary>
        private void InventoryRequest(long peer, string id, ZPackage p)
        {
            long order = p.ReadLong();
            int prefab = p.ReadInt();
            float skill = p.ReadSingle();
            Guid parsed;
            if (!Guid.TryParseExact(id, "N", out parsed) || !requests.Accept(peer, order)) return;
            QuickThrowService service = QuickThrowService.Current;
            // Refused while the peer still has an inventory acquire queued, so each peer has at
            // most one in progress.
            if (service?.Operational != true || !service.Config.InventoryFallbackEnabled.Value ||
                !Config.Enabled.Value || inventoryAcquires.ContainsKey(peer))
            {
                Reject(peer, id);
                return;
            }
            ZDO character;
            long player;
            if (!Identity(peer, out character, out player) ||
                character.GetFloat(ZDOVars.s_health, 0f) <= 0f ||
                !SorceryAwakeningService.IsPublishedAwakened(character) ||
                !character.GetBool("torrorex.utilitysorcery.zdo.telekinesis.quick_throw_available", false))
            {
                Reject(peer, id);
                return;
            }
            int power = character.GetInt("torrorex.utilitysorcery.zdo.telekinesis.quick_throw_power", -1);
            // Both the reported skill and the published quick-throw power must be valid, the power
            // checked against the published learned level.
            if (!TelekinesisNetworkState.ValidScalar(skill, 0f, 100f) ||
                !TelekinesisPowerState.Valid(power, character.GetInt("torrorex.utilitysorcery.zdo.telekinesis.quick_throw_learned_level", -1)))
            {
                Reject(peer, id);
                return;
            }
            float cost = AbilityBalance.Calculate("telekinesis", "quickThrow", power, skill, 18f).Cost;
            // The character's published current concentration must be at least the quick-throw
            // cost computed from that power and skill.
            if (!TelekinesisNetworkState.ValidScalar(
                character.GetFloat("torrorex.utilitysorcery.zdo.concentration.current", 0f), cost, float.MaxValue))
            {
                Reject(peer, id);
                return;
            }
            // Refused while the peer has a lease in any phase other than Launched, Settling or
            // Suspended, that is, one still being acquired, held, prepared or launched.
            foreach (TelekinesisLease existing in sessions.Values) if (existing.Peer == peer &&
                existing.State.Phase != TelekinesisPhase.Launched &&
                existing.State.Phase != TelekinesisPhase.Settling &&
                existing.State.Phase != TelekinesisPhase.Suspended)
            {
                Reject(peer, id);
                return;
            }
            GameObject candidate = ZNetScene.instance.GetPrefab(prefab);
            ItemDrop drop = candidate ? candidate.GetComponent<ItemDrop>() : null;
            // Only non-quest item prefabs that inventory extraction supports can be thrown from
            // the inventory.
            if (drop == null || drop.m_itemData.m_shared.m_questItem ||
                !InventoryQuickThrowExtraction.SupportedPrefab(candidate))
            {
                Reject(peer, id);
                return;
            }
            // The recall option requires both recall config switches on and the character's recall
            // indicator published as 2.
            bool recall = RecallService.Current?.Config.InventoryQuickThrowRecallEnabled.Value == true &&
                RecallService.Current.Config.Enabled.Value && character.GetInt("torrorex.utilitysorcery.zdo.recall.indicator", 0) == 2;
            float previous;
            // Throttle: after an accepted request at 10.0 s, one at 10.2 s is rejected without
            // moving the timestamp, so one at 10.3 s passes (0.3 s later).
            if (rates.TryGetValue(peer, out previous) && Now - previous < 0.25f)
            {
                Reject(peer, id);
                return;
            }
            rates[peer] = Now;
            // The permit expires after NetworkTimeout, and Issue can refuse it, in which case the
            // client gets a Reject.
            if (!inventoryPermits.Issue(peer, id, prefab, recall, Now, Config.NetworkTimeout.Value))
            {
                Reject(peer, id);
                return;
            }
            // The permit reply tells the client whether the throw will carry the recall option.
            network.Send(peer, TelekinesisMessage.InventoryPermit, id,
                reply => reply.Write(recall), true);
        }

        /// <summary>
        /// Reads the acquire header early to check ordering and the permit, but keeps the whole
        /// buffer and its start position so Acquire can re-read the same fields later. The skipped
        /// reads follow Acquire's quick layout (skill, aim, target, view origin, view direction).
        /// The revision is an extra trailing field naming the ZDO revision the client wrote.
        /// </summary>
        private void QueueInventoryAcquire(long peer, string id, ZPackage p)
        {
            // Saved before any read so the replay in CompleteInventoryAcquires starts at the order
            // field, exactly as Acquire expects.
            int position = p.GetPos();
            long order = p.ReadLong();
            ZDOID requested = p.ReadZDOID();
            p.ReadSingle();
            p.ReadVector3();
            p.ReadZDOID();
            p.ReadVector3();
            p.ReadVector3();
            long revision = p.ReadLong();
            Guid parsed;
            if (!Guid.TryParseExact(id, "N", out parsed) || !requests.Accept(peer, order)) return;
            // The permit is consumed before the other checks, so a rejected acquire cannot reuse
            // it.
            InventoryThrowPermits.Permit permit = inventoryPermits.Consume(peer, id, Now);
            if (permit == null || revision < 0 || revision > uint.MaxValue ||
                inventoryAcquires.ContainsKey(peer))
            {
                Reject(peer, id);
                return;
            }
            inventoryAcquires.Add(peer, new InventoryAcquireRequest
            {
                Id = id,
                Peer = peer,
                Object = requested,
                Revision = (uint)revision,
                Position = position,
                Bytes = p.GetArray(),
                Permit = permit
            });
            // Asks for the exposed ZDO so the server copy can reach the client's revision. The
            // call below completes at once if it already has.
            ZDOMan.instance.RequestZDO(requested);
            CompleteInventoryAcquires();
        }

        /// <summary>
        /// Releases queued inventory acquires once the server's copy of the exposed ZDO is at least
        /// at the revision the client reported, so Acquire's ownership, prefab and operation-tag
        /// checks see the client's write. Expired permits or a lost caster identity reject instead.
        /// Works on a copy because entries are removed during the loop.
        /// </summary>
        private void CompleteInventoryAcquires()
        {
            foreach (InventoryAcquireRequest pending in
                new List<InventoryAcquireRequest>(inventoryAcquires.Values))
            {
                ZDO character;
                long player;
                if (pending.Permit.Until <= Now ||
                    !Identity(pending.Peer, out character, out player))
                {
                    inventoryAcquires.Remove(pending.Peer);
                    Reject(pending.Peer, pending.Id);
                    continue;
                }
                ZDO exposed = ZDOMan.instance.GetZDO(pending.Object);
                // Not yet synced: the request stays queued for the next Tick until its permit
                // expires.
                if (exposed == null || exposed.DataRevision < pending.Revision) continue;
                inventoryAcquires.Remove(pending.Peer);
                ZPackage packet = new ZPackage(pending.Bytes);
                packet.SetPos(pending.Position);
                // Replayed as a quick inventory acquire with the consumed permit. Acquire skips
                // the order check for it because QueueInventoryAcquire already accepted that
                // order.
                Acquire(pending.Peer, pending.Id, packet, true, true, pending.Permit);
            }
        }

        private void Suspend(TelekinesisLease lease)
        {
            SuspensionService service = SuspensionService.Current;
            // Suspension applies only to non-quick leases that are Held and still valid, with the
            // service enabled and the caster publishing suspension as available.
            if (!service || !service.Config.Enabled.Value || lease.Quick ||
                lease.State.Phase != TelekinesisPhase.Held || !Valid(lease))
                return;
            ZDO character;
            if (!PlayerAllowed(lease, out character) ||
                !character.GetBool("torrorex.utilitysorcery.zdo.telekinesis.suspension_available", false))
                return;
            GameObject source = TelekinesisNetworkObject.Prefab(ZDOMan.instance.GetZDO(lease.Object));
            if (!TelekinesisNetworkObject.Supported(source)) return;
            int limit = SuspensionService.PublishedLimit(character);
            var existing = new List<TelekinesisLease>();
            foreach (TelekinesisLease item in sessions.Values)
                if (item.Peer == lease.Peer && item.State.Phase == TelekinesisPhase.Suspended)
                    existing.Add(item);
            // Oldest first. Leases are finished until there is room for one more; with a limit of
            // 2 and two suspended, the oldest is finished and this lease becomes the second. With
            // a limit of 0 every existing suspension is finished and this lease is not suspended.
            existing.Sort((a, b) => a.SuspendedAt.CompareTo(b.SuspendedAt));
            while (existing.Count > 0 && existing.Count >= limit)
            {
                Finish(existing[0]);
                existing.RemoveAt(0);
            }
            if (limit == 0 || !lease.State.Transition(TelekinesisPhase.Suspended)) return;
            lease.SuspendedAt = Now;
            lease.Updated = Now;
            // The player-side reservation is dropped while suspended; Resume must win it back
            // through ResumePlayer.
            reservations.ReleasePlayer(lease.Peer, lease.Id);
            Broadcast(lease);
        }

        /// <summary>
        /// Answers every resume that passes the order check with ResumeResult, carrying the order
        /// and whether it was accepted, so the client learns of a refusal too.
        /// </summary>
        private void Resume(TelekinesisLease lease, ZPackage packet)
        {
            long order = packet.ReadLong();
            float skill = packet.ReadSingle();
            if (!requests.Accept(lease.Peer, order)) return;
            bool accepted = false;
            ZDO character, held;
            int power;
            // The held object must still be within the caster's range for the current power, plus
            // the object radius and one metre. The player reservation must also be reclaimable for
            // this object.
            if (!lease.Quick && !lease.Releasing && lease.State.Phase == TelekinesisPhase.Suspended &&
                TelekinesisNetworkState.ValidScalar(skill, 0f, 100f) && Valid(lease) &&
                PlayerAllowed(lease, out character) && TelekinesisPowerState.TryRead(character, out power) &&
                (held = ZDOMan.instance.GetZDO(lease.Object)) != null &&
                Vector3.Distance(character.GetPosition(), held.GetPosition()) <=
                Config.Range(power) + lease.Radius + 1f &&
                reservations.ResumePlayer(lease.Peer, lease.Object.ToString(), lease.Id))
            {
                accepted = lease.State.Transition(TelekinesisPhase.Held);
                if (accepted)
                {
                    lease.Skill = skill;
                    lease.Power = power;
                    lease.OutsideSince = -1f;
                    lease.Updated = Now;
                    Broadcast(lease);
                }
                else reservations.ReleasePlayer(lease.Peer, lease.Id);
            }
            network.Send(lease.Peer, TelekinesisMessage.ResumeResult, lease.Id, reply =>
            {
                reply.Write(order);
                reply.Write(accepted);
            }, true);
        }

        /// <summary>
        /// Called from Launch and from every Tick while a quick launch is pending. It returns
        /// without clearing the pending flag until the lift has risen and lasted long enough.
        /// </summary>
        private void TryQuickLaunch(TelekinesisLease lease)
        {
            if (!lease.QuickLaunchPending) return;
            if (!Valid(lease) || !QuickAllowed(lease)) { Finish(lease); return; }
            ZDO held = ZDOMan.instance.GetZDO(lease.Object);
            ZDO caster = ZDOMan.instance.GetZDO(lease.Character);
            // A target that no longer passes server targeting, or has moved beyond the combat
            // range, is dropped rather than failing the throw, so the throw continues with the
            // plain aim point.
            if (lease.QuickTarget != ZDOID.None && (!QuickThrowCombatTargeting.ServerTarget(lease, caster, false) ||
                Vector3.Distance(caster.GetPosition(), QuickThrowCombatTargeting.NetworkCenter(
                    ZDOMan.instance.GetZDO(lease.QuickTarget))) > lease.Combat.Range))
                lease.QuickTarget = ZDOID.None;
            if (lease.Combat.Lift)
            {
                // Network timing may be slightly earlier than the client's frame timing.
                float requiredRise = Mathf.Min(0.2f, lease.Combat.LiftHeight * 0.5f) - 0.02f;
                if (held.GetPosition().y - lease.QuickPrepareOrigin.y < requiredRise ||
                    Now - lease.QuickPrepareStarted < lease.Combat.LiftTime - 0.02f) return;
            }
            if (!lease.State.Transition(TelekinesisPhase.Launching)) return;
            // Same launch baseline as the non-quick path. For quick throws Origin is also fixed
            // here, and the Launched handler leaves it unchanged.
            lease.LaunchMotionRevision = held.DataRevision;
            lease.LaunchMotionOrigin = held.GetPosition();
            lease.QuickLaunchPending = false;
            lease.LaunchRequestedAt = Now;
            lease.Origin = held.GetPosition();
            lease.Updated = Now;
            Broadcast(lease);
        }

        /// <summary>
        /// Creates a lease from the packet fields order, object id and skill. Quick requests add
        /// aim, target, view origin and view direction. Every failure after the id and order checks
        /// sends Reject, except the non-inventory throttle, which drops silently. The lease enters
        /// sessions only after all checks and the reservation succeed.
        /// </summary>
        private void Acquire(long peer, string id, ZPackage p, bool quick, bool inventory = false,
            InventoryThrowPermits.Permit permit = null)
        {
            long order = p.ReadLong();
            ZDOID requested = p.ReadZDOID();
            float skill = p.ReadSingle();
            Vector3 aim = quick ? p.ReadVector3() : Vector3.zero;
            ZDOID target = quick ? p.ReadZDOID() : ZDOID.None;
            Vector3 viewOrigin = quick ? p.ReadVector3() : Vector3.zero;
            Vector3 viewDirection = quick ? p.ReadVector3() : Vector3.zero;
            Guid parsedId;
            if (!Guid.TryParseExact(id, "N", out parsedId) ||
                (!inventory && !requests.Accept(peer, order)))
                return;
            if (sessions.ContainsKey(id)) { Reject(peer, id); return; }
            if (inventory && permit == null) { Reject(peer, id); return; }
            float previous;
            // Inventory replays are exempt because InventoryRequest already throttled them. Both
            // paths still refresh the timestamp below.
            if (!inventory && rates.TryGetValue(peer, out previous) && Now - previous < 0.25f) return;
            rates[peer] = Now;
            ZDO character; long player; int power;
            if (!Identity(peer, out character, out player) || !Config.Enabled.Value ||
                !TelekinesisNetworkState.ValidScalar(skill, 0f, 100f) ||
                !TelekinesisPowerState.TryRead(character, out power)) { Reject(peer, id); return; }
            ZDO zdo = ZDOMan.instance.GetZDO(requested);
            // An inventory object must be owned by the requesting peer, match the permit's prefab,
            // and carry an inventory operation tag equal to this lease id, which ties it to the
            // permit.
            if (inventory && (zdo == null || zdo.GetOwner() != peer ||
                zdo.GetPrefab() != permit.Prefab ||
                zdo.GetString("torrorex.utilitysorcery.zdo.telekinesis.inventory_operation.v1", "") != id))
                { Reject(peer, id); return; }
            if (RecallLease.Returning(zdo)) { Reject(peer, id); return; }
            GameObject prefab = TelekinesisNetworkObject.Prefab(zdo);
            if (!(quick ? QuickThrowTargeting.SupportedPrefab(prefab) : TelekinesisNetworkObject.Supported(prefab)))
            { Reject(peer, id); return; }
            QuickThrowConfig quickConfig = QuickThrowService.Current?.Config;
            if (quick)
            {
                // The aim point must be finite and within 2048 m of the caster.
                if (QuickThrowService.Current?.Operational != true ||
                    !character.GetBool("torrorex.utilitysorcery.zdo.telekinesis.quick_throw_available", false) ||
                    !TelekinesisThrowMath.Finite(aim) || Vector3.Distance(aim, character.GetPosition()) > 2048f)
                { Reject(peer, id); return; }
            }
            float extent = TelekinesisNetworkObject.Radius(prefab);
            // Quick throws reach the quick search radius plus the object radius. Ordinary grabs
            // reach the power's range plus the object radius plus one metre.
            if (Vector3.Distance(character.GetPosition(), zdo.GetPosition()) >
                (quick ? quickConfig.SearchRadius.Value : Config.Range(power)) + extent + (quick ? 0f : 1f))
                { Reject(peer, id); return; }
            if (!TelekinesisPermissions.Allowed(player, zdo.GetPosition(), zdo.GetPosition(), extent, false))
                { Reject(peer, id); return; }
            // PreviousOwner is captured here because the prepare and split handshakes accept
            // replies only from that peer.
            var lease = new TelekinesisLease
            {
                Id = id, Object = requested, Character = character.m_uid, Peer = peer,
                PlayerId = player, PreviousOwner = zdo.GetOwner(),
                Skill = skill, Power = power, Radius = extent, Updated = Now, Started = Now,
                LastPositionAt = Now, LastPosition = zdo.GetPosition(),
                Item = prefab.GetComponent<ItemDrop>() != null
            };
            if (inventory)
            {
                ItemDrop.ItemData data = TelekinesisNetworkObject.Item(zdo);
                // Inventory throws take exactly one unequipped, non-quest item.
                if (data == null || data.m_stack != 1 || data.m_equipped || data.m_shared.m_questItem)
                { Reject(peer, id); return; }
                lease.InventoryQuickThrow = true;
                lease.InventoryRecall = permit.Recall && InventoryQuickThrowRules.Equipment(data);
            }
            if (quick)
            {
                int quickPower = character.GetInt(
                    "torrorex.utilitysorcery.zdo.telekinesis.quick_throw_power", -1);
                if (!TelekinesisPowerState.Valid(
                    quickPower,
                    character.GetInt("torrorex.utilitysorcery.zdo.telekinesis.quick_throw_learned_level", -1)))
                { Reject(peer, id); return; }
                AbilityValues quickValues = AbilityBalance.Calculate(
                    "telekinesis", "quickThrow", quickPower, skill, 18f);
                // QuickPower and QuickSpeed both take the computed throw speed. QuickSpeed bounds
                // motion checks in Valid, QuickMotion and TryNearImpact.
                lease.Quick = true;
                lease.QuickLevel = quickPower;
                lease.QuickRadius = quickConfig.SearchRadius.Value;
                lease.QuickPower = quickValues.ThrowSpeed;
                lease.QuickSpeed = quickValues.ThrowSpeed;
                lease.QuickCost = quickValues.Cost;
                lease.QuickAim = aim;
                lease.Combat = QuickThrowCombatSettings.Capture(quickConfig);
                lease.QuickTarget = target;
                lease.QuickViewOrigin = viewOrigin;
                lease.QuickViewDirection = viewDirection;
                // The view direction must be close to unit length (squared length 0.9 to 1.1). The
                // lease is not yet in sessions, so rejecting here discards it.
                if (!TelekinesisThrowMath.Finite(viewOrigin) || !TelekinesisThrowMath.Finite(viewDirection) ||
                    viewDirection.sqrMagnitude < 0.9f || viewDirection.sqrMagnitude > 1.1f)
                { Reject(peer, id); return; }
                // An unauthorized proposed target does not reject the grab; the throw keeps the
                // crosshair aim with no target.
                if (!QuickThrowCombatTargeting.ServerTarget(lease, character, true))
                {
                    lease.QuickTarget = ZDOID.None;
                    if (quickConfig.DebugLogging.Value)
                        network.Log.LogDebug("Quick Throw target was not authorized; retaining ordinary crosshair aim: " + id);
                }
                QuickThrowDiagnostics.Server(lease, "Authorization proposed=" + target + " accepted=" +
                    lease.QuickTarget + " reason=" + lease.QuickTargetReason);
                TelekinesisTargetAdapter proposed = TelekinesisNetworkObject.Instance(requested);
                // Without a live instance on the server, only the networked distance is checked.
                // With one, the object must allow quick throws, accept a request and pass the
                // spatial check from the caster's position and a point 1.6 m above it.
                if (proposed == null && QuickThrowTargeting.NetworkDistance(
                    prefab, zdo, character.GetPosition()) > lease.QuickRadius)
                { Reject(peer, id); return; }
                if (proposed != null && (!proposed.AllowsQuickThrow || !proposed.CanRequest(null) ||
                    !QuickThrowTargeting.Spatial(
                        proposed, character.GetPosition(),
                        character.GetPosition() + Vector3.up * 1.6f, lease.QuickRadius, player,
                        lease.Combat, false)))
                { Reject(peer, id); return; }
            }
            ZDO casterZdo;
            // Checked against the finished lease so the player and character ids it will hold are
            // the ones verified.
            if (!PlayerAllowed(lease, out casterZdo)) { Reject(peer, id); return; }
            // A failed reservation rejects before any map entry exists, so nothing needs cleaning
            // up.
            if (!reservations.Reserve(peer, requested.ToString(), id)) { Reject(peer, id); return; }
            sessions.Add(id, lease);
            pending.Add(id, new Dictionary<int, Impact>());
            hits.Add(id, new Dictionary<ZDOID, float>());
            separated.Add(id, new HashSet<ZDOID>());
            Broadcast(lease);
            // A quick grab of a world stack larger than one first asks the previous owner to split
            // off a single item. SplitPrepared and CompleteSplit retarget the lease to that child
            // before the normal prepare. An unowned stack or an unsupported prefab ends the lease
            // instead.
            if (quick && !inventory && lease.Item)
            {
                ItemDrop.ItemData item = TelekinesisNetworkObject.Item(zdo);
                if (item != null && item.m_stack > 1)
                {
                    if (lease.PreviousOwner == 0L ||
                        !InventoryQuickThrowExtraction.SupportedPrefab(prefab))
                    { Finish(lease); return; }
                    lease.SplitPending = true;
                    lease.SplitCount = item.m_stack;
                    network.Send(lease.PreviousOwner, TelekinesisMessage.SplitPrepare, id,
                        packet => packet.Write(lease.SplitCount), true);
                    return;
                }
            }
            // An unowned object, or one the host owns without a live instance, is taken over
            // directly. The current revision and item bytes stand in for a Prepared reply.
            // Otherwise the previous owner must answer Prepare.
            if (lease.PreviousOwner == 0L ||
                (lease.PreviousOwner == ZNet.GetUID() && TelekinesisNetworkObject.Instance(requested) == null))
            {
                TelekinesisNetworkObject.SetOwner(zdo, ZNet.GetUID());
                lease.Prepared = true;
                lease.PreparedRevision = zdo.DataRevision;
                lease.ItemBytes = zdo.GetByteArray(ZDOVars.s_itemData, Array.Empty<byte>());
                CompletePrepare(lease);
            }
            else network.Send(lease.PreviousOwner, TelekinesisMessage.Prepare, id, null, true);
        }

        /// <summary>
        /// Finishes a world-stack split once both ZDOs reach the acknowledged revisions. Both must
        /// still be owned by the previous owner with the same prefab, the child tagged with this
        /// lease id, exactly one item in the child and one fewer in the source. A stack of 5 must
        /// leave 4 behind. Any mismatch or a failed reservation retarget ends the lease.
        /// </summary>
        private void CompleteSplit(TelekinesisLease lease)
        {
            if (!lease.SplitPending || !lease.SplitAcknowledged) return;
            ZDO source = ZDOMan.instance.GetZDO(lease.Object);
            ZDO child = ZDOMan.instance.GetZDO(lease.SplitChild);
            if (source == null || child == null || source.DataRevision < lease.SplitSourceRevision ||
                child.DataRevision < lease.SplitChildRevision) return;
            ItemDrop.ItemData remainder = TelekinesisNetworkObject.Item(source);
            ItemDrop.ItemData exposed = TelekinesisNetworkObject.Item(child);
            if (!source.IsValid() || !child.IsValid() || source.GetOwner() != lease.PreviousOwner ||
                child.GetOwner() != lease.PreviousOwner || source.GetPrefab() != child.GetPrefab() ||
                child.GetString("torrorex.utilitysorcery.zdo.telekinesis.inventory_operation.v1", "") !=
                    lease.Id ||
                remainder == null || remainder.m_stack != lease.SplitCount - 1 || exposed == null ||
                exposed.m_stack != 1 || !reservations.Retarget(
                    lease.Object.ToString(), lease.SplitChild.ToString(), lease.Id))
            { Finish(lease); return; }
            // From here the lease tracks the child, and the follow-up Prepare asks the previous
            // owner to hand that child over through the Acquiring path.
            lease.Object = lease.SplitChild;
            lease.SplitPending = false;
            lease.Updated = Now;
            QuickThrowDiagnostics.Server(lease, "WorldSplitConfirmed remainder=" +
                (lease.SplitCount - 1) + " child=" + lease.Object);
            lease.LastPosition = child.GetPosition();
            lease.LastPositionAt = Now;
            Broadcast(lease);
            network.Send(lease.PreviousOwner, TelekinesisMessage.Prepare, lease.Id, null, true);
        }

        /// <summary>
        /// Shared by both ownership handshakes. In Acquiring, a ready transfer leads to Grant. In
        /// Settling, the returned item is checked and the damage held back for it is sent. Until
        /// TransferReady accepts the held ZDO's owner and revision against the server id and
        /// PreparedRevision, it returns and Tick retries.
        /// </summary>
        private void CompletePrepare(TelekinesisLease lease)
        {
            if (!lease.Prepared || lease.DamageSent) return;
            ZDO held = ZDOMan.instance.GetZDO(lease.Object);
            if (held == null || !TelekinesisNetworkState.TransferReady(
                held.GetOwner(), ZNet.GetUID(), held.DataRevision, lease.PreparedRevision)) return;
            if (lease.State.Phase == TelekinesisPhase.Acquiring)
            {
                Grant(lease, lease.ItemBytes);
                return;
            }
            if (lease.State.Phase != TelekinesisPhase.Settling) return;
            ZDO character;
            if (!PlayerAllowed(lease, out character))
            {
                Finish(lease);
                return;
            }
            ItemDrop.ItemData item = TelekinesisNetworkObject.Item(held);
            // The returned item must match the stack, quality and durability recorded at grant or
            // launch confirmation; a changed item ends the lease without dealing damage.
            if (item == null || item.m_stack != lease.ItemStack ||
                item.m_quality != lease.ItemQuality || item.m_durability != lease.ItemDurability)
            {
                Finish(lease);
                return;
            }
            // Set before sending so held-back impacts go out exactly once. Receipt ignores item
            // receipts until this is set.
            lease.DamageSent = true;
            foreach (Impact impact in new List<Impact>(pending[lease.Id].Values)) SendDamage(lease, impact);
        }

        /// <summary>
        /// Hands a prepared object to the caster. At this point the server must own the ZDO. Item
        /// objects need non-empty item bytes, a positive stack, a finite non-negative durability
        /// and no spent flag.
        /// </summary>
        private void Grant(TelekinesisLease lease, byte[] bytes)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(lease.Object);
            ZDO character;
            if (zdo == null || !zdo.IsOwner() || !PlayerAllowed(lease, out character) ||
                (lease.Quick && !QuickAllowed(lease))) { Finish(lease); return; }
            if (lease.Item && bytes.Length == 0)
            {
                Finish(lease);
                return;
            }
            ItemDrop.ItemData item = lease.Item ? TelekinesisNetworkObject.Item(zdo) : null;
            if (lease.Item && (item == null || item.m_stack <= 0 || !TelekinesisBalance.Finite(item.m_durability) ||
                item.m_durability < 0f || zdo.GetBool("torrorex.utilitysorcery.zdo.telekinesis.spent", false)))
            {
                Finish(lease);
                return;
            }
            lease.ItemBytes = bytes;
            if (item != null)
            {
                // These values are the baseline that CompletePrepare, TryChargeLaunch and
                // CompleteLaunch compare the item against.
                lease.ItemStack = item.m_stack;
                lease.ItemQuality = item.m_quality;
                lease.ItemDurability = item.m_durability;
            }
            lease.Mass = TelekinesisNetworkObject.Mass(zdo, Config);
            lease.ThrowDamage = TelekinesisThrowDamage.Calculate(
                item, lease.Mass, lease.Quick, lease.QuickLevel, Config);
            // A non-finite or non-positive mass ends the lease before ownership moves to the
            // caster.
            if (!TelekinesisBalance.Finite(lease.Mass) || lease.Mass <= 0f) { Finish(lease); return; }
            if (lease.Quick)
                lease.Combat.MassScale = TelekinesisBalance.MassResponse(
                    lease.Mass, Config.MassReference.Value, Config.ThrowMassInfluence.Value);
            TelekinesisNetworkObject.SetOwner(zdo, lease.Peer);
            // Ownership moves to the caster, and the revision at hand-over is kept. Prepared is
            // cleared so the Settling handshake can accept a fresh Prepared later.
            lease.MinimumRevision = zdo.DataRevision;
            lease.State.Transition(TelekinesisPhase.Held);
            lease.Updated = Now;
            lease.Prepared = false;
            Broadcast(lease);
        }

        /// <summary>
        /// Authorizes an impact from a packet of sequence, target, point, normal and velocity.
        /// TryNearImpact passes a packet it builds itself. Checks that fail drop the impact
        /// silently; the lease continues.
        /// </summary>
        private void Authorize(TelekinesisLease lease, ZPackage p)
        {
            // While an item launch is unconfirmed, only the first impact packet of at most 256
            // bytes is kept, with its read position, for CompleteLaunch to replay. Later ones are
            // dropped.
            if (AwaitingLaunch(lease))
            {
                if (lease.QueuedImpact == null && p.Size() <= 256)
                {
                    lease.QueuedImpact = p.GetArray();
                    lease.QueuedImpactPosition = p.GetPos();
                }
                return;
            }
            int sequence = p.ReadInt();
            ZDOID targetId = p.ReadZDOID();
            Vector3 point = p.ReadVector3();
            Vector3 normal = p.ReadVector3();
            Vector3 reportedVelocity = p.ReadVector3();
            // After a near contact is authorized, only the locked target is accepted, and only
            // while nothing else is pending.
            if (lease.NearAuthorized && (targetId != lease.QuickTarget || HasPending(lease)))
                return;
            if (lease.Releasing || !lease.State.AcceptImpact(sequence) || !Valid(lease)) return;
            ZDO held = ZDOMan.instance.GetZDO(lease.Object);
            ZDO target = ZDOMan.instance.GetZDO(targetId);
            GameObject prefab = TelekinesisNetworkObject.Prefab(target);
            // The target must be a known prefab other than the held object, all vectors finite,
            // and the normal close to unit length.
            if (prefab == null || targetId == lease.Object ||
                !TelekinesisThrowMath.Finite(point) || !TelekinesisThrowMath.Finite(normal) ||
                !TelekinesisThrowMath.Finite(reportedVelocity) ||
                normal.sqrMagnitude < 0.5f || normal.sqrMagnitude > 1.5f) return;
            float flight = Now - lease.Launched;
            // Example: with a speed limit of 20 and 1 s of flight, reported speed may reach 80 +
            // 9.81 = 89.81.
            float authorizedSpeed = lease.SpeedLimit(Config) * 4f + Physics.gravity.magnitude * flight;
            if (reportedVelocity.magnitude > authorizedSpeed) return;
            // The point must lie within the object radius plus 6 m of the held object, within the
            // target radius plus 4 m of the target, and within reach of the origin. With a radius
            // of 0.5, a limit of 20 and 0.5 s of flight, that reach is 0.5 + (20 + 4.905) × 0.5 +
            // 6 ≈ 18.95 m.
            if ((point - held.GetPosition()).magnitude > lease.Radius + 6f ||
                (point - target.GetPosition()).magnitude > TelekinesisNetworkObject.Radius(prefab) + 4f ||
                (point - lease.Origin).magnitude > lease.Radius +
                    (lease.SpeedLimit(Config) + Physics.gravity.magnitude * flight) * flight + 6f)
                return;
            if (!TelekinesisPermissions.Allowed(lease.PlayerId, point, target.GetPosition(), 0f, true) ||
                !TelekinesisDamagePolicy.PermittedPrefab(prefab, Config)) return;
            // Players can be hit only when they are not the caster and both sides have PvP
            // enabled.
            if (prefab.GetComponent<Player>() != null)
            {
                ZDO source = ZDOMan.instance.GetZDO(lease.Character);
                if (targetId == lease.Character || !target.GetBool(ZDOVars.s_pvp, false) ||
                    !source.GetBool(ZDOVars.s_pvp, false)) return;
            }
            float repeated;
            // Characters are never hit twice by one lease. Other targets need the repeat interval
            // to have passed and must have separated from the object since the last hit.
            if (hits[lease.Id].TryGetValue(targetId, out repeated))
            {
                if (prefab.GetComponent<Character>() != null || Now - repeated < Config.RepeatImpactInterval.Value ||
                    !separated[lease.Id].Contains(targetId)) return;
            }
            // Only the speed component along the contact normal feeds the contact damage, so
            // glancing hits deal less.
            float incidence = Mathf.Abs(Vector3.Dot(reportedVelocity, normal.normalized));
            HitData.DamageTypes damage = TelekinesisThrowDamage.Contact(
                lease.ThrowDamage, incidence, Config.MinimumImpactSpeed.Value);
            // The impact needs valid, positive damage and a target with an owner, because that
            // owner receives ApplyDamage and must send the receipt.
            if (!TelekinesisThrowDamage.Valid(damage) || damage.GetTotalDamage() <= 0f ||
                target.GetOwner() == 0L) return;
            hits[lease.Id][targetId] = Now;
            separated[lease.Id].Remove(targetId);
            Impact impact = new Impact
            {
                Sequence = sequence, Recipient = target.GetOwner(), Target = targetId,
                Point = point, Normal = normal, BaseDamage = damage, Started = Now
            };
            pending[lease.Id][sequence] = impact;
            // A real contact during a pending near-miss claim replaces it, and the lease is marked
            // releasing so it ends once the receipt arrives.
            if (lease.NearPending && !lease.NearAuthorized)
            {
                lease.NearPending = false;
                lease.Releasing = true;
            }
            QuickThrowDiagnostics.Server(lease, (lease.NearAuthorized ?
                "NearContactAuthorized" : "PhysicalContactAuthorized") + " target=" + targetId +
                " prefab=" + prefab.name + " sequence=" + sequence);
            // For items, damage is held until the caster returns the object: Settling plus
            // Prepare, then CompletePrepare sends the damage after verifying the item.
            if (lease.Item)
            {
                lease.State.Transition(TelekinesisPhase.Settling);
                lease.Prepared = false;
                Broadcast(lease);
                network.Send(lease.Peer, TelekinesisMessage.Prepare, lease.Id, null, true);
                return;
            }
            SendDamage(lease, impact);
        }

        private void SendDamage(TelekinesisLease lease, Impact impact)
        {
            // Sent only to the owner recorded at authorization; Receipt accepts an answer only
            // from that peer.
            network.Send(impact.Recipient, TelekinesisMessage.ApplyDamage, lease.Id, packet =>
            {
                packet.Write(impact.Sequence);
                packet.Write(impact.Target);
                packet.Write(impact.Point);
                packet.Write(impact.Normal);
                TelekinesisThrowDamage.Write(packet, impact.BaseDamage);
            }, true);
        }

        /// <summary>
        /// Accepts a damage receipt only from the impact's recipient, and for items only after the
        /// damage was actually sent. The entry is removed before the outcomes are handled, so a
        /// duplicate receipt is ignored.
        /// </summary>
        private void Receipt(TelekinesisLease lease, long peer, ZPackage p)
        {
            int sequence = p.ReadInt();
            bool success = p.ReadBool();
            if (lease.Item && !lease.DamageSent) return;
            Impact impact;
            if (!pending[lease.Id].TryGetValue(sequence, out impact) || impact.Recipient != peer) return;
            pending[lease.Id].Remove(sequence);
            // A successful near hit stops the held object, but only when the server owns it and
            // has a live instance to act on.
            if (lease.NearAuthorized && success)
            {
                TelekinesisTargetAdapter target = TelekinesisNetworkObject.Instance(lease.Object);
                ZDO held = ZDOMan.instance.GetZDO(lease.Object);
                if (target != null && held != null && held.IsOwner())
                    TelekinesisImpactStop.Apply(target, held.GetPosition() +
                        target.Body.worldCenterOfMass - target.Body.position);
            }
            // An inventory impact counts as settled if damage failed, the object was destroyed, or
            // the object still carries this lease as its committed lease.
            if (lease.InventoryQuickThrow)
                lease.InventoryImpactSettled = !success || lease.Destroyed ||
                    ZDOMan.instance.GetZDO(lease.Object)?.GetString(
                        "torrorex.utilitysorcery.zdo.telekinesis.committed_lease", "") == lease.Id;
            if (lease.NearAuthorized)
                NearResult(lease, success, success ? "ConfirmedNearHit" : "DamageNotApplied",
                    impact.Point);
            else if (lease.Quick)
                NearResult(lease, success, success ? "ConfirmedHit" : "DamageNotApplied",
                    impact.Point);
            // Item and near-hit leases end after their first receipt. Others end only when already
            // releasing and nothing remains pending.
            if (lease.Item || lease.NearAuthorized || (lease.Releasing && !HasPending(lease))) Finish(lease);
        }

        private bool HasPending(TelekinesisLease lease)
        {
            Dictionary<int, Impact> entries;
            return pending.TryGetValue(lease.Id, out entries) && entries.Count > 0;
        }

        /// <summary>
        /// True for an item lease that has launched, still has an evidence deadline, and is not yet
        /// confirmed. Tick zeroes the deadline on timeout so Finish can proceed.
        /// </summary>
        private static bool AwaitingLaunch(TelekinesisLease lease)
        {
            return lease.Item && lease.Launched > 0f && lease.LaunchEvidenceDeadline > 0f &&
                !lease.LaunchConfirmed;
        }

        /// <summary>
        /// Requests the caster's item expenditure once the caster-owned ZDO shows a newer revision
        /// than at the launch request, with plausible motion. Example with a limit of 20 at 0.5 s:
        /// speed ≤ 80 + 4.905, displacement ≤ 10 + 1.23 + 2 ≈ 13.23 m. An object that has moved
        /// under 2 cm and is slower than the minimum impact speed is treated as not yet launched,
        /// and Tick retries.
        /// </summary>
        private void TryChargeLaunch(TelekinesisLease lease)
        {
            ZDO zdo;
            ZDO character;
            if (!AwaitingLaunch(lease) || lease.LaunchChargeSent || !PlayerAllowed(lease, out character))
                return;
            zdo = ZDOMan.instance.GetZDO(lease.Object);
            if (zdo == null || zdo.GetOwner() != lease.Peer ||
                zdo.DataRevision <= lease.LaunchMotionRevision) return;
            Vector3 velocity = zdo.GetVec3(ZDOVars.s_bodyVelHash,
                zdo.GetVec3(ZDOVars.s_velHash, Vector3.zero));
            float displacement = Vector3.Distance(zdo.GetPosition(), lease.LaunchMotionOrigin);
            float elapsed = Now - lease.LaunchRequestedAt;
            if (!TelekinesisThrowMath.Finite(velocity) ||
                !TelekinesisBalance.Finite(displacement) ||
                velocity.magnitude >
                    lease.SpeedLimit(Config) * 4f + Physics.gravity.magnitude * elapsed ||
                displacement > lease.SpeedLimit(Config) * elapsed + 0.5f *
                    Physics.gravity.magnitude * elapsed * elapsed + 2f ||
                (displacement < 0.02f && velocity.magnitude < Config.MinimumImpactSpeed.Value))
                return;
            ItemDrop.ItemData item = TelekinesisNetworkObject.Item(zdo);
            // The item must be unchanged from the grant baseline before the expected post-launch
            // count, durability and destroy flag are worked out.
            if (item == null || item.m_stack != lease.ItemStack ||
                item.m_quality != lease.ItemQuality || item.m_durability != lease.ItemDurability)
                return;
            TelekinesisLaunchCost.Expected(item, out lease.LaunchCount,
                out lease.LaunchDurability, out lease.DestroyAfterFlight);
            lease.LaunchChargeSent = true;
            QuickThrowDiagnostics.Server(lease, "LaunchMotionConfirmed requesting expenditure count=" +
                lease.LaunchCount + " durability=" + lease.LaunchDurability);
            // The charge request carries the baseline values so the caster can spend against the
            // same item state the server checked.
            network.Send(lease.Peer, TelekinesisMessage.LaunchCharge, lease.Id,
                packet => { packet.Write(lease.ItemStack); packet.Write(lease.ItemQuality);
                    packet.Write(lease.ItemDurability); }, true);
        }

        /// <summary>
        /// Confirms an item launch once the ZDO carries this lease as committed, has reached the
        /// acknowledged revision, and holds exactly the count and durability TryChargeLaunch
        /// expected. Until then it returns and Tick retries.
        /// </summary>
        private void CompleteLaunch(TelekinesisLease lease)
        {
            if (!AwaitingLaunch(lease) || !lease.LaunchChargeSent) return;
            ZDO zdo = ZDOMan.instance.GetZDO(lease.Object);
            if (zdo == null || !zdo.IsValid() ||
                zdo.GetString("torrorex.utilitysorcery.zdo.telekinesis.committed_lease", "") != lease.Id ||
                (lease.LaunchChargeAck && zdo.DataRevision < lease.LaunchChargeRevision)) return;
            ItemDrop.ItemData item = TelekinesisNetworkObject.Item(zdo);
            if (item == null || item.m_stack != lease.LaunchCount ||
                item.m_quality != lease.ItemQuality || item.m_durability != lease.LaunchDurability)
                return;
            lease.LaunchConfirmed = true;
            // The post-launch count and durability become the new baseline for the Settling check
            // in CompletePrepare.
            lease.ItemStack = item.m_stack;
            lease.ItemDurability = item.m_durability;
            QuickThrowDiagnostics.Server(lease, "LaunchExpenditureConfirmed revision=" +
                zdo.DataRevision + " spent=" + lease.DestroyAfterFlight);
            lease.Updated = Now;
            Broadcast(lease);
            ItemResult(lease, zdo.DataRevision);
            byte[] queued = lease.QueuedImpact;
            lease.QueuedImpact = null;
            ZDO caster;
            if (queued != null && PlayerAllowed(lease, out caster))
            {
                // Authorize refuses impacts on a releasing lease, so the flag is cleared for the
                // queued replay and then restored. An impact that itself set it keeps it set.
                bool wasReleasing = lease.Releasing;
                lease.Releasing = false;
                var packet = new ZPackage(queued);
                packet.SetPos(lease.QueuedImpactPosition);
                Authorize(lease, packet);
                lease.Releasing |= wasReleasing;
            }
            // The replay may already have finished the lease, hence the sessions check before
            // finishing a releasing lease with nothing pending.
            if (sessions.ContainsKey(lease.Id) && lease.Releasing && !HasPending(lease))
                Finish(lease);
        }

        private void ItemResult(TelekinesisLease lease, uint revision)
        {
            // Sent to 0L, the same target Broadcast uses. The serial increases with each result.
            long serial = ++resultOrder;
            network.Send(0L, TelekinesisMessage.Result, lease.Id, packet =>
            {
                packet.Write(serial);
                packet.Write(lease.Object);
                packet.Write((long)revision);
            }, true);
        }

        /// <summary>
        /// Checked on almost every message and every Tick. Failures with a reason go through
        /// DenyFlight so Finish can report them. The power is refreshed except during Launching and
        /// Launched, where the launch-time power stays. Only on success does the last known
        /// position move forward.
        /// </summary>
        private bool Valid(TelekinesisLease lease)
        {
            ZDO character;
            if (!PlayerAllowed(lease, out character))
                return DenyFlight(lease, "CasterInvalid");
            int power;
            if (!TelekinesisPowerState.TryRead(character, out power))
                return DenyFlight(lease, "PowerInvalid");
            if (lease.State.Phase != TelekinesisPhase.Launched &&
                lease.State.Phase != TelekinesisPhase.Launching)
                lease.Power = power;
            ZDO zdo = ZDOMan.instance.GetZDO(lease.Object);
            if (zdo == null || !zdo.IsValid()) return DenyFlight(lease, "SourceUnavailable");
            // During the ownership handshakes only the expected owner matters; the range and
            // motion checks below do not apply yet.
            if (lease.State.Phase == TelekinesisPhase.Acquiring) return zdo.GetOwner() == lease.PreviousOwner || zdo.IsOwner();
            if (lease.State.Phase == TelekinesisPhase.Settling) return zdo.GetOwner() == lease.Peer || zdo.IsOwner();
            if (zdo.GetOwner() != lease.Peer) return DenyFlight(lease, "SourceOwnerChanged");
            Vector3 position = zdo.GetPosition();
            if (lease.State.Phase == TelekinesisPhase.Suspended)
            {
                SuspensionService service = SuspensionService.Current;
                if (!service || !service.Config.Enabled.Value ||
                    !character.GetBool("torrorex.utilitysorcery.zdo.telekinesis.suspension_available", false))
                    return false;
                // Outside range, a suspended lease survives until the configured out-of-range
                // timeout. RangeExpired tracks the time through OutsideSince, which Resume resets
                // to −1.
                if (SuspensionRules.RangeExpired(
                    Vector3.Distance(character.GetPosition(), position) >
                        Config.Range(lease.Power) + lease.Radius + 1f,
                    Now, service.Config.OutOfRangeTimeoutSeconds.Value, ref lease.OutsideSince))
                    return false;
            }
            // The path from the last accepted position to the current one must be permitted.
            if (!TelekinesisPermissions.Allowed(lease.PlayerId, lease.LastPosition, position, lease.Radius, false))
                return DenyFlight(lease, "SourcePathProtected");
            if (lease.State.Phase == TelekinesisPhase.Held || lease.State.Phase == TelekinesisPhase.Launching ||
                lease.State.Phase == TelekinesisPhase.Preparing)
            {
                if (lease.Quick && !QuickAllowed(lease)) return false;
                if (!lease.Quick || lease.State.Phase != TelekinesisPhase.Launching)
                {
                    // The range check is skipped for a quick throw that is launching. Quick range
                    // is the search radius plus the lift height when lift is on; ordinary range
                    // comes from power. Both add the object radius plus one metre.
                    if (Vector3.Distance(character.GetPosition(), position) > (lease.Quick ?
                        lease.QuickRadius +
                            (lease.Combat.Lift ? lease.Combat.LiftHeight : 0f) : Config.Range(lease.Power)) + lease.Radius + 1f)
                        return false;
                }
                if (lease.Quick && lease.Combat.Lift &&
                    lease.State.Phase == TelekinesisPhase.Preparing)
                {
                    // While lifting, the offset from the lift origin and the elapsed lift time
                    // must stay inside the predicted lift, and the lift path must be permitted.
                    if (!QuickThrowPrediction.PreparationOffset(
                            position - lease.QuickPrepareOrigin, lease.Combat.LiftHeight) ||
                        !QuickThrowPrediction.PreparationTime(
                            Now - lease.QuickPrepareStarted, lease.Combat.LiftTime))
                        return false;
                    if (!TelekinesisPermissions.Allowed(lease.PlayerId,
                            lease.QuickPrepareOrigin, position, lease.Radius, false))
                        return false;
                }
                if (lease.Quick && lease.State.Phase == TelekinesisPhase.Launching)
                {
                    float elapsed = Now - lease.LaunchRequestedAt;
                    // A launching quick throw may move at most QuickSpeed × t + ½ g t² + 2 m from
                    // its origin; at 20 m/s and 0.5 s that is about 13.2 m.
                    if (Vector3.Distance(position, lease.Origin) >
                        lease.QuickSpeed * elapsed + 0.5f * Physics.gravity.magnitude * elapsed * elapsed + 2f)
                        return false;
                }
            }
            // Targeted quick throws in flight with steering or near miss enabled also get
            // QuickMotion's path checks.
            if (lease.Quick && (lease.Combat.Steering || lease.Combat.NearMiss) && lease.QuickTarget != ZDOID.None &&
                lease.State.Phase == TelekinesisPhase.Launched && !QuickMotion(lease, zdo, character))
                return false;
            float sourceElapsed = Now - lease.LastPositionAt;
            // Overall displacement bound since the last check: the larger of control speed and the
            // speed limit, plus gravity over the whole projectile lifetime, times elapsed time,
            // plus 6 m.
            float speed = Mathf.Max(Config.ControlSpeed(lease.Power), lease.SpeedLimit(Config)) +
                Physics.gravity.magnitude * Config.ProjectileLifetime.Value;
            if ((position - lease.LastPosition).magnitude > speed * sourceElapsed + 6f)
                return DenyFlight(lease, "SourceDisplacementExceeded");
            lease.LastPosition = position;
            lease.LastPositionAt = Now;
            return true;
        }

        /// <summary>
        /// Always returns false. The diagnostic is written only when the reason changes, so a
        /// repeated failure logs once.
        /// </summary>
        private bool DenyFlight(TelekinesisLease lease, string reason, string details = "")
        {
            if (lease.FlightRejection != reason)
                QuickThrowDiagnostics.Server(lease, "FlightRejected reason=" + reason + " phase=" +
                    lease.State.Phase + " age=" + (Now - lease.Launched) + " " + details);
            lease.FlightRejection = reason;
            return false;
        }

        /// <summary>
        /// Checks a targeted quick throw's networked motion and does work only when the ZDO's
        /// revision changes. Speed is bounded by QuickSpeed plus gravity over flight time. The
        /// first sample must head toward the aim; later samples must follow gravity plus the
        /// steering allowed toward the target, within a total turn budget. Passing samples update
        /// QuickMotionAt and QuickMotionVelocity.
        /// </summary>
        private bool QuickMotion(TelekinesisLease lease, ZDO zdo, ZDO character)
        {
            if (zdo.DataRevision == lease.QuickMotionRevision) return true;
            lease.QuickMotionRevision = zdo.DataRevision;
            Vector3 velocity = zdo.GetVec3(ZDOVars.s_bodyVelHash, zdo.GetVec3(ZDOVars.s_velHash, Vector3.zero));
            if (!TelekinesisThrowMath.Finite(velocity)) return DenyFlight(lease, "NativeVelocityInvalid");
            float elapsed = Now - lease.Launched;
            float maximum = lease.QuickSpeed + Physics.gravity.magnitude * elapsed;
            if (velocity.magnitude > maximum + 2f)
                return DenyFlight(lease, "NativeSpeedExceeded", "velocity=" + velocity);
            float sampleElapsed = Now - lease.QuickMotionSampleAt;
            // Samples closer than 80 ms pass without updating the stored position, so displacement
            // is always measured over at least 0.08 s.
            if (sampleElapsed < 0.08f) return true;
            Vector3 displacement = zdo.GetPosition() - lease.QuickMotionPosition;
            float authorizedDisplacement = (lease.QuickSpeed + Physics.gravity.magnitude * elapsed) * sampleElapsed;
            if (displacement.magnitude > authorizedDisplacement + 1.5f)
                return DenyFlight(lease, "MotionDisplacementExceeded", "delta=" + displacement +
                    " sampleTime=" + sampleElapsed);
            lease.QuickMotionPosition = zdo.GetPosition();
            lease.QuickMotionSampleAt = Now;
            // Velocity is taken from sampled displacement rather than the reported value. Moving 3
            // m in 0.1 s gives 30 m/s, clamped to QuickSpeed plus gravity over flight time.
            velocity = Vector3.ClampMagnitude(displacement / sampleElapsed,
                lease.QuickSpeed + Physics.gravity.magnitude * elapsed);
            if (lease.QuickMotionAt > 0f)
            {
                float dt = Now - lease.QuickMotionAt;
                // A squared speed of 4 means 2 m/s. Dropping from at least that to below it
                // between samples counts as the object having stopped.
                if (lease.QuickMotionVelocity.sqrMagnitude >= 4f && velocity.sqrMagnitude < 4f)
                    return DenyFlight(lease, "MotionStopped", "previous=" + lease.QuickMotionVelocity +
                        " observed=" + velocity + " dt=" + dt);
                // Steering time is limited to what remains of SteeringTime after the previous
                // sample, and to the interval since it. It is zero without a target or with
                // steering off.
                float authorizedSteeringSeconds = Mathf.Max(0f, lease.Combat.SteeringTime -
                    (lease.QuickMotionAt - lease.Launched));
                float allowedSeconds = lease.QuickTarget != ZDOID.None &&
                    lease.Combat.Steering ? Mathf.Min(dt, authorizedSteeringSeconds) : 0f;
                if (allowedSeconds > 0f)
                {
                    // Server collider geometry can differ slightly from the
                    // client's optical targeting volume. Steering authority is
                    // still bounded by the captured radius, lifetime, and every
                    // adjacent motion envelope, so this never expands aim range.
                    if (!QuickThrowCombatTargeting.ServerTarget(lease, character, false) ||
                        Vector3.Distance(zdo.GetPosition(), ZDOMan.instance.GetZDO(lease.QuickTarget).GetPosition())
                            > lease.Combat.LockRange + 2f)
                        allowedSeconds = 0f;
                }
                if (allowedSeconds > 0f)
                {
                    ZDO target = ZDOMan.instance.GetZDO(lease.QuickTarget);
                    // Steering also stops counting when the path to the target is not permitted,
                    // or when the source instance cannot see the target.
                    if (!TelekinesisPermissions.Allowed(lease.PlayerId,
                            zdo.GetPosition(), target.GetPosition(), lease.Radius, false))
                        allowedSeconds = 0f;
                    TelekinesisTargetAdapter source = TelekinesisNetworkObject.Instance(lease.Object);
                    Character candidate = QuickThrowCombatTargeting.Find(lease.QuickTarget);
                    Vector3 visiblePoint;
                    if (source != null && candidate &&
                        !QuickThrowCombatTargeting.VisibleTarget(
                            source.Body.worldCenterOfMass,
                            QuickThrowCombatTargeting.Find(lease.Character), candidate,
                            source.Body, out visiblePoint))
                        allowedSeconds = 0f;
                }
                ZDO desiredZdo = ZDOMan.instance.GetZDO(lease.QuickTarget);
                float desiredDistance = desiredZdo != null
                    ? Vector3.Distance(zdo.GetPosition(), QuickThrowCombatTargeting.NetworkCenter(desiredZdo))
                    : float.PositiveInfinity;
                // The turn rate allowed depends on the distance still left to the target after
                // this sample's movement. With no target ZDO the distance is infinite.
                float remainingTargetDistance = Mathf.Max(
                    0f, desiredDistance - velocity.magnitude * sampleElapsed);
                float maximumTurnRate = lease.Combat.SteeringRate(remainingTargetDistance);
                float authorizedFinal = lease.QuickSpeed + Physics.gravity.magnitude *
                    Mathf.Max(0f, lease.QuickMotionAt - lease.Launched);
                if (!QuickThrowPrediction.Motion(
                        lease.QuickMotionVelocity, velocity, Physics.gravity, dt,
                        allowedSeconds, maximumTurnRate, authorizedFinal))
                    return DenyFlight(lease, "MotionEnvelopeRejected", "previous=" + lease.QuickMotionVelocity +
                        " observed=" + velocity + " dt=" + dt + " allowedSeconds=" + allowedSeconds +
                        " rate=" + maximumTurnRate);
                // The turn is measured against the gravity-only prediction from the previous
                // velocity, and only when both speeds are at least 2 m/s.
                Vector3 natural = lease.QuickMotionVelocity + Physics.gravity * dt;
                float turn = natural.sqrMagnitude >= 4f && velocity.sqrMagnitude >= 4f ?
                    Vector3.Angle(natural, velocity) : 0f;
                lease.QuickObservedTurn += turn;
                float maximumSteering = lease.QuickTarget != ZDOID.None && lease.Combat.Steering ?
                    Mathf.Min(lease.Combat.TotalAngle, lease.Combat.TurnRate * lease.Combat.SteeringResponse * lease.Combat.CloseMultiplier * lease.Combat.SteeringTime) : 0f;
                // The accumulated turn may exceed the steering budget by at most 8 degrees; an
                // untargeted or unsteered throw therefore gets only those 8.
                if (lease.QuickObservedTurn > maximumSteering + 8f)
                    return DenyFlight(lease, "MotionTurnBudgetExceeded", "turn=" + lease.QuickObservedTurn +
                        " budget=" + maximumSteering);
            }
            else
            {
                // Until the object moves at 2 m/s and 0.2 s have passed, the first sample is not
                // stored, so this branch runs again on later revisions.
                if (velocity.sqrMagnitude < 4f || elapsed < 0.2f) return true;
                ZDO target = lease.QuickTarget != ZDOID.None ? ZDOMan.instance.GetZDO(lease.QuickTarget) : null;
                Vector3 desired = target != null ? QuickThrowCombatTargeting.NetworkCenter(target) : lease.QuickAim;
                // A target lying behind the aim direction from the origin is ignored, and the aim
                // point is used instead.
                if (Vector3.Dot(desired - lease.Origin, lease.QuickAim - lease.Origin) <= 0f)
                    desired = lease.QuickAim;
                // The initial heading may differ from the desired direction by up to 60 degrees
                // when prediction is on and a target exists, otherwise by up to 20.
                if (Vector3.Angle(velocity, desired - lease.Origin) > (lease.Combat.Prediction && target != null ? 60 : 20))
                    return DenyFlight(lease, "InitialMotionAimMismatch", "velocity=" + velocity +
                        " aimDirection=" + (desired - lease.Origin));
            }
            lease.QuickMotionAt = Now;
            lease.QuickMotionVelocity = velocity;
            return true;
        }

        /// <summary>
        /// Keeps the last four native path samples for near-miss checks. A sample is skipped if the
        /// source moved less than 1 mm since the newest. When all four are kept, the oldest is
        /// shifted out.
        /// </summary>
        private void RecordNearPath(TelekinesisLease lease)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(lease.Object);
            ZDO target = ZDOMan.instance.GetZDO(lease.QuickTarget);
            if (zdo == null || target == null) return;
            if (lease.NearSamples == null) lease.NearSamples = new QuickThrowPathSample[4];
            QuickThrowPathSample sample = QuickThrowPathSample.Native(lease, Now);
            if (lease.NearCount > 0 && (sample.Source - lease.NearSamples[lease.NearCount - 1].Source).sqrMagnitude < 0.000001f) return;
            if (lease.NearCount == lease.NearSamples.Length)
            {
                for (int i = 1; i < lease.NearCount; i++) lease.NearSamples[i - 1] = lease.NearSamples[i];
                lease.NearCount--;
            }
            lease.NearSamples[lease.NearCount++] = sample;
        }

        /// <summary>
        /// Clears the pending near-miss state and tells the caster the outcome, reason and point.
        /// </summary>
        private void NearResult(TelekinesisLease lease, bool success, string reason, Vector3 point)
        {
            lease.NearPending = false;
            QuickThrowDiagnostics.Server(lease, reason);
            network.Send(lease.Peer, TelekinesisMessage.NearResult, lease.Id, packet =>
            {
                packet.Write(success); packet.Write(reason); packet.Write(point);
            }, true);
        }

        /// <summary>
        /// Judges a pending near-miss claim while the lease is in flight. It waits while an item
        /// launch is unconfirmed. Failing base checks reject and end the lease. Otherwise
        /// consecutive sample pairs are tried from newest to oldest. A geometric contact is then
        /// replayed through Authorize as a normal impact. If nothing qualifies, Tick retries until
        /// 0.45 s after the request.
        /// </summary>
        private void TryNearImpact(TelekinesisLease lease)
        {
            if (!lease.NearPending) return;
            if (AwaitingLaunch(lease)) return;
            ZDO caster;
            if (!QuickThrowNearMiss.Enabled(lease) || !Valid(lease) || !PlayerAllowed(lease, out caster) ||
                !QuickThrowCombatTargeting.ServerTarget(lease, caster, false) || hits[lease.Id].Count > 0 ||
                HasPending(lease))
            {
                NearResult(lease, false, "NearContactRejected", Vector3.zero);
                Finish(lease);
                return;
            }
            RecordNearPath(lease);
            TelekinesisTargetAdapter source = TelekinesisNetworkObject.Instance(lease.Object);
            Character target = QuickThrowCombatTargeting.Find(lease.QuickTarget);
            string reason = "GeometryUnavailable";
            if (source != null && target)
            {
                for (int leading = lease.NearCount - 1; leading > 0; leading--)
                {
                    QuickThrowPathSample earlier = lease.NearSamples[leading - 1];
                    QuickThrowPathSample later = lease.NearSamples[leading];
                    float spacing = later.Time - earlier.Time;
                    // A pair must be 0 to 0.25 s apart. The newer sample must be at most 0.3 s old
                    // and no earlier than 0.3 s before the request. The target must still have the
                    // owner recorded in the sample.
                    if (spacing <= 0f || spacing > 0.25f || Now - later.Time > 0.3f ||
                        later.Time < lease.NearRequestedAt - 0.3f ||
                        later.TargetOwner != QuickThrowCombatTargeting.View(target).GetZDO().GetOwner()) continue;
                    float flightAge = Now - lease.Launched;
                    float allowedSpeed = lease.QuickSpeed + Physics.gravity.magnitude * flightAge;
                    // Both speeds, the source's movement between samples (plus 0.15 m), and the
                    // target's movement (at most 60 m/s) must be plausible.
                    if (!TelekinesisThrowMath.Finite(earlier.Velocity) ||
                        !TelekinesisThrowMath.Finite(later.Velocity) ||
                        earlier.Velocity.magnitude > allowedSpeed + 2f ||
                        later.Velocity.magnitude > allowedSpeed + 2f ||
                        Vector3.Distance(earlier.Source, later.Source) > allowedSpeed * spacing + 0.15f ||
                        Vector3.Distance(earlier.Target, later.Target) > 60f * spacing) continue;
                    Vector3 impactPoint;
                    Vector3 impactNormal;
                    Vector3 impactVelocity;
                    float clearance;
                    if (!QuickThrowNearMiss.Contact(
                            source, target, earlier, later, lease.Combat,
                            QuickThrowCombatTargeting.Find(lease.Character),
                            out impactPoint, out impactNormal, out impactVelocity,
                            out clearance, out reason))
                        continue;
                    if (!TelekinesisPermissions.Allowed(lease.PlayerId, earlier.Source,
                            later.Source, lease.Radius, false) ||
                        !TelekinesisPermissions.Allowed(lease.PlayerId, impactPoint,
                            later.Target, 0f, true)) continue;
                    // The packet uses the same layout as a client Impact message and is rewound to
                    // position 0 so Authorize reads it from the start.
                    var packet = new ZPackage();
                    packet.Write(lease.NearSequence);
                    packet.Write(lease.QuickTarget);
                    packet.Write(impactPoint);
                    packet.Write(impactNormal);
                    packet.Write(impactVelocity);
                    packet.SetPos(0);
                    lease.NearAuthorized = true;
                    lease.NearPending = false;
                    Authorize(lease, packet);
                    // Success is a new pending impact, or the lease having ended. Otherwise the
                    // near flags are restored and the next older pair is tried.
                    if (!sessions.ContainsKey(lease.Id) || HasPending(lease)) return;
                    lease.NearAuthorized = false;
                    lease.NearPending = true;
                    reason = "NearContactRejected";
                }
            }
            // Each call before 0.45 s leaves the claim pending, and Tick calls again. At 0.45 s
            // the last reason is reported and the lease ends.
            if (Now - lease.NearRequestedAt >= 0.45f)
            {
                NearResult(lease, false, reason, Vector3.zero);
                Finish(lease);
            }
        }

        /// <summary>
        /// Runs all deferred work. First come the permits, queued inventory acquires and suspension
        /// limits. Then, on a snapshot of leases: launch charge and confirmation, split, prepare,
        /// quick launch, near-miss, separation, pending timeouts and lease timeouts. Any step may
        /// finish a lease, so presence in sessions is rechecked before continuing.
        /// </summary>
        internal void Tick()
        {
            inventoryPermits.Prune(Now);
            CompleteInventoryAcquires();
            TrimSuspensions();
            foreach (TelekinesisLease lease in new List<TelekinesisLease>(sessions.Values))
            {
                TryChargeLaunch(lease);
                CompleteLaunch(lease);
                if (!sessions.ContainsKey(lease.Id)) continue;
                CompleteSplit(lease);
                if (!sessions.ContainsKey(lease.Id)) continue;
                // An unconfirmed item launch skips all other steps. It only records path samples
                // and waits for the evidence deadline.
                if (AwaitingLaunch(lease))
                {
                    if (QuickThrowNearMiss.Enabled(lease)) RecordNearPath(lease);
                    if (Now >= lease.LaunchEvidenceDeadline)
                    {
                        QuickThrowDiagnostics.Server(lease, "LaunchConfirmationTimedOut preserving native item receipt=" +
                            lease.LaunchChargeSent);
                        // Zeroing the deadline makes AwaitingLaunch false, so Finish releases the
                        // lease instead of only marking it releasing.
                        lease.LaunchEvidenceDeadline = 0f;
                        Finish(lease);
                    }
                    continue;
                }
                CompletePrepare(lease);
                if (!sessions.ContainsKey(lease.Id)) continue;
                if (lease.QuickLaunchPending)
                {
                    TryQuickLaunch(lease);
                    if (!sessions.ContainsKey(lease.Id)) continue;
                }
                if (QuickThrowNearMiss.Enabled(lease) && lease.State.Phase == TelekinesisPhase.Launched) RecordNearPath(lease);
                if (QuickThrowNearMiss.Enabled(lease) && lease.State.Phase == TelekinesisPhase.Launched && lease.NearPending)
                {
                    TryNearImpact(lease);
                    if (!sessions.ContainsKey(lease.Id)) continue;
                }
                ZDO zdo = ZDOMan.instance.GetZDO(lease.Object);
                if (zdo != null)
                {
                    // A non-character target counts as separated once it is farther than both
                    // radii plus 0.25 m from the held object, which enables a later repeat hit.
                    foreach (ZDOID targetId in hits[lease.Id].Keys)
                    {
                        ZDO target = ZDOMan.instance.GetZDO(targetId);
                        GameObject prefab = TelekinesisNetworkObject.Prefab(target);
                        if (prefab != null && prefab.GetComponent<Character>() == null &&
                            Vector3.Distance(zdo.GetPosition(), target.GetPosition()) >
                            lease.Radius + TelekinesisNetworkObject.Radius(prefab) + 0.25f)
                            separated[lease.Id].Add(targetId);
                    }
                }
                if (HasPending(lease))
                {
                    // Impacts older than NetworkTimeout are dropped. A Settling lease left with
                    // none pending ends, since no damage will be sent.
                    foreach (Impact impact in new List<Impact>(pending[lease.Id].Values))
                        if (Now - impact.Started > Config.NetworkTimeout.Value) pending[lease.Id].Remove(impact.Sequence);
                    if (lease.State.Phase == TelekinesisPhase.Settling && !HasPending(lease))
                    {
                        Finish(lease);
                        continue;
                    }
                }
                ZDO caster;
                // With impacts pending and the caster invalid, the lease only waits for receipts
                // as releasing, and the timeout checks are skipped.
                if (HasPending(lease) && !PlayerAllowed(lease, out caster))
                {
                    lease.Releasing = true;
                    continue;
                }
                // The lease ends, or starts releasing if impacts are pending, when it fails Valid
                // or goes NetworkTimeout without an update. The same applies when acquiring, quick
                // holding or launching lasts longer than NetworkTimeout, or a launched flight
                // outlives the projectile lifetime.
                if (!Valid(lease) || Now - lease.Updated > Config.NetworkTimeout.Value ||
                    (lease.State.Phase == TelekinesisPhase.Acquiring && Now - lease.Started > Config.NetworkTimeout.Value) ||
                    (lease.Quick && lease.State.Phase == TelekinesisPhase.Held &&
                        Now - lease.Started > Config.NetworkTimeout.Value) ||
                    (lease.State.Phase == TelekinesisPhase.Launching &&
                        Now - lease.LaunchRequestedAt > Config.NetworkTimeout.Value) ||
                    (lease.State.Phase == TelekinesisPhase.Launched && Now - lease.Launched > Config.ProjectileLifetime.Value))
                {
                    if (HasPending(lease)) lease.Releasing = true;
                    else Finish(lease);
                }
            }
        }

        /// <summary>
        /// Enforces each peer's published suspension limit on every Tick, keeping the newest
        /// leases. With 5 suspended and a limit of 3, the two oldest are finished. The limit is
        /// read from the first grouped lease's character ZDO.
        /// </summary>
        private void TrimSuspensions()
        {
            if (!SuspensionService.Current) return;
            var grouped = new Dictionary<long, List<TelekinesisLease>>();
            foreach (TelekinesisLease lease in sessions.Values)
            {
                if (lease.State.Phase != TelekinesisPhase.Suspended) continue;
                List<TelekinesisLease> list;
                if (!grouped.TryGetValue(lease.Peer, out list)) grouped.Add(lease.Peer, list = new List<TelekinesisLease>());
                list.Add(lease);
            }
            foreach (List<TelekinesisLease> list in grouped.Values)
            {
                int limit = SuspensionService.PublishedLimit(ZDOMan.instance.GetZDO(list[0].Character));
                list.Sort((a, b) => a.SuspendedAt.CompareTo(b.SuspendedAt));
                for (int i = 0; i < list.Count - limit; i++) Finish(list[i]);
            }
        }

        private void Reject(long peer, string id)
        {
            // A reject carries an empty string as its payload.
            network.Send(peer, TelekinesisMessage.Reject, id, p => p.Write(string.Empty), true);
        }

        /// <summary>
        /// Every broadcast raises the revision. The debug line is written only on the first
        /// broadcast or when the phase changed since the last one.
        /// </summary>
        private void Broadcast(TelekinesisLease lease)
        {
            bool transition = lease.Revision == 0 || lease.Phase != lease.State.Phase;
            lease.Phase = lease.State.Phase;
            lease.Revision++;
            network.Send(0L, TelekinesisMessage.Lease, lease.Id, lease.Write, true);
            if ((Config.NetworkDebugLogging.Value ||
                (lease.Quick && (QuickThrowService.Current?.Config.DebugLogging.Value ?? false)))
                && transition)
                network.Log.LogDebug("Telekinesis " + lease.Id + " " + lease.Phase + " peer=" + lease.Peer);
        }

        /// <summary>
        /// Ends a lease. Repeated calls do nothing, and an unconfirmed item launch is only marked
        /// releasing. The caster hears of any flight rejection or unanswered near claim. A
        /// confirmed item marked for destruction is destroyed under server ownership. Then the
        /// lease is broadcast as Released and removed from every map, ownership goes back to the
        /// caster or to no one, and inventory throws report their outcome.
        /// </summary>
        private void Finish(TelekinesisLease lease)
        {
            if (!sessions.ContainsKey(lease.Id)) return;
            if (AwaitingLaunch(lease))
            {
                lease.Releasing = true;
                return;
            }
            QuickThrowDiagnostics.Server(lease, "LeaseFinish phase=" + lease.State.Phase +
                " flightAge=" + (Now - lease.Launched) + " releasing=" + lease.Releasing +
                " pending=" + HasPending(lease) + " rejection=" + (lease.FlightRejection ?? "none"));
            if (lease.Quick && lease.FlightRejection != null)
                NearResult(lease, false, lease.FlightRejection, Vector3.zero);
            if (lease.NearPending) NearResult(lease, false, "LeaseEnded", Vector3.zero);
            ZDO committed = ZDOMan.instance.GetZDO(lease.Object);
            if (lease.LaunchConfirmed && lease.DestroyAfterFlight && committed != null &&
                committed.IsValid() &&
                committed.GetString("torrorex.utilitysorcery.zdo.telekinesis.committed_lease", "") == lease.Id)
            {
                // Responsibility remains with the server through ZDO destruction.
                TelekinesisNetworkObject.SetOwner(committed, ZNet.GetUID());
                ZDOMan.instance.DestroyZDO(committed);
                lease.Destroyed = true;
            }
            // Computed before the phase becomes Released, because it depends on whether the lease
            // was Settling.
            bool settled = InventoryQuickThrowRules.Resolved(
                lease.State.Phase == TelekinesisPhase.Settling,
                lease.InventoryImpactSettled, HasPending(lease));
            lease.State.Transition(TelekinesisPhase.Released);
            Broadcast(lease);
            sessions.Remove(lease.Id);
            pending.Remove(lease.Id);
            hits.Remove(lease.Id);
            separated.Remove(lease.Id);
            reservations.Release(lease.Peer, lease.Object.ToString(), lease.Id);
            // A surviving object the server still owns goes back to the caster if online,
            // otherwise to owner 0.
            if (!lease.Destroyed && committed != null && committed.IsValid() && committed.IsOwner())
            {
                bool online = lease.Peer == ZNet.GetUID() || ZNet.instance.GetPeer(lease.Peer) != null;
                TelekinesisNetworkObject.SetOwner(committed, online ? lease.Peer : 0L);
            }
            if (lease.InventoryQuickThrow)
            {
                ZDO fallbackCharacter;
                // The item counts as surviving only after a settled, confirmed launch with no
                // flight rejection. The object must not be destroyed, must be owned by the caster,
                // and the caster must still pass PlayerAllowed.
                bool survived = settled && lease.LaunchConfirmed && !lease.Destroyed &&
                    lease.FlightRejection == null && committed != null && committed.IsValid() &&
                    committed.GetOwner() == lease.Peer && PlayerAllowed(lease, out fallbackCharacter);
                uint revision = committed?.DataRevision ?? 0u;
                network.Send(lease.Peer, TelekinesisMessage.InventoryResolved, lease.Id, reply =>
                {
                    reply.Write(lease.Object);
                    reply.Write((long)revision);
                    reply.Write(survived);
                    reply.Write(lease.InventoryRecall);
                    // The last field tells the client whether the item ever launched.
                    reply.Write(lease.Launched > 0f);
                }, true);
            }
        }

        internal void Shutdown()
        {
            // Every lease goes through Finish, so each gets the same release handling, including
            // the rule for unconfirmed item launches.
            foreach (TelekinesisLease lease in new List<TelekinesisLease>(sessions.Values)) Finish(lease);
        }

        /// <summary>
        /// One authorized hit awaiting a receipt. Recipient is the target's owner at authorization.
        /// Started drives the NetworkTimeout drop in Tick.
        /// </summary>
        private sealed class Impact
        {
            internal int Sequence;
            internal long Recipient;
            internal ZDOID Target;
            internal Vector3 Point;
            internal Vector3 Normal;
            internal float Started;
            internal HitData.DamageTypes BaseDamage;
        }

        /// <summary>
        /// A consumed inventory permit waiting for its exposed ZDO. Bytes and Position let the
        /// original acquire packet be replayed from its order field, and Revision is the minimum
        /// ZDO revision to wait for.
        /// </summary>
        private sealed class InventoryAcquireRequest
        {
            internal string Id;
            internal long Peer;
            internal ZDOID Object;
            internal uint Revision;
            internal byte[] Bytes;
            internal int Position;
            internal InventoryThrowPermits.Permit Permit;
        }
    }
}
