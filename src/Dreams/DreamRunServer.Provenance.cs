/*
 * Server-side bookkeeping for dream runs: it hands run-tagged objects to floor tracking, records
 * enemy deaths in the run journal, limits movement near assigned regions, suspends runs and checks
 * whether a player stands at a valid exit. A death report goes from EnemyDied through its checks
 * to EnemyRemoved, which edits a copy of the run, swaps it into the journal inside a store
 * transaction and then publishes the floor content. The internal entry points do nothing, or allow
 * every move, while Store is null.
 */
namespace ElbeTec.Dreams
{
    using System;
    using UnityEngine;

    internal sealed partial class DreamRunServer
    {
        internal void Track(ZDO zdo)
        {
            if (Store == null) return;
            string runId = zdo.GetString("torrorex.utilitysorcery.zdo.dream.run");
            if (!string.IsNullOrEmpty(runId)) Store.Floors.Track(zdo);
        }

        internal void EnemyRemoved(ZDO zdo)
        {
            if (Store == null || !DreamEnemyRuntime.IsEnemy(zdo)) return;
            // A missing health value reads as float.MaxValue, so an enemy without it counts as
            // alive; only finite values at or below zero go on.
            float health = zdo.GetFloat(ZDOVars.s_health, float.MaxValue);
            if (!DreamPoint.FiniteValue(health) || health > 0f) return;
            string enemyId = zdo.GetString("torrorex.utilitysorcery.zdo.dream.enemy.v1");
            if (enemyId.Length == 0) return;
            DreamRun run = Store.Journal.runs.Find(r => r.id ==
                zdo.GetString("torrorex.utilitysorcery.zdo.dream.run"));
            if (run == null) return;
            int eventFloor = zdo.GetInt("torrorex.utilitysorcery.zdo.dream.floor");
            int eventRevision = zdo.GetInt("torrorex.utilitysorcery.zdo.dream.revision");
            // Retire edits a copy, so the stored run is replaced only when Retire returns true;
            // the position is passed relative to the run's region.
            DreamRun candidate = DreamCodec.Copy(run);
            if (!DreamEnemyLedger.Retire(candidate, eventFloor, eventRevision,
                    enemyId, DreamFloorPlanner.Sub(zdo.GetPosition(), run.region)))
                return;
            // The copy goes into the same list slot that the run found above occupies.
            Store.Transaction(() => Store.Journal.runs[
                Store.Journal.runs.IndexOf(run)] = candidate);
            Store.Floors.PublishContent(candidate);
        }

        internal void EnemyDied(long sender, ZDOID id)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || Store == null) return;
            var zdo = ZDOMan.instance.GetZDO(id);
            // The report counts only if the sender owns the ZDO.
            if (zdo == null || zdo.GetOwner() != sender || !DreamEnemyRuntime.IsEnemy(zdo)) return;
            float health = zdo.GetFloat(ZDOVars.s_health, float.MaxValue);
            if (!DreamPoint.FiniteValue(health) || health > 0f) return;
            DreamRun run = Store.Journal.runs.Find(r => r.id ==
                zdo.GetString("torrorex.utilitysorcery.zdo.dream.run"));
            // Deaths from an earlier floor or revision are dropped.
            if (run == null || zdo.GetInt("torrorex.utilitysorcery.zdo.dream.floor") != run.floor ||
                zdo.GetInt("torrorex.utilitysorcery.zdo.dream.revision") != run.revision) return;
            DreamEnemy enemy = run.content?.enemies?.Find(candidate =>
                candidate.id == zdo.GetString("torrorex.utilitysorcery.zdo.dream.enemy.v1"));
            // Wave enemies that have not spawned yet are ignored.
            if (enemy == null || (enemy.wave > 0 && !enemy.spawned)) return;
            // An enemy already marked dead skips the state and combat checks, so a repeated report
            // still gets an acknowledgement; a live one needs an active run with combat enabled.
            if (!enemy.dead && (run.state != DreamRunState.Active ||
                !DreamCombatState.Enabled(run.id, run.floor, run.revision))) return;
            try
            {
                // Only an enemy not yet dead is retired; the acknowledgement goes to the sender in
                // both cases.
                if (!enemy.dead) EnemyRemoved(zdo);
                router.InvokeRoutedRPC(sender,
                    "torrorex.utilitysorcery.rpc.dream_run.enemy_death_ack.v1", id);
            }
            catch (Exception exception)
            { log.LogError("[DreamRun] Death journal failed; run=" + run.id +
                ": " + exception); }
        }

        internal bool Allows(long player, Vector3 from, Vector3 to)
        {
            if (Store == null) return true;
            // The first assignment with either endpoint inside it, with a 2-unit margin, decides
            // the move; moves that touch no assignment are allowed.
            foreach (DreamAssignment assignment in Store.Journal.assignments)
            {
                if (!DreamFloorManager.Contains(assignment, from, 2f) &&
                        !DreamFloorManager.Contains(assignment, to, 2f)) continue;
                DreamRun owner = Store.Journal.runs.Find(r => r.player == player &&
                    r.state == DreamRunState.Active);
                return assignment.player == player && owner != null &&
                    DreamFloorManager.Contains(owner, from, 2f) &&
                    DreamFloorManager.Contains(owner, to, 2f);
            }
            return true;
        }

        private static bool Terminal(DreamRun run)
        {
            return run.state == DreamRunState.RewardPending ||
                run.state == DreamRunState.DeathPending;
        }

        private void Suspend(DreamRun run)
        {
            navigation.Remove(run.id);
            SetCombat(run, false);
            Store.Transaction(() =>
            {
                // Objects are snapshotted only when previousFloor is null and the run has a root.
                if (run.previousFloor == null && Store.Floors.HasRoot(run))
                    run.objects = Store.Floors.Snapshot(run, run);
                // RewardPending and DeathPending runs keep their state; any other run has its
                // transition rolled back and becomes Suspended, and every run has its peer
                // cleared.
                if (!Terminal(run))
                {
                    DreamRunRules.RollbackTransition(run);
                    run.state = DreamRunState.Suspended;
                }
                run.peer = 0L;
            });
            Store.Floors.Clean(run);
        }

        private bool AtExit(DreamRun run, ZDOID anchor, Vector3 position, bool next)
        {
            ZDO room = ZDOMan.instance.GetZDO(anchor);
            // The anchor must be this run's root dream room for the current floor and revision,
            // marked complete, and within 0.1 units of the assignment position.
            if (room == null || !Store.Floors.IsRoot(run, anchor) ||
                room.GetPrefab() != "TorrorexUS_DreamRoom".GetStableHashCode() ||
                room.GetString("torrorex.utilitysorcery.zdo.dream.run") != run.id ||
                room.GetInt("torrorex.utilitysorcery.zdo.dream.floor") != run.floor ||
                room.GetInt("torrorex.utilitysorcery.zdo.dream.revision") != run.revision ||
                !room.GetBool("torrorex.utilitysorcery.zdo.dream.complete") ||
                Vector3.Distance(room.GetPosition(),
                    Assignment(run).position) >= 0.1f) return false;
            // The player must stand within 3.5 units of the next or wake point, offset by the
            // region.
            return Vector3.Distance(position, DreamFloorPlanner.Add(run.region,
                next ? run.layout.next : run.layout.wake)) <= 3.5f;
        }
    }
}
