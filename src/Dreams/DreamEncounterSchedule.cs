/*
 * Makes sure each of the three encounter kinds appears within every ten-floor block. On entering a
 * new block, Plan builds a schedule with three distinct non-milestone deadline floors drawn from
 * the run seed and block. It then returns an encounter code of kind plus one, or -1 for none. That
 * code forces the unseen kind with the earliest deadline when that kind is overdue or time is
 * short, and otherwise uses DreamEncounter.Decision. Record sets the seen bit for the current
 * floor's encounter, and Validate checks a loaded schedule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace ElbeTec.Dreams
{
    [DataContract]
    internal sealed class DreamEncounterSchedule
    {
        [DataMember] public int block;
        [DataMember] public int seen;
        [DataMember] public int startedFloor;
        [DataMember] public int[] deadlines;

        internal static int Plan(DreamRun run)
        {
            // Floors 1 to 10 are block 0 and floors 11 to 20 are block 1.
            int block = (run.floor - 1) / 10;
            if (run.encounters == null || run.encounters.block != block)
            {
                List<int> common = Enumerable.Range(block * 10 + 1, 10)
                    .Where(floor => !DreamProgression.Milestone(floor)).ToList();
                DreamRandom rng = new DreamRandom((uint)run.seed ^
                    ((uint)block * 11400714819323198485ul) ^ 5104734626344927551ul);
                DreamEncounterSchedule schedule = new DreamEncounterSchedule
                {
                    block = block, startedFloor = run.floor, deadlines = new int[3]
                };
                // If the loaded layout is an earlier floor of this same block, its encounter
                // already counts as seen.
                if (run.layout != null && run.layout.floor < run.floor && (run.layout.floor - 1) / 10 == block &&
                    run.content?.encounter != null)
                {
                    schedule.seen |= 1 << (int)run.content.encounter.kind;
                }
                if (block == 0)
                {
                    // In block 0, slot 2's deadline is fixed to floor 1 and that floor is removed
                    // so the random slots cannot take it.
                    schedule.deadlines[2] = 1;
                    common.Remove(1);
                }
                for (int slot = 0; slot < 3; slot++)
                {
                    if (schedule.deadlines[slot] == 0)
                    {
                        int selected = rng.Next(common.Count);
                        schedule.deadlines[slot] = common[selected];
                        common.RemoveAt(selected);
                    }
                }
                run.encounters = schedule;
            }
            // Milestone floors never get an encounter, whatever the schedule says.
            if (DreamProgression.Milestone(run.floor))
            {
                return -1;
            }
            DreamEncounterSchedule current = run.encounters;
            if (run.floor == 1)
            {
                // Floor 1 always gets code 3, meaning kind index 2, which matches its fixed
                // deadline.
                return 3;
            }
            // Unseen kinds sorted by deadline, with ties broken by kind index.
            int[] missing = Enumerable.Range(0, 3).Where(i => (current.seen & 1 << i) == 0)
                .OrderBy(i => current.deadlines[i]).ThenBy(i => i).ToArray();
            // Counts non-milestone floors from here to the block's end: floor 15 covers floors 15
            // to 20, minus any milestones.
            int remaining = Enumerable.Range(run.floor, (block + 1) * 10 - run.floor + 1)
                .Count(floor => !DreamProgression.Milestone(floor));
            // Forces a kind when its deadline has come, or when there are no more floors left than
            // kinds still missing, for example two missing kinds and two floors left.
            if (missing.Length > 0 && (missing.Length >= remaining || current.deadlines[missing[0]] <= run.floor))
            {
                return missing[0] + 1;
            }
            return DreamEncounter.Decision(run.seed, run.floor, DreamSpawnPointCatalog.Current);
        }

        internal static void Record(DreamRun run)
        {
            if (run.encounters != null && run.encounters.block == (run.floor - 1) / 10 &&
                run.content?.encounter != null)
            {
                run.encounters.seen |= 1 << (int)run.content.encounter.kind;
            }
        }

        internal static void Validate(DreamRun run)
        {
            DreamEncounterSchedule state = run.encounters;
            if (state == null)
            {
                return;
            }
            // seen may only hold bits 0 to 2, hence 0 to 7; the deadlines must be three distinct
            // non-milestone floors inside the block.
            if (state.block != (run.floor - 1) / 10 || state.seen < 0 || state.seen > 7 ||
                state.startedFloor < state.block * 10 + 1 || state.startedFloor > run.floor ||
                state.deadlines == null || state.deadlines.Length != 3 ||
                state.deadlines.Distinct().Count() != 3 || state.deadlines.Any(f =>
                    f < state.block * 10 + 1 || f > (state.block + 1) * 10 || DreamProgression.Milestone(f)))
            {
                throw new InvalidDataException("Invalid dream encounter schedule.");
            }
        }
    }
}
