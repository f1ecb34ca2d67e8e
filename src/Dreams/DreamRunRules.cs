/*
 * Holds the rules for a dream run's lifecycle: testing whether a position is at the run's entry
 * point, deciding whether a region blocks a player, recovering a run after a restart, and moving
 * it to a new floor. Advance moves an Active run into Entering. RollbackTransition undoes a floor
 * change by copying fields back from the run's previousFloor snapshot.
 */
namespace ElbeTec.Dreams {
internal static class DreamRunRules {
  internal static DreamPoint EntryTarget(DreamRun run) {
    // The entry target is the character's position when a character exists, otherwise the run's
    // destination.
    return run.character?.position ?? run.destination;
  }
  internal static bool AtEntry(DreamRun run, DreamPoint position) {
    DreamPoint target = EntryTarget(run);
    DreamPoint offset = DreamFloorPlanner.Sub(position, target);
    // 25 is a squared distance, so a position counts as at the entry within 5 units; a non-finite
    // position never does.
    return position.Finite &&
        offset.x * offset.x + offset.y * offset.y + offset.z * offset.z <= 25f;
  }
  internal static bool BlocksRegion(
      long assignedPlayer,
      long occupantPlayer,
      string taggedRun,
      string allowedRun) {
    // A region blocks unless a nonzero assigned player is the occupant, or a non-empty allowed run
    // equals the tagged run; with assigned 0 and an empty allowed run, it always blocks.
    return (assignedPlayer == 0 || occupantPlayer != assignedPlayer) &&
        (string.IsNullOrEmpty(allowedRun) || taggedRun != allowedRun);
  }
  internal static void RecoverAfterRestart(DreamRun run) {
    // The rollback leaves state unchanged, so an Entering run then becomes Suspended.
    if (run.state == DreamRunState.Entering) RollbackTransition(run);
    run.peer = 0;
    if (run.state != DreamRunState.RewardPending &&
        run.state != DreamRunState.DeathPending)
      run.state = DreamRunState.Suspended;
  }
  internal static void RollbackTransition(DreamRun run) {
    DreamRun snapshot = run.previousFloor;
    // With no snapshot, nothing is restored.
    if (snapshot == null) return;
    run.floor = snapshot.floor;
    run.seed = snapshot.seed;
    run.revision = snapshot.revision;
    run.layout = snapshot.layout;
    run.destination = snapshot.destination;
    run.region = snapshot.region;
    run.content = snapshot.content;
    run.exploredPassages = snapshot.exploredPassages;
    run.character = snapshot.character;
    run.checkpoint = snapshot.checkpoint;
    run.objects = snapshot.objects;
    run.rewardFragments = snapshot.rewardFragments;
    run.confirmed = snapshot.confirmed;
    run.nextFloorKind = snapshot.nextFloorKind;
    run.hasFloorOverride = snapshot.hasFloorOverride;
    run.encounters = snapshot.encounters;
    run.previousFloor = null;
  }
  internal static void Advance(
      DreamRun run,
      DreamCharacterState character,
      long checkpoint) {
    // The checkpoint must strictly increase, so one equal to the stored checkpoint throws.
    if (run.state != DreamRunState.Active || checkpoint <= run.checkpoint)
      throw new System.InvalidOperationException("Stale dream floor checkpoint.");
    if (!System.Enum.IsDefined(typeof(DreamFloorKind), run.nextFloorKind))
      throw new System.InvalidOperationException(
          "Unknown scheduled dream floor kind.");
    DreamCharacterContext.Validate(character);
    int floor, revision;
    // Overflow throws here, before any run field has been changed.
    checked {
      floor = run.floor + 1;
      revision = run.revision + 1;
    }
    run.character = character;
    run.checkpoint = checkpoint;
    run.floor = floor;
    run.revision = revision;
    run.seed = run.seed * 1664525 + 1013904223;
    // A kind is passed only when overridden or Arena; otherwise null is passed.
    DreamFloorKind? scheduled = run.hasFloorOverride ||
        run.nextFloorKind == DreamFloorKind.Arena
        ? run.nextFloorKind
        : (DreamFloorKind?)null;
    run.layout = DreamProgression.Generate(
        run.seed,
        run.floor,
        scheduled,
        DreamEncounterSchedule.Plan(run));
    run.content = DreamLootPlanner.Generate(run.layout);
    DreamEncounterSchedule.Record(run);
    run.exploredPassages = null;
    run.nextFloorKind = DreamFloorKind.Dungeon;
    run.hasFloorOverride = false;
    // The character is placed at this destination, so EntryTarget and AtEntry measure against the
    // new spawn.
    run.destination = DreamFloorPlanner.Add(
        run.region,
        run.layout.spawn);
    run.objects.Clear();
    run.character.position = run.destination;
    run.state = DreamRunState.Entering;
  }
}
}
