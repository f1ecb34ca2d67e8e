/*
 * Serves dream runs on the server and keeps their combat state in step. Each Tick first opens the
 * journal store, but only once the room catalog is ready and the room prefab is registered. It
 * then suspends runs whose owner has gone or whose entry has stalled for too long, and starts a
 * challenge on active runs that are eligible. Every 5 seconds it drops the cached navigation
 * graphs and floor objects of runs that have left the journal. Combat is switched only through
 * SetCombat, which takes the next value of a shared counter, applies the grant locally and sends
 * it on. Identity and Admin gate every request sender.
 */
namespace ElbeTec.Dreams
{
    using System.Collections.Generic;
    using BepInEx.Logging;
    using Jotunn;
    using UnityEngine;

    internal sealed partial class DreamRunServer
    {
        /// <summary>
        /// The reply RPC carries every kind of response: run operations, combat grants, passage
        /// results and boss rewards. The first string written into the package tells them apart.
        /// </summary>
        internal const string RequestRpc = "torrorex.utilitysorcery.rpc.dream_run.request.v1";
        internal const string ReplyRpc = "torrorex.utilitysorcery.rpc.dream_run.reply.v1";
        private readonly System.Func<bool> debugEnabled;
        private readonly ManualLogSource log;
        private readonly ZRoutedRpc router;
        internal DreamWorldStore Store { get; private set; }
        /// <summary>
        /// Holds, per sender, the earliest realtimeSinceStartup at which the next general request
        /// is accepted.
        /// </summary>
        private readonly Dictionary<long, float> rate = new();
        /// <summary>
        /// Keeps only the last reply per sender, keyed by its request id. A retried request with
        /// the same id gets the same bytes resent instead of being run again.
        /// </summary>
        private readonly Dictionary<long, (string, byte[])> replies = new();
        /// <summary>
        /// Scratch set reused by the orphan sweep in Tick, which clears and refills it each time.
        /// </summary>
        private readonly HashSet<string> liveRuns = new();
        /// <summary>
        /// Caches one passage graph per run id, tagged with the revision it was built for. The
        /// graph is rebuilt when the revision changes, and the orphan sweep removes the entries of
        /// runs that are gone.
        /// </summary>
        private readonly Dictionary<string, (int, DreamPassageGraph)> navigation = new();
        private readonly Dictionary<long, float> passageRate = new();
        /// <summary>
        /// Throttles boss rewards per sender and per request kind, so acknowledge, maxed-skill,
        /// select and plain lookups are limited separately.
        /// </summary>
        private readonly Dictionary<(long, int), float> rewardRate = new();
        private float nextOrphanSweep;
        /// <summary>
        /// Limits the "waiting for network entry position" warning to once every 5 seconds across
        /// all runs.
        /// </summary>
        private float nextEntryDiagnostic;
        /// <summary>
        /// A single counter shared by all runs, so grants are ordered. With the pre-increment, the
        /// first grant gets sequence 1 and every later change gets a larger value.
        /// </summary>
        private long combatSequence;
        /// <summary>
        /// Set once store construction throws. Tick then never retries, and Receive answers "error"
        /// instead of "wait".
        /// </summary>
        private bool failed;

        internal DreamRunServer(System.Func<bool> debugEnabled, ManualLogSource log,
            ZRoutedRpc router)
        { this.debugEnabled = debugEnabled; this.log = log; this.router = router; }

        /// <summary>
        /// The "combat" tag and the empty request string keep the same leading layout as other
        /// replies. SetCombat sends with peer 0L, which ZRoutedRpc treats as everybody; hello
        /// resends the stored grants to one sender.
        /// </summary>
        private void SendCombat(long peer, string id, DreamCombatState.Grant grant)
        {
            ZPackage reply = new();
            reply.Write("combat"); reply.Write(""); reply.Write(id);
            reply.Write(grant.Floor); reply.Write(grant.Revision); reply.Write(grant.Sequence);
            reply.Write(grant.Enabled);
            router.InvokeRoutedRPC(peer, ReplyRpc, reply);
        }

        private void SetCombat(DreamRun run, bool enabled)
        {
            long sequence = ++combatSequence;
            DreamCombatState.Apply(run.id, run.floor, run.revision, sequence, enabled);
            SendCombat(0L, run.id, new DreamCombatState.Grant(
                run.floor, run.revision, sequence, enabled));
        }

        /// <summary>
        /// Checks only the first journal run of this player. It returns true while the player is
        /// inside that run's floor with a 2 margin and combat is still off for the run's floor and
        /// revision.
        /// </summary>
        internal bool Protects(Player player)
        {
            if (Store == null) return false; long playerId = player.GetPlayerID();
            foreach (DreamRun run in Store.Journal.runs)
                if (run.player == playerId)
                    return DreamFloorManager.Contains(run, player.transform.position, 2f) &&
                        !DreamCombatState.Enabled(run.id, run.floor, run.revision);
            return false;
        }

        internal void Tick()
        {
            // The catalog is polled every tick, and nothing else happens until it reports Ready.
            DreamRoomCatalog.Current?.Poll();
            if (DreamRoomCatalog.Current?.Ready != true) return;
            if (Store == null && !failed && ZNetScene.instance.GetPrefab(
                    "TorrorexUS_DreamRoom") != null)
                try { Store = new DreamWorldStore(); }
                catch (System.Exception exception) { failed = true;
                    log.LogError("[DreamRun] Journal unavailable; entry disabled, ordinary character remains safe: " + exception); }
            if (Store == null) return;
            // Loops over an array copy, because replacing a list entry by index during the loop
            // would invalidate a List enumerator.
            foreach (DreamRun run in Store.Journal.runs.ToArray())
            {
                // Runs with no peer recorded are skipped entirely.
                if (run.peer == 0L) continue;
                // A run is suspended when its owner is gone. For the host's own UID that means
                // there is no local player or the server is dedicated; otherwise it means no peer
                // connection. A run is also suspended if it has stayed Entering, or Active with
                // combat off, for more than 60 seconds since started.
                if ((run.peer == ZNet.GetUID() ? Player.m_localPlayer == null ||
                        ZNet.instance.IsDedicated() : ZNet.instance.GetPeer(run.peer) == null) ||
                    (((run.state == DreamRunState.Entering) ||
                        (run.state == DreamRunState.Active && !DreamCombatState.Enabled(
                            run.id, run.floor, run.revision))) &&
                        Time.realtimeSinceStartup - run.started > 60f))
                { Suspend(run); continue; }
                if (run.state != DreamRunState.Active) continue;
                Store.Floors.RemoveEscaped(run, Assignment(run));
                var challenge = run.content?.challenge;
                if (challenge != null) Store.Floors.EnsureEnemies(run);
                // A challenge starts only if it reports CanStart, combat is enabled for this floor
                // and revision, and the owner's character ZDO is alive.
                if (!(challenge?.CanStart(run.content) == true)) continue;
                if (!DreamCombatState.Enabled(run.id, run.floor, run.revision))
                    continue;
                if (!Identity(run.peer, out _, out var character) ||
                    character.GetBool(ZDOVars.s_dead) ||
                    character.GetFloat(ZDOVars.s_health, 0f) <= 0f) continue;
                // Start runs on a copy, so a refused start leaves the journal entry untouched. On
                // success the copy replaces the original inside a transaction, and enemies and
                // content are refreshed from the copy.
                var candidate = DreamCodec.Copy(run);
                if (!candidate.content.challenge.Start(candidate,
                    DreamFloorPlanner.Sub(character.GetPosition(), run.region))) continue;
                Store.Transaction(() => Store.Journal.runs[
                    Store.Journal.runs.IndexOf(run)] = candidate);
                Store.Floors.EnsureEnemies(candidate);
                Store.Floors.PublishContent(candidate);
            }
            // Every 5 seconds, collects the ids of live runs, drops navigation caches for runs
            // that are no longer journaled, and hands the set to CleanOrphans.
            if (Time.realtimeSinceStartup >= nextOrphanSweep)
            {
                nextOrphanSweep = Time.realtimeSinceStartup + 5f;
                liveRuns.Clear(); foreach (DreamRun run in Store.Journal.runs) liveRuns.Add(run.id);
                foreach (string id in new List<string>(navigation.Keys))
                    if (!liveRuns.Contains(id)) navigation.Remove(id);
                Store.Floors.CleanOrphans(liveRuns);
            }
        }

        /// <summary>
        /// Matches on both player and slot, so the result may be null if no such assignment exists.
        /// </summary>
        private DreamAssignment Assignment(DreamRun run)
        { return Store.Journal.assignments.Find(a => a.player == run.player && a.slot == run.slot); }

        /// <summary>
        /// Works only on the server. The host's own UID has no peer object, so it uses
        /// LocalPlayerCharacterID, which is refused on a dedicated server. The sender must own the
        /// character ZDO. Its player id must be nonzero and must equal the peer's player id when
        /// the peer has one.
        /// </summary>
        private bool Identity(long sender, out long player, out ZDO character)
        {
            player = 0L; character = null;
            if (!ZNet.instance || !ZNet.instance.IsServer()) return false;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null && (sender != ZNet.GetUID() || ZNet.instance.IsDedicated())) return false;
            character = ZDOMan.instance.GetZDO(
                sender == ZNet.GetUID() ? ZNet.instance.LocalPlayerCharacterID : peer.m_characterID);
            if (character == null || character.GetOwner() != sender) return false;
            player = character.GetLong(ZDOVars.s_playerID, 0L);
            return player != 0L && (peer == null || peer.m_playerID == 0L || peer.m_playerID == player);
        }

        /// <summary>
        /// Requires the debug flag. The local host of a non-dedicated server counts as admin
        /// without being on the admin list.
        /// </summary>
        private bool Admin(long sender)
        {
            return debugEnabled() && ((sender == ZNet.GetUID() && !ZNet.instance.IsDedicated()) ||
                ZNet.instance.IsAdmin(sender));
        }
    }
}
