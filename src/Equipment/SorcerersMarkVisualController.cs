/*
 * Keeps a player's mark visual prefab attached to the body's Spine2 bone. Whether it exists and
 * whether it shows come from awakening state published in the player's ZDO, or from progression
 * preview data on the start-screen character. Initialize must run first to supply the owner,
 * service and assets. The visual then refreshes every 0.2 unscaled seconds and whenever
 * progression changes. While enabled, the component listens to selection, progression and ability
 * effect events. Those events drive flashes and holds on MarkState, and the owner writes the
 * selected ability into the ZDO so remote peers show the same rune.
 */
using System;
using BepInEx.Logging;
using ElbeTec.Abilities;
using ElbeTec.Core;
using ElbeTec.Effects;
using ElbeTec.Progression;
using UnityEngine;
using UnityEngine.Rendering;
namespace ElbeTec.Equipment;

[DisallowMultipleComponent]
internal sealed class SorcerersMarkVisualController : MonoBehaviour
{
    private Player player;
    private ZNetView view;
    private VisEquipment equipmentVisuals;
    private SkinnedMeshRenderer bodyModel;
    private SorcerersMarkVisual markVisual;
    private PassiveShiftIndicatorAdapter passiveShift;
    private string selectedVisual;
    private bool selectionInitialized;
    private bool selectionSubscribed;
    private SorceryAwakeningService awakening;
    private SorcerersMarkVisualAssets assets;
    private ManualLogSource logger;
    /// <summary>
    /// The spawned prefab, parented to attachment. It is destroyed and rebuilt whenever the bone or
    /// body model changes.
    /// </summary>
    private GameObject instance;
    private Transform attachment;
    private readonly AbilityVisualReactionState reaction = new();
    internal readonly MarkVisualController MarkState = new();
    private string lastWarning;
    private float nextRefresh;
    /// <summary>
    /// Null while no visual exists; AbilityVFXController then falls back to the player's centre
    /// point.
    /// </summary>
    internal Transform EffectAnchor => markVisual ? markVisual.transform : null;

    /// <summary>
    /// Re-selects the mark colour so changed settings take effect. Does nothing before Initialize.
    /// </summary>
    internal void ApplyConfiguration()
    {
        if (assets != null)
        {
            MarkState.Select(assets.Effects.Resolve(selectedVisual)?.Primary ?? assets.DefaultColor, Time.time);
        }
    }
    private const float RefreshInterval = 0.2f;

    /// <summary>
    /// Unsubscribes first so that re-initialising does not leave handlers on the previous
    /// progression source. assets must be set before SubscribeSelection, which returns early while
    /// assets is null.
    /// </summary>
    internal void Initialize(Player owner, SorceryAwakeningService service,
        SorcerersMarkVisualAssets visualAssets, ManualLogSource log)
    {
        UnsubscribeSelection();
        player = owner;
        view = owner.GetComponent<ZNetView>();
        passiveShift = new PassiveShiftIndicatorAdapter(owner, view);
        equipmentVisuals = owner.GetComponentInChildren<VisEquipment>(true);
        awakening = service;
        assets = visualAssets;
        logger = log;
        SubscribeSelection();
        Refresh();
    }
    /// <summary>
    /// Refreshes first so the instance exists before it is checked. Nothing happens when there is
    /// no visual, the player is dead, or reactions are turned off.
    /// </summary>
    internal void StartAbilityVisual(AbilityDefinition ability, float? duration = null)
    {
        Refresh();
        if (ability == null || !instance || !player ||
            player.IsDead() || !assets.ReactionSettings.Enabled.Value) return;
        reaction.Start(ability.Id, ability.ActivationColor
            ?? assets.ReactionSettings.ActiveColor.Value, Time.time, duration);
        AbilityEffectDefinition effect = assets.Effects.Resolve(ability.Id);
        // The flash prefers the effect definition's Flash colour, then the ability's activation
        // colour, then the configured colour. Without a duration it lasts 0.2 seconds.
        MarkState.Flash(effect?.Flash ?? (ability.ActivationColor
            ?? assets.ReactionSettings.ActiveColor.Value), Time.time, duration ?? RefreshInterval);
    }
    internal void FlashPassiveShift()
    {
        Refresh();
        markVisual?.PassiveIndicators?.Flash("passiveDefensiveShift");
    }
    internal void StartInstantAbilityVisual(AbilityDefinition ability) =>
        StartAbilityVisual(ability, assets.ReactionSettings.InstantDuration.Value);
    internal void StopAbilityVisual(string abilityId) => reaction.Stop(abilityId, Time.time);

    /// <summary>
    /// Uses unscaled time so refreshes keep running while the time scale is zero.
    /// </summary>
    private void Update()
    {
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + RefreshInterval;
        Refresh();
    }

    /// <summary>
    /// Any failure tears the visual down. WarnOnce stops the same message from being logged again
    /// on every 0.2-second refresh.
    /// </summary>
    internal void Refresh()
    {
        try { RefreshState(); passiveShift?.Refresh(markVisual ? markVisual.PassiveIndicators : null); }
        catch (Exception exception) { ClearVisual(); WarnOnce("Mark visual refresh failed: " + exception); }
    }

    private void RefreshState()
    {
        RefreshSelection(false);
        if (!player)
        {
            ClearVisual();
            return;
        }
        // Draws no visual when there is no graphics device or on a dedicated server.
        bool disableForHeadless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null
            || ZNet.instance && ZNet.instance.IsDedicated();
        if (disableForHeadless)
        {
            ClearVisual();
            return;
        }
        bool awakened;
        if (FejdStartup.instance && FejdStartup.instance.GetPreviewPlayer() == player)
        {
            if (!assets.Progression.TryGetPreviewMark(player, out awakened))
            {
                ClearVisual();
                return;
            }
        }
        else
        {
            if (!view || !view.IsValid())
            {
                ClearVisual();
                return;
            }
            // The local owner publishes its own state before reading it back. Remote players only
            // read what their owner published.
            if (PlayerAuthority.IsLocalOwner(player)) awakening.Publish(player);
            var zdo = view.GetZDO();
            // An unawakened player gets no visual. An awakened one keeps the instance, and the
            // visible flag only shows or hides it.
            if (!SorceryAwakeningService.IsPublishedAwakened(zdo))
            {
                ClearVisual();
                return;
            }
            awakened = SorceryAwakeningService.IsPublishedVisible(zdo);
        }
        if (!equipmentVisuals)
            equipmentVisuals = player.GetComponentInChildren<VisEquipment>(true);
        SkinnedMeshRenderer renderer = equipmentVisuals ? equipmentVisuals.m_bodyModel : null;
        Transform target = attachment;
        // Searches the bones only when nothing is attached or the body renderer has changed. The
        // target must be named Spine2 and have a parent named Spine1.
        if (!target || bodyModel != renderer)
        {
            target = null;
            if (renderer)
                foreach (Transform bone in renderer.bones)
                    if (bone && bone.name == "Spine2" &&
                        bone.parent && bone.parent.name == "Spine1") { target = bone; break; }
            bodyModel = renderer;
        }
        if (!target)
        {
            ClearVisual();
            WarnOnce("Mark visual awaits the player body Spine2 torso bone.");
            return;
        }
        // Fast path: the visual is already on the right bone, so only indicators and visibility
        // are updated.
        if (instance && attachment == target && instance.transform.parent == target)
        {
            passiveShift?.Refresh(markVisual ? markVisual.PassiveIndicators : null);
            markVisual.SetVisible(awakened);
            return;
        }
        ClearVisual();
        GameObject prefab = assets.GetPrefab("TorrorexUS_SorcerersMarkVisual");
        if (!prefab)
        {
            WarnOnce("Mark visual prefab unavailable: TorrorexUS_SorcerersMarkVisual");
            return;
        }
        // Parented with an identity local transform so the prefab's own layout sets its place on
        // the torso.
        instance = Instantiate(prefab, target, false);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        instance.transform.localScale = Vector3.one;
        assets.ConfigureInstance(instance, player, reaction, MarkState);
        markVisual = instance.GetComponent<SorcerersMarkVisual>();
        passiveShift?.Refresh(markVisual.PassiveIndicators);
        markVisual?.SetVisible(awakened);
        markVisual?.SetRune(assets.Runes.Resolve(selectedVisual));
        instance.SetActive(true);
        attachment = target;
        // Clearing this lets a later repeat of an earlier warning be logged again.
        lastWarning = null;
    }

    /// <summary>
    /// The flag prevents a second subscription when both Initialize and OnEnable run.
    /// </summary>
    private void SubscribeSelection()
    {
        if (selectionSubscribed || assets == null) return;
        assets.Progression.SelectedAbilityChanged += OnSelectionChanged;
        assets.Progression.Changed += OnProgressionChanged;
        AbilityEffectEvents.Raised += OnEffect;
        selectionSubscribed = true;
    }

    private void UnsubscribeSelection()
    {
        if (!selectionSubscribed) return;
        assets.Progression.SelectedAbilityChanged -= OnSelectionChanged;
        assets.Progression.Changed -= OnProgressionChanged;
        AbilityEffectEvents.Raised -= OnEffect;
        selectionSubscribed = false;
    }

    private void OnProgressionChanged(Player changed)
    {
        if (changed == player && isActiveAndEnabled) Refresh();
    }

    private void OnSelectionChanged(Player changed)
    {
        if (changed != player || !isActiveAndEnabled) return;
        try { RefreshSelection(true); }
        catch (Exception exception) { WarnOnce("Mark rune switch failed: " + exception); }
    }

    /// <summary>
    /// The owner writes its selection to the ZDO only when it differs from the stored value. Other
    /// peers read the ZDO value, where an empty string means no selection.
    /// </summary>
    private void RefreshSelection(bool notify)
    {
        if (!player || assets == null) return;
        string id = assets.Progression.SelectedAbility(player);
        if (view && view.IsValid())
        {
            var zdo = view.GetZDO();
            if (PlayerAuthority.IsLocalOwner(player))
            {
                if (zdo.GetString("torrorex.utilitysorcery.zdo.sorcerers_mark.selected_visual", "") != (id ?? ""))
                    zdo.Set("torrorex.utilitysorcery.zdo.sorcerers_mark.selected_visual", id ?? "");
            }
            else id = zdo.GetString("torrorex.utilitysorcery.zdo.sorcerers_mark.selected_visual", "");
        }
        // The first call always applies the colour and rune. Later calls return early unless the
        // id changed.
        if (selectionInitialized && id == selectedVisual) return;
        selectionInitialized = true;
        bool previous = !string.IsNullOrEmpty(selectedVisual);
        selectedVisual = id;
        AbilityEffectDefinition effect = assets.Effects.Resolve(id);
        MarkState.Select(effect?.Primary ?? assets.DefaultColor, Time.time);
        if (markVisual) markVisual.SetRune(assets.Runes.Resolve(id));
        // Local changes emit Selected when notify is set. For a remote player, a burst appears
        // only when switching away from a non-empty selection. For example, the first sync from ""
        // to "a" emits nothing, but a later change from "a" to "b" does.
        if (!string.IsNullOrEmpty(id) && (notify || previous && player != Player.m_localPlayer))
            AbilityEffectEvents.Emit(AbilityEffectKind.Selected, player, id);
    }

    /// <summary>
    /// Failed marks an error. Grabbed starts a hold with a 0.3-second flash. Thrown flashes for 0.2
    /// seconds and then ends the hold, as Released and Interrupted also do, using the configured
    /// brightness.
    /// </summary>
    private void OnEffect(AbilityEffectEvent message)
    {
        if (message.Player != player) return;
        if (message.Kind == AbilityEffectKind.Failed) MarkState.Error(Time.time);
        if (message.Kind == AbilityEffectKind.Grabbed)
        {
            MarkState.Hold(true, Time.time, 2f);
            MarkState.Flash(assets.Effects.Resolve(message.AbilityId)?.Flash ?? Color.white, Time.time, .3f);
        }
        if (message.Kind == AbilityEffectKind.Thrown)
            MarkState.Flash(assets.Effects.Resolve(message.AbilityId)?.Flash ?? Color.white, Time.time,
                RefreshInterval);
        if (message.Kind == AbilityEffectKind.Released || message.Kind == AbilityEffectKind.Interrupted ||
            message.Kind == AbilityEffectKind.Thrown) MarkState.Hold(false, Time.time,
            assets.EffectSettings.HoldBrightness.Value);
    }

    private void OnEnable()
    {
        if (assets == null) return;
        SubscribeSelection();
        Refresh();
    }

    /// <summary>
    /// Suppresses only immediate repeats; a different message in between lets the first one be
    /// logged again.
    /// </summary>
    private void WarnOnce(string message)
    {
        if (message == lastWarning) return;
        lastWarning = message;
        logger?.LogWarning(message);
    }

    /// <summary>
    /// The instance is hidden and detached before Destroy, so it does not remain under the bone
    /// until the deferred destroy runs. The hold falls back to 2 when assets are null.
    /// </summary>
    private void ClearVisual()
    {
        reaction.Clear();
        if (markVisual) markVisual.ReleasePassiveIndicators();
        MarkState.Hold(false, Time.time, assets?.EffectSettings.HoldBrightness.Value ?? 2f);
        if (instance)
        {
            instance.SetActive(false);
            instance.transform.SetParent(null, false);
            Destroy(instance);
        }
        instance = null;
        markVisual = null;
        attachment = null;
    }

    private void OnDisable()
    {
        UnsubscribeSelection();
        ClearVisual();
    }

    /// <summary>
    /// Drops all references after clearing the visual.
    /// </summary>
    private void OnDestroy()
    {
        UnsubscribeSelection();
        ClearVisual();
        player = null;
        passiveShift = null;
        view = null;
        equipmentVisuals = null;
        bodyModel = null;
        awakening = null;
        assets = null;
        logger = null;
    }
}
