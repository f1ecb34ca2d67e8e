/*
 * Server-side checks for passage exploration. They cover whether a request matches the sender's
 * active dungeon run, whether a run's saved explored-passage ids each name a real passage of its
 * layout exactly once, and whether a reported move plausibly crossed a given passage.
 */
using System.Collections.Generic;
using System.IO;

namespace ElbeTec.Dreams
{
    internal static class DreamPassageState
    {
        internal static bool CanExplore(DreamRun run, long sender, long player, string id, int revision, int floor)
        {
            // Every identifying field must match, so a request carrying an older revision or floor
            // is refused.
            return run != null && run.player == player && run.id == id && run.peer == sender && run.revision == revision && run.floor == floor && run.state == DreamRunState.Active && run.layout?.kind == DreamFloorKind.Dungeon;
        }

        internal static void Validate(DreamRun run)
        {
            if (run.exploredPassages == null) return;
            if (run.layout == null || run.layout.kind != DreamFloorKind.Dungeon)
            {
                if (run.exploredPassages.Count != 0) throw new InvalidDataException("Passages on a non-dungeon floor.");
                return;
            }
            DreamFloorLayout layout = run.layout;
            // The graph creates at most two passages per room and one per kept cap.
            if (run.exploredPassages.Count > layout.rooms.Count * 2 + layout.caps.Count) throw new InvalidDataException("Too many explored passages.");
            HashSet<string> known = new HashSet<string>(System.StringComparer.Ordinal);
            // Rebuilds the graph's ids without building a graph. Generator 3 and above yields one
            // id per edge, while older generators yield the bridge's -a and -b pair.
            for (int i = 1; i < layout.rooms.Count; i++) { DreamPlacement child = layout.rooms[i]; string edge = "r" + child.parent + "p" + child.parentPort + "-r" + i + "p" + child.port; if (layout.generator >= 3) known.Add(edge); else { known.Add(edge + "-a"); known.Add(edge + "-b"); } }
            // Skips near-zero caps exactly as the graph constructor does.
            for (int i = 0; i < layout.caps.Count; i++) { DreamCap cap = layout.caps[i]; DreamPoint size = DreamFloorPlanner.Definition(DreamEndCaps.Placement(layout.rooms[cap.room], cap.port, layout.catalog, cap.template).room).size; if (size.x > .05f && size.z > .05f) known.Add("r" + cap.room + "p" + cap.port + "-cap" + i); }
            // Removing each match also catches duplicates, because a second copy of an id no
            // longer finds it in the set.
            foreach (string id in run.exploredPassages) if (id == null || !known.Remove(id)) throw new InvalidDataException("Unknown/duplicate explored passage: " + id);
        }

        internal static bool Accept(DreamPassageGraph graph, string id, DreamPoint before, DreamPoint after, DreamPoint authoritativePosition, float radius, float height)
        {
            if (!graph.ById.TryGetValue(id, out int index) || !before.Finite || !after.Finite || !authoritativePosition.Finite) return false;
            DreamPassage passage = graph.Passages[index];
            // A teleport/stale packet cannot reveal or unpublish a doorway.
            if (DreamPassageGraph.Squared(before, after) > 144f || DreamPassageGraph.Squared(after, authoritativePosition) > 16f) return false;
            // A point exactly on the portal is side zero, which would otherwise
            // produce an arbitrary endpoint for crossings and pocket separation.
            if (System.Math.Abs(passage.Side(before)) < .12f || System.Math.Abs(passage.Side(after)) < .12f) return false;
            return passage.Crosses(before, after, radius, height);
        }
    }
}
