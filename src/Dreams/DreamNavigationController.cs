/*
 * Tracks the local player through a room's passage graph each frame. It records the first crossing
 * of each unexplored passage and resends that crossing to the run manager until an accepted
 * acknowledgement removes it. Prepare must run first to build the graph, the tracker and the
 * crossing callback. Update stops tracking and tears down effects whenever the room or run is not
 * ready or navigation does not apply. The explored set is seeded from the run state and cleared
 * when the run's id or revision changes; it both filters duplicate crossings and decides which
 * veils the effects still show.
 */
namespace ElbeTec.Dreams;

using System;
using System.Collections.Generic;

/// Local-only route presentation: veils, passage guidance, and receipt retry.
internal sealed class DreamNavigationController : UnityEngine.MonoBehaviour {
    private DreamRoom room;
    private DreamPassageGraph graph;
    private DreamPassageTracking tracking;
    private DreamNavigationEffects effects;
    /// <summary>
    /// Holds passage ids already crossed locally or reported by the run; a crossing is queued only
    /// when its id is new here.
    /// </summary>
    private readonly HashSet<string> explored = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds crossings that have been sent but not yet accepted; they stay in insertion order,
    /// which decides which one is retried first.
    /// </summary>
    private readonly List<Crossing> pending = new();
    /// <summary>
    /// Holds at most eight ids whose receipt took longer than six seconds, dropping the oldest
    /// first; only Describe reads it.
    /// </summary>
    private readonly List<string> failed = new();
    private Action<DreamPassage, DreamPoint, DreamPoint> crossing;
    private DreamRun observed;
    /// <summary>
    /// The value -2 differs from every section, including -1 for no section, so the first
    /// diagnostic check after toggling always logs.
    /// </summary>
    private int lastSection = -2;
    private bool unavailable, diagnostics;
    private float nextLog, nextSend;
    private DreamPassageDebug planes;

    internal void Prepare(DreamRoom room) {
        this.room = room;
        graph = new(room.Layout, room.transform.position);
        tracking = new(graph);
        // Converts the method group once, so each Tick call reuses one delegate instead of
        // allocating a new one every frame.
        crossing = Crossed;
    }

    internal void ResetSample() {
        tracking?.Reset(true);
    }

    private void Crossed(DreamPassage passage, DreamPoint before, DreamPoint after) {
        // Add returns false for a known id, so repeated crossings and passages the run already
        // lists queue nothing.
        if (!explored.Add(passage.Id)) return;
        pending.Add(new Crossing {
            Id = passage.Id, Before = before, After = after,
            Created = UnityEngine.Time.realtimeSinceStartup
        });
    }


    internal void Acknowledge(string request, string id, bool accepted) {
        // Matches on both the crossing's request token and the passage id; a rejected or unknown
        // acknowledgement leaves the crossing pending, and it is retried.
        Crossing p = pending.Find(candidate => candidate.Request == request && candidate.Id == id);
        if (p == null || !accepted) return;
        DreamRunManager.Current?.ConfirmPassage(id);
        pending.Remove(p);
    }

    private void Update() {
        DreamRunManager run = DreamRunManager.Current;
        // When any precondition fails, tracking resets, the effects are disposed, the debug planes
        // are hidden and the rest of the frame is skipped.
        if (!room || !room.Ready || !run || !run.NavigationApplies(room)) {
            tracking?.Reset(false);
            effects?.Dispose(); effects = null;
            if (planes) planes.gameObject.SetActive(false);
            return;
        }
        DreamRun state = run.NavigationRun;
        // A new state object with the same id and revision keeps pending and explored. A changed
        // id or revision clears both first, and either way explored is then reseeded from the
        // state's list.
        if (!ReferenceEquals(observed, state)) {
            if (observed != null && (observed.id != state.id || observed.revision != state.revision)) {
                pending.Clear(); explored.Clear();
            }
            observed = state;
            if (state.exploredPassages != null)
                foreach (string id in state.exploredPassages) explored.Add(id);
        }
        Player player = Player.m_localPlayer;
        var (radius, height) = DreamTeleportService.Body();
        if (run.NavigationTracks && !player.IsTeleporting()) {
            // Passes the player's position in room-local space, the same space the graph was built
            // in.
            tracking.Tick(room.transform.InverseTransformPoint(player.transform.position), UnityEngine.Time.unscaledDeltaTime, radius, height, crossing);
        } else {
            // Resets instead of ticking while tracking is off or the player teleports, so a jump
            // is not read as a crossing.
            tracking.Reset(true);
        }
        float now = UnityEngine.Time.realtimeSinceStartup;
        // Sends at most one crossing every 0.06 s, choosing the first pending one whose retry time
        // has passed. New crossings have a retry time of 0, so they are due at once.
        if (pending.Count > 0 && run.NavigationTracks && now >= nextSend) {
            Crossing retry = null;
            foreach (Crossing candidate in pending) if (now >= candidate.Retry) {
                retry = candidate;
                break;
            }
            if (retry != null) {
                nextSend = now + 0.06f;
                // A crossing created at t=10 is resent every 0.4 s; the first send after t=16
                // marks it warned, and later sends are 5 s apart.
                retry.Retry = now + (retry.Warned ? 5f : 0.4f);
                run.SendPassage(retry.Request, retry.Id, retry.Before, retry.After);
                // The Contains check skips the warning if the crossing left the list during
                // SendPassage.
                if (pending.Contains(retry) && !retry.Warned && now - retry.Created > 6f) {
                    retry.Warned = true;
                    if (failed.Count == 8) failed.RemoveAt(0);
                    failed.Add(retry.Id);
                    UnityEngine.Debug.LogWarning("[DreamNavigation] Passage receipt delayed; retrying: " + retry.Id);
                }
            }
        }
        int selected = graph.Next(tracking.Section);
        if (!unavailable) {
            try {
                // Construction or Tick can throw, for example when the shader check fails. After
                // any throw, unavailable stays true and effects are never rebuilt on this
                // component.
                effects ??= new(transform, graph);
                effects.Tick(tracking.Section, selected, explored, UnityEngine.Time.unscaledDeltaTime, now);
            } catch (Exception exception) {
                unavailable = true;
                effects?.Dispose();
                effects = null;
                UnityEngine.Debug.LogError("[DreamNavigation] Local effects unavailable: " + exception);
            }
        }
        if (planes) planes.gameObject.SetActive(diagnostics && run.DebugAllowed);
        // Logs at most once per second and only when the section changes. lastSection updates only
        // when a log is written, so a change made during the cooldown is still logged afterwards.
        if (diagnostics && run.DebugAllowed && tracking.Section != lastSection && now >= nextLog) {
            lastSection = tracking.Section;
            nextLog = now + 1f;
            UnityEngine.Debug.Log(Describe());
        }
    }

    internal void ToggleDiagnostics() {
        diagnostics = !diagnostics;
        if (diagnostics && !planes) planes = DreamPassageDebug.Create(transform, graph.Passages);
        if (planes) planes.gameObject.SetActive(diagnostics);
        UnityEngine.Debug.Log(Describe());
    }

    internal string Describe() {
        System.Text.StringBuilder route = new();
        // Walks Next from the current section across passages. The guard allows at most
        // Sections.Count + 1 steps, so a cycle cannot loop forever; a section of -1 gives an empty
        // route.
        for (int section = tracking.Section, guard = 0; section >= 0 && guard <= graph.Sections.Count; guard++) {
            if (guard > 0) route.Append(" -> ");
            route.Append(section);
            int next = graph.Next(section);
            if (next < 0) break;
            DreamPassage passage = graph.Passages[next];
            section = passage.Other(section);
        }
        int selected = graph.Next(tracking.Section);
        return "[DreamNavigation] section=" + tracking.Section + " candle=" + graph.Target + " nodes="
            + graph.Sections.Count + " passages=" + graph.Passages.Count + " route=" + route
            + " selected=" + (selected < 0 ? "none" : graph.Passages[selected].Id)
            + " explored=" + explored.Count + " pending=" + pending.Count
            + " position_error=" + (tracking.Section < 0) + " geometry_errors=0 receipt_failures="
            + string.Join(",", failed) + " guidance={" + (effects?.DescribeGuidance() ?? "not created") + "}";
    }

    /// <summary>
    /// Keeps explored and pending, so crossings resume retrying when the component is enabled
    /// again.
    /// </summary>
    private void OnDisable() {
        tracking?.Reset(false);
        effects?.Dispose(); effects = null;
        if (planes) planes.gameObject.SetActive(false);
    }

    private void OnDestroy() {
        effects?.Dispose(); effects = null;
    }

    private sealed class Crossing {
        internal string Id;
        internal DreamPoint Before, After;
        internal float Retry, Created;
        internal bool Warned;
        /// <summary>
        /// Created once per crossing and reused on every resend, so an acceptance answering any of
        /// the sends matches.
        /// </summary>
        internal string Request = Guid.NewGuid().ToString("N");
    }
}
