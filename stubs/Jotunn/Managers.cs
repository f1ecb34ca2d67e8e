// Stand-in for Jotunn.Managers: singletons that keep what a mod registers and put it into the running game (ZNetScene, ObjectDB, Terminal, ZInput, Localization).
// Host entries (the real ones are raised by Jotunn's own game hooks), to be called by the host as the game comes up:
//   PrefabManager.Instance.RaiseVanillaPrefabsAvailable()      - OnVanillaPrefabsAvailable
//   CreatureManager.Instance.RaiseVanillaCreaturesAvailable()  - OnVanillaCreaturesAvailable
//   LocalizationManager.Instance.RaiseLocalizationAdded()      - loads Translations/<Language>/*.json under Paths.PluginPath, pushes words (and the skills' names) to the game, raises OnLocalizationAdded
//   GUIManager.Instance.RaiseCustomGUIAvailable()              - (re)creates CustomGUIFront/Back, raises OnCustomGUIAvailable
//   SynchronizationManager.Instance.RaiseConfigurationSynchronized(initial, guids) - OnConfigurationSynchronized
//   Jotunn.Main.Unload()                                      - the process ends: every manager forgets what was registered
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.GUI;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        private static PrefabManager instance;
        public static PrefabManager Instance => instance ??= new PrefabManager();
        // The mod prefabs go with the process, so a later start finds none of them.
        internal static void Unload()
        {
            if (instance != null && instance.container) UnityEngine.Object.DestroyImmediate(instance.container);
            instance = null; OnVanillaPrefabsAvailable = null;
        }
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, CustomPrefab> prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject container;

        public void RaiseVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
            ItemManager.Instance.AddRecipes();
        }

        // Inactive parent that keeps mod prefabs out of the running world.
        internal Transform Container
        {
            get
            {
                if (!container)
                {
                    container = new GameObject("JotunnPrefabs");
                    container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(container);
                }
                return container.transform;
            }
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (prefabs.TryGetValue(name, out var custom) && custom.Prefab) return custom.Prefab;
            GameObject found = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!found && ObjectDB.instance) found = ObjectDB.instance.GetItemPrefab(name);
            return found ? found : Cache.GetPrefab<GameObject>(name);
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            prefab.name = name;
            prefab.transform.SetParent(Container, false);
            if (addZNetView) prefab.AddComponent<ZNetView>();
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var source = GetPrefab(baseName);
            return source ? CreateClonedPrefab(name, source) : null;
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            var clone = UnityEngine.Object.Instantiate(baseObject, Container, false);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab) => AddPrefab(new CustomPrefab(prefab, false));

        // Keeps the prefab and registers it with ZNetScene so the game can spawn it by name.
        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab?.Prefab == null) throw new ArgumentException("Custom prefab has no prefab.");
            string name = customPrefab.Prefab.name;
            if (prefabs.ContainsKey(name)) throw new InvalidOperationException("Prefab already added: " + name);
            prefabs.Add(name, customPrefab);
            if (ZNetScene.instance && customPrefab.Prefab.GetComponent<ZNetView>()) ZNetScene.instance.AddPrefab(customPrefab.Prefab);
        }

        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                if (typeof(T) == typeof(GameObject) && ZNetScene.instance && ZNetScene.instance.GetPrefab(name) is GameObject prefab && prefab)
                    return prefab as T;
                return Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o && o.name == name);
            }
        }
    }

    public sealed class ItemManager
    {
        private static ItemManager instance;
        public static ItemManager Instance => instance ??= new ItemManager();
        internal static void Unload() { instance = null; }

        private readonly Dictionary<string, CustomItem> items = new Dictionary<string, CustomItem>();
        private readonly Dictionary<string, CustomStatusEffect> statusEffects = new Dictionary<string, CustomStatusEffect>();
        private readonly List<CustomItem> pendingRecipes = new List<CustomItem>();
        private bool recipesReady;

        // Registers the prefab with ZNetScene and ObjectDB and adds the item's recipe when the config enables one.
        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || !customItem.ItemDrop) return false;
            string name = customItem.ItemPrefab.name;
            var existing = PrefabManager.Instance.GetPrefab(name);
            if (items.ContainsKey(name) || existing && existing != customItem.ItemPrefab) return false;
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            items.Add(name, customItem);
            if (ObjectDB.instance && !ObjectDB.instance.m_items.Contains(customItem.ItemPrefab)) ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            if (customItem.ItemConfig.Enabled && customItem.ItemConfig.Requirements != null)
            {
                pendingRecipes.Add(customItem);
                if (recipesReady) AddRecipes();
            }
            return true;
        }

        // Recipes go into ObjectDB once every mod has registered its items (after OnVanillaPrefabsAvailable),
        // so a recipe may name an item that another handler registers later.
        internal void AddRecipes()
        {
            recipesReady = true;
            foreach (CustomItem customItem in pendingRecipes)
            {
                string name = customItem.ItemPrefab.name;
                var config = customItem.ItemConfig;
                try
                {
                    var recipe = ScriptableObject.CreateInstance<Recipe>();
                    recipe.name = "Recipe_" + name;
                    recipe.m_item = customItem.ItemDrop;
                    recipe.m_amount = config.Amount;
                    recipe.m_enabled = config.Enabled;
                    recipe.m_minStationLevel = config.MinStationLevel;
                    if (!string.IsNullOrEmpty(config.CraftingStation))
                    {
                        var station = PrefabManager.Instance.GetPrefab(config.CraftingStation);
                        recipe.m_craftingStation = station ? station.GetComponent<CraftingStation>() : null;
                        if (!recipe.m_craftingStation) throw new InvalidOperationException("Crafting station not found: " + config.CraftingStation);
                    }
                    recipe.m_resources = config.Requirements.Select(r => r.ToRequirement()).ToArray();
                    customItem.Recipe = recipe;
                    if (ObjectDB.instance) ObjectDB.instance.m_recipes.Add(recipe);
                }
                catch (InvalidOperationException error)
                {
                    Logger.LogWarning($"Recipe of {name} not added: {error.Message}");
                }
            }
            pendingRecipes.Clear();
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            var effect = customStatusEffect?.StatusEffect;
            if (!effect || statusEffects.ContainsKey(effect.name)) return false;
            statusEffects.Add(effect.name, customStatusEffect);
            if (ObjectDB.instance && !ObjectDB.instance.m_StatusEffects.Contains(effect)) ObjectDB.instance.m_StatusEffects.Add(effect);
            return true;
        }
    }

    public sealed class CreatureManager
    {
        private static CreatureManager instance;
        public static CreatureManager Instance => instance ??= new CreatureManager();
        internal static void Unload() { instance = null; OnVanillaCreaturesAvailable = null; }
        public static event Action OnVanillaCreaturesAvailable;

        private readonly Dictionary<string, CustomCreature> creatures = new Dictionary<string, CustomCreature>();
        private SpawnSystemList spawnList;

        public void RaiseVanillaCreaturesAvailable() => OnVanillaCreaturesAvailable?.Invoke();

        // Registers the prefab and puts its spawn rows on a mod spawn list that the world's SpawnSystems read.
        public bool AddCreature(CustomCreature customCreature)
        {
            if (customCreature?.Prefab == null) return false;
            string name = customCreature.Prefab.name;
            if (creatures.ContainsKey(name)) return false;
            PrefabManager.Instance.AddPrefab(customCreature.Prefab);
            creatures.Add(name, customCreature);
            if (customCreature.Spawns.Count == 0) return true;
            if (!spawnList)
            {
                var holder = new GameObject("JotunnSpawns");
                holder.transform.SetParent(PrefabManager.Instance.Container, false);
                spawnList = holder.AddComponent<SpawnSystemList>();
            }
            spawnList.m_spawners.AddRange(customCreature.Spawns);
            foreach (var system in UnityEngine.Object.FindObjectsByType<SpawnSystem>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (!system.m_spawnLists.Contains(spawnList)) system.m_spawnLists.Add(spawnList);
            return true;
        }
    }

    public sealed class CommandManager
    {
        private static CommandManager instance;
        public static CommandManager Instance => instance ??= new CommandManager();
        internal static void Unload() { instance = null; }

        private readonly List<ConsoleCommand> commands = new List<ConsoleCommand>();
        public IReadOnlyList<ConsoleCommand> CustomCommands => commands;

        // Registers the command with the game console; it runs with the words after the command name.
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || commands.Any(c => string.Equals(c.Name, cmd.Name, StringComparison.OrdinalIgnoreCase)))
            {
                Logger.LogWarning("Console command not added: " + cmd?.Name);
                return;
            }
            cmd.SourceMod = PluginMetadata.Of(cmd.GetType().Assembly);
            commands.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()));
        }
    }

    public sealed class SkillManager
    {
        private static SkillManager instance;
        public static SkillManager Instance => instance ??= new SkillManager();
        internal static void Unload() { instance = null; }

        private readonly Dictionary<string, Skills.SkillDef> skills = new Dictionary<string, Skills.SkillDef>(StringComparer.Ordinal);
        private readonly Dictionary<Skills.SkillType, string> names = new Dictionary<Skills.SkillType, string>();

        // The skill type is a stable hash of the identifier, so it is the same on every start.
        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            if (string.IsNullOrEmpty(skillConfig?.Identifier)) return Skills.SkillType.None;
            if (skills.TryGetValue(skillConfig.Identifier, out var existing)) return existing.m_skill;
            int hash = Math.Abs(skillConfig.Identifier.GetStableHashCode());
            while (hash <= 1000 || Enum.IsDefined(typeof(Skills.SkillType), hash) || skills.Values.Any(s => (int)s.m_skill == hash)) hash = unchecked(hash * 31 + 7) & int.MaxValue;
            var def = new Skills.SkillDef
            {
                m_skill = (Skills.SkillType)hash, m_icon = skillConfig.Icon, m_description = skillConfig.Description ?? string.Empty,
                m_increseStep = skillConfig.IncreaseStep
            };
            skills.Add(skillConfig.Identifier, def);
            names.Add(def.m_skill, skillConfig.Name ?? skillConfig.Identifier);
            AddNameWords();
            var holders = Player.GetAllPlayers().Select(p => p.GetComponent<Skills>()).ToList();
            if (ZNetScene.instance && ZNetScene.instance.GetPrefab("Player") is GameObject prefab && prefab) holders.Add(prefab.GetComponent<Skills>());
            foreach (var holder in holders.Where(h => h && !h.m_skillData.Contains(def))) holder.m_skillData.Add(def);
            return def.m_skill;
        }

        public Skills.SkillDef GetSkill(string identifier) => identifier != null && skills.TryGetValue(identifier, out var def) ? def : null;

        // The game names a skill by the word skill_<type>; each registered skill's word is its name, translated.
        internal void AddNameWords()
        {
            foreach (var pair in names)
                global::Localization.instance.AddWord("skill_" + pair.Key.ToString().ToLowerInvariant(), global::Localization.instance.Localize(pair.Value));
        }
    }

    public sealed class LocalizationManager
    {
        private static LocalizationManager instance;
        public static LocalizationManager Instance => instance ??= new LocalizationManager();
        internal static void Unload() { instance = null; OnLocalizationAdded = null; }
        public static event Action OnLocalizationAdded;

        private readonly CustomLocalization localization = new CustomLocalization();

        private bool filesRead;

        // Jotunn has read the plug-ins' translation files before a plug-in asks for its localization.
        public CustomLocalization GetLocalization()
        {
            if (!filesRead) ReadFiles();
            return localization;
        }

        public void RaiseLocalizationAdded()
        {
            ReadFiles();
            string selected = global::Localization.instance.GetSelectedLanguage();
            foreach (var pair in localization.GetTranslations("English").Concat(localization.GetTranslations(selected)).ToList())
                global::Localization.instance.AddWord(pair.Key, pair.Value);
            SkillManager.Instance.AddNameWords();
            OnLocalizationAdded?.Invoke();
        }

        private void ReadFiles()
        {
            filesRead = true;
            if (Directory.Exists(Paths.PluginPath))
                foreach (string file in Directory.EnumerateFiles(Paths.PluginPath, "*.json", SearchOption.AllDirectories))
                {
                    var language = Directory.GetParent(file);
                    if (language?.Parent?.Name != "Translations") continue;
                    var words = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
                    if (words != null) localization.AddTranslation(language.Name, words);
                }
        }
    }

    public sealed class InputManager
    {
        private static InputManager instance;
        public static InputManager Instance => instance ??= new InputManager();
        internal static void Unload() { instance = null; }

        private readonly Dictionary<string, ButtonConfig> buttons = new Dictionary<string, ButtonConfig>();

        // Maps the button name to its shortcut's main key in ZInput, following later changes of the shortcut.
        public void AddButton(string modGuid, ButtonConfig button)
        {
            if (button?.Name == null || buttons.ContainsKey(button.Name)) throw new ArgumentException("Button not added: " + button?.Name);
            buttons.Add(button.Name, button);
            Map(button);
            if (button.ShortcutConfig != null) button.ShortcutConfig.SettingChanged += (_, _) => Map(button);
        }

        private static void Map(ButtonConfig button)
        {
            if (ZInput.instance != null && button.ShortcutConfig != null) ZInput.instance.AddButton(button.Name, button.ShortcutConfig.Value.MainKey);
        }

        // Whether a button may take input now: not while a mod GUI blocks input or a game menu is open, unless the button allows it.
        private bool TakeInput(ButtonConfig button)
        {
            if (!button.ActiveInCustomGUI && GUIManager.IsInputBlocked()) return false;
            if (!button.ActiveInGUI && InventoryGui.IsVisible()) return false;
            return true;
        }
    }

    public sealed class GUIManager
    {
        private static GUIManager instance;
        private static int inputBlocks;
        public static GUIManager Instance => instance ??= new GUIManager();
        internal static void Unload() { instance = null; inputBlocks = 0; OnCustomGUIAvailable = null; }
        public static event Action OnCustomGUIAvailable;
        public static GameObject CustomGUIFront { get; private set; }
        public static GameObject CustomGUIBack { get; private set; }

        private Font averiaSerif;
        public Font AveriaSerif => averiaSerif ? averiaSerif : averiaSerif = GuiRoots.FindOrCreateFont("AveriaSerifLibre-Bold");

        public void RaiseCustomGUIAvailable()
        {
            if (CustomGUIFront) UnityEngine.Object.Destroy(CustomGUIFront);
            if (CustomGUIBack) UnityEngine.Object.Destroy(CustomGUIBack);
            CustomGUIBack = GuiRoots.CreateCanvas("CustomGUIBack");
            CustomGUIFront = GuiRoots.CreateCanvas("CustomGUIFront");
            OnCustomGUIAvailable?.Invoke();
        }

        // While input is blocked the player takes none, as in the game: Player.TakeInput answers false.
        public static void BlockInput(bool block)
        {
            inputBlocks = Math.Max(0, inputBlocks + (block ? 1 : -1));
            if (inputPatch != null) return;
            inputPatch = new Harmony("Jotunn.GUIManager.BlockInput");
            inputPatch.Patch(AccessTools.Method(typeof(Player), nameof(Player.TakeInput)), postfix: new HarmonyMethod(typeof(GUIManager), nameof(TakeNoInput)));
        }
        internal static bool IsInputBlocked() => inputBlocks > 0;
        private static Harmony inputPatch;
        private static void TakeNoInput(ref bool __result) { if (IsInputBlocked()) __result = false; }

        /// <summary>
        /// The outline, outlineColor and addContentSizeFitter arguments are never read here, so the
        /// text gets no Outline or ContentSizeFitter component. Jotunn's CreateText adds an Outline
        /// in outlineColor when outline is true, and a ContentSizeFitter when addContentSizeFitter
        /// is true.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize,
            Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            var label = go.AddComponent<Text>();
            label.text = text; label.font = font; label.fontSize = fontSize; label.color = color;
            return go;
        }
    }

    public sealed class RenderManager
    {
        private static RenderManager instance;
        public static RenderManager Instance => instance ??= new RenderManager();
        internal static void Unload() { instance = null; }

        public sealed class RenderRequest
        {
            public RenderRequest(GameObject target) => Target = target;
            public GameObject Target { get; }
            public bool UseCache = true;
            public int Width = 128;
            public int Height = 128;
        }

        // Draws nothing: returns a blank sprite of the requested size named after the target.
        public Sprite Render(RenderRequest renderRequest)
        {
            if (!renderRequest.Target) return null;
            // The texture is made at the requested size and never drawn on. Jotunn's RenderManager
            // instead renders the target object through a camera into the returned sprite.
            var texture = new Texture2D(renderRequest.Width, renderRequest.Height) { name = renderRequest.Target.name + "_icon" };
            var sprite = Sprite.Create(texture, new Rect(0, 0, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f));
            sprite.name = texture.name;
            return sprite;
        }
    }

    public sealed class SynchronizationManager
    {
        private static SynchronizationManager instance;
        public static SynchronizationManager Instance => instance ??= new SynchronizationManager();
        internal static void Unload() { instance = null; OnConfigurationSynchronized = null; }
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // The local player hosts the server, so it is the admin whenever a server runs here.
        public bool PlayerIsAdmin => ZNet.instance && ZNet.instance.IsServer();

        public void RaiseConfigurationSynchronized(bool initialSynchronization, params string[] pluginGuids) =>
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs(initialSynchronization, new HashSet<string>(pluginGuids)));
    }
}

namespace Jotunn.GUI
{
    internal static class GuiRoots
    {
        internal static GameObject CreateCanvas(string name)
        {
            var root = new GameObject(name, typeof(RectTransform));
            root.AddComponent<Canvas>();
            UnityEngine.Object.DontDestroyOnLoad(root);
            return root;
        }

        internal static Font FindOrCreateFont(string name) =>
            Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f => f && f.name == name) ?? new Font { name = name };
    }
}
