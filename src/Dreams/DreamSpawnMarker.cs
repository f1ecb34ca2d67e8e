using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;
using UnityEngine.UI;

namespace ElbeTec.Dreams;

/// <summary>
/// One authored marker in a room: id, its types, a position relative to the room and a yaw in
/// degrees. Version 1 files name a single type; Load moves it into types.
/// </summary>
[DataContract]
internal sealed class DreamSpawnMarkerData
{
    [DataMember(Order = 0)] public string id;
    [DataMember(EmitDefaultValue = false, Order = 1)] public string type;
    [DataMember(EmitDefaultValue = false, Order = 2)] public string[] types;
    [DataMember(Order = 3)] public float[] position;
    [DataMember(Order = 4)] public float yaw;

    /// <summary>
    /// types when set, otherwise the single legacy type, otherwise null.
    /// </summary>
    internal string[] Types => types ?? (type != null ? new[] { type } : null);
    internal DreamPoint Point => DreamFloorPlanner.P(position[0], position[1], position[2]);
    /// <summary>
    /// The first type; Load orders types by their enum value, so this is the lowest.
    /// </summary>
    internal DreamMarkerType Kind => (DreamMarkerType)Enum.Parse(typeof(DreamMarkerType), Types[0]);
    internal bool Allows(DreamMarkerType kind) => Types?.Contains(kind.ToString()) == true;
}

[DataContract]
internal sealed class DreamRoomMarkers
{
    [DataMember(Order = 0)] public string id;
    [DataMember(Order = 1)] public List<DreamSpawnMarkerData> markers = new List<DreamSpawnMarkerData>();
}

/// <summary>
/// The showroom's view of one marker. Use cycles its type, Shift + Use opens the types menu. The
/// Hammer tool prefab carries one too, without ids, collider or label.
/// </summary>
internal sealed class DreamSpawnMarker : MonoBehaviour, Hoverable, Interactable
{
    private Material[] colors;
    private Renderer body;
    private Text label;

    internal string RoomId { get; private set; }
    internal string MarkerId { get; private set; }
    internal string[] Types { get; private set; } = { nameof(DreamMarkerType.Loot) };

    /// <summary>
    /// colors holds one material per DreamMarkerType, in enum order. A live marker keeps the
    /// collider that the showroom's hover and removal rays hit, and shows its types above it.
    /// </summary>
    internal void CreateVisual(Material[] colors, Font font, bool live)
    {
        this.colors = colors;
        GameObject pillar = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        pillar.name = "Marker body"; pillar.layer = gameObject.layer;
        pillar.transform.SetParent(transform, false);
        pillar.transform.localPosition = Vector3.up * .5f; pillar.transform.localScale = new Vector3(.35f, .5f, .35f);
        // A small block in front shows the marker's yaw.
        GameObject nose = GameObject.CreatePrimitive(PrimitiveType.Cube);
        nose.name = "Marker facing"; nose.layer = gameObject.layer;
        nose.transform.SetParent(transform, false);
        nose.transform.localPosition = new Vector3(0f, .8f, .3f); nose.transform.localScale = new Vector3(.12f, .12f, .3f);
        DestroyImmediate(nose.GetComponent<Collider>());
        if (!live) DestroyImmediate(pillar.GetComponent<Collider>());
        body = pillar.GetComponent<Renderer>();
        nose.GetComponent<Renderer>().sharedMaterial = colors[0];
        if (live)
        {
            GameObject canvas = new GameObject("Marker label");
            canvas.transform.SetParent(transform, false);
            canvas.transform.localPosition = Vector3.up * 1.5f; canvas.transform.localScale = Vector3.one * .01f;
            canvas.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            GameObject text = new GameObject("Marker types", typeof(RectTransform));
            text.transform.SetParent(canvas.transform, false);
            label = text.AddComponent<Text>();
            label.font = font; label.fontSize = 32; label.alignment = TextAnchor.MiddleCenter;
            label.horizontalOverflow = HorizontalWrapMode.Overflow; label.verticalOverflow = VerticalWrapMode.Overflow;
        }
        Refresh();
    }

    internal void SetData(string room, DreamSpawnMarkerData data)
    {
        RoomId = room; MarkerId = data.id; Types = data.Types.ToArray();
        transform.localPosition = data.Point;
        transform.localRotation = Quaternion.Euler(0f, data.yaw, 0f);
        Refresh();
    }

    private void Refresh()
    {
        // The body takes the colour of the first type; the label lists them all.
        if (body) body.sharedMaterial = colors[(int)(DreamMarkerType)Enum.Parse(typeof(DreamMarkerType), Types[0])];
        if (label) { label.color = body.sharedMaterial.color; label.text = string.Join(", ", Types); }
    }

    public string GetHoverName() => "Dream Spawn Marker";

    public string GetHoverText() =>
        GetHoverName() + " " + MarkerId + "\n" + string.Join(", ", Types) + "\n" +
        DreamInteractionPrompt.Action("Cycle type") + "\n" +
        global::Localization.instance.Localize("[<color=yellow><b>Shift + $KEY_Use</b></color>] ") + "Choose types";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        DreamRoomShowroom showroom = DreamRoomShowroom.Current;
        // Only a single press by the local player on a marker the showroom built counts.
        if (hold || MarkerId == null || user != Player.m_localPlayer || !showroom || !showroom.Editing) return false;
        if (alt) return DreamMarkerTypesUI.Open(this);
        try { showroom.Cycle(this); }
        catch (Exception error) { Debug.LogError("[DreamShowroom] Marker type was not changed: " + error); }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
