/*
 * Turns the room's published dream content into local GameObjects on clients that are not
 * dedicated servers. Update checks the room's synced data every 0.2 seconds of real time, then
 * decodes and validates the content string. It rebuilds two child roots: one holds an interactable
 * model for each find not yet taken, and the other holds the floor's encounter (a campfire,
 * merchant or craftsman). Each root is rebuilt only when its own derived state changes, so taking
 * a find leaves the encounter in place. A new run, floor or revision, an empty string, or any
 * exception clears both roots.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ElbeTec.Dreams;

// Authoritative content is a ZDO string. This MonoBehaviour is only a replaceable projection that is
// rebuilt whenever the published content changes.
internal sealed class DreamContentView : MonoBehaviour
{
    private DreamRoom room;
    /// <summary>
    /// Compared as one joined string, so any change in order or membership counts as a change.
    /// </summary>
    private string encoded, visualState;          // visualState: ids of finds not yet taken
    private float next;
    private GameObject visuals, encounterRoot;    // two independent rebuilt projections
    private DreamEncounter encounterState;
    private DreamMerchantDisplay merchant;
    private string identity;
    internal DreamCampfire Campfire { get; private set; }
    private void Awake() => room = GetComponent<DreamRoom>();

    private void Update()
    {
        // Dedicated servers build nothing here, and the early return also throttles the work to
        // one pass per 0.2 s.
        if (!room || !room.Ready || (ZNet.instance && ZNet.instance.IsDedicated()) || Time.realtimeSinceStartup < next) return;
        next = Time.realtimeSinceStartup + .2f;
        // Identity looks like "run:floor:revision", for example "abc:3:7". When any part changes,
        // everything is cleared and encoded is reset, so identical content text is still projected
        // again for the new identity.
        var current = room.Data.GetString("torrorex.utilitysorcery.zdo.dream.run", "") + ":" + room.Data.GetInt("torrorex.utilitysorcery.zdo.dream.floor", 0) + ":" + room.Data.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0);
        if (identity != current) { Clear(); encoded = null; identity = current; }
        var value = room.Data.GetString("torrorex.utilitysorcery.zdo.dream.content", "");
        if (value == encoded) return;
        encoded = value;
        // An empty content string means nothing is published, so both projections are removed.
        if (value.Length == 0) { Clear(); return; }
        try
        {
            var content = DreamCodec.Decode<DreamFloorContent>(value);
            DreamFloorContent.Validate(content, room.Layout);
            // Only placed content is projected; unplaced content is treated like a decode failure
            // and ends in the catch below.
            if (!content.placed) throw new InvalidOperationException("Unplaced dream content published.");
            var placed = DreamFloorContent.AllFinds(content).Where(f => !f.taken).ToArray();
            var state = string.Join(",", placed.Select(f => f.id));
            // The finds root is rebuilt only when the untaken set changes. For example, taking "b"
            // from "a,b,c" gives "a,c" and triggers one rebuild.
            if (state != visualState)
            {
                visualState = state;
                // Destroy only takes effect at the end of the frame, so deactivating first hides
                // the old models at once.
                if (visuals) { visuals.SetActive(false); Destroy(visuals); }
                visuals = new GameObject("Dream floor finds");
                visuals.transform.SetParent(transform, false);
                foreach (var find in placed)
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(find.prefab);
                    // A missing or non-item prefab aborts the whole projection; the catch then
                    // clears every root.
                    if (!prefab || !prefab.GetComponent<ItemDrop>()) throw new InvalidOperationException("Dream item unavailable: " + find.prefab);
                    var visual = new GameObject(find.id);
                    visual.layer = LayerMask.NameToLayer("piece_nonsolid");
                    visual.transform.SetParent(visuals.transform, false);
                    visual.transform.localPosition = find.position;
                    visual.transform.localRotation = Quaternion.Euler(0, find.yaw, 0);
                    var attach = prefab.transform.Find("attach");
                    // Uses the prefab's "attach" child as the model source when it has one, and
                    // the whole prefab otherwise.
                    DreamContentVisual.Fit(DreamContentVisual.Project(attach ? attach : prefab.transform, visual.transform, true), .65f);
                    // The sphere around the model is what the player aims at to hover over or
                    // interact with the find.
                    var collider = visual.AddComponent<SphereCollider>();
                    collider.radius = .3f; collider.center = Vector3.up * .32f;
                    visual.AddComponent<DreamFindInteraction>().Initialize(room, find, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                }
            }
            // The encounter is rebuilt only when SameEncounter reports a difference, but merchant
            // offers are re-synced on every content change.
            if (!DreamMerchantPresentation.SameEncounter(encounterState, content.encounter))
            {
                if (encounterRoot) { encounterRoot.SetActive(false); Destroy(encounterRoot); }
                merchant = null; Campfire = null;
                encounterRoot = new GameObject("Dream floor encounter"); encounterRoot.transform.SetParent(transform, false);
                if (content.encounter != null) CreateEncounter(content.encounter);
            }
            encounterState = content.encounter;
            // merchant is set only for a Merchant encounter, so content.encounter cannot be null
            // here.
            if (merchant) merchant.Sync(content.encounter.offers);
        }
        catch (Exception e) { Clear(); Debug.LogError("[DreamLoot] Content projection failed: " + e); }
    }

    private void Clear()
    {
        if (visuals) { visuals.SetActive(false); Destroy(visuals); }
        if (encounterRoot) { encounterRoot.SetActive(false); Destroy(encounterRoot); }
        // Resetting visualState and encounterState ensures the next decoded content rebuilds both
        // roots.
        visuals = encounterRoot = null; visualState = null; encounterState = null; merchant = null; Campfire = null;
    }

    /// <summary>
    /// encoded and identity are also forgotten, so after re-enabling, the current content is
    /// projected again even if unchanged.
    /// </summary>
    private void OnDisable() { Clear(); encoded = identity = null; }

    /// <summary>
    /// A campfire returns early and is exposed through Campfire; other kinds get an NPC root with a
    /// model and an interaction component.
    /// </summary>
    private void CreateEncounter(DreamEncounter npc)
    {
        if (npc.kind == DreamEncounterKind.Campfire) { Campfire = DreamCampfire.Create(encounterRoot.transform, npc); return; }
        var root = new GameObject(npc.kind == DreamEncounterKind.Merchant ? "DreamMerchant" : "DreamCraftsman");
        root.layer = LayerMask.NameToLayer("piece");
        root.transform.SetParent(encounterRoot.transform, false); root.transform.localPosition = npc.position;
        root.transform.localRotation = Quaternion.Euler(0, npc.yaw, 0);
        DreamNpcVisual.Create(npc.kind, root.transform);
        DreamEncounterInteraction interaction = npc.kind == DreamEncounterKind.Merchant
            ? root.AddComponent<DreamMerchant>() : root.AddComponent<DreamCraftsman>();
        interaction.Initialize(room, DreamNpcVisual.NameToken(npc.kind));
        // Only a merchant gets the display that mirrors its offers, and that display is what the
        // Sync call in Update reaches.
        if (npc.kind == DreamEncounterKind.Merchant)
        {
            merchant = root.AddComponent<DreamMerchantDisplay>();
            merchant.Initialize(room, npc);
        }
    }
}
