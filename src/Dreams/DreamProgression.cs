/*
 * Maps floor numbers to floor kinds and exit rules, and sends layout generation to the arena or
 * dungeon planner.
 */
namespace ElbeTec.Dreams
{
    /// <summary>Selects the floor kind. Every fifth floor is an arena; every tenth floor holds a boss.</summary>
    internal static class DreamProgression
    {
        internal static bool Milestone(int floor) => floor > 0 && floor % 5 == 0;
        internal static DreamFloorKind Kind(int floor) =>
            Milestone(floor) ? DreamFloorKind.Arena : DreamFloorKind.Dungeon;
        /// <summary>
        /// Boss floors are multiples of 10, so every positive boss floor is also a milestone, and
        /// therefore an arena.
        /// </summary>
        internal static bool Boss(int floor) => floor % 10 == 0;

        /// <summary>
        /// Leaving needs next or a milestone floor. An arena floor also needs a completed
        /// challenge.
        /// </summary>
        internal static bool CanExit(DreamFloorLayout layout, DreamFloorContent content,
            bool next) => layout != null && (next || Milestone(layout.floor)) &&
                (layout.kind != DreamFloorKind.Arena ||
                    content != null && content.challenge?.completed == true);

        internal static DreamFloorLayout Generate(int seed, int floor,
            DreamFloorKind? debug = null, int encounterPlan = 0)
        {
            return (debug ?? Kind(floor)) == DreamFloorKind.Arena
                ? DreamArenaPlanner.Generate(seed, floor)
                : DreamFloorPlanner.Generate(seed, floor, encounterPlan);
        }
    }
}
