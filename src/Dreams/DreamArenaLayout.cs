/*
 * Serializable records that make up a saved arena floor: markers, decorations, atmosphere and the
 * generator settings, plus the plain asset description the planner and catalog share.
 * DreamArenaPlanner.ValidateStructure accepts only the default values set here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;
namespace ElbeTec.Dreams;

[DataContract]
internal sealed class DreamArenaMarker {
    [DataMember] public DreamArenaMarkerKind kind;
    [DataMember] public DreamPoint position;
    [DataMember] public float radius, blend;
}

[DataContract]
internal sealed class DreamArenaDecoration {
    [DataMember] public string prefab;
    [DataMember] public DreamPoint position;
    [DataMember] public float yaw, scale;
}

[DataContract]
internal sealed class DreamArenaAtmosphere {
    /// <summary>
    /// These defaults are the only atmosphere the validator accepts; a saved value must match a
    /// fresh instance.
    /// </summary>
    [DataMember] public string id = "misty-morning";
    [DataMember] public DreamPoint sky = DreamFloorPlanner.P(.39f, .47f, .54f);
    [DataMember] public DreamPoint fog = DreamFloorPlanner.P(.53f, .61f, .65f);
    [DataMember] public DreamPoint ambient = DreamFloorPlanner.P(.37f, .43f, .47f);
    [DataMember] public float fogDensity = .035f;
    [DataMember] public float edgeDensity = .12f;
    [DataMember] public float lightIntensity = .45f;
}

[DataContract]
internal sealed class DreamArenaLayout {
    [DataMember] public int generator = 1;
    [DataMember] public string preset = "misty-meadow";
    /// <summary>
    /// Terrain settings; ValidateStructure rejects any saved value other than these defaults.
    /// </summary>
    [DataMember] public float width = 120f, length = 120f, cell = 2f, amplitude = 1.6f, wavelength = 36f, maxGradient = .55f;
    [DataMember] public int octaves = 3;
    [DataMember] public DreamVolume[] perimeter;
    [DataMember] public List<DreamArenaMarker> markers = new List<DreamArenaMarker>();
    [DataMember] public List<DreamArenaDecoration> decorations = new List<DreamArenaDecoration>();
    [DataMember] public DreamArenaAtmosphere atmosphere = new DreamArenaAtmosphere();

    /// <summary>
    /// Single throws when a kind is missing or duplicated; ValidateStructure rules out both before
    /// this is used.
    /// </summary>
    internal DreamArenaMarker Marker(DreamArenaMarkerKind kind) => markers.Single(m => m.kind == kind);
}

/// <summary>
/// radius is the clearance at decoration scale 1; weight sets how often the planner picks the
/// asset.
/// </summary>
internal sealed class DreamArenaAsset {
    internal readonly string id; internal readonly float radius, modelScale;
    internal readonly int weight; internal readonly bool solid;
    internal DreamArenaAsset(string id, float radius, bool solid, float modelScale = 1f, int weight = 1) {
        this.id = id; this.radius = radius; this.solid = solid; this.modelScale = modelScale; this.weight = weight;
    }
}
