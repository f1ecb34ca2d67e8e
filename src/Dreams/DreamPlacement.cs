/*
 * Holds the geometry and serialized layout types for dream floors. DreamVolume is an axis-aligned
 * box used for containment and overlap tests. DreamPort and DreamRoomDefinition describe room
 * templates. DreamPlacement records a placed room and links it to its parent by port indices, and
 * DreamCap names a room port with an optional template. DreamFloorLayout is the saved floor
 * record; its dungeon-generation members are routed through a lazily created DreamDungeonLayout.
 * After deserialization an arena must carry none of that data, and its dungeon object is then
 * dropped.
 */
using System;
using System.Collections.Generic;
using static ElbeTec.Dreams.DreamRoomKind;
using System.IO;
using System.Runtime.Serialization;
using static ElbeTec.Dreams.DreamFloorKind;

namespace ElbeTec.Dreams;

[DataContract]
internal sealed class DreamVolume
{
    [DataMember] public DreamPoint min;
    [DataMember] public DreamPoint max;

    /// <summary>
    /// Bounds are inclusive; a positive margin grows the box on every side and a negative one
    /// shrinks it.
    /// </summary>
    internal bool Contains(DreamPoint p, float margin = 0) =>
      p.x >= min.x - margin && p.x <= max.x + margin && p.y >= min.y - margin &&
      p.y <= max.y + margin && p.z >= min.z - margin && p.z <= max.z + margin;

    /// <summary>
    /// Overlap must exceed the inset on every axis, so boxes that touch or barely overlap do not
    /// count: a.max.x 10 against b.min.x 9.96 gives 10 &gt; 10.01, which is false.
    /// </summary>
    internal bool Intersects(DreamVolume b, float inset = .05f) =>
      min.x < b.max.x - inset && max.x > b.min.x + inset && min.y < b.max.y - inset &&
      max.y > b.min.y + inset && min.z < b.max.z - inset && max.z > b.min.z + inset;
}

internal sealed class DreamPort
{
    internal readonly DreamPoint point;
    internal readonly int outward;
    internal readonly string type;
    internal readonly float width;
    internal readonly float height;
    /// <summary>
    /// The only mutable port state; it starts true for every new port.
    /// </summary>
    internal bool connectable = true;

    internal DreamPort(float x, float y, float z, int direction, string type = "", float width = 2, float height = 3)
    {
        point = P(x, y, z);
        outward = direction;
        this.type = type;
        this.width = width;
        this.height = height;
    }

    internal static DreamPoint P(float x, float y, float z) => new() { x = x, y = y, z = z };
}

internal sealed class DreamRoomDefinition
{
    internal readonly string id;
    internal readonly string prefab;
    internal readonly Room.Theme theme;
    internal readonly DreamPoint size;
    internal readonly DreamPort[] ports;
    internal readonly float weight;
    internal DreamRoomKind kind;
    internal bool sunken => theme == Room.Theme.SunkenCrypt;
    internal readonly int[] rotations;
    internal bool startAllowed;
    internal bool branchOnly;
    internal int minimumDepth;
    /// <summary>
    /// A turn is allowed only if it appears in rotations; Array.IndexOf throws when rotations is
    /// null.
    /// </summary>
    internal bool Allows(int turn) => Array.IndexOf(rotations, turn) >= 0;
    internal bool generationAllowed = true;
    internal float exitOffset = 1.2f;
    internal bool exitAllowed = true;

    internal DreamRoomDefinition(string id, string prefab, Room.Theme theme, DreamPoint size, float weight, DreamPort[] ports, DreamRoomKind kind, bool exitAllowed, int[] rotations)
    {
        this.id = id;
        this.prefab = prefab;
        this.theme = theme;
        this.size = size;
        this.weight = weight;
        this.ports = ports;
        this.kind = kind;
        this.exitAllowed = exitAllowed;
        this.rotations = rotations;
    }
}

[DataContract]
internal sealed class DreamPlacement
{
    [DataMember] public string room;
    [DataMember] public DreamPoint position;
    [DataMember] public int turn;
    /// <summary>
    /// -1 marks no parent or port, as for a root placement.
    /// </summary>
    [DataMember] public int parent = -1;
    [DataMember] public int parentPort = -1;
    [DataMember] public int port = -1;
}

[DataContract]
internal sealed class DreamCap
{
    [DataMember] public int room;
    [DataMember] public int port;
    [DataMember(EmitDefaultValue = false)] public string template;
}


/// <summary>
/// Field defaults give a new dungeon layout generator 8 and catalog 3 until the owning layout's
/// setters overwrite them.
/// </summary>
internal sealed class DreamDungeonLayout
{
    internal int exit;
    internal int rejected;
    internal int attempt;
    internal int generator = 8;
    internal int catalog = 3;
    internal List<DreamPlacement> rooms = [];
    internal List<DreamCap> caps = [];
}

[DataContract]
internal sealed class DreamFloorLayout
{
    /// <summary>
    /// Recreates the dungeon object on demand, so a setter still works after an arena load has
    /// nulled it.
    /// </summary>
    private DreamDungeonLayout DungeonData => dungeon ??= new();
    [DataMember] public int version = 1;
    [DataMember(EmitDefaultValue = false)] public DreamFloorKind kind;
    [DataMember(EmitDefaultValue = false)] public DreamArenaLayout arena;
    [DataMember]
    public int generator
    {
        // With no dungeon object the numeric members read as 0 and the lists as null, which is
        // what the arena check after load expects.
        get => dungeon?.generator ?? 0;
        set => DungeonData.generator = value;
    }

    [DataMember]
    public int catalog
    {
        get => dungeon?.catalog ?? 0;
        set => DungeonData.catalog = value;
    }

    [DataMember]
    public int exit
    {
        get => dungeon?.exit ?? 0;
        set => DungeonData.exit = value;
    }

    [DataMember]
    public int rejected
    {
        get => dungeon?.rejected ?? 0;
        set => DungeonData.rejected = value;
    }

    [DataMember]
    public int attempt
    {
        get => dungeon?.attempt ?? 0;
        set => DungeonData.attempt = value;
    }

    [DataMember]
    public List<DreamPlacement> rooms
    {
        get => dungeon?.rooms; set => DungeonData.rooms = value;
    }

    [DataMember]
    public List<DreamCap> caps
    {
        get => dungeon?.caps; set => DungeonData.caps = value;
    }

    /// <summary>
    /// New layouts start with a dungeon object; ReadGenerationData clears it for arenas.
    /// </summary>
    internal DreamDungeonLayout dungeon = new();

    /// <summary>
    /// Runs after deserialization. Non-arena layouts are left untouched; an arena with any nonzero
    /// generation number or non-null list is rejected before its dungeon object is dropped.
    /// </summary>
    [OnDeserialized]
    private void ReadGenerationData(StreamingContext context)
    {
        if (kind != Arena) return;
        if (generator != 0 || catalog != 0 || exit != 0 || rejected != 0 || attempt != 0 || rooms != null || caps != null) throw new InvalidDataException("Arena cannot contain dungeon generation data.");
        dungeon = null;
    }
    [DataMember] public int seed;
    [DataMember] public int floor;
    [DataMember] public DreamVolume bounds;
    [DataMember] public DreamPoint spawn;
    [DataMember] public DreamPoint next;
    [DataMember] public DreamPoint wake;
    [DataMember(EmitDefaultValue = false)] public int spawnPointVersion;
    [DataMember(EmitDefaultValue = false)] public string spawnPointHash;
    [DataMember(EmitDefaultValue = false)] public string nextMarker;
    [DataMember(EmitDefaultValue = false)] public string wakeMarker;
    /// <summary>
    /// Each exit room and its marker form one "room:marker" claim, which DreamFloorContent.Validate
    /// requires to be unique from generator 11 (spawn from 13).
    /// </summary>
    [DataMember(EmitDefaultValue = false)] public int nextRoom;
    [DataMember(EmitDefaultValue = false)] public int wakeRoom;
    [DataMember(EmitDefaultValue = false)] public float nextYaw;
    [DataMember(EmitDefaultValue = false)] public float wakeYaw;
    [DataMember(EmitDefaultValue = false)] public int spawnRoom;
    [DataMember(EmitDefaultValue = false)] public string spawnMarker;
    [DataMember(EmitDefaultValue = false)] public float spawnYaw;
    [DataMember(EmitDefaultValue = false)] public int exitPropVersion;
    [DataMember(EmitDefaultValue = false)] public DreamExitProp nextProp;
    [DataMember(EmitDefaultValue = false)] public DreamExitProp wakeProp;
    /// <summary>
    /// From generator 15 this must be -1 when the content has no encounter, and otherwise the
    /// encounter kind plus 1.
    /// </summary>
    [DataMember(EmitDefaultValue = false)] public int encounterPlan;
}
