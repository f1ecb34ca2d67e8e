/*
 * Builds a run's current floor. The first preparation of a floor generates the layout from seed
 * and floor number using the encounter schedule, generates loot content from that layout, records
 * the schedule and moves a saved character to the spawn. Every call re-anchors region and
 * destination to the assignment, resolves content placement and validates resources, each step
 * timed by a profiling scope.
 */
namespace ElbeTec.Dreams
{
    internal sealed partial class DreamRunServer
    {
        private void PrepareFloor(DreamRun run, DreamAssignment assignment)
        {
            using (DreamLoadProfile.Measure(
                "server_plan_content", true))
            {
                DreamLootCatalog.Current.PrepareResources();
                // The region is always reset to the assignment's position, so the floor follows
                // the slot it is given.
                run.region = assignment.position;
                // A null layout means this floor has not been generated yet. Later calls keep the
                // existing layout and content, and only refresh the region, destination and
                // placement.
                if (run.layout == null)
                {
                    using (DreamLoadProfile.Measure(
                        "server_layout", true))
                        run.layout = DreamProgression.Generate(
                            run.seed, run.floor, encounterPlan: DreamEncounterSchedule.Plan(run));
                    using (DreamLoadProfile.Measure(
                        "server_content", true))
                        run.content = DreamLootPlanner.Generate(run.layout);
                    DreamEncounterSchedule.Record(run);
                    if (run.character != null)
                        run.character.position = DreamFloorPlanner.Add(
                            run.region, run.layout.spawn);
                }
                run.destination = DreamFloorPlanner.Add(run.region, run.layout.spawn);
                using (DreamLoadProfile.Measure(
                    "server_placement", true))
                    DreamContentPlacement.Resolve(run);
                DreamConfiguration.ValidateResources(run.content);
            }
        }
    }
}
