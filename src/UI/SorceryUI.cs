/*
 * Runs a full-screen trance interface in which the local player browses abilities, modifiers and
 * ability slots, learns and upgrades them, assigns them to slots, and triggers debug progression
 * operations. Initialize must run first: it stores the services and subscribes to change events.
 * Open then builds an overlay under Jotunn's CustomGUIFront, renders once and blocks game input.
 * Each Render takes a fresh persistence snapshot, reconciles the page and assignment state against
 * it, and rebuilds the info panel through ShowInfo. Button callbacks and astral clicks pass
 * through Invoke, which allows one action per frame and re-renders afterwards. Close tears
 * everything down and restores input.
 */
using BepInEx;
using BepInEx.Logging;
using Jotunn.GUI;
using Jotunn.Managers;
using ElbeTec.Abilities;
using ElbeTec.Concentration;
using ElbeTec.Core;
using ElbeTec.Dreams;
using ElbeTec.Effects;
using ElbeTec.Input;
using ElbeTec.Localization;
using ElbeTec.Progression;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ElbeTec.UI
{
    /// <summary>
    /// Most state here is per instance, but inputBlocked and lastCloseFrame are static, so
    /// GameplayBlocked reads them without needing an instance.
    /// </summary>
    [DisallowMultipleComponent] internal sealed class SorceryUI : MonoBehaviour
    {
        private SorceryPersistence persistence;
        private AbilityRegistry registry;
        private SorceryAwakeningService awakening;
        private TranceAccessService access;
        private ProgressionService progression;
        private ResourceProgressionService resources;
        private LevelProgressionService upgrades;
        /// <summary>
        /// Holds the value of CanManageProgression at the last Render; Update re-renders when the
        /// live value differs, so debug controls appear or disappear without reopening.
        /// </summary>
        private bool lastDebugPermission;
        private ManualLogSource logger;
        /// <summary>
        /// The player whose trance is open; Close resets it to null.
        /// </summary>
        private Player owner;
        /// <summary>
        /// fadingOverlay keeps the previous overlay alive while its close animation plays; it is
        /// destroyed at the next CreateOverlay or on an immediate close.
        /// </summary>
        private GameObject overlay, fadingOverlay;
        private TranceMistVfx mist;
        private GameObject panel;
        /// <summary>
        /// blocked is true exactly while the trance counts as open (IsOpen). opening is true only
        /// during Open, so CanOpen rejects re-entrant calls.
        /// </summary>
        private bool blocked, opening;
        private static bool inputBlocked;
        /// <summary>
        /// Frame number of the most recent close; GameplayBlocked stays true for the rest of that
        /// frame.
        /// </summary>
        private static int lastCloseFrame = -1;
        /// <summary>
        /// Selected page: ability, modifier and slot. A negative slot value stands for the locked
        /// slot whose number is its absolute value (see RenderSlot).
        /// </summary>
        private string abilityPage = null;
        private string modifierPage = null;
        /// <summary>
        /// assigningAbility holds an ability waiting for the player to pick a slot; assigningSlot
        /// holds an empty slot waiting for the player to pick an ability.
        /// </summary>
        private string assigningAbility = null;
        private int? slotPage = null;
        private int? assigningSlot = null;
        private TranceAssetRegistry assets;
        private TranceInfoPanelView info;
        private TranceAstral2DView astral;
        private TrancePlayerFocus playerFocus;
        /// <summary>
        /// False while nothing is selected in the astral view; ShowInfo then shows the idle mark
        /// page, and RefreshInformation does nothing.
        /// </summary>
        private bool astralHasSelection;
        /// <summary>
        /// Overlay size at the last Fit; Update calls Fit again whenever the live size differs.
        /// </summary>
        private Vector2 previousSize;
        /// <summary>
        /// Unscaled time at which RefreshInformation may next poll the resources; each poll pushes
        /// it 0.5 seconds ahead.
        /// </summary>
        private float inventoryRefreshAt;
        /// <summary>
        /// Ability, modifier, slot, owned count and stats as last shown by ShowInfo.
        /// RefreshInformation compares fresh values against these to decide whether to redraw. A
        /// displayedOwned of -1 means nothing is shown.
        /// </summary>
        private string displayedAbility;
        private string displayedModifier;
        private int? displayedSlot;
        private long displayedOwned = -1L;
        /// <summary>
        /// Invoke runs at most one action in the frame recorded here.
        /// </summary>
        private int lastActionFrame = -1;
        private AbilityStats displayedStats = AbilityStats.Empty;
        /// <summary>
        /// Localization token shown in the info header, or null for no message; actions set it to
        /// report their outcome.
        /// </summary>
        private string status;
        internal bool CanManageProgression => progression != null && progression.CanDebug(owner);
        private bool localizationChanged, configurationChanged;
        private AbilityStatsProvider statsProvider;
        internal bool IsOpen => blocked;
        /// <summary>
        /// True while any trance, dream encounter or marker-type UI holds input, and also during
        /// the frame in which the trance closed.
        /// </summary>
        internal static bool GameplayBlocked => (inputBlocked || DreamEncounterUI.Opened ||
            DreamMarkerTypesUI.BlocksInput || lastCloseFrame == Time.frameCount);
        internal event Action<Player> TranceStarted;
        internal event Action TranceEnded;
        /// <summary>
        /// Wires the services in and subscribes to persistence, debug, GUI and localization events.
        /// OnDestroy removes the same subscriptions.
        /// </summary>
        internal void Initialize(SorceryPersistence persistence, AbilityRegistry registry,
            SorceryAwakeningService awakening, TranceAccessService access, ProgressionService progression,
            ResourceProgressionService resources, ManualLogSource logger, SorceryEffectRegistry effects,
            AbilityStatsProvider statsProvider, LevelProgressionService upgrades)
        {
            this.statsProvider = statsProvider;
            this.persistence = persistence; this.registry = registry; this.awakening = awakening;
            this.access = access; this.progression = progression; this.resources = resources;
            this.upgrades = upgrades;
            persistence.Changed += OnProgressionChanged;
            progression.DebugCompleted += OnDebugCompleted;
            this.logger = logger;
            assets = new TranceAssetRegistry(logger, effects, false);
            var _ = GUIManager.Instance;
            GUIManager.OnCustomGUIAvailable += OnSceneGUIAvailable;
            LocalizationManager.OnLocalizationAdded += OnLocalizationAdded;
        }
        /// <summary>
        /// These handlers only set flags. Update or Render picks them up on the next frame instead
        /// of redrawing during the event.
        /// </summary>
        private void OnLocalizationAdded() { localizationChanged = true; }
        internal void RefreshConfiguration() { configurationChanged = true; }
        /// <summary>
        /// Only changes for the current owner trigger a redraw; the localization flag is reused as
        /// the generic "render again" signal.
        /// </summary>
        private void OnProgressionChanged(Player player)
        { if (player == owner) localizationChanged = true; }
        private void OnDebugCompleted(Player player, bool success)
        {
            if (player != owner) return;
            // A successful debug operation clears the pending status; a failed one replaces it
            // with an unavailable message.
            status = success ? null : "$braviro_ui_progression_operation_unavailable";
            localizationChanged = true;
        }
        /// <summary>
        /// Closes without any animation and destroys the overlays straight away.
        /// </summary>
        private void OnSceneGUIAvailable() { Close(true); }
        /// <summary>
        /// A missing access service counts as denial.
        /// </summary>
        private bool CanRemainOpen(Player player) { return access != null && access.CanOpenTrance(player); }
        /// <summary>
        /// CustomGUIFront must exist because CreateOverlay parents the overlay to it.
        /// </summary>
        internal bool CanOpen(Player player)
        {
            return isActiveAndEnabled && !IsOpen && !opening && CanRemainOpen(player) && SorceryInput.AllowsGameplayInput &&
                persistence != null && persistence.CanWrite(player) && GUIManager.CustomGUIFront;
        }
        internal bool Open(Player player)
        {
            // When the trance cannot open, a player who is the local owner and sitting, and whose
            // trance is not already opening, gets a rejected-ability failure effect with a
            // "locked" message.
            if (!CanOpen(player)) {
                if (!IsOpen && !opening && PlayerAuthority.IsLocalOwner(player) && player.IsSitting())
                    AbilityEffectEvents.Failure(player, persistence.SelectedAbility(player),
                        AbilityResult.Failed(AbilityFailure.Rejected, "$braviro_ui_trance_locked"));
                return false;
            }
            // The finally block clears opening even when Open returns early or throws.
            opening = true;
            try {
                owner = player;
                player.GetComponent<AbilityController>()?.ReleaseForTrance();
                // Only the ability page and selection are reset here; Close has already cleared
                // the other page and assignment fields.
                abilityPage = null; astralHasSelection = false; status = null;
                // Render can call Close (missing or outdated snapshot), which nulls overlay, so
                // the overlay check must come after Render.
                CreateOverlay(); Render(); if (!overlay) return false;
                // Input is blocked only after a successful render, so a failed open never leaves
                // input blocked.
                GUIManager.BlockInput(true);
                astral?.CaptureCursor();
                blocked = inputBlocked = true;
                TranceStarted?.Invoke(owner);
                return true;
            } catch (Exception exception) {
                logger.LogError("Cannot open Sorcery trance UI: " + exception);
                Close();
                return false;
            } finally { opening = false; }
        }
        private void CreateOverlay()
        {
            // Removes any overlay still fading out from a previous close before creating a new
            // one.
            DestroyFadingOverlay();
            overlay = new GameObject("UtilitySorceryTrance",
                typeof(RectTransform), typeof(Image));
            overlay.layer = 5;
            RectTransform rect = overlay.GetComponent<RectTransform>();
            rect.SetParent(GUIManager.CustomGUIFront.transform, false);
            // Stretches the overlay to fill its parent canvas.
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            Image background = overlay.GetComponent<Image>();
            // The background image does not intercept pointer events.
            background.raycastTarget = false;
            overlay.AddComponent<TranceAstralBackdrop>().Initialize(background);
            mist = TranceMistVfx.Create(overlay.transform, logger, true);
            playerFocus = TrancePlayerFocus.Create(overlay.transform, owner, logger);
            // Open catches this exception and closes the partly built overlay.
            if (!playerFocus)
                throw new InvalidOperationException("Trance entrance camera unavailable.");
        }
        /// <summary>
        /// Performs a full redraw: it clears the change flags, takes a fresh snapshot, drops
        /// assignment state the snapshot no longer supports, builds the panel if needed, and syncs
        /// both views.
        /// </summary>
        private void Render()
        {
            localizationChanged = configurationChanged = false;
            lastDebugPermission = CanManageProgression;
            PlayerSorceryData data = persistence.Snapshot(owner);
            // A missing snapshot or one with a different data version closes the trance instead of
            // rendering it.
            if (data == null || data.version != PlayerSorceryData.CurrentVersion) { Close(); return; }
            // An ability waiting for a slot is dropped once it is no longer learned or the player
            // owns no slots.
            if (assigningAbility != null &&
                (SorceryProgression.FindAbility(data, assigningAbility) == null || data.slots.Count == 0))
                assigningAbility = null;
            slotPage = TranceSlotPages.Resolve(data, slotPage);
            // A slot waiting for an ability is kept only while a slot with that id exists and is
            // still empty.
            if (assigningSlot.HasValue && !data.slots.Exists(slot =>
                slot.id == assigningSlot && slot.abilityId == null)) assigningSlot = null;
            // The panel and its two views are built once per overlay; Close nulls panel, so the
            // next Open builds them again.
            if (!panel) {
                panel = TranceWidgets.Rect("AstralTranceScreen", overlay.transform,
                    Vector2.zero, Vector2.zero).gameObject;
                CanvasGroup group = panel.AddComponent<CanvasGroup>();
                astral = new TranceAstral2DView(panel.transform, assets, playerFocus);
                info = new TranceInfoPanelView(panel.transform, assets,
                    action => Invoke(action), () => Close());
                info.AttachFog(mist);
                panel.AddComponent<TranceAnimation>().Initialize(group);
                Fit();
            }
            // The astral view is synced before ShowInfo; both read the same page state.
            astral.Sync(registry, data, abilityPage, modifierPage, slotPage);
            ShowInfo(abilityPage, modifierPage, slotPage);
        }
        /// <summary>
        /// Refits the panel to the overlay's current size and records that size so Update can
        /// detect the next change.
        /// </summary>
        private void Fit()
        {
            if (!panel || !overlay) return;
            previousSize = overlay.GetComponent<RectTransform>().rect.size;
            RectTransform rect = panel.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            panel.transform.localScale = Vector3.one;
            astral?.Fit(previousSize);
            info?.Fit(previousSize);
        }
        /// <summary>
        /// Sends the opposite of the modifier's current stored value. The outcome appears through
        /// the status message and the persistence change event.
        /// </summary>
        private void ToggleModifier(string abilityId, string modifierId)
        {
            PlayerSorceryData data = persistence.Snapshot(owner);
            if (data == null) return;
            bool value = !SorceryProgression.Parameter(data, abilityId, modifierId);
            status = progression.SetModifier(owner, abilityId, modifierId, value) ?
                null : "$braviro_ui_progression_unavailable";
        }
        /// <summary>
        /// Starts ability-first assignment. It cancels any slot-first assignment and expands the
        /// mark group in the astral view so the slots can be picked.
        /// </summary>
        private void BeginAbilityAssignment(string abilityId)
        {
            PlayerSorceryData data = persistence.Snapshot(owner);
            if (data == null || SorceryProgression.FindAbility(data, abilityId) == null) return;
            if (data.slots.Count == 0) { status = "$braviro_ui_trance_no_slots"; return; }
            assigningSlot = null; assigningAbility = abilityId; status = null;
            astral?.OpenMarkGroup();
        }
        /// <summary>
        /// Handles a click during slot-first assignment. It returns true when the click was
        /// consumed and false when normal selection should proceed. Clicking any slot cancels the
        /// assignment and returns false, so the click then selects that slot. Example:
        /// assigningSlot = 2 and a learned ability is clicked, so slot 2 gets that ability and the
        /// slot page opens with an "assigned" status.
        /// </summary>
        private bool AssignChosenAbility(string ability, string modifier, int? slot)
        {
            if (!assigningSlot.HasValue) return false;
            if (slot.HasValue)
            {
                assigningSlot = null;
                return false;
            }
            if (modifier != null) { status = "$braviro_ui_trance_choose_ability"; return true; }
            PlayerSorceryData data = persistence.Snapshot(owner);
            if (ability == null || data == null ||
                SorceryProgression.FindAbility(data, ability) == null) {
                status = "$braviro_ui_ability_unlearned"; return true;
            }
            int targetSlot = assigningSlot.Value;
            if (!progression.AssignSlot(owner, targetSlot, ability)) {
                status = "$braviro_ui_progression_unavailable"; return true;
            }
            assigningSlot = null; abilityPage = modifierPage = null;
            slotPage = targetSlot;
            status = "$braviro_ui_trance_assigned";
            return true;
        }
        /// <summary>
        /// The selection flag also counts an expanded astral group, so opening a group without
        /// picking a node still leaves the idle page.
        /// </summary>
        private void SelectAstralNode(string ability, string modifier, int? slot)
        {
            astralHasSelection = astral?.HasExpandedGroup == true ||
                ability != null || modifier != null || slot.HasValue;
            if (AssignChosenAbility(ability, modifier, slot))
            {
                // The astral view steps back only when the assignment finished or was cancelled,
                // not when the click merely produced a hint.
                if (!assigningSlot.HasValue) astral?.Back();
                return;
            }
            // Negative slot ids are locked slots, which cannot receive an ability during
            // ability-first assignment.
            if (assigningAbility != null && slot.HasValue && slot.Value < 0)
            {
                status = "$braviro_ui_trance_choose_slot"; return;
            }
            Select(ability, modifier, slot);
        }
        /// <summary>
        /// Called periodically from Update. It redraws the info panel only when the owned resource
        /// count, the computed stats or the configuration changed since ShowInfo last ran.
        /// </summary>
        private void RefreshInformation()
        {
            inventoryRefreshAt = Time.unscaledTime + 0.5f;
            if (!astralHasSelection && assigningAbility == null && !assigningSlot.HasValue) return;
            resources.Inspect(owner, displayedAbility, displayedModifier,
                out _, out long owned, out _);
            // Mirrors the stats rule in ShowInfo: no stats during any assignment or on a slot
            // page. Otherwise the comparison would report a change on every poll.
            AbilityStats refreshedStats = assigningAbility != null || assigningSlot.HasValue ||
                displayedSlot.HasValue ? AbilityStats.Empty : statsProvider?.Get(owner, displayedAbility,
                displayedModifier, null) ?? AbilityStats.Empty;
            if (configurationChanged || owned != displayedOwned || !refreshedStats.SameAs(displayedStats))
                ShowInfo(displayedAbility, displayedModifier, displayedSlot);
        }
        /// <summary>
        /// A positive slot id combined with a pending ability assigns that ability to the slot. A
        /// missing or negative slot cancels the pending ability. Either way the clicked node
        /// becomes the current page.
        /// </summary>
        private void Select(string ability, string modifier, int? slot)
        {
            status = null;
            if (slot > 0 && assigningAbility != null)
            {
                if (progression.AssignSlot(owner, slot.Value, assigningAbility)) {
                    status = "$braviro_ui_trance_assigned"; assigningAbility = null;
                } else status = "$braviro_ui_progression_unavailable";
            } else if (!slot.HasValue || slot.Value < 0) { assigningAbility = null; }
            abilityPage = ability; modifierPage = modifier; slotPage = slot;
        }
        /// <summary>
        /// Clears every page and assignment field, bringing the info panel back to the mark page.
        /// </summary>
        private void ReturnToMark()
        {
            abilityPage = modifierPage = assigningAbility = null;
            assigningSlot = slotPage = null;
            status = null;
        }
        /// <summary>
        /// Rebuilds the info panel for the given page. It also records what it showed so
        /// RefreshInformation can detect later changes.
        /// </summary>
        private void ShowInfo(string abilityId, string modifierId, int? slotId)
        {
            if (info == null || !owner) return;
            PlayerSorceryData data = persistence.Snapshot(owner);
            if (data == null) return;
            // With nothing selected and no assignment running, only the fragment count and an
            // empty idle page are shown, and the displayed state is reset.
            if (!astralHasSelection && assigningAbility == null && !assigningSlot.HasValue)
            {
                displayedAbility = displayedModifier = null; displayedSlot = null;
                displayedStats = AbilityStats.Empty;
                configurationChanged = false; displayedOwned = -1L;
                info.SetFragments(data.fragments);
                info.Begin("astral/idle", null); info.End(); return;
            }
            slotId = TranceSlotPages.Resolve(data, slotId);
            info.SetFragments(data.fragments);
            displayedAbility = abilityId; displayedModifier = modifierId; displayedSlot = slotId;
            displayedStats = assigningAbility != null || assigningSlot.HasValue || slotId.HasValue
                ? AbilityStats.Empty : statsProvider?.Get(owner, abilityId, modifierId, null) ??
                AbilityStats.Empty;
            configurationChanged = false;
            // The return value is ignored here; only the owned count is recorded for later
            // comparison.
            resources.Inspect(owner, abilityId, modifierId, out _, out displayedOwned, out _);
            // The mark page is the one with neither an ability nor a slot selected; RenderMark is
            // appended to it at the end.
            bool mark = abilityId == null && !slotId.HasValue;
            // The first argument joins all five page and assignment values into one key. The
            // status message is suppressed on the plain mark page.
            info.Begin(abilityId + "/" + modifierId + "/" + slotId + "/" + assigningSlot + "/" +
                assigningAbility, mark && assigningAbility == null && !assigningSlot.HasValue ? null : status);
            if (assigningSlot.HasValue)
            {
                info.Label(SorceryLocalization.Format("$braviro_ui_trance_slot_title",
                    assigningSlot.Value), 27);
                info.Label("$braviro_ui_trance_choose_ability");
                info.Action("$braviro_ui_trance_cancel", () => { assigningSlot = null; });
            }
            else if (assigningAbility != null)
            {
                info.Label("$braviro_ui_trance_choose_slot", 27);
                info.Label("$braviro_ui_trance_assign_hint", 20);
                info.Action("$braviro_ui_trance_cancel", () => { assigningAbility = null; });
            }
            else if (slotId.HasValue) RenderSlot(data, slotId.Value);
            else if (abilityId != null && registry.TryGet(abilityId, out IUtilityAbility ability))
            {
                AbilityDefinition definition = ability.Definition;
                AbilityParameterDefinition parameter = null;
                // Finds the modifier definition by id. A null or unknown modifierId leaves
                // parameter null, which turns this into the ability page.
                foreach (AbilityParameterDefinition candidate in definition.Parameters)
                    if (candidate.Id == modifierId) parameter = candidate;
                bool abilityLearned = SorceryProgression.FindAbility(data, abilityId) != null;
                bool learned = parameter == null ? abilityLearned :
                    SorceryProgression.ModifierLearned(data, abilityId, modifierId);
                // An ability counts as active when any slot holds it; a modifier counts as active
                // when its ability is learned and its stored value is on.
                bool active = parameter == null ? data.slots.Exists(s => s.abilityId == abilityId) :
                    abilityLearned && SorceryProgression.Parameter(data, abilityId, modifierId);
                info.Label(parameter?.NameToken ?? definition.NameToken, 30);
                if (parameter != null) info.Label(definition.NameToken, 18,
                    assets.Color(definition));
                info.Label(learned ? "$braviro_ui_ability_learned" :
                    "$braviro_ui_ability_unlearned", 20);
                if (learned) info.Label(active ? parameter == null ? "$braviro_ui_trance_in_slot" :
                    "$braviro_ui_trance_enabled" : "$braviro_ui_trance_inactive", 19,
                    active ? (Color?)assets.Color(definition) : null);
                if (parameter != null && !abilityLearned) info.Label("$braviro_ui_trance_requires_ability",
                    19, new Color(0.77f, 0.53f, 0.40f));
                info.Separator();
                info.Label(parameter?.DescriptionToken ?? definition.DescriptionToken);
                info.Statistics(displayedStats);
                RenderLevels(data, abilityId, modifierId, learned);
                info.Separator();
                // For unlearned entries, Inspect reports whether an unlock path exists, its item
                // cost, how many of that item the player owns, and whether the other requirements
                // are met.
                if (!learned)
                {
                    bool unlockable = resources.Inspect(owner, abilityId, modifierId,
                        out int amount, out long owned, out bool requirements);
                    displayedOwned = owned;
                    info.Label("$braviro_ui_trance_unlock_cost", 19);
                    if (unlockable)
                    {
                        info.Label(SorceryLocalization.Format("$braviro_ui_trance_resource_count",
                            Localize(resources.ItemName(abilityId, modifierId)), owned, amount), 21,
                            owned >= amount ? new Color(.56f, .73f, .60f) : new Color(.84f, .54f, .40f));
                        // Example: amount 5, owned 3, requirements met gives canLearn = false and
                        // the count shown in the warning colour.
                        bool canLearn = requirements && owned >= amount;
                        info.Label(canLearn ? "$braviro_ui_trance_requirements_met" :
                            "$braviro_ui_trance_requirements_missing", 18);
                        // Players who can manage progression get no learn button; they use the
                        // debug grant action below instead.
                        if (!CanManageProgression) info.Action("$braviro_ui_trance_learn",
                            () => Purchase(abilityId, modifierId), canLearn);
                    }
                    else info.Label("$braviro_ui_trance_no_unlock", 19);
                }
                else if (parameter != null && abilityLearned)
                    info.Action(active ? "$braviro_ui_trance_disable" : "$braviro_ui_trance_enable",
                        () => ToggleModifier(abilityId, modifierId));
                else if (parameter == null && abilityLearned)
                    info.Action("$braviro_ui_trance_assign", () => BeginAbilityAssignment(abilityId),
                        data.slots.Count > 0);
                // The ability page also lists each of the ability's modifiers with its learned or
                // enabled state.
                if (parameter == null && definition.Parameters.Count > 0)
                {
                    info.Separator();
                    info.Label("$braviro_ui_trance_modifiers", 18);
                    foreach (AbilityParameterDefinition candidate in definition.Parameters)
                    {
                        string state = !SorceryProgression.ModifierLearned(data, abilityId, candidate.Id)
                            ? "$braviro_ui_ability_unlearned" : SorceryProgression.Parameter(data,
                            abilityId, candidate.Id) ? "$braviro_ui_trance_enabled" :
                            "$braviro_ui_trance_inactive";
                        info.Label(SorceryLocalization.Format("$braviro_ui_parameter_state",
                            Localize(candidate.NameToken), Localize(state)), 18);
                    }
                }
                // The debug action grants or revokes whatever this page shows. Granting a modifier
                // is disabled while its ability is unlearned.
                if (CanManageProgression)
                {
                    info.Separator();
                    info.Label("$braviro_ui_progression_debug", 17);
                    info.DetailAction(learned ? parameter == null ?
                        "$braviro_ui_progression_revoke_ability" : "$braviro_ui_progression_revoke_modifier" :
                        parameter == null ? "$braviro_ui_progression_grant_ability" :
                        "$braviro_ui_progression_grant_modifier",
                        () => DebugOperation(parameter == null
                            ? learned ? DebugProgressionOperation.RevokeAbility : DebugProgressionOperation.GrantAbility
                            : learned ? DebugProgressionOperation.RevokeModifier : DebugProgressionOperation.GrantModifier,
                            abilityId, modifierId ?? ""),
                        parameter == null || abilityLearned || learned);
                }
            }
            // The mark summary is appended only on the plain mark page, outside any assignment.
            if (assigningAbility == null && !assigningSlot.HasValue && mark) RenderMark(data);
            info.End();
        }
        /// <summary>
        /// Renders a slot page. Negative ids go to the locked-slot page numbered by the absolute
        /// value; ids that match no slot render nothing.
        /// </summary>
        private void RenderSlot(PlayerSorceryData data, int slotId)
        {
            if (slotId < 0) { RenderLockedSlot(data, -slotId); return; }
            AbilitySlotState slot = data.slots.Find(item => item.id == slotId);
            if (slot == null) return;
            bool resolved = registry.TryGet(slot.abilityId, out IUtilityAbility ability);
            // A slot whose ability cannot be found in the registry, including an empty one, shows
            // as empty.
            if (!resolved) info.Label("$braviro_ui_common_empty", 29);
            else
            {
                info.Label(ability.Definition.NameToken, 29, assets.Color(ability.Definition));
                foreach (AbilityParameterDefinition parameter in ability.Definition.Parameters)
                    if (SorceryProgression.Parameter(data, slot.abilityId, parameter.Id))
                        info.Label(parameter.NameToken, 21);
            }
            // Occupied slots offer clearing, which assigns null to the slot. Empty slots offer
            // slot-first assignment.
            if (slot.abilityId != null)
                info.Action("$braviro_ui_trance_clear_slot", () =>
                {
                    bool cleared = progression.AssignSlot(owner, slot.id, null);
                    abilityPage = modifierPage = null; slotPage = slot.id;
                    status = cleared ? "$braviro_ui_trance_removed" :
                        "$braviro_ui_progression_unavailable";
                });
            else
                info.Action("$braviro_ui_trance_assign", () =>
                {
                    // Starts slot-first assignment for this slot and steps the astral view back so
                    // an ability can be picked.
                    assigningAbility = null; assigningSlot = slot.id;
                    abilityPage = modifierPage = null; slotPage = slot.id;
                    status = null; astral?.Back();
                });
        }
        /// <summary>
        /// number is the 1-based slot number. The slot can be bought only when exactly number - 1
        /// slots are owned. Example: number 3 costs SlotCost(2) and is enabled only with 2 owned
        /// slots, and the new slot appears at index 2.
        /// </summary>
        private void RenderLockedSlot(PlayerSorceryData data, int number)
        {
            int cost = DreamProgressionEconomy.SlotCost(number - 1);
            info.Label(SorceryLocalization.Format(
                "$braviro_ui_trance_slot_title", number), 27);
            info.Label("$braviro_ui_progression_locked");
            info.Label(SorceryLocalization.Format(
                "$braviro_ui_progression_buy_slot", number, cost));
            int expectedCount = number - 1;
            if (data.slots.Count != expectedCount)
                info.Label("$braviro_ui_trance_previous_slot", 19);
            info.Action("$braviro_ui_trance_buy_slot", () =>
            {
                // BuySlot receives the expected current slot count; on success the freshly read
                // snapshot holds the new slot at that index, and its page opens.
                if (!upgrades.BuySlot(owner, expectedCount))
                {
                    status = "$braviro_ui_progression_unavailable"; return;
                }
                slotPage = persistence.Snapshot(owner).slots[expectedCount].id;
                abilityPage = modifierPage = null; status = null;
            }, cost > 0 && data.FirstAwakeningCompleted && data.slots.Count == expectedCount &&
                data.fragments >= cost &&
                data.slotFragmentsSpent <= long.MaxValue - cost);
        }
        /// <summary>
        /// Shows the mark level and awakening state. When awakened it also shows concentration
        /// figures and upgrades. The visibility toggle and debug slot actions come last.
        /// </summary>
        private void RenderMark(PlayerSorceryData data)
        {
            long markLevel = SorceryProgression.MarkLevel(data);
            info.Label(SorceryLocalization.Format(
                "$braviro_ui_mark_heading", markLevel), 26);
            bool awakened = awakening.IsAwakened(owner);
            info.Label(awakened ? "$braviro_ui_mark_awakened" : "$braviro_ui_mark_dormant", 20);
            if (awakened)
            {
                float concentration = SorceryProgression.MaxConcentration(data);
                float regeneration = SorceryProgression.BaseConcentrationRegen(data);
                info.Label(SorceryLocalization.Format(
                    "$braviro_ui_concentration_maximum", concentration), 20);
                info.Label(SorceryLocalization.Format(
                    "$braviro_ui_concentration_regen", regeneration), 20);
                // Rested and resting rates are shown as fixed multiples of the base regeneration.
                // Example: regen 0.5 shows 1 when rested and 1.5 when resting.
                info.Label(SorceryLocalization.Format(
                    "$braviro_ui_concentration_rested", 2f * regeneration), 19);
                info.Label(SorceryLocalization.Format(
                    "$braviro_ui_concentration_resting", 3f * regeneration), 19);
                ConcentrationPool pool = ConcentrationService.Current?.Get(owner);
                if (pool != null)
                    info.Label(SorceryLocalization.Format(
                        "$braviro_ui_concentration_available",
                        pool.AvailableMaximum, pool.Reserved), 19);
                // The preview's next values are fixed steps computed here (capacity +1,
                // regeneration +0.05); the purchase itself uses the quote.
                RenderMarkUpgrade(data, UpgradeKind.Capacity, concentration,
                    concentration + 1f,
                    "$braviro_ui_progression_capacity");
                RenderMarkUpgrade(data, UpgradeKind.Regeneration, regeneration,
                    regeneration + 0.05f,
                    "$braviro_ui_progression_regen");
            }
            // A stored MarkVisible of null counts as visible; the toggle is enabled only once
            // awakened.
            info.VisibilityToggle("$braviro_ui_mark_visible", data.MarkVisible ?? true,
                visible => awakening.SetMarkVisible(owner, visible), awakened);
            RenderDebugSlots(data);
        }
        private void RenderMarkUpgrade(PlayerSorceryData data, UpgradeKind kind,
            float current, float next, string token)
        {
            // The quote is taken at render time; its Level is passed to Purchase, so the purchase
            // refers to the level that was shown.
            UpgradeQuote quote = upgrades.Quote(data, kind, null, null);
            info.Label(SorceryLocalization.Format(
                "$braviro_ui_progression_preview", current, next), 19);
            info.Action(SorceryLocalization.Format(token, quote.Cost), () =>
                upgrades.Purchase(owner, kind, null, null, quote.Level), quote.CanPurchase);
            if (quote.AtLimit) info.Label("$braviro_ui_progression_limit", 17);
        }
        /// <summary>
        /// Shows the stored level of the ability or modifier and its selected power. Unlearned
        /// entries show power 0 and stop there. Power can be stepped between 0 and the level.
        /// Example: level 3, power 2 enables both buttons; power 3 disables "up".
        /// </summary>
        private void RenderLevels(PlayerSorceryData data, string ability, string modifier, bool learned)
        {
            LearnedAbilityState learnedAbility = SorceryProgression.FindAbility(data, ability);
            LearnedModifierState learnedModifier = modifier == null ? null :
                data.learnedModifiers.Find(item => item.abilityId == ability && item.id == modifier);
            int level = modifier == null ? learnedAbility?.level ?? 0 : learnedModifier?.level ?? 0;
            int power = learned ? AbilityBalanceRuntime.Power(owner, ability, modifier) : 0;
            info.Label(SorceryLocalization.Format("$braviro_ui_progression_levels",
                level, power), 20);
            if (!learned) return;
            UpgradeQuote quote = upgrades.Quote(data, modifier == null
                ? UpgradeKind.Ability : UpgradeKind.Modifier, ability, modifier);
            info.Action(SorceryLocalization.Format("$braviro_ui_progression_buy", quote.Cost),
                () => upgrades.Purchase(owner, modifier == null ?
                    UpgradeKind.Ability : UpgradeKind.Modifier, ability, modifier, quote.Level),
                quote.CanPurchase);
            info.Action("$braviro_ui_progression_power_up",
                () => upgrades.SelectPower(owner, ability, modifier, power + 1), power < level);
            info.Action("$braviro_ui_progression_power_down",
                () => upgrades.SelectPower(owner, ability, modifier, power - 1), power > 0);
            if (!quote.AtLimit)
            {
                info.Label(SorceryLocalization.Format("$braviro_ui_progression_next",
                    level + 1), 19);
                // Previews the stats one level above the current one unless the quote is already
                // at its limit.
                info.Statistics(statsProvider.Get(owner, ability, modifier, level + 1));
            }
            else info.Label("$braviro_ui_progression_limit", 18);
        }
        /// <summary>
        /// Debug slot controls appear only for players who can manage progression; adding stops at
        /// MaximumSlots and removing needs at least one slot.
        /// </summary>
        private void RenderDebugSlots(PlayerSorceryData data)
        {
            if (!CanManageProgression) return;
            info.Separator();
            info.Label("$braviro_ui_progression_debug", 17);
            info.DetailAction("$braviro_ui_progression_add_slot", () =>
                DebugOperation(DebugProgressionOperation.AddSlot), data.slots.Count < SorceryProgression.MaximumSlots);
            info.DetailAction("$braviro_ui_progression_remove_slot", () =>
                DebugOperation(DebugProgressionOperation.RemoveSlot), data.slots.Count > 0);
        }
        /// <summary>
        /// Checks run in this order and each failure has its own status message: no unlock path,
        /// unmet requirements, then too few resources.
        /// </summary>
        private void Purchase(string abilityId, string modifierId)
        {
            if (!resources.Inspect(owner, abilityId, modifierId,
                out int amount, out long owned, out bool requirements)) {
                status = "$braviro_ui_trance_no_unlock"; return;
            }
            if (!requirements) { status = "$braviro_ui_trance_requirements_missing"; return; }
            if (owned < amount) { status = "$braviro_message_progression_resources_missing"; return; }
            bool changed = resources.Purchase(owner, abilityId, modifierId);
            status = changed ? "$braviro_ui_trance_learn_success" : "$braviro_ui_progression_unavailable";
        }
        private void DebugOperation(DebugProgressionOperation operation,
            string abilityId = "", string modifierId = "")
        {
            // The pending status stays until OnDebugCompleted reports the result, unless the
            // request itself is refused.
            status = "$braviro_ui_trance_pending";
            bool requested = progression.RequestDebug(owner, operation, abilityId, modifierId);
            if (!requested) status = "$braviro_ui_progression_operation_unavailable";
        }
        internal static string Localize(string token)
        {
            return SorceryLocalization.Translate(token);
        }
        /// <summary>
        /// Drops the action when closed or when an action already ran this frame. It closes instead
        /// when access was lost. Exceptions are logged and close the trance.
        /// </summary>
        private void Invoke(Action action)
        {
            if (!IsOpen || lastActionFrame == Time.frameCount) return;
            if (!CanRemainOpen(owner)) { Close(); return; }
            lastActionFrame = Time.frameCount;
            // The action may itself close the trance, so Render runs only if it is still open.
            try { action(); if (IsOpen) Render(); }
            catch (Exception exception) { logger.LogError("Sorcery UI action failed: " + exception); Close(); }
        }
        /// <summary>
        /// Per-frame driver. It closes on lost access or Escape, refits on resize, and re-renders
        /// on flagged changes. It also handles right-click back, left-click selection and the
        /// periodic resource refresh.
        /// </summary>
        private void Update()
        {
            if (!IsOpen) return;
            if (!overlay || !CanRemainOpen(owner) || UnityInput.Current.GetKeyDown(KeyCode.Escape))
            { Close(); return; }
            if (overlay.GetComponent<RectTransform>().rect.size != previousSize) Fit();
            // Returns after a re-render so that frame handles no clicks against the rebuilt views.
            if (localizationChanged || lastDebugPermission != CanManageProgression) { Render(); return; }
            if (astral != null)
            {
                astral.Tick();
                if (playerFocus)
                    info?.SetDockedReveal(Mathf.SmoothStep(0f, 1f,
                        Mathf.Clamp01((playerFocus.Elapsed - 0.90f) / 0.26f)));
                if (Application.isFocused && UnityEngine.Input.GetMouseButtonDown(1))
                {
                    // Right-click steps back one level in the astral view; only when it did step
                    // back does the info panel return to the mark page.
                    if (astral.Back())
                    {
                        astralHasSelection = false;
                        Invoke(ReturnToMark);
                    }
                }
                else if (Application.isFocused && UnityEngine.Input.GetMouseButtonDown(0)
                    && !info.ContainsPointer(UnityEngine.Input.mousePosition)
                    && astral.TryClick(out string ability, out string modifier, out int? slot))
                    Invoke(() => SelectAstralNode(ability, modifier, slot));
                // The refresh waits while the left button is held.
                if (Time.unscaledTime >= inventoryRefreshAt
                    && !UnityInput.Current.GetMouseButton(0))
                    RefreshInformation();
            }
        }
        internal void Close() { Close(false); }
        /// <summary>
        /// An animated close keeps the overlay fading as fadingOverlay, with a dive or a mist or
        /// canvas fade. An immediate close destroys it at once. State and input blocking are reset
        /// in both cases.
        /// </summary>
        private void Close(bool immediate)
        {
            astral?.ReleaseCursor();
            astral?.Dispose();
            bool wasOpen = blocked;
            // A dive is only attempted for an animated close of an open trance with a live
            // overlay.
            bool diving = !immediate && wasOpen && overlay && TranceExitDive.Begin(overlay, owner, playerFocus, logger);
            playerFocus?.StopDive();
            if (immediate) DestroyFadingOverlay();
            if (overlay)
            {
                if (!immediate && wasOpen)
                {
                    if (panel)
                    {
                        // Raycasts are switched off so the fading overlay no longer takes clicks.
                        panel.GetComponent<CanvasGroup>().blocksRaycasts = false;
                        panel.GetComponent<TranceAnimation>().Close();
                    }
                    overlay.GetComponent<Image>().raycastTarget = false;
                    if (!diving)
                    {
                        if (mist) mist.FadeOut(overlay);
                        else
                        {
                            TranceAnimation animation = overlay.AddComponent<TranceAnimation>();
                            animation.Initialize(overlay.AddComponent<CanvasGroup>());
                            animation.Close();
                        }
                    }
                    // The fading overlay is kept until the next CreateOverlay or an immediate
                    // close destroys it.
                    fadingOverlay = overlay;
                }
                else { overlay.SetActive(false); Destroy(overlay); }
            }
            overlay = null; mist = null; panel = null; info = null; astral = null;
            playerFocus = null;
            astralHasSelection = false;
            modifierPage = assigningAbility = null;
            assigningSlot = slotPage = null; owner = null; abilityPage = null;
            // Returns early when the trance was not open, so input release, the close frame and
            // TranceEnded happen once per open.
            if (!blocked) return;
            blocked = false; inputBlocked = false; lastCloseFrame = Time.frameCount;
            GUIManager.BlockInput(false);
            if (wasOpen) TranceEnded?.Invoke();
        }
        private void DestroyFadingOverlay()
        {
            if (fadingOverlay) { fadingOverlay.SetActive(false); Destroy(fadingOverlay); }
            fadingOverlay = null;
        }
        /// <summary>
        /// Disabling the component closes immediately so no overlay or input block outlives it.
        /// </summary>
        private void OnDisable() { Close(true); }
        /// <summary>
        /// Removes the subscriptions made in Initialize, closes immediately, then disposes the
        /// asset registry.
        /// </summary>
        private void OnDestroy()
        {
            if (persistence != null) persistence.Changed -= OnProgressionChanged;
            if (progression != null) progression.DebugCompleted -= OnDebugCompleted;
            GUIManager.OnCustomGUIAvailable -= OnSceneGUIAvailable;
            LocalizationManager.OnLocalizationAdded -= OnLocalizationAdded;
            Close(true);
            assets?.Dispose();
        }
    }
}
