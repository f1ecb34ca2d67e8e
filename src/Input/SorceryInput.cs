/*
 * Per-frame driver that turns the configured sorcery keys into ability actions for the local
 * player. Initialize registers the UseAbility and SwitchAbility buttons with Jotunn. Update
 * attaches an AbilityController to the locally owned player and handles switching. It opens the
 * trance UI when the player is sitting, and routes the use key through an AbilityHoldGesture that
 * chooses between a cast, suspend, release or quick throw. The static current instance lets the
 * Harmony patches ask whether gameplay input, scroll and interaction are captured.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using ElbeTec.Abilities;
using ElbeTec.Core;
using ElbeTec.Skills;
using UnityEngine;

namespace ElbeTec.Input;

[DisallowMultipleComponent]
internal sealed class SorceryInput : MonoBehaviour
{
    /// <summary>
    /// Bound once by reflection to InputManager.TakeInput for a ButtonConfig, so per-frame calls
    /// need no reflection.
    /// </summary>
    private static readonly Func<InputManager, ButtonConfig, bool> TakeInput =
        (Func<InputManager, ButtonConfig, bool>)Delegate.CreateDelegate(
            typeof(Func<InputManager, ButtonConfig, bool>),
            AccessTools.Method(typeof(InputManager), "TakeInput", new[] { typeof(ButtonConfig) }));

    private readonly AbilityHoldGesture gesture = new();
    private AbilityRegistry registry;
    private SkillService skills;
    private Progression.SorceryAwakeningService awakening;
    private ManualLogSource logger;
    private ButtonConfig useButton, switchButton;
    private AbilityController controller;
    private Player attachedPlayer;
    private bool debug;
    private ElbeTec.Core.ModConfig config;
    private ElbeTec.Progression.SorceryPersistence progression;
    private ElbeTec.UI.SorceryUI trance;
    /// <summary>
    /// Set by Initialize and cleared by OnDestroy. While it is null, the static capture properties
    /// report false.
    /// </summary>
    private static SorceryInput current;
    /// <summary>
    /// Snapshot taken when a gesture starts. A pending gesture is cancelled if the ability,
    /// shortcut, session or chosen path differs from this snapshot before it resolves.
    /// </summary>
    private string gestureAbility;
    private BepInEx.Configuration.KeyboardShortcut gestureShortcut;
    private IAbilitySession gestureSession;
    private bool gestureUsesSuspension;

    /// <summary>
    /// Short-circuits in order, so TakeInput is reached only when every earlier check passes.
    /// </summary>
    internal static bool AllowsGameplayInput => current && current.attachedPlayer
        && current.controller && PlayerAuthority.IsLocalOwner(current.attachedPlayer) && PlayerAuthority.IsWorldReady
        && ZInput.instance != null && Hud.instance && GameCamera.instance
        && !ElbeTec.UI.SorceryUI.GameplayBlocked
        && !current.attachedPlayer.InPlaceMode() && !Hud.IsPieceSelectionVisible() && !Hud.InRadial()
        && TakeInput(InputManager.Instance, current.useButton);
    internal static bool CapturesScroll => AllowsGameplayInput && current.controller.CapturesScroll;
    internal static bool CapturesInteraction => AllowsGameplayInput && current.controller.CapturesInteraction;
    internal static void UseInteraction()
    { if (CapturesInteraction) current.controller.Interact(); }

    public void Initialize(ElbeTec.Core.ModConfig config,
        AbilityRegistry abilities, SkillService skillService,
        Progression.SorceryAwakeningService awakeningService,
        ElbeTec.Progression.SorceryPersistence persistence,
        ElbeTec.UI.SorceryUI tranceUI, ManualLogSource log)
    {
        // A second call is ignored once the registry is set, so the buttons are added only once
        // per component.
        if (registry != null) return;
        current = this;
        this.config = config; progression = persistence; trance = tranceUI;
        registry = abilities; skills = skillService; awakening = awakeningService; logger = log;
        debug = config.DebugAbilityCount.Value > 0;
        useButton = new ButtonConfig { Name = "UseAbility", ShortcutConfig = config.UseAbility, ActiveInGUI = false, ActiveInCustomGUI = false };
        switchButton = new ButtonConfig { Name = "SwitchAbility", ShortcutConfig = config.SwitchAbility, ActiveInGUI = false, ActiveInCustomGUI = false };
        InputManager.Instance.AddButton("torrorex.utilitysorcery", useButton);
        InputManager.Instance.AddButton("torrorex.utilitysorcery", switchButton);
    }

    private void Update()
    {
        if (registry == null) return;
        Player player = Player.m_localPlayer;
        // Only a player this client owns is driven. Any other player is treated as none, which
        // detaches the controller.
        if (!PlayerAuthority.IsLocalOwner(player)) player = null;
        // Reattaches when the local player changes or its controller was destroyed. An existing
        // controller component is reused rather than duplicated.
        if (attachedPlayer != player || (!controller && player))
        {
            DetachController();
            if (player)
            {
                attachedPlayer = player;
                controller = player.GetComponent<AbilityController>();
                if (!controller) controller = player.gameObject.AddComponent<AbilityController>();
                controller.Initialize(player, registry, skills, awakening, progression, logger);
                controller.enabled = true;
            }
        }
        // While gameplay is blocked or the world is not ready, any gesture is cancelled and quick
        // throw is aborted every frame.
        if (ElbeTec.UI.SorceryUI.GameplayBlocked
            || !player || !controller || !PlayerAuthority.IsWorldReady ||
            ZInput.instance == null || !Hud.instance || !GameCamera.instance)
        { gesture.Cancel(); controller?.CancelQuickThrow(); return; }

        bool use = IsGameplayButtonDown(useButton, config.UseAbility.Value);
        // Pressing use while sitting opens the trance UI instead of casting.
        if (use && player.IsSitting())
        {
            gesture.Cancel();
            if (trance) trance.Open(player);
            return;
        }
        if (IsGameplayButtonDown(switchButton, config.SwitchAbility.Value))
        {
            gesture.Cancel();
            controller.CancelQuickThrow();
            AbilityResult result = controller.SelectNextAbility();
            if (debug) logger.LogInfo($"[DEBUG] Switch: {result.Failure}; selected={controller.SelectedAbilityId}");
        }
        // These checks gate only the use press and the gesture; switching has already been handled
        // above.
        bool interactive = AllowsGameplayInput && Application.isFocused && !player.IsDead() && !player.IsTeleporting()
            && !player.InCutscene() && !player.IsAttached();
        if (!interactive) { gesture.Cancel(); controller.CancelQuickThrow(); use = false; }
        var quickThrow = Abilities.Telekinesis.QuickThrowService.Current;
        var suspension = Abilities.Telekinesis.SuspensionService.Current;
        bool suspensionAvailable = suspension && suspension.Available(player);
        // A pending press is dropped if the ability changes mid-press, the use shortcut changes,
        // or the session changes. It is also dropped if its chosen suspension or quick-throw path
        // stops being available.
        if (gesture.Pending && (gestureAbility != controller.SelectedAbilityId
            || (gestureUsesSuspension ? !suspensionAvailable : quickThrow?.Available(player) != true)
            || !gestureShortcut.Equals(config.UseAbility.Value)
            || (gestureSession != null && gestureSession != controller.ActiveSession)))
            gesture.Cancel();
        // With suspension or quick throw available, a use press becomes a gesture rather than an
        // immediate cast. Clearing use makes the cast wait for Tap.
        if (use && interactive && (suspensionAvailable || quickThrow?.Available(player) == true))
        {
            gestureAbility = controller.SelectedAbilityId;
            gestureShortcut = config.UseAbility.Value;
            gestureSession = controller.ActiveSession;
            // Suspension is chosen when it is available and either a telekinesis session is
            // active, something is already aimed, or quick throw is unavailable. This choice also
            // picks which config supplies the hold threshold.
            gestureUsesSuspension = suspensionAvailable && (controller.ActiveSession is Abilities.Telekinesis.TelekinesisSession
                || suspension.HasAimed(player) || quickThrow?.Available(player) != true);
            // Hold is allowed only with suspension during a telekinesis session, or when no
            // session exists. Otherwise only Tap can result.
            gesture.Press(Time.realtimeSinceStartup,
                gestureUsesSuspension ? suspension.Config.ActivationHoldSeconds.Value : quickThrow.Config.HoldThreshold.Value,
                suspensionAvailable && controller.ActiveSession is Abilities.Telekinesis.TelekinesisSession || !controller.HasSession);
            use = false;
        }
        // Held state comes from raw Unity key polling of the main key and modifiers, not from the
        // Jotunn button.
        AbilityGestureAction action = gesture.Active
            ? gesture.Tick(KeyHeld(config.UseAbility.Value.MainKey),
                GameplayShortcut.ModifiersHeld(config.UseAbility.Value, KeyHeld), Time.realtimeSinceStartup)
            : AbilityGestureAction.None;
        // Once the gesture has ended, the session snapshot is dropped so the next gesture is not
        // compared against a stale session.
        if (!gesture.Active) gestureSession = null;
        if (action == AbilityGestureAction.Hold)
        {
            // SuspensionRules picks the hold outcome; any result other than the three handled
            // below does nothing.
            var hold = Abilities.Telekinesis.SuspensionRules.HoldAction(
                suspensionAvailable, controller.ActiveSession is Abilities.Telekinesis.TelekinesisSession,
                controller.HasSession,
                suspensionAvailable && !controller.HasSession && suspension.HasAimed(player),
                quickThrow?.Available(player) == true);
            if (hold == Abilities.Telekinesis.SuspensionHoldAction.Suspend) controller.SuspendHeld();
            else if (hold == Abilities.Telekinesis.SuspensionHoldAction.Release) suspension.ReleaseAimed(player);
            else if (hold == Abilities.Telekinesis.SuspensionHoldAction.QuickThrow) controller.UseQuickThrow();
        }
        // A direct press, made when no gesture path was available, or a Tap both cast the selected
        // ability.
        if (use || action == AbilityGestureAction.Tap)
        {
            AbilityResult result = controller.UseSelectedAbility();
            if (!result.Success && config.EnableDebugLogging.Value) logger.LogDebug($"Ability rejected: {result.Failure}");
            if (result.Success && config.EnableDebugLogging.Value)
                logger.LogDebug($"[DEBUG] Cast player={player.GetZDOID()}; owner={player.GetComponent<ZNetView>().GetZDO().GetOwner()}; ability={controller.SelectedAbilityId}; successes={controller.SuccessfulCastCount}; xpGrants={controller.XpGrantCount}; spent={controller.LastConcentrationSpent}; controllers={player.GetComponents<AbilityController>().Length}");
            if (debug) logger.LogInfo($"[DEBUG] Use: {result.Failure}; selected={controller.SelectedAbilityId}");
        }
        // Only the sign of the wheel is forwarded, so each frame scrolls by at most one step in
        // either direction. The camera patch hides the same wheel from zoom.
        if (CapturesScroll && ZInput.GetMouseScrollWheel() is var wheel && wheel != 0)
            controller.Scroll(Mathf.Sign(wheel));
    }

    private static bool IsGameplayButtonDown(ButtonConfig button, BepInEx.Configuration.KeyboardShortcut shortcut)
        => GameplayShortcut.IsDown(shortcut, KeyDown, KeyHeld) && TakeInput(InputManager.Instance, button);

    /// <summary>
    /// Disables but does not destroy the controller, so a later attach finds it again through
    /// GetComponent.
    /// </summary>
    private void DetachController()
    {
        gesture.Reset();
        gestureSession = null;
        if (controller) controller.enabled = false;
        controller = null; attachedPlayer = null;
    }

    private void OnDisable() => DetachController();

    private void OnApplicationFocus(bool focused)
    {
        // Losing focus cancels the gesture, so a key released while unfocused cannot later
        // register as a hold.
        if (!focused) { gesture.Cancel(); controller?.CancelQuickThrow(); }
    }

    /// <summary>
    /// Cleared only if this is still the current instance.
    /// </summary>
    private void OnDestroy() { if (current == this) current = null; }
    private static readonly Func<KeyCode, bool> KeyDown = key => UnityInput.Current.GetKeyDown(key);
    private static readonly Func<KeyCode, bool> KeyHeld = key => UnityInput.Current.GetKey(key);
}
