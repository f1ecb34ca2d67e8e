using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ElbeTec.Progression;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace UtilitySorcery.Tests
{
    /// <summary>Save data, concentration, skills, rus_debug, config reload and translations (jobs 2-6, 28).</summary>
    public class ProgressionJobTests
    {
        private const string RecordKey = "torrorex.utilitysorcery.save.progression";
        private const string ConcentrationKey = "torrorex.utilitysorcery.save.concentration";

        private static string NewFolder() => Path.Combine(Path.GetTempPath(), "sorcery-tests", Guid.NewGuid().ToString("N"));

        private static string ConfigPath(string folder) => Path.Combine(folder, "BepInEx", "config", "torrorex.utilitysorcery.cfg");

        /// <summary>A data folder whose .cfg turns the debug commands and debug mode on.</summary>
        private static string DebugFolder()
        {
            string folder = NewFolder();
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(folder)));
            File.WriteAllText(ConfigPath(folder), "[Debug]\nEnableCommands = true\n\n[Progression]\nDebugMode = true\n");
            return folder;
        }

        /// <summary>An awakened character with Shift in slot 1.</summary>
        private static PlayerSorceryData Awakened(int capacity = 0, int regen = 0)
        {
            var data = new PlayerSorceryData
            {
                version = 6, FirstAwakeningCompleted = true, TranceUnlocked = true, initiated = true,
                highestUnlockedMarkTier = 1, capacityUpgrades = capacity, regenUpgrades = regen,
            };
            data.slots.Add(new AbilitySlotState { id = 1, abilityId = "shift" });
            data.learnedAbilities.Add(new LearnedAbilityState { id = "shift" });
            return data;
        }

        private static void Learn(PlayerSorceryData data, string modifier)
        {
            data.learnedModifiers.Add(new LearnedModifierState { abilityId = "shift", id = modifier });
            data.learnedAbilities[0].parameters.Add(new AbilityParameterState { id = modifier, enabled = true });
        }

        /// <summary>A character file holding the given custom data, as left by an earlier game.</summary>
        private static void SaveCharacter(string folder, params (string Key, string Value)[] data)
        {
            using var world = new TestWorld(folder);
            foreach (var (key, value) in data) world.Player.m_customData[key] = value;
        }

        private static float Published(TestWorld world, string name) =>
            world.Player.GetComponent<ZNetView>().GetZDO().GetFloat("torrorex.utilitysorcery.zdo.concentration." + name);

        /// <summary>The game saves the character and loads it back, as on a save and a later load.</summary>
        private static void SaveAndLoad(Player player)
        {
            var package = new ZPackage();
            player.Save(package);
            player.Load(new ZPackage(package.GetArray()));
        }

        private static void SetConfig(string folder, string section, string key, string value)
        {
            string path = ConfigPath(folder), current = null;
            var lines = File.ReadAllLines(path).Select(line =>
            {
                if (line.StartsWith("[")) current = line.Trim('[', ']');
                return current == section && line.StartsWith(key + " =") ? key + " = " + value : line;
            }).ToArray();
            File.WriteAllLines(path, lines);
        }

        private static SpawnSystem.SpawnData DeerSpawn() => UnityEngine.Object
            .FindObjectsByType<SpawnSystemList>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .SelectMany(list => list.m_spawners).Single(spawn => spawn.m_prefab.name == "TorrorexUS_RunicDeer");

        private static float FoodHealth() =>
            ObjectDB.instance.GetItemPrefab("TorrorexUS_TremblingNeckTail").GetComponent<ItemDrop>().m_itemData.m_shared.m_food;

        // Job 4: the record is written into Player.m_customData, saved with the character and read back.
        [Fact]
        public void SaveData_RecordSurvivesQuitAndRestart()
        {
            string folder = DebugFolder();
            using (var world = new TestWorld(folder))
            {
                world.Type("rus_debug fragments 7");
                world.Type("rus_debug learn telekinesis");
            }
            using var again = new TestWorld(folder);
            var data = SorceryDataCodec.Deserialize(again.Player.m_customData[RecordKey], out _);
            Assert.Equal(7, data.fragments);
            Assert.Equal("telekinesis", Assert.Single(data.learnedAbilities).id);
            Assert.Contains("\"fragments\":7", again.Type("rus_debug progression"));
        }

        // Job 5: maximum and regeneration from progression, a reserve, resting, the HUD bar, saved and restored.
        [Fact]
        public void Concentration_FollowsProgressionShowsOnHudAndIsRestored()
        {
            string folder = NewFolder();
            var data = Awakened(capacity: 5, regen: 4);
            Learn(data, "passiveDefensiveShift");
            float saved;
            using (var world = new TestWorld(folder))
            {
                world.Player.m_customData[RecordKey] = SorceryDataCodec.Serialize(data);
                world.Frames(100);
                Assert.Equal(25f, Published(world, "maximum"));
                Assert.True(Published(world, "reserved") > 0f);
                // 1 + 0.05 * 4 per second, for two seconds; the value is published every 0.2 s.
                float before = Published(world, "current");
                Assert.InRange(before, 2.1f, 2.45f);
                var bar = Hud.instance.m_rootObject.transform.Find("UtilitySorceryConcentration");
                Assert.True(bar.gameObject.activeInHierarchy);
                Assert.Equal("2", bar.GetComponentInChildren<Text>().text);
                world.Player.GetSEMan().AddStatusEffect("Resting".GetStableHashCode());
                world.Frames(100);
                // Three times as fast while resting.
                Assert.InRange(Published(world, "current") - before, 6.2f, 8f);
                saved = Published(world, "current");
            }
            using var again = new TestWorld(folder);
            Assert.StartsWith("1|", again.Player.m_customData[ConcentrationKey]);
            again.Frames(1);
            Assert.InRange(Published(again, "current"), saved, saved + 0.8f);
        }

        // Job 6: both skills are registered on the player and rise with experience.
        [Fact]
        public void Skills_AreRegisteredAndRiseWithExperience()
        {
            using var world = new TestWorld(DebugFolder());
            foreach (string id in new[] { "shift", "telekinesis" })
            {
                var skill = SkillManager.Instance.GetSkill("torrorex.utilitysorcery.skill." + id);
                Assert.Contains(world.Player.GetSkills().m_skillData, def => def.m_skill == skill.m_skill);
                Assert.Contains("XP applied: True", world.Type("rus_debug xp " + id + " 30"));
                Assert.Equal(1f, world.Player.GetSkills().GetSkillLevel(skill.m_skill));
                Assert.Contains(id + " level: 1", world.Type("rus_debug level " + id));
            }
        }

        // Job 3: rus_debug with Debug.EnableCommands on, silent once it is turned off.
        [Fact]
        public void DebugCommands_ChangeAndShowProgression()
        {
            string folder = DebugFolder();
            using var world = new TestWorld(folder);
            var data = Awakened();
            Learn(data, "airShift");
            world.Player.m_customData[RecordKey] = SorceryDataCodec.Serialize(data);
            Assert.Contains("Saved Air Shift: True", world.Type("rus_debug air status"));
            Assert.Contains("Air Shift saved: True", world.Type("rus_debug air off"));
            Assert.Contains("Saved Air Shift: False", world.Type("rus_debug air status"));
            Assert.Contains("granted=True", world.Type("rus_debug fragments 12"));
            Assert.Contains("Telekinesis learned=True", world.Type("rus_debug learn telekinesis"));
            string progression = world.Type("rus_debug progression");
            Assert.Contains("\"fragments\":12", progression);
            Assert.Contains("\"id\":\"telekinesis\"", progression);
            Assert.Contains("Native shift: level=0; accumulator=0; totalProgress=0", world.Type("rus_debug progress shift"));

            SetConfig(folder, "Debug", "EnableCommands", "false");
            world.Type("sorcery config reload");
            Assert.DoesNotContain("[DEBUG]", world.Type("rus_debug progression"));
        }

        // Job 2: a changed value is applied and the sections named in Plugin's callback reapply.
        [Fact]
        public void ConfigReload_AppliesChangedValues()
        {
            using var world = new TestWorld();
            SetConfig(world.DataFolder, "Food", "TremblingNeckTailHealth", "40");
            SetConfig(world.DataFolder, "RunicDeer", "SpawnChance", "12");
            Assert.Contains("Utility Sorcery config reloaded.", world.Type("sorcery config reload"));
            Assert.Equal(40f, FoodHealth());
            Assert.Equal(12f, DeerSpawn().m_spawnChance);
        }

        // Job 28: the shown tokens are translated and no token is reported missing at start.
        [Fact]
        public void Localisation_ShownTokensAreTranslated()
        {
            using var world = new TestWorld(DebugFolder());
            Assert.DoesNotContain("localization token", world.Output);
            string help = world.Type("sorcery") + world.Type("rus_debug nonsense");
            Assert.Contains("sorcery config reload", help);
            Assert.Contains("rus_debug fragments", help);
            Assert.DoesNotContain("[reddequs", help);
            Assert.Equal("Telekinesis", Localization.instance.Localize("$reddequs_skill_telekinesis_name"));
            Assert.DoesNotContain("localization token", world.Output);
        }
    }
}
