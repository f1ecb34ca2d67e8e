// The host's part: starts the stand-in game world, loads the plug-in as BepInEx does and raises Jotunn's
// events as the game comes up. The example program and the tests share this one start.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using ElbeTec;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UtilitySorcery.Example
{
    public sealed partial class StandInWorld : IDisposable
    {
        public const float FrameTime = 0.02f;

        public GameObject Host { get; private set; }
        public GameObject PluginHost { get; private set; }
        public Plugin Plugin { get; private set; }
        public Player Player { get; private set; }
        public Bed Bed { get; private set; }
        private GameObject prefabs;

        /// <summary>Starts the world with its data (config, translations, characters) under dataFolder.</summary>
        public static StandInWorld Start(string dataFolder, string character = "Player")
        {
            var world = new StandInWorld();
            world.StartGame(Path.GetFullPath(dataFolder), character);
            return world;
        }

        private void StartGame(string dataFolder, string character)
        {
            Paths.BepInExRootPath = Path.Combine(dataFolder, "BepInEx");
            PlayerProfile.DataRoot = Path.Combine(dataFolder, "characters");
            CopyTranslations(Path.Combine(Paths.PluginPath, "UtilitySorcery"));
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;

            // Prefabs live under an inactive root, so they wake only as clones.
            prefabs = new GameObject("_Prefabs");
            prefabs.SetActive(false);
            Host = new GameObject("_GameMain");
            ZNet.StartLocalServer(Host);
            Host.AddComponent<ObjectDB>();
            // The flat ground lies at height 0, above the sea as the land around the game's spawn does.
            Host.AddComponent<ZoneSystem>().m_waterLevel = -10f;
            Host.AddComponent<EnvMan>();
            // The game's master mixer, with its GUI group and the GUI and world volumes exposed (in decibels).
            var mixer = new AudioMixer { name = "MasterMixer" };
            mixer.SetFloat("GuiVol", 0f);
            mixer.SetFloat("SfxVol", 0f);
            var audio = Host.AddComponent<AudioMan>();
            audio.m_masterMixer = mixer;
            audio.m_guiMixer = new AudioMixerGroup { name = "GUI", audioMixer = mixer };
            Host.AddComponent<MusicMan>();
            AddWorldSound();
            Host.AddComponent<DungeonDB>();
            Host.AddComponent<Hud>();
            Host.AddComponent<MessageHud>();
            Host.AddComponent<global::Console>();
            Host.AddComponent<Chat>();
            Host.AddComponent<InventoryGui>();
            Host.AddComponent<Minimap>();
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.AddComponent<GameCamera>();
            camera.AddComponent<Hearing>();

            var ground = new GameObject("Ground");
            ground.layer = LayerMask.NameToLayer("terrain");
            ground.AddComponent<TerrainCollider>();
            ground.AddComponent<Heightmap>();

            AddPrefabs();
            Bed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("bed"), new Vector3(4f, 0f, 4f), Quaternion.identity)
                .GetComponent<Bed>();

            var game = Host.AddComponent<Game>();
            game.m_playerProfile = new PlayerProfile(character);
            game.m_playerProfile.Load();

            // BepInEx loads the plug-in onto its manager object when the game starts, before any
            // character is spawned.
            PluginHost = new GameObject("BepInEx_Manager");
            Plugin = PluginHost.AddComponent<Plugin>();
            EngineLoop.RunFrames(1, FrameTime);

            // Jotunn raises these as the game's prefabs, creatures, translations and GUI come up.
            PrefabManager.Instance.RaiseVanillaPrefabsAvailable();
            CreatureManager.Instance.RaiseVanillaCreaturesAvailable();
            LocalizationManager.Instance.RaiseLocalizationAdded();
            GUIManager.Instance.RaiseCustomGUIAvailable();
            SpawnPlayer(game.m_playerProfile);
            EngineLoop.RunFrames(5, FrameTime);
        }

        /// <summary>The game's day outside, the environment EnvMan starts in: its ambient loop, a weather object with
        /// its own sound, and the music MusicMan plays there from the game's music list (silent placeholders).</summary>
        private void AddWorldSound()
        {
            var weather = Prefab("Clear weather");
            weather.AddComponent<AudioSource>();
            EnvMan.instance.m_environments.Add(new EnvSetup { m_name = "Clear", m_ambientLoop = Silence("wind"), m_envObject = weather, m_music = "meadows" });
            MusicMan.instance.m_music.Add(new MusicMan.NamedMusic { m_name = "meadows", m_clips = new[] { Silence("meadows") } });
        }

        /// <summary>A second of silence standing in for a sound of the game's.</summary>
        private static AudioClip Silence(string name) => AudioClip.Create(name, 22050, 1, 22050, false);

        /// <summary>A sound effect of the game's: made, it plays its clip (silent here) from its own audio source, and goes a second later.</summary>
        private static void Sound(GameObject prefab, string clip)
        {
            prefab.AddComponent<AudioSource>();
            prefab.AddComponent<ZSFX>().m_audioClips = new[] { Silence(clip) };
            prefab.AddComponent<TimedDestruction>().m_triggerOnAwake = true;
        }

        /// <summary>Nothing is heard here, so the host prints what the game's music (by the name of the music playing) and
        /// ambient loop play when it changes, and the world's volume when it settles after a change.</summary>
        private sealed class Hearing : MonoBehaviour
        {
            private static readonly FieldInfo CurrentMusic = typeof(MusicMan).GetField("m_currentMusic", BindingFlags.NonPublic | BindingFlags.Instance);
            private AudioSource music, ambient;
            private AudioClip heardMusic, heardAmbient;
            private float worldVolume, heardWorldVolume;

            private void Start()
            {
                music = MusicMan.instance.GetComponent<AudioSource>();
                ambient = AudioMan.instance.transform.Find("Ambient loop").GetComponent<AudioSource>();
            }

            private void LateUpdate()
            {
                Report("music", music, ref heardMusic, (CurrentMusic.GetValue(MusicMan.instance) as MusicMan.NamedMusic)?.m_name);
                Report("ambient loop", ambient, ref heardAmbient, null);
                if (!AudioMan.instance.m_masterMixer.GetFloat("SfxVol", out float volume)) return;
                if (volume == worldVolume && volume != heardWorldVolume)
                    System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Heard] world volume: {0:0.#} dB", heardWorldVolume = volume));
                worldVolume = volume;
            }

            private static void Report(string what, AudioSource source, ref AudioClip heard, string name)
            {
                AudioClip now = source && source.isPlaying ? source.clip : null;
                if (now == heard) return;
                heard = now;
                System.Console.WriteLine("[Heard] " + what + ": " + (now ? name ?? now.name : "silent"));
            }
        }

        /// <summary>The game's part at spawn: the local player is made, takes its saved data and is spawned.</summary>
        private void SpawnPlayer(PlayerProfile profile)
        {
            Player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity)
                .GetComponent<Player>();
            Player.SetLocalPlayer();
            Player.SetPlayerID(profile.GetName().GetStableHashCode(), profile.GetName());
            profile.LoadPlayerData(Player);
            Player.OnSpawned(false);
        }

        private static void CopyTranslations(string pluginFolder)
        {
            string source = Path.Combine(AppContext.BaseDirectory, "Translations");
            if (!Directory.Exists(source)) return;
            foreach (string file in Directory.GetFiles(source, "*.json", SearchOption.AllDirectories))
            {
                string target = Path.Combine(pluginFolder, "Translations", Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        private void AddPrefabs()
        {
            Creature<Player>("Player", Character.Faction.Players);
            Creature<Character>("Deer", Character.Faction.AnimalsVeg).AddComponent<AnimalAI>();
            foreach (string name in new[] { "Bjorn", "Bjorn_sleeping", "Skeleton", "Troll" })
                Creature<Humanoid>(name, Character.Faction.ForestMonsters).AddComponent<MonsterAI>();

            Item("MeadHealthMinor", "$item_mead_hp_minor", ItemDrop.ItemData.ItemType.Consumable, 10);
            Item("BarleyFlour", "$item_barleyflour", ItemDrop.ItemData.ItemType.Material, 20);
            Item("Crystal", "$item_crystal", ItemDrop.ItemData.ItemType.Material, 30);
            Item("WolfClaw", "$item_wolfclaw", ItemDrop.ItemData.ItemType.Material, 20);
            Item("WolfFang", "$item_wolffang", ItemDrop.ItemData.ItemType.Material, 20);
            Item("HardAntler", "$item_hardantler", ItemDrop.ItemData.ItemType.Material, 20);
            Item("NeckTailGrilled", "$item_necktailgrilled", ItemDrop.ItemData.ItemType.Consumable, 20);
            Item("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 999);
            Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50);
            Item("Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 50);
            Item("Resin", "$item_resin", ItemDrop.ItemData.ItemType.Material, 50);
            var hammer = Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1);
            var pieces = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = pieces;
            var spear = Item("SpearFlint", "$item_spear_flint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
            spear.GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType = Skills.SkillType.Spears;
            Item("Bow", "$item_bow", ItemDrop.ItemData.ItemType.Bow, 1)
                .GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType = Skills.SkillType.Bows;
            Item("ArrowWood", "$item_arrow_wood", ItemDrop.ItemData.ItemType.Ammo, 100);

            var workbench = Prefab("piece_workbench");
            workbench.AddComponent<ZNetView>();
            workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
            Register(workbench);
            var bed = Prefab("bed");
            bed.AddComponent<ZNetView>();
            bed.AddComponent<BoxCollider>();
            bed.AddComponent<Bed>();
            Register(bed);
            foreach (string name in new[] { "wood_floor", "stone_floor_2x2", "fire_pit", "Vegvisir_Bonemass", "Candle_resin",
                         "blackmarble_base_1", "vfx_mistlands_mist", "sfx_pickable_pick" })
            {
                var piece = Prefab(name);
                piece.AddComponent<ZNetView>();
                Register(piece);
            }
            Sound(ZNetScene.instance.GetPrefab("sfx_pickable_pick"), "pickable_pick");
            Sound(Prefab("sfx_gui_button"), "gui_button");
            AddProgressionPrefabs();
            AddCastingPrefabs();
            AddTelekinesisPrefabs();
            AddRecallPrefabs();
            AddTrancePrefabs();
            AddContentPrefabs();
            AddDreamPrefabs();
            AddShowroomPrefabs();
            AddDreamNpcPrefabs();
        }

        // Each job's own prefabs and scenery, in StandInWorld.<Job>.cs beside this file.
        partial void AddProgressionPrefabs();
        partial void AddCastingPrefabs();
        partial void AddTelekinesisPrefabs();
        partial void AddRecallPrefabs();
        partial void AddTrancePrefabs();
        partial void AddContentPrefabs();
        partial void AddDreamPrefabs();
        partial void AddShowroomPrefabs();
        partial void AddDreamNpcPrefabs();

        private GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(prefabs.transform, false);
            return prefab;
        }

        private static void Register(GameObject prefab)
        {
            ZNetScene.instance.m_prefabs.Add(prefab);
        }

        private GameObject Creature<T>(string name, Character.Faction faction) where T : Character
        {
            var prefab = Prefab(name);
            prefab.layer = LayerMask.NameToLayer("character");
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<ZSyncTransform>();
            // The body stands on the transform's point, as the game's characters do.
            prefab.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
            var eye = new GameObject("EyePos");
            eye.transform.SetParent(prefab.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            var character = prefab.AddComponent<T>();
            character.m_name = "$enemy_" + name.ToLowerInvariant();
            character.m_faction = faction;
            character.m_eye = eye.transform;
            prefab.AddComponent<CharacterDrop>();
            Register(prefab);
            return prefab;
        }

        private GameObject Item(string name, string token, ItemDrop.ItemData.ItemType type, int stack)
        {
            var prefab = Prefab(name);
            prefab.layer = LayerMask.NameToLayer("item");
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<ZSyncTransform>();
            prefab.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            var shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = token;
            shared.m_itemType = type;
            shared.m_maxStackSize = stack;
            shared.m_icons = new[] { Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), Vector2.zero) };
            ObjectDB.instance.m_items.Add(prefab);
            Register(prefab);
            return prefab;
        }

        /// <summary>Types a line into the game console as it stands.</summary>
        public void Type(string line)
        {
            global::Console.instance.TryRunCommand(line);
            EngineLoop.RunFrames(3, FrameTime);
        }

        public void Dispose()
        {
            // Closing the game saves the character first, then destroys the plug-in and the world.
            if (Game.instance) Game.instance.SavePlayerProfile(true);
            if (PluginHost) UnityEngine.Object.Destroy(PluginHost);
            EngineLoop.RunFrames(1, FrameTime);
            // The rest of the scene goes with the closed game: the world, the player and what was spawned or dropped.
            foreach (var root in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (root && !root.transform.parent) UnityEngine.Object.Destroy(root);
            EngineLoop.RunFrames(1, FrameTime);
            Jotunn.Main.Unload();
        }
    }
}
