/*
 * Boots the mod as a BepInEx plugin. Awake binds all config sections and builds the ability,
 * progression, concentration, dream and creature services in dependency order, adding Unity
 * components to the plugin's own GameObject. Icons, effects, UI, audio and input are built only
 * when a graphics device exists and the process is not a dedicated server, so the other services
 * treat them as optional. Most services share one SorceryPersistence instance, one effect registry
 * and one ability registry made here. Update drives config hot reload, and Shutdown tears
 * everything down both on destroy and when Awake fails part way through.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Linq;
using ElbeTec.Abilities;
using ElbeTec.Abilities.Shift;
using ElbeTec.Abilities.Telekinesis;
using ElbeTec.Audio;
using ElbeTec.Concentration;
using ElbeTec.Core;
using ElbeTec.Creatures;
using ElbeTec.Debugging;
using ElbeTec.Effects;
using ElbeTec.Equipment;
using ElbeTec.Dreams;
using ElbeTec.Input;
using ElbeTec.Items;
using ElbeTec.Localization;
using ElbeTec.Progression;
using ElbeTec.Skills;
using ElbeTec.UI;
using UnityEngine;

namespace ElbeTec
{
    /// <summary>
    /// The compatibility attribute makes Jotunn require every connecting peer to carry this mod
    /// with a version matching down to the patch number.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx identifies the plugin by this id and names its config file after it, so changing
        /// it detaches existing settings.
        /// </summary>
        private const string PluginGuid = "torrorex.utilitysorcery";
        private const string PluginName = "Utility Sorcery";
        private const string PluginVersion = "0.13.0";

        /// <summary>
        /// Fields keep every service and component reachable for Shutdown; any of them can be null
        /// when Awake stopped early or the client-only branch was skipped.
        /// </summary>
        private SorceryInput input;
        private SorceryEffectSystem sorceryEffects;
        private TelekinesisNetworkManager telekinesisNetwork;
        private ImpulseService impulse;
        private WeaponProjectileLaunch weaponLaunch;
        private RecallVfxNotifications recallVfx;
        private RecallService recall;
        private QuickThrowService quickThrow;
        private SuspensionService suspension;
        private ShiftEffectsSystem shiftEffects;
        private DefensiveShiftService defensiveShifts;
        private OffensiveShiftBuffService offensiveBuff;
        private SorceryAwakeningService awakening;
        private ConcentrationService concentration;
        private SorceryDust sorceryDust;
        private DreamDungeonBuilder dreamDungeon;
        private DreamRunManager dreamRuns;
        private DreamRoomShowroom dreamShowroom;
        private DreamRunUI dreamUI;
        private DreamPotion dreamPotion;
        private SorceryUI sorceryUI;
        private ConcentrationHud concentrationHud;
        private QuickThrowInventoryIndicator quickThrowInventoryIndicator;
        private TranceAssetRegistry skillIcons;
        private TranceAudioController tranceAudio;
        private DreamMusicController dreamMusic;
        private DreamAmbientController dreamAmbient;
        private ProgressionDebugNetwork progressionDebug;
        private SorcerersMarkVisualAssets markVisualAssets;
        private ConfigReloadService configReload;
        private EarlyProgressionItems earlyItems;
        private RunicDeerContent runicDeer;
        private RunicDeerDebug deerDebug;
        private RunicBearContent runicBear;
        private RunicBearDebug bearDebug;

        private void Awake()
        {
            Logger.LogInfo($"Initializing {PluginName} {PluginVersion}");

            // All setup shares one try so that a failure at any step rolls back whatever was
            // already built through Shutdown.
            try
            {
                // All config objects wrap the same BepInEx ConfigFile, which ConfigReloadService
                // later watches and reports by section.
                var config = new ModConfig(Config);
                var earlyConfig = new EarlyProgressionConfig(Config);
                var deerConfig = new RunicDeerConfig(Config);
                var bearConfig = new RunicBearConfig(Config);
                // Set before any effect code runs and cleared again near the end of Shutdown.
                AbilityEffectEvents.Log = Logger;
                var effectConfig = new SorceryEffectConfig(Config);
                // Each definition takes three colours and an embedded rune resource; the two ids
                // registered here are resolved later for rune registration and the Impulse colour,
                // so they must be registered before those Resolve calls.
                var effectRegistry = new SorceryEffectRegistry();
                effectRegistry.Register("shift", new AbilityEffectDefinition(
                    new Color(0.6431373f, 0.45882353f, 1f), new Color(0.8f, 0.65f, 1f), new Color(0.9f, 0.8f, 1f),
                    "ElbeTec.Assets.shift.png"));
                effectRegistry.Register("telekinesis", new AbilityEffectDefinition(
                    new Color(0.33333334f, 0.8117647f, 1f), new Color(0.1f, 0.35f, 1f), new Color(0.8f, 0.95f, 1f),
                    "ElbeTec.Assets.telekinesis.png"));

                // Localization starts before the services below are built, and Start refreshes it
                // again once Awake is done.
                SorceryLocalization.Initialize(Logger);
                DreamVeilSettings.Reload(Logger);
                dreamDungeon = new DreamDungeonBuilder(Logger);
                dreamPotion = new DreamPotion(Logger, effectRegistry);

                // AbilityRegistry reports its problems through this callback to the plugin log.
                var abilities = new AbilityRegistry(message => Logger.LogError(message));
                shiftEffects = new ShiftEffectsSystem(config, Logger, abilities);

                // GameObjects cannot be instantiated on a dedicated server or in a renderer-less batch process.
                if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null &&
                    (!ZNet.instance || !ZNet.instance.IsDedicated()))
                {
                    skillIcons = new TranceAssetRegistry(Logger, effectRegistry, true);
                }

                // Without an icon registry the skills get a null sprite lookup instead of a
                // delegate bound to a missing object.
                var skills = AbilitySkills.Register(skillIcons != null ? new Func<string, Sprite>(skillIcons.Rune) : null);
                var progression = new SorceryPersistence(Logger);
                // Components added here share the plugin GameObject's lifetime, and each is
                // initialised right after it is added.
                dreamRuns = gameObject.AddComponent<DreamRunManager>();
                // Passing a lambda rather than the current value lets a config reload switch debug
                // commands on or off at runtime.
                dreamRuns.Initialize(progression, () => config.EnableDebugCommands.Value, Logger);
                dreamShowroom = gameObject.AddComponent<DreamRoomShowroom>();
                dreamShowroom.Initialize(() => config.DebugMode.Value, Logger);
                var progressionRules = new LevelProgressionRules(Config);
                // Static runtime state, released by AbilityBalanceRuntime.Shutdown near the end of
                // teardown.
                AbilityBalanceRuntime.Initialize(progression, skills);
                concentration = gameObject.AddComponent<ConcentrationService>();
                concentration.Initialize(progression, Logger);
                // Assigned as method groups, so concentration reads per-player values from
                // progression rather than a number fixed at startup.
                concentration.Maximum = progression.MaximumConcentration;
                concentration.Regeneration = progression.ConcentrationRegen;
                awakening = new SorceryAwakeningService(progression);
                var defensiveShiftConfig = new DefensiveShiftConfig(Config);
                // Defensive shifts depend on awakening and shiftEffects, so both must already
                // exist.
                defensiveShifts = new DefensiveShiftService(defensiveShiftConfig, config, skills, awakening, progression,
                    shiftEffects, Logger);
                markVisualAssets = new SorcerersMarkVisualAssets(Logger, Config, progression, effectRegistry, effectConfig);
                markVisualAssets.Runes.Register("shift", effectRegistry.Resolve("shift").RuneResource);
                markVisualAssets.Runes.Register("telekinesis", effectRegistry.Resolve("telekinesis").RuneResource);
                // Needs the awakening service and mark visuals built above;
                // SorceryPlayerHooks.Uninstall in Shutdown reverses it.
                SorceryPlayerHooks.Install(awakening, markVisualAssets, Logger);
                var offensiveConfig = new OffensiveShiftConfig(Config);
                // The icon is looked up lazily with ?. so the buff still works without an icon
                // when no registry was created.
                offensiveBuff = new OffensiveShiftBuffService(offensiveConfig,
                    () => skillIcons?.Modifier("shift", "offensiveShift"), Logger);
                abilities.Register(new ShiftAbility(config, progression, Logger, shiftEffects, offensiveConfig,
                    offensiveBuff));

                var telekinesisConfig = new TelekinesisConfig(Config);
                var quickThrowConfig = new QuickThrowConfig(Config);
                quickThrow = new QuickThrowService(quickThrowConfig, progression);
                var impulseConfig = new ImpulseConfig(Config);
                weaponLaunch = new WeaponProjectileLaunch(Logger);
                // One feature unavailable because of a Valheim/Unity refactoring must not disable Recall as a whole.
                try
                {
                    // If the constructor throws, impulse stays null; later uses go through ?. or
                    // impulse?.Ready, so Impulse simply stays off.
                    impulse = new ImpulseService(impulseConfig, progression, skills, Logger);
                }
                catch (Exception exception)
                {
                    Logger.LogError("Impulse initialization failed; Recall and other abilities remain available: " +
                                    exception);
                }

                var recallConfig = new RecallConfig(Config);
                recall = new RecallService(recallConfig, progression, awakening, skills, Logger);
                recallVfx = gameObject.AddComponent<RecallVfxNotifications>();
                telekinesisNetwork = gameObject.AddComponent<TelekinesisNetworkManager>();
                telekinesisNetwork.Initialize(telekinesisConfig, Logger);
                var suspensionConfig = new SuspensionConfig(Config);
                suspension = gameObject.AddComponent<SuspensionService>();
                suspension.Initialize(suspensionConfig, telekinesisConfig, progression, awakening, skills, Logger);
                // Each reserving service lowers effective from the base maximum through ref, and
                // the pool gets base maximum, regen and the total reserved. Example: base 100,
                // defensive shift reserving 20, recall 10 and suspension 0 give effective 70 and a
                // reserve of 30. Because the lambda reads the fields, its ?. and Unity null checks
                // skip services that Shutdown has nulled or destroyed.
                concentration.RecalculateReservations = (player, pool) =>
                {
                    var baseMaximum = progression.MaximumConcentration(player);
                    var effective = baseMaximum;
                    defensiveShifts?.ApplyReserve(player, ref effective);
                    recall?.ApplyReserve(player, ref effective);
                    if (suspension) suspension.ApplyReserve(player, ref effective);
                    pool.Configure(baseMaximum, progression.ConcentrationRegen(player), baseMaximum - effective);
                };
                abilities.Register(new TelekinesisAbility(telekinesisConfig));

                // A count of 0 adds no debug ability, 1 adds the accepting one, and 2 or more also
                // add the rejecting one.
                if (config.DebugAbilityCount.Value > 0)
                    abilities.Register(new DebugAbility(reject: false, Logger));
                if (config.DebugAbilityCount.Value > 1)
                    abilities.Register(new DebugAbility(reject: true, Logger));

                var tranceAccess = new TranceAccessService(progression, config);
                var progressionService = new ProgressionService(progression, abilities, config);
                // Combines the level rules with trance access and the progression service, so both
                // have to be built first.
                var levelProgression = new LevelProgressionService(progressionRules, progression, tranceAccess,
                    progressionService, abilities);
                var resources = new ResourceProgressionService(progression, tranceAccess);
                // Each Requirement gates one ability modifier; its Prerequisite is checked against
                // the progression data passed in, and all four telekinesis modifiers need the
                // first awakening completed and telekinesis already present in that data.
                resources.Register(new ResourceProgressionService.Requirement
                {
                    Ability = "telekinesis", Modifier = "suspension",
                    Prerequisite = data =>
                        data.FirstAwakeningCompleted &&
                        SorceryProgression.FindAbility(data, "telekinesis") != null
                });
                resources.Register(new ResourceProgressionService.Requirement { Ability = "telekinesis", Modifier = "quickThrow",
                    Prerequisite = data => data.FirstAwakeningCompleted && SorceryProgression.FindAbility(data, "telekinesis") != null });
                resources.Register(new ResourceProgressionService.Requirement { Ability = "telekinesis", Modifier = "recall",
                    Prerequisite = data => data.FirstAwakeningCompleted && SorceryProgression.FindAbility(data, "telekinesis") != null });
                resources.Register(new ResourceProgressionService.Requirement { Ability = "telekinesis", Modifier = "impulse",
                    Prerequisite = data => data.FirstAwakeningCompleted && SorceryProgression.FindAbility(data, "telekinesis") != null });
                // Each purchased Shift variant opens independently from the same Shift progression gates.
                foreach (var variant in new[] { "activeDefensiveShift", "passiveDefensiveShift" })
                    resources.Register(new ResourceProgressionService.Requirement { Ability = "shift", Modifier = variant,
                        Prerequisite = data => SorceryProgression.FindAbility(data, "shift") != null });
                // Offensive Shift uses the same gate as the defensive variants: only the Shift
                // ability has to be present.
                resources.Register(new ResourceProgressionService.Requirement { Ability = "shift", Modifier = "offensiveShift",
                    Prerequisite = data => SorceryProgression.FindAbility(data, "shift") != null });
                earlyItems = new EarlyProgressionItems(earlyConfig, Logger, effectRegistry);
                // Deer content reuses the shift effects system, while bear content reads debug
                // mode through a lambda so it follows reloads.
                runicDeer = new RunicDeerContent(deerConfig, Logger, shiftEffects);
                runicBear = new RunicBearContent(bearConfig, Logger, effectRegistry, () => config.DebugMode.Value);
                deerDebug = gameObject.AddComponent<RunicDeerDebug>();
                deerDebug.Initialize(config, runicDeer);
                bearDebug = gameObject.AddComponent<RunicBearDebug>();
                bearDebug.Initialize(config, runicBear);
                progressionDebug = gameObject.AddComponent<ProgressionDebugNetwork>();
                progressionDebug.Initialize(config, progressionService, Logger);
                // The command is registered in every process, and the lambda checks at run time
                // whether debug commands are enabled.
                CommandManager.Instance.AddConsoleCommand(new DebugSkillCommand(skills, Logger, progression,
                    progressionService, () => config.EnableDebugCommands.Value, levelProgression));

                // Keep silent fallbacks before UI/audio classes and GameObject components.
                if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null &&
                    (!ZNet.instance || !ZNet.instance.IsDedicated()))
                {
                    // The effect system is created before Impulse visuals, which take the resolved
                    // telekinesis primary colour.
                    sorceryEffects = gameObject.AddComponent<SorceryEffectSystem>();
                    sorceryEffects.Initialize(effectConfig, effectRegistry, Logger);
                    // Visuals attach only when Impulse was built and reports Ready; otherwise
                    // Impulse runs without them.
                    if (impulse?.Ready == true)
                    {
                        impulse.Visuals = gameObject.AddComponent<ImpulseVfx>();
                        impulse.Visuals.Initialize(Logger, effectRegistry.Resolve("telekinesis").Primary);
                    }
                    sorceryUI = gameObject.AddComponent<SorceryUI>();
                    concentrationHud = gameObject.AddComponent<ConcentrationHud>();
                    quickThrowInventoryIndicator = gameObject.AddComponent<QuickThrowInventoryIndicator>();
                    quickThrowInventoryIndicator.Initialize(effectRegistry, Logger);
                    dreamUI = gameObject.AddComponent<DreamRunUI>();
                    // SorceryUI is initialised before trance audio and input, both of which take
                    // it as a dependency.
                    sorceryUI.Initialize(progression, abilities, awakening, tranceAccess, progressionService,
                        resources, Logger, effectRegistry,
                        new AbilityStatsProvider(skills, config, defensiveShiftConfig, offensiveConfig, telekinesisConfig,
                            quickThrowConfig, impulseConfig, recallConfig, suspensionConfig),
                        levelProgression);
                    tranceAudio = gameObject.AddComponent<TranceAudioController>();
                    tranceAudio.Initialize(sorceryUI, Config, Logger);
                    dreamMusic = gameObject.AddComponent<DreamMusicController>();
                    dreamMusic.Initialize(Logger);
                    dreamAmbient = gameObject.AddComponent<DreamAmbientController>();
                    dreamAmbient.Initialize(Logger);
                    input = gameObject.AddComponent<SorceryInput>();
                    input.Initialize(config, abilities, skills, awakening, progression, sorceryUI, Logger);
                }

                // Created outside the client branch, so servers get it too.
                sorceryDust = new SorceryDust(Logger);
                // The callback receives the changed entries: the UI refreshes on any change, and
                // the other services only when one of their section's keys changed (earlyItems
                // listens to "Food"). Update calls Tick every frame.
                configReload = new ConfigReloadService(Config, Logger, changed =>
                {
                    // The UI is missing on servers and batch runs, so it is checked before use.
                    if (sorceryUI) sorceryUI.RefreshConfiguration();
                    if (changed.Any(key => key.Section == "SorcerersMarkVisual")) markVisualAssets.ApplyConfiguration();
                    if (changed.Any(key => key.Section == "Food")) earlyItems.ApplyConfiguration();
                    if (changed.Any(key => key.Section == "RunicDeer")) runicDeer.ApplyConfiguration();
                    if (changed.Any(key => key.Section == "RunicBear")) runicBear.ApplyConfiguration();
                });
                CommandManager.Instance.AddConsoleCommand(
                    new ConfigReloadCommand(configReload, deerDebug, bearDebug));

                Logger.LogInfo(
                    $"Registered native skills torrorex.utilitysorcery.skill.shift, torrorex.utilitysorcery.skill.telekinesis; abilities={abilities.OrderedIds.Count}");
            }
            catch (Exception exception)
            {
                // Shutdown null-checks its fields, so it handles a partly built set. Disabling the
                // plugin stops Update from ticking a reload service that may have been disposed.
                Shutdown();
                enabled = false;
                Logger.LogError("Utility Sorcery initialization failed: " + exception);
            }
        }

        /// <summary>
        /// Runs once after Awake to refresh the translations initialised there.
        /// </summary>
        private void Start() => SorceryLocalization.Refresh();

        /// <summary>
        /// Normal unload uses the same teardown as a failed Awake.
        /// </summary>
        private void OnDestroy() => Shutdown();

        /// <summary>
        /// configReload is null when Awake failed before creating it, which ?. covers.
        /// </summary>
        private void Update() => configReload?.Tick();

        /// <summary>
        /// Tears down roughly in reverse of construction: dream parts, UI, audio, input and
        /// creature content first, then the ability services, then the concentration, awakening,
        /// balance, effects, icons and localization they were built on.
        /// </summary>
        private void Shutdown()
        {
            // DestroyImmediate removes a component at once; Destroy, used further down, waits
            // until the end of the frame, which is why those components are disabled first so they
            // skip any Update still due.
            if (dreamShowroom) { DestroyImmediate(dreamShowroom); dreamShowroom = null; }
            if (dreamAmbient) { dreamAmbient.enabled = false; DestroyImmediate(dreamAmbient); dreamAmbient = null; }
            if (dreamMusic) { dreamMusic.enabled = false; DestroyImmediate(dreamMusic); dreamMusic = null; }
            if (dreamUI) { DestroyImmediate(dreamUI); dreamUI = null; }
            if (dreamRuns) { dreamRuns.enabled = false; DestroyImmediate(dreamRuns); dreamRuns = null; }
            // Disposed before the UI and creature content that its callback calls into.
            configReload?.Dispose();
            if (input) { input.enabled = false; Destroy(input); }
            if (tranceAudio) { tranceAudio.enabled = false; Destroy(tranceAudio); }
            // The panel is closed before its component is destroyed.
            if (sorceryUI) { sorceryUI.Close(); Destroy(sorceryUI); }
            if (concentrationHud) { Destroy(concentrationHud); concentrationHud = null; }
            if (quickThrowInventoryIndicator) { DestroyImmediate(quickThrowInventoryIndicator); quickThrowInventoryIndicator = null; }
            if (progressionDebug) { progressionDebug.enabled = false; Destroy(progressionDebug); }
            sorceryDust?.Dispose();
            earlyItems?.Dispose();
            runicDeer?.Dispose();
            runicBear?.Dispose();
            if (bearDebug) { bearDebug.enabled = false; Destroy(bearDebug); }
            if (deerDebug) { deerDebug.enabled = false; Destroy(deerDebug); }
            dreamPotion?.Dispose();
            dreamDungeon?.Dispose();

            // TemporaryEffect instances are owned by the game; only cancel manager-owned static state here.
            TelekinesisImpactHandler.StopAll();
            // Recall, quickThrow, weaponLaunch and impulse are set to null after disposal, so the
            // reservation lambda and other ?. users skip them.
            impulse?.Dispose();
            recall?.Dispose();
            recall = null;
            quickThrow?.Dispose();
            quickThrow = null;
            // This field is not nulled, but Unity's overloaded null check treats the destroyed
            // component as null once destruction completes.
            if (suspension) { suspension.Shutdown(); Destroy(suspension); }
            if (recallVfx) { recallVfx.enabled = false; Destroy(recallVfx); }
            weaponLaunch?.Dispose();
            weaponLaunch = null;
            impulse = null;
            if (telekinesisNetwork) { telekinesisNetwork.Shutdown(); Destroy(telekinesisNetwork); }
            if (sorceryEffects) { sorceryEffects.Shutdown(); Destroy(sorceryEffects); }
            // Cleared only after the effect users above have been torn down.
            AbilityEffectEvents.Log = null;
            OffensiveShiftFacing.Clear();
            offensiveBuff?.Dispose();
            offensiveBuff = null;
            defensiveShifts?.Dispose();
            defensiveShifts = null;
            SorceryPlayerHooks.Uninstall();
            // Removed at once and nulled after the services that fed its reservations are gone.
            if (concentration) { DestroyImmediate(concentration); concentration = null; }
            awakening?.Dispose();
            awakening = null;
            // Pairs with AbilityBalanceRuntime.Initialize in Awake.
            AbilityBalanceRuntime.Shutdown();
            shiftEffects?.Dispose();
            markVisualAssets?.Dispose();
            skillIcons?.Dispose();
            skillIcons = null;
            // Localization goes last, mirroring its early Initialize in Awake.
            SorceryLocalization.Shutdown();
        }
    }
}
