using UnityEngine;

namespace ElbeTec.Dreams;

/// <summary>
/// A safe room is the room of this floor's merchant or craftsman, or the warmth of its campfire:
/// the encounter kinds that have their own music.
/// </summary>
internal static class DreamSafeRoom
{
    /// <summary>
    /// True while the local player of the shown run stands in the safe room of the current floor.
    /// room is the floor's DreamRoom and local its encounter, both null when false.
    /// </summary>
    internal static bool TryLocal(out DreamRoom room, out DreamEncounter local)
    {
        room = null; local = null;
        DreamRunManager manager = DreamRunManager.Current;
        DreamRun run = manager ? manager.DisplayRun : null;
        Player player = Player.m_localPlayer;
        DreamEncounter encounter = run?.content?.encounter;
        if (encounter == null || run.layout == null || !player || DreamEncounterMusic.Asset(encounter.kind) == null) return false;
        DreamRoom found = DreamRoom.ForRun(run.id);
        if (!found || !found.Ready) return false;
        bool inside;
        if (encounter.kind == DreamEncounterKind.Campfire)
        {
            // The campfire counts only within its heat sphere, once the view has built it.
            DreamContentView view = found.GetComponent<DreamContentView>();
            inside = view && view.Campfire && view.Campfire.Near(player.transform.position);
        }
        else inside = DreamPopulationPlanner.Contains(run.layout, encounter.room, DreamFloorPlanner.Sub((DreamPoint)player.transform.position, run.region));
        if (!inside) return false;
        room = found; local = encounter;
        return true;
    }
}

/// <summary>
/// Smooths the safe-room kind that chooses the music: a new kind is taken only after it has held
/// for Delay seconds, so walking along a room's edge does not switch tracks back and forth. A new
/// run or floor revision starts again from the dungeon track.
/// </summary>
internal sealed class DreamSafeRoomMusicState
{
    internal const float Delay = 1.5f;
    private string run;
    private int revision;
    private DreamEncounterKind? shown, pending;
    private float since;

    internal DreamEncounterKind? Update(string runId, int revision, DreamEncounterKind? kind, float now)
    {
        if (runId == null) { Clear(); return null; }
        if (runId != run || revision != this.revision)
        {
            Clear(); run = runId; this.revision = revision; pending = null; since = now;
        }
        // Each change of the wanted kind restarts the wait.
        if (kind != pending) { pending = kind; since = now; }
        if (pending != shown && now - since >= Delay) shown = pending;
        return shown;
    }

    internal void Clear()
    {
        run = null; revision = 0; shown = pending = null; since = 0f;
    }
}
