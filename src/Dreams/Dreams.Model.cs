/*
 * Data-contract types that hold saved dream-run state: a DreamRun for one floor, a DreamRunJournal
 * that groups runs, slot assignments and boss rewards per world, and a DreamArchive that groups
 * runs per player. Runs nest through previousFloor, and each run keeps its placed objects as
 * DreamObjectState entries. Each container type carries its own version field, and the defaults
 * differ: DreamRun and DreamArchive start at 1, DreamRunJournal at 2.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElbeTec.Dreams
{
  [Serializable]
  [DataContract]
  internal sealed class DreamRun
  {
    [DataMember] public int version = 1;
    [DataMember] public long world;
    [DataMember] public long player;
    [DataMember] public int slot = -1;
    [DataMember] public string id;
    [DataMember] public DreamRunState state;
    [DataMember] public int floor = 1;
    [DataMember] public int revision = 1;
    [DataMember] public int seed;
    [DataMember] public long checkpoint;
    [DataMember] public long rewardFragments;
    [DataMember] public bool confirmed;
    /// <summary>
    /// Members marked EmitDefaultValue = false are left out of the output when they hold false,
    /// null or the enum's zero value, so readers must treat their absence as that default.
    /// </summary>
    [DataMember(EmitDefaultValue = false)] public bool noEntryItems;
    [DataMember(EmitDefaultValue = false)] public List<DreamBossReward> bossVictories;
    [DataMember] public List<DreamObjectState> objects = new List<DreamObjectState>();
    [DataMember] public DreamPoint origin;
    [DataMember] public DreamPoint destination;
    [DataMember] public float heading;
    [DataMember] public DreamPoint region;
    [DataMember] public DreamFloorLayout layout;
    [DataMember(EmitDefaultValue = false)] public DreamFloorContent content;
    [DataMember(EmitDefaultValue = false)] public List<string> exploredPassages;
    [DataMember(EmitDefaultValue = false)] public DreamFloorKind nextFloorKind;
    [DataMember(EmitDefaultValue = false)] public bool hasFloorOverride;
    [DataMember(EmitDefaultValue = false)] public DreamEncounterSchedule encounters;
    /// <summary>
    /// This holds a whole DreamRun, so serializing a run also writes its chain of earlier floors,
    /// nested once per floor.
    /// </summary>
    [DataMember] public DreamRun previousFloor;
    [DataMember] public DreamCharacterState character;
    [DataMember] public long peer;
    [DataMember] public string request;
    [DataMember] public float started;
    /// <summary>
    /// Without DataMember, this field is not part of the data contract and is not written by
    /// data-contract serialization.
    /// </summary>
    public bool potion;
  }

  [Serializable]
  [DataContract]
  internal sealed class DreamRunJournal
  {
    [DataMember] public int version = 2;
    [DataMember] public long world;
    [DataMember] public List<DreamRun> runs = new List<DreamRun>();
    [DataMember] public List<DreamAssignment> assignments = new List<DreamAssignment>();
    [DataMember(EmitDefaultValue = false)] public List<DreamBossReward> bossRewards;
  }

  [Serializable]
  [DataContract]
  internal sealed class DreamAssignment
  {
    [DataMember] public int slot;
    [DataMember] public long player;
    [DataMember] public DreamPoint position;
  }

  [Serializable]
  [DataContract]
  internal sealed class DreamObjectState
  {
    [DataMember] public int prefab;
    [DataMember] public string data;
    [DataMember] public DreamPoint position;
    [DataMember(EmitDefaultValue = false)] public string enemy;
  }

  /// <summary>
  /// Unlike the other types here, this one has only DataContract and no Serializable attribute.
  /// </summary>
  [DataContract]
  internal sealed class DreamArchive
  {
    [DataMember] public int version = 1;
    [DataMember] public long player;
    [DataMember] public List<DreamRun> runs = new List<DreamRun>();
  }
}
