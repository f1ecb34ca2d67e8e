/*
 * Turns boss victories in dream runs into reward entries, gathers them into a journal, and checks
 * and applies the player's reward choice. RecordVictory adds one entry per boss floor, and only
 * once the arena's single boss enemy is dead. Collect copies run and previous-floor entries into
 * the journal, skipping ids already present. Select and ReplaceMaxed first change a copy and pass
 * it through Validate, which throws on any broken rule. The real reward is written only after the
 * copy passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;

namespace ElbeTec.Dreams {
  [Serializable]
  [DataContract]
  internal sealed class DreamBossReward {
    [DataMember] public string id;
    [DataMember] public string run;
    [DataMember] public string prefab;
    [DataMember] public long player;
    [DataMember] public int floor;
    [DataMember] public int revision;
    [DataMember] public int seed;
    [DataMember] public bool selected;
    [DataMember] public bool unlock;
    [DataMember] public bool acknowledged;
    [DataMember] public int skill;
    [DataMember] public float from;
    [DataMember] public float target;
    [DataMember(EmitDefaultValue = false)] public List<int> skippedSkills;
  }

  internal static class DreamBossRewards {
    /// <summary>
    /// An id has exactly three colon-separated parts: a GUID in "N" form, a floor that is a
    /// positive multiple of 10, and a positive revision. NumberStyles.None rejects signs and
    /// spaces, so a floor of "20" passes while "15", "0" or "+20" fail.
    /// </summary>
    internal static bool ValidId(string id) {
      var parts = id?.Split(':');
      return parts != null && parts.Length == 3 &&
        Guid.TryParseExact(parts[0], "N", out _) && int.TryParse(
          parts[1],
          NumberStyles.None,
          CultureInfo.InvariantCulture,
          out var floor) && floor > 0 && floor % 10 == 0 && int.TryParse(
          parts[2],
          NumberStyles.None,
          CultureInfo.InvariantCulture,
          out var revision) && revision > 0;
    }

    internal static bool Eikthyr(DreamBossReward reward) =>
      reward.floor == 10 && reward.prefab == "Eikthyr";

    internal static void RecordVictory(DreamRun run) {
      var challenge = run.content?.challenge;
      // Every condition must hold: a confirmed active run, an arena layout for the current floor,
      // a floor that is a multiple of 10, and a completed boss challenge on its only wave. There
      // must also be exactly one spawned, dead enemy whose prefab is the boss.
      if (!run.confirmed || run.state != DreamRunState.Active ||
          run.layout?.kind != DreamFloorKind.Arena ||
          run.layout.floor != run.floor || run.floor % 10 != 0 ||
          challenge?.boss != true || !challenge.completed ||
          challenge.activeWave != 1 || challenge.waves.Count != 1 ||
          !challenge.waves[0] || run.content.enemies.Count != 1 ||
          !run.content.enemies[0].dead || !run.content.enemies[0].spawned ||
          run.content.enemies[0].prefab != challenge.bossPrefab) {
        return;
      }

      run.bossVictories ??= new();
      // Only one victory is kept per floor, so repeated calls after the same win add nothing.
      if (run.bossVictories.Any(r => r.floor == run.floor)) return;
      // The id is built as run:floor:revision, the exact form Validate compares it against.
      run.bossVictories.Add(new() {
        id = $"{run.id}:{run.floor}:{run.revision}",
        run = run.id,
        player = run.player,
        floor = run.floor,
        revision = run.revision,
        prefab = challenge.bossPrefab,
        seed = run.seed
      });
    }

    internal static void Collect(DreamRunJournal journal) {
      void Collect(List<DreamBossReward> victories) {
        if (victories == null) return;
        // The journal list is created only when a run actually carries a victory list.
        journal.bossRewards ??= new();
        foreach (var victory in victories)
          if (!journal.bossRewards.Any(r => r.id == victory.id))
            journal.bossRewards.Add(DreamCodec.Copy(victory));
      }

      foreach (var run in journal.runs) {
        Collect(run.bossVictories);
        // Entries from the previous floor are gathered too, and the id check keeps a victory
        // recorded in both places to a single journal entry.
        Collect(run.previousFloor?.bossVictories);
      }
    }

    /// <summary>
    /// Validate throws if any of these fail. Unlock is allowed only on Eikthyr at floor 10 with no
    /// skill. A skill must be eligible. No skill means from and target are both 0. With a skill,
    /// from must be below 100 and target must equal min(100, from + 1): from 42.5 needs 43.5, and
    /// from 99.5 needs 100. An unselected reward may not carry unlock, a skill or acknowledged.
    /// </summary>
    internal static void Validate(DreamBossReward reward) {
      if (reward == null || !ValidId(reward.id) ||
          reward.id != $"{reward.run}:{reward.floor}:{reward.revision}" ||
          reward.player == 0 || !DreamSpawnPointCatalog.Identifier(reward.prefab) ||
          !DreamPoint.FiniteValue(reward.from) || !DreamPoint.FiniteValue(reward.target) ||
          reward.from < 0f || reward.target < 0f || reward.target > 100f ||
          (reward.unlock && (!Eikthyr(reward) || reward.skill != 0)) ||
          (reward.skill != 0 && !DreamSkillReward.Eligible(
              (global::Skills.SkillType)reward.skill)) ||
          (reward.skill == 0 &&
            (reward.target != 0f || reward.from != 0f)) ||
          (reward.skill != 0 &&
            (reward.target != Math.Min(100f, reward.from + 1f) ||
              reward.from >= 100f)) ||
          (!reward.selected && (reward.unlock || reward.skill != 0 ||
            reward.acknowledged))) {
        throw new InvalidDataException("Invalid confirmed dream boss reward.");
      }

      if (reward.skippedSkills != null) {
        // Exclusions allow at most 4096 entries with no duplicates, and each must be an eligible
        // skill other than the one currently chosen.
        if (reward.skippedSkills.Count > 4096 ||
            reward.skippedSkills.Distinct().Count() !=
              reward.skippedSkills.Count ||
            reward.skippedSkills.Any(s => !DreamSkillReward.Eligible(
              (global::Skills.SkillType)s) || s == reward.skill))
          throw new InvalidDataException("Invalid capped skill exclusions.");
      }
    }

    internal static bool Select(
      DreamBossReward reward,
      bool unlock,
      int skill,
      float from) {
      // A reward that is already selected keeps its choice and still reports success.
      if (reward.selected) return true;
      var trial = DreamCodec.Copy(reward);
      trial.selected = true;
      trial.unlock = unlock;
      trial.skill = skill;
      trial.from = from;
      trial.target = skill == 0 ? 0f : Math.Min(100f, from + 1f);
      // If the choice breaks a rule, Validate throws here, before the reward is touched, so the
      // reward stays unchanged.
      Validate(trial);
      reward.selected = true;
      reward.unlock = unlock;
      reward.skill = skill;
      reward.from = from;
      reward.target = trial.target;
      return true;
    }

    internal static bool ReplaceMaxed(
      DreamBossReward reward,
      int expectedSkill,
      int replacement,
      float from) {
      // Returns false unless the reward is selected, not yet acknowledged and holds exactly the
      // expected skill.
      if (!reward.selected || reward.acknowledged || reward.skill == 0 ||
          reward.skill != expectedSkill) {
        return false;
      }

      var trial = DreamCodec.Copy(reward);
      (trial.skippedSkills ??= []).Add(expectedSkill);
      // Clearing the selection on the copy keeps Select from returning early, so the replacement
      // is validated in full.
      trial.selected = false;
      trial.skill = 0;
      trial.from = trial.target = 0f;
      // An invalid replacement throws from Select, leaving the real reward as it was.
      Select(trial, false, replacement, from);
      reward.skill = trial.skill;
      reward.from = trial.from;
      reward.target = trial.target;
      reward.skippedSkills = trial.skippedSkills;
      return true;
    }
  }
}
