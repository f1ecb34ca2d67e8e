/*
 * Keeps one dream journal per world in a config folder, keyed by world UID. The constructor loads
 * or creates the journal, validates it, checks that it belongs to this world, and migrates version
 * 1 to 2 after a one-time backup. It then hands the run ids to the floor manager's orphan cleanup,
 * recovers and cleans each run, and saves. Assign and Transaction change the journal and save it,
 * undoing the in-memory change if anything throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
namespace ElbeTec.Dreams;
internal sealed class DreamWorldStore
{
    readonly string path;
    internal readonly DreamFloorManager Floors;
    internal DreamRunJournal Journal { get; private set; }
    internal DreamWorldStore()
    {
        var folder = Path.Combine(Paths.ConfigPath, "UtilitySorceryDreams");
        Directory.CreateDirectory(folder);
        path = Path.Combine(folder, ZNet.instance.GetWorldUID() + ".runs");
        Journal = File.Exists(path) ? DreamCodec.Decode<DreamRunJournal>(File.ReadAllText(path)) : new() { world = ZNet.instance.GetWorldUID() };
        Validate(Journal);
        // Validate runs first, so a zero world id or malformed data fails before this comparison.
        if (Journal.world != ZNet.instance.GetWorldUID()) throw new InvalidDataException("Dream journal belongs to another world.");
        if (Journal.version == 1)
        {
            // The backup is made only if absent, so a failed later save leaves the first copy
            // untouched across restarts.
            if (!File.Exists(path + ".v1.bak")) File.Copy(path, path + ".v1.bak");
            Journal.version = 2;
        }
        Floors = new();
        var active = new HashSet<string>();
        foreach (var run in Journal.runs) active.Add(run.id);
        Floors.CleanOrphans(active);
        foreach (var run in Journal.runs) { DreamRunRules.RecoverAfterRestart(run); Floors.Clean(run); }
        Save();
    }
    internal DreamAssignment Assign(long player)
    {
        var existing = Journal.assignments.Find(a => a.player == player);
        if (existing != null) return existing;
        // A new player gets the allocator's candidate, with vacancy judged by Floors.IsVacant.
        var candidate = DreamRegionAllocator.Find(player, Journal.assignments, a => Floors.IsVacant(a, null));
        Journal.assignments.Add(candidate);
        // If saving fails the candidate is removed again, so memory does not keep an assignment
        // the save rejected.
        try { Save(); }
        catch { Journal.assignments.Remove(candidate); throw; }
        return candidate;
    }
    internal void Save() => DreamCodec.AtomicWrite(path, Journal, Validate);
    /// <summary>Applies a rollback on failure.</summary>
    internal void Transaction(Action mutation) { var before = DreamCodec.Copy(Journal); try { mutation(); DreamBossRewards.Collect(Journal); Save(); } catch { Journal = before; throw; } }
    internal static void Validate(DreamRunJournal journal)
    {
        if (journal == null || journal.version is < 1 or > 2 || journal.world == 0 || journal.runs == null || journal.assignments == null) throw new InvalidDataException("Unsupported dream world journal; source preserved.");
        var players = new HashSet<long>(); var slots = new HashSet<int>();
        foreach (var assignment in journal.assignments)
        {
            // Each player and slot may appear once, and positions must be finite, with height 4000
            // to 8000 and |x| and |z| at most 9500.
            if (assignment == null || assignment.player == 0 || assignment.slot < 0 || !players.Add(assignment.player) || !slots.Add(assignment.slot) || !assignment.position.Finite || assignment.position.y < 4000 || assignment.position.y > 8000 || Math.Abs(assignment.position.x) > 9500 || Math.Abs(assignment.position.z) > 9500) throw new InvalidDataException("Invalid dream assignment.");
            // Any two assignments must be at least one spacing (1024 units) apart.
            foreach (var other in journal.assignments)
                if (!ReferenceEquals(assignment, other) && DreamRegionAllocator.DistanceSquared(assignment.position, other.position) < (double)DreamRegionAllocator.Spacing * DreamRegionAllocator.Spacing)
                    throw new InvalidDataException("Dream assignments intersect network visibility ranges.");
        }
        // The player set is reused for runs, allowing at most one run per player, each tied to an
        // existing assignment with the same player and slot.
        players.Clear();
        var ids = new HashSet<string>();
        foreach (var run in journal.runs)
        {
            DreamPersistence.ValidateRun(run);
            if (run.world != journal.world || !players.Add(run.player) || !ids.Add(run.id) || !journal.assignments.Exists(a => a.player == run.player && a.slot == run.slot)) throw new InvalidDataException("Foreign/duplicate run or assignment.");
        }
        var rewardIds = new HashSet<string>();
        // A missing reward list counts as empty.
        foreach (var reward in journal.bossRewards ?? new List<DreamBossReward>())
        {
            DreamBossRewards.Validate(reward);
            if (!rewardIds.Add(reward.id)) throw new InvalidDataException("Duplicate dream boss reward.");
        }
    }
}
