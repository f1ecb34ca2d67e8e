/*
 * Installs Harmony patches that link the awakening service to the player lifecycle. Player loading
 * is wrapped in BeginLoad and EndLoad, player start and spawn trigger a recalculation, and both
 * the character-select preview and live players get a mark visual controller. Install stores the
 * service, assets and logger in static fields the patches read, so it must run before those
 * patches fire. Uninstall removes the patches, disables and destroys every mark visual and ability
 * controller in the scene, including inactive ones, and clears the fields.
 */
using BepInEx.Logging;
using HarmonyLib;
using ElbeTec.Abilities;
using ElbeTec.Equipment;
using UnityEngine;

namespace ElbeTec.Progression;

internal static class SorceryPlayerHooks {
    private static Harmony harmony;
    private static SorceryAwakeningService awakening;
    private static SorcerersMarkVisualAssets assets;
    private static ManualLogSource logger;

    internal static void Install(SorceryAwakeningService service, SorcerersMarkVisualAssets visuals,
        ManualLogSource log) {
        awakening = service; assets = visuals; logger = log;
        harmony = new Harmony("torrorex.utilitysorcery");
        harmony.PatchAll(typeof(SorceryPlayerHooks).Assembly);
    }

    internal static void Uninstall() {
        harmony?.UnpatchSelf(); harmony = null;
        foreach (SorcerersMarkVisualController visual in Object.FindObjectsByType<SorcerersMarkVisualController>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None)) {
            visual.enabled = false; Object.Destroy(visual);
        }
        foreach (AbilityController controller in Object.FindObjectsByType<AbilityController>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None)) {
            controller.enabled = false;
            Object.Destroy(controller);
        }
        awakening = null; assets = null; logger = null;
    }

    private static void Attach(Player player) {
        // Attach does nothing when a controller already exists, so repeated start and spawn calls
        // never stack duplicates. It also does nothing without a graphics device or on a dedicated
        // server.
        if (!player || awakening == null || player.GetComponent<SorcerersMarkVisualController>() ||
            SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
            (ZNet.instance && ZNet.instance.IsDedicated())) return;
        SorcerersMarkVisualController controller = null;
        try {
            controller = player.gameObject.AddComponent<SorcerersMarkVisualController>();
            controller.Initialize(player, awakening, assets, logger);
        } catch (System.Exception error) {
            // A failed Initialize removes the partly set-up component, so no broken controller
            // stays on the player.
            if (controller) { controller.enabled = false; Object.Destroy(controller); }
            logger?.LogWarning("Permanent Mark visual initialization failed; gameplay is unaffected: " + error);
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "SetupCharacterPreview")]
    private static class Preview {
        private static void Postfix(FejdStartup __instance) => Attach(__instance.GetPreviewPlayer());
    }

    [HarmonyPatch(typeof(Humanoid), "Start")]
    private static class PlayerStarted {
        private static void Postfix(Humanoid __instance) {
            // Humanoid.Start runs for every humanoid, so only players are handled.
            if (__instance is Player player) {
                awakening?.Recalculate(player);
                Attach(player);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    private static class Load {
        private static void Prefix(Player __instance) => awakening?.BeginLoad(__instance);

        /// <summary>
        /// The finalizer runs whether or not Load throws, so the player always leaves the loading
        /// set. Only a clean load triggers a recalculation, and returning the exception rethrows it
        /// unchanged.
        /// </summary>
        private static System.Exception Finalizer(Player __instance, System.Exception __exception) {
            awakening?.EndLoad(__instance, __exception == null);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class Spawn {
        private static void Postfix(Player __instance) {
            awakening?.Recalculate(__instance);
            Attach(__instance);
        }
    }
}
