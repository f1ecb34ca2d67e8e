// Stand-in for Jotunn.Configs and Jotunn.Entities: the config objects src fills in, and the custom entities (cloned items and creatures, prefabs, status effects, console commands, localization tables).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public sealed class ButtonConfig
    {
        public string Name;
        public ConfigEntry<KeyboardShortcut> ShortcutConfig;
        public bool ActiveInGUI;
        public bool ActiveInCustomGUI;
    }

    public sealed class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;

        internal Piece.Requirement ToRequirement()
        {
            var item = PrefabManager.Instance.GetPrefab(Item);
            var drop = item ? item.GetComponent<ItemDrop>() : null;
            // An item that is not registered yet throws here. Jotunn instead puts in a mock
            // reference that is resolved later, so there the order in which items are added does
            // not matter.
            if (!drop) throw new InvalidOperationException("Requirement item not found: " + Item);
            return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }

    public sealed class ItemConfig
    {
        public string Name;
        public string Description;
        public int Amount = 1;
        public bool Enabled = true;
        public string CraftingStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();
    }

    public sealed class SkillConfig
    {
        public string Identifier;
        public string Name;
        public string Description;
        public Sprite Icon;
        public float IncreaseStep = 1f;
    }

    public sealed class SpawnConfig
    {
        public string Name;
        public Heightmap.Biome Biome;
        public bool WorldSpawnEnabled = true;
        public float SpawnChance = 100f;
        public float SpawnInterval = 90f;
        public int MaxSpawned = 1;
        public int MinGroupSize = 1;
        public int MaxGroupSize = 1;
        public int MinLevel = 1;
        public int MaxLevel = 1;
        public bool HuntPlayer;
        public float MinAltitude = -1000f;
        public float MaxTilt = 35f;

        internal SpawnSystem.SpawnData ToSpawnData(GameObject prefab) => new SpawnSystem.SpawnData
        {
            m_name = Name ?? prefab.name, m_prefab = prefab, m_biome = Biome, m_enabled = WorldSpawnEnabled,
            m_spawnChance = SpawnChance, m_spawnInterval = SpawnInterval, m_maxSpawned = MaxSpawned,
            m_groupSizeMin = MinGroupSize, m_groupSizeMax = MaxGroupSize, m_minLevel = MinLevel, m_maxLevel = MaxLevel,
            m_huntPlayer = HuntPlayer, m_minAltitude = MinAltitude, m_maxTilt = MaxTilt
        };
    }

    public sealed class CreatureConfig
    {
        public string Name;
        internal readonly List<SpawnConfig> SpawnConfigs = new List<SpawnConfig>();
        public void AddSpawnConfig(SpawnConfig spawnConfig) => SpawnConfigs.Add(spawnConfig);
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
        public BepInPlugin SourceMod { get; internal set; }
    }

    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab; FixReference = fixReference;
        }
        public GameObject Prefab { get; }
        public bool FixReference { get; }
    }

    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect; FixReference = fixReference;
        }
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; }
    }

    // Clones the named game prefab; the recipe is built from the ItemConfig when the item is added.
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName)
                ?? throw new InvalidOperationException($"Base prefab {basePrefabName} for item {name} not found.");
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>()
                ?? throw new InvalidOperationException($"Base prefab {basePrefabName} has no ItemDrop.");
            ItemConfig = itemConfig ?? new ItemConfig();
            var shared = ItemDrop.m_itemData.m_shared;
            if (ItemConfig.Name != null) shared.m_name = ItemConfig.Name;
            if (ItemConfig.Description != null) shared.m_description = ItemConfig.Description;
        }
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
        /// <summary>
        /// Stays null until ItemManager.AddRecipes builds it. Jotunn's constructor already builds
        /// the recipe from the config.
        /// </summary>
        public Recipe Recipe { get; internal set; }
    }

    public class CustomCreature
    {
        public CustomCreature(string name, string basePrefabName, CreatureConfig creatureConfig)
        {
            Prefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName)
                ?? throw new InvalidOperationException($"Base prefab {basePrefabName} for creature {name} not found.");
            creatureConfig ??= new CreatureConfig();
            var character = Prefab.GetComponent<Character>();
            if (character && creatureConfig.Name != null) character.m_name = creatureConfig.Name;
            Spawns = creatureConfig.SpawnConfigs.Select(spawn => spawn.ToSpawnData(Prefab)).ToList();
        }
        public GameObject Prefab { get; }
        public List<SpawnSystem.SpawnData> Spawns { get; }
    }

    // Translations per language, keyed by token without the leading '$'.
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        public void AddTranslation(string language, string token, string translation) => GetTranslations(language)[Key(token)] = translation;

        public void AddTranslation(string language, Dictionary<string, string> translations)
        {
            foreach (var pair in translations) AddTranslation(language, pair.Key, pair.Value);
        }

        public Dictionary<string, string> GetTranslations(string language)
        {
            if (!languages.TryGetValue(language, out var words)) languages[language] = words = new Dictionary<string, string>(StringComparer.Ordinal);
            return words;
        }

        public bool Contains(string language, string token) => languages.TryGetValue(language, out var words) && words.ContainsKey(Key(token));

        // The selected game language first, then English; a word found in neither comes back unchanged.
        public string TryTranslate(string word)
        {
            if (string.IsNullOrEmpty(word)) return word;
            string key = Key(word);
            string selected = global::Localization.instance.GetSelectedLanguage();
            if (languages.TryGetValue(selected, out var words) && words.TryGetValue(key, out var text)) return text;
            if (languages.TryGetValue("English", out words) && words.TryGetValue(key, out text)) return text;
            return word;
        }

        private static string Key(string token) => token.StartsWith("$", StringComparison.Ordinal) ? token.Substring(1) : token;
    }
}
