/*
 * Builds and maintains, on clients only, a set of offer slot objects beside a merchant in a dream
 * room, and gates interaction on a long list of run, room and player checks. Initialize reads the
 * room's run id, floor and revision and picks the least obstructed side and layout. It then
 * creates the shared cell visual, registers the display in a static table under that key and runs
 * a first Sync. Sync reconciles slot objects with the offer list by offer id. Update tells each
 * slot whether interaction is allowed and whether it is hovered. ConfirmPurchase finds the
 * registered display after a purchase and plays a one-shot sound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ElbeTec.Core;
using ElbeTec.UI;
using Jotunn.Managers;
using UnityEngine;

namespace ElbeTec.Dreams;

/// <summary>
/// Dream-only local display for a merchant encounter. It maps the locally streamed offers to
/// world-space slots beside the merchant and plays a confirmation sound for confirmed purchases.
/// </summary>
internal sealed class DreamMerchantDisplay : MonoBehaviour
{
    /// <summary>
    /// Delegates to Player.TakeInput and Jotunn's GUIManager.IsInputBlocked, bound by reflection
    /// once when the type initialises and then called by Context every frame.
    /// </summary>
    private static readonly System.Func<Player, bool> NativeInput =
        (System.Func<Player, bool>)
        Delegate.CreateDelegate(typeof(System.Func<Player, bool>),
            AccessTools.Method(typeof(Player), "TakeInput", Type.EmptyTypes));
    private static readonly System.Func<bool> CustomInputBlocked =
        (System.Func<bool>)
        Delegate.CreateDelegate(typeof(System.Func<bool>),
            AccessTools.Method(typeof(Jotunn.Managers.GUIManager), "IsInputBlocked", Type.EmptyTypes));
    /// <summary>
    /// One display per run, floor and revision; a later registration under the same key replaces
    /// the earlier one.
    /// </summary>
    private static readonly Dictionary<(string run, int floor, int revision), DreamMerchantDisplay> Active = new();

    private DreamRoom? room;
    private DreamEncounter? encounter;
    private string? runId;
    private int floor;
    private int revision;
    private bool compact;
    private bool soundFailed;
    private int side = 1;
    private float bodyRadius;
    private AudioSource? sound;
    private DreamMerchantCellVisual? cells;
    private readonly Dictionary<string, DreamMerchantOffer> slots = new();

    internal Camera? ViewCamera { get; private set; }

    internal void Initialize(DreamRoom source, DreamEncounter npc)
    {
        // On a dedicated server the fields stay unset, so Sync returns on its room check, Context
        // fails, and nothing is registered.
        if (ZNet.instance && ZNet.instance.IsDedicated()) return;
        room = source;
        encounter = npc;
        runId = source.Data.GetString("torrorex.utilitysorcery.zdo.dream.run", "");
        floor = source.Data.GetInt("torrorex.utilitysorcery.zdo.dream.floor", 0);
        revision = source.Data.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0);
        CapsuleCollider body = GetComponent<CapsuleCollider>();
        bodyRadius = body ? body.radius : 0.4f;
        ViewCamera = Utils.GetMainCamera();
        // Layout is chosen before the cell visual is created, because cell spacing depends on
        // compact.
        ChoosePosition();
        try
        {
            cells = new(DreamMerchantPresentation.Spacing(compact));
        }
        catch (Exception error)
        {
            // Cells are optional decoration; slots still work with cells left null, and CreateCell
            // then returns null.
            UnityEngine.Debug.LogWarning("[DreamMerchant] Decorative cells unavailable: " + error);
        }
        Register();
        Sync(npc.offers);
    }

    internal DreamMerchantCellVisual.View? CreateCell(Transform anchor) => cells?.Create(anchor);

    internal void Sync(List<DreamOffer> offers)
    {
        // A list of more than nine offers is ignored entirely, leaving the current slots
        // untouched.
        if (!room || offers == null || offers.Count > 9) return;
        // Snapshot so that slots can be removed while iterating.
        KeyValuePair<string, DreamMerchantOffer>[] current = slots.ToArray();
        for (int i = 0; i < current.Length; i++)
        {
            KeyValuePair<string, DreamMerchantOffer> pair = current[i];
            if (!offers.Any(o => o.id == pair.Key))
            {
                Remove(pair.Value);
                slots.Remove(pair.Key);
            }
        }
        for (int i = 0; i < offers.Count; i++)
        {
            DreamOffer sourceOffer = offers[i];
            slots.TryGetValue(sourceOffer.id, out DreamMerchantOffer? slot);
            // A slot whose stored offer differs from the incoming offer with the same id is
            // rebuilt rather than updated.
            if (slot && !DreamMerchantPresentation.SameOffer(slot.Data, sourceOffer))
            {
                Remove(slot);
                slots.Remove(sourceOffer.id);
                slot = null;
            }
            if (!slot)
            {
                // Sold offers get no new slot, but an existing matching slot is kept and
                // republished.
                if (sourceOffer.sold) continue;
                GameObject owner = new("Dream merchant " + sourceOffer.id)
                { layer = LayerMask.NameToLayer("piece_nonsolid") };
                owner.transform.SetParent(transform, false);
                slot = owner.AddComponent<DreamMerchantOffer>();
                slots[sourceOffer.id] = slot;
                slot.Initialize(this, sourceOffer, i, DreamMerchantPresentation.Size(compact));
            }
            // Position follows the offer's current list index, so slots shift when earlier offers
            // are removed.
            slot.transform.localPosition = DreamMerchantPresentation.Cell(i, side, compact, bodyRadius);
            slot.Publish(sourceOffer, i);
        }
    }

    /// <summary>
    /// True only when the local player may act on this merchant now; run, floor and revision must
    /// match both the manager's displayed run and the room's data, and inventory is set only on
    /// success.
    /// </summary>
    internal bool Context(out DreamRunManager? manager, out DreamRun? run, out Inventory? inventory)
    {
        manager = DreamRunManager.Current;
        run = manager?.DisplayRun;
        inventory = null;
        Player player = Player.m_localPlayer!;
        if (!isActiveAndEnabled || !room || !room.Ready || !room.isActiveAndEnabled || !manager ||
            !manager.CanUseContent || !PlayerAuthority.IsLocalOwner(player) ||
            player.IsDead() || player.GetHealth() <= 0f || player.IsTeleporting() ||
            player.InCutscene() || player.IsAttached() || !Hud.instance || !NativeInput(player) ||
            CustomInputBlocked() || SorceryUI.GameplayBlocked || player.InPlaceMode() ||
            Hud.IsPieceSelectionVisible() || Hud.InRadial() ||
            run?.content?.encounter?.kind != DreamEncounterKind.Merchant || run.id != runId ||
            run.floor != floor || run.revision != revision ||
            room.Data.GetString("torrorex.utilitysorcery.zdo.dream.run", "") != runId ||
            room.Data.GetInt("torrorex.utilitysorcery.zdo.dream.floor", 0) != floor ||
            room.Data.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0) != revision ||
            !DreamContentTransactions.Near(run, encounter!.position, player.transform.position))
        {
            return false;
        }
        inventory = player.GetInventory();
        return true;
    }

    private void Update()
    {
        if (!ViewCamera) ViewCamera = Utils.GetMainCamera();
        bool observable = Context(out DreamRunManager? _, out DreamRun? _, out Inventory? _);
        Player? player = Player.m_localPlayer;
        // Hover is reported only while interaction is allowed.
        GameObject? hover = observable && player ? player!.GetHoverObject() : null;
        foreach (DreamMerchantOffer slot in slots.Values)
        {
            if (slot) slot.Tick(observable, hover == slot.gameObject);
        }
    }

    internal static void ConfirmPurchase(DreamRun before, DreamRun after, string request, string offer)
    {
        // Rechecks the receipt, the registered display, its room data, and that the slot still
        // holds the offer as it stands after the purchase; any mismatch, or Confirm returning
        // false, skips the sound.
        if (!DreamMerchantPresentation.Receipt(before, after, request, offer) ||
            !Active.TryGetValue((after.id, after.floor, after.revision), out DreamMerchantDisplay? display) ||
            !display || !display!.room || !display.room!.Ready ||
            display.room.Data.GetString("torrorex.utilitysorcery.zdo.dream.run", "") != after.id ||
            display.room.Data.GetInt("torrorex.utilitysorcery.zdo.dream.floor", 0) != after.floor ||
            display.room.Data.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0) != after.revision ||
            !display.slots.TryGetValue(offer, out DreamMerchantOffer slot) || !slot ||
            !DreamMerchantPresentation.SameOffer(slot.Data, after.content.encounter.offers.Find(o => o.id == offer)!) ||
            !slot.Confirm()) return;
        display.PlayConfirmation();
    }

    private void ChoosePosition()
    {
        Collider[] hits = new Collider[32];
        int best = int.MaxValue;
        // Tries full size, then compact, each on side 1 and then -1; the first clear placement
        // wins, and on ties the earlier candidate stays because only a strictly lower count
        // replaces best.
        foreach (bool candidateCompact in new[] { false, true })
        foreach (int candidateSide in new[] { 1, -1 })
        {
            // Probes a box around slot index 4's position, padded by one spacing, half a slot and
            // 0.12 units, and 0.3 units deep.
            Vector3 local = DreamMerchantPresentation.Cell(4, candidateSide, candidateCompact, bodyRadius);
            float extent = DreamMerchantPresentation.Spacing(candidateCompact) + DreamMerchantPresentation.Size(candidateCompact) / 2f + 0.12f;
            Vector3 center = transform.TransformPoint(local);
            int count = Physics.OverlapBoxNonAlloc(center, new Vector3(extent, extent, 0.3f), hits,
                transform.rotation,
                LayerMask.GetMask("piece", "terrain", "static_solid", "Default", "Default_small"),
                QueryTriggerInteraction.Ignore);
            // A full buffer may hide more hits, so it starts at 32 before counting; that ranks it
            // behind any placement that filled fewer.
            int obstruction = count == hits.Length ? count : 0;
            for (int i = 0; i < count; i++)
            {
                // The merchant's own children and colliders with a rigidbody are not counted as
                // obstructions.
                if (hits[i] && !hits[i].transform.IsChildOf(transform) && !hits[i].attachedRigidbody) obstruction++;
            }
            if (obstruction < best) { best = obstruction; compact = candidateCompact; side = candidateSide; }
            if (obstruction == 0) return;
        }
        // Reached only when no candidate was clear; the lowest-count layout remains chosen.
        UnityEngine.Debug.LogWarning("[DreamMerchant] No fully clear side for display; using the least obstructed grid. marker=" + encounter.marker);
    }

    private void PlayConfirmation()
    {
        // One failure disables the sound for the rest of this display's life instead of retrying
        // on each purchase.
        if (soundFailed) return;
        try
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("sfx_pickable_pick") : null;
            ZSFX effect = prefab ? prefab.GetComponent<ZSFX>() : null;
            AudioClip clip = effect ? effect.m_audioClips.FirstOrDefault(c => c) : null;
            if (!clip) throw new InvalidOperationException("Native purchase confirmation clip unavailable.");
            if (!sound)
            {
                sound = gameObject.AddComponent<AudioSource>();
                sound.playOnAwake = false;
                sound.loop = false;
                // Non-spatial, so it plays at the same level wherever the listener is.
                sound.spatialBlend = 0f;
            }
            // Volume scales with the square root of the game's SFX volume; e.g. 0.64 gives 0.25 *
            // 0.8 = 0.2.
            sound.PlayOneShot(clip, 0.25f * Mathf.Sqrt(AudioMan.GetSFXVolume()));
        }
        catch (Exception error)
        {
            soundFailed = true;
            UnityEngine.Debug.LogWarning("[DreamMerchant] Confirmation sound unavailable: " + error);
        }
    }

    private static void Remove(DreamMerchantOffer slot)
    {
        if (!slot) return;
        // Deactivated first because Destroy is deferred to the end of the frame.
        slot.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(slot.gameObject);
    }

    private void Register()
    {
        if (runId != null) Active[(runId, floor, revision)] = this;
    }

    private void OnEnable() => Register();

    private void OnDisable()
    {
        // The entry is removed only if it still points at this display, so disabling a replaced
        // display leaves its successor registered.
        if (runId != null && Active.TryGetValue((runId, floor, revision), out DreamMerchantDisplay? display) &&
            ReferenceEquals(display, this))
        {
            Active.Remove((runId, floor, revision));
        }
    }

    /// <summary>
    /// Releases the ring mesh and material shared by every cell view of this display.
    /// </summary>
    private void OnDestroy() { cells?.Dispose(); cells = null; }
}
