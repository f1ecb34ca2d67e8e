/*
 * Runs test worlds through the sorcery progression: the JSON save record kept in the player's
 * custom data, the concentration pool published on the player's ZDO, the two registered skills,
 * the rus_debug commands, config reloads and translations. Shared helpers make fresh data folders
 * and debug config files, build awakened records, rewrite one key of the .cfg in place, and save
 * and load a player through a ZPackage. Three rule classes follow. One checks record migration and
 * validation on a world shared per class fixture. Another checks clamping of the saved
 * concentration value, and the last checks whole-file rejection on reload, where every test puts
 * the original .cfg back in a finally block because the world is shared.
 */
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
        /// <summary>
        /// Custom data key of the progression record. The migration tests append a suffix to it to
        /// find the backup copy.
        /// </summary>
        internal const string RecordKey = "torrorex.utilitysorcery.save.progression";
        /// <summary>
        /// Custom data key of the saved concentration value, stored as a version prefix, a bar and
        /// a number, such as "1|30".
        /// </summary>
        internal const string ConcentrationKey = "torrorex.utilitysorcery.save.concentration";

        /// <summary>
        /// Each call gives a new unique folder under the temp path, so worlds on different folders
        /// share no save or config files.
        /// </summary>
        internal static string NewFolder() => Path.Combine(Path.GetTempPath(), "sorcery-tests", Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Where the plug-in's config file sits inside a data folder. SetConfig and the reload
        /// tests read and rewrite this path.
        /// </summary>
        internal static string ConfigPath(string folder) => Path.Combine(folder, "BepInEx", "config", "torrorex.utilitysorcery.cfg");

        /// <summary>A data folder whose .cfg turns the debug commands and debug mode on.</summary>
        internal static string DebugFolder()
        {
            string folder = NewFolder();
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(folder)));
            // Only these two settings are written, each as "Key = value" under its section, which
            // is the exact form SetConfig matches.
            File.WriteAllText(ConfigPath(folder), "[Debug]\nEnableCommands = true\n\n[Progression]\nDebugMode = true\n");
            return folder;
        }

        /// <summary>An awakened character with Shift in slot 1.</summary>
        internal static PlayerSorceryData Awakened(int capacity = 0, int regen = 0)
        {
            // Version 6 is the form every migrated record ends in. An initiated record with mark
            // tier 0 is rejected by the validation tests, so the tier here is 1.
            var data = new PlayerSorceryData
            {
                version = 6, FirstAwakeningCompleted = true, TranceUnlocked = true, initiated = true,
                highestUnlockedMarkTier = 1, capacityUpgrades = capacity, regenUpgrades = regen,
            };
            // Shift is the only learned ability, so Learn can rely on learnedAbilities[0] being
            // shift's entry.
            data.slots.Add(new AbilitySlotState { id = 1, abilityId = "shift" });
            data.learnedAbilities.Add(new LearnedAbilityState { id = "shift" });
            return data;
        }

        internal static void Learn(PlayerSorceryData data, string modifier)
        {
            // The modifier is added both as learned and as an enabled parameter on shift's entry.
            data.learnedModifiers.Add(new LearnedModifierState { abilityId = "shift", id = modifier });
            data.learnedAbilities[0].parameters.Add(new AbilityParameterState { id = modifier, enabled = true });
        }

        /// <summary>A character file holding the given custom data, as left by an earlier game.</summary>
        private static void SaveCharacter(string folder, params (string Key, string Value)[] data)
        {
            // The values are written while the world runs, and the character is saved with them
            // when the world is disposed.
            using var world = new TestWorld(folder);
            foreach (var (key, value) in data) world.Player.m_customData[key] = value;
        }

        /// <summary>
        /// Reads a value the plug-in publishes on the player's ZDO under a per-name key such as
        /// "maximum", "reserved" or "current". A key never published reads as the ZDO's default of
        /// 0, which the unreadable pool case relies on.
        /// </summary>
        internal static float Published(TestWorld world, string name) =>
            world.Player.GetComponent<ZNetView>().GetZDO().GetFloat("torrorex.utilitysorcery.zdo.concentration." + name);

        /// <summary>The game saves the character and loads it back, as on a save and a later load.</summary>
        internal static void SaveAndLoad(Player player)
        {
            var package = new ZPackage();
            player.Save(package);
            // Loading from a new package built on the saved bytes runs the load path on exactly
            // what was written, so the plug-in's save and load handling both run as across a real
            // restart.
            player.Load(new ZPackage(package.GetArray()));
        }

        internal static void SetConfig(string folder, string section, string key, string value)
        {
            // current holds the section of the line being read. A line starting with '[' sets it,
            // and only a line in that section starting with "key =" is replaced. For example,
            // ("Debug", "EnableCommands", "false") on a DebugFolder file turns "EnableCommands =
            // true" into "EnableCommands = false" and leaves DebugMode alone. A key missing from
            // the file is never added.
            string path = ConfigPath(folder), current = null;
            var lines = File.ReadAllLines(path).Select(line =>
            {
                if (line.StartsWith("[")) current = line.Trim('[', ']');
                return current == section && line.StartsWith(key + " =") ? key + " = " + value : line;
            }).ToArray();
            // ToArray runs the query, in order, over the lines already read before the file is
            // overwritten. The in-order run matters because current is set as a side effect.
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Searches every spawn list, inactive ones included. Single fails the test if the deer has
        /// no entry or more than one.
        /// </summary>
        private static SpawnSystem.SpawnData DeerSpawn() => UnityEngine.Object
            .FindObjectsByType<SpawnSystemList>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .SelectMany(list => list.m_spawners).Single(spawn => spawn.m_prefab.name == "TorrorexUS_RunicDeer");

        /// <summary>
        /// Reads the food's health from its shared item data, which is where a config reload is
        /// expected to write the new value.
        /// </summary>
        internal static float FoodHealth() =>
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
            // The second world starts on the same folder, so it loads the character and config the
            // first one left.
            using var again = new TestWorld(folder);
            // The record is decoded straight from custom data with the codec, so the check covers
            // the raw saved JSON and not only what rus_debug reports.
            var data = SorceryDataCodec.Deserialize(again.Player.m_customData[RecordKey], out _);
            Assert.Equal(7, data.fragments);
            Assert.Equal("telekinesis", Assert.Single(data.learnedAbilities).id);
            Assert.Contains("\"fragments\":7", again.Type("rus_debug progression"));
        }

        // Job 5: maximum and regeneration from progression, a reserve, resting, the HUD bar, saved and restored.
        [Fact]
        public void Concentration_FollowsProgressionShowsOnHudAndIsRestored()
        {
            // The folder has no debug config, so the record is written directly instead of through
            // rus_debug.
            string folder = NewFolder();
            var data = Awakened(capacity: 5, regen: 4);
            Learn(data, "passiveDefensiveShift");
            float saved;
            using (var world = new TestWorld(folder))
            {
                world.Player.m_customData[RecordKey] = SorceryDataCodec.Serialize(data);
                world.Frames(100);
                // The recall test reads 20 with no capacity upgrades; with 5 upgrades here the
                // maximum is 25.
                Assert.Equal(25f, Published(world, "maximum"));
                // The learned passive defensive shift keeps part of the maximum in reserve.
                Assert.True(Published(world, "reserved") > 0f);
                // 1 + 0.05 * 4 per second, for two seconds; the value is published every 0.2 s.
                float before = Published(world, "current");
                // Two seconds at 1.2 per second is 2.4. The lower bound allows for regeneration
                // not yet published and for the frames before the record took effect.
                Assert.InRange(before, 2.1f, 2.45f);
                var bar = Hud.instance.m_rootObject.transform.Find("UtilitySorceryConcentration");
                Assert.True(bar.gameObject.activeInHierarchy);
                // The label shows the value without decimals, so anything from 2.1 to 2.45 shows
                // as "2".
                Assert.Equal("2", bar.GetComponentInChildren<Text>().text);
                // The game's Resting status effect is added by the stable hash of its name.
                world.Player.GetSEMan().AddStatusEffect("Resting".GetStableHashCode());
                world.Frames(100);
                // Three times as fast while resting.
                Assert.InRange(Published(world, "current") - before, 6.2f, 8f);
                // This last published value is the floor for the restored value after the restart.
                saved = Published(world, "current");
            }
            using var again = new TestWorld(folder);
            // The concentration key is saved with the "1|" version prefix that
            // ConcentrationPoolRules treats as readable.
            Assert.StartsWith("1|", again.Player.m_customData[ConcentrationKey]);
            again.Frames(1);
            // The restored value may sit slightly above the last published one, since the pool can
            // regenerate after the last publish and before the character is saved; 0.8 bounds that
            // gap.
            Assert.InRange(Published(again, "current"), saved, saved + 0.8f);
        }

        // Job 6: both skills are registered on the player and rise with experience.
        [Fact]
        public void Skills_AreRegisteredAndRiseWithExperience()
        {
            using var world = new TestWorld(DebugFolder());
            foreach (string id in new[] { "shift", "telekinesis" })
            {
                // The SkillManager maps the registered id to the skill type that the player's
                // skill data uses.
                var skill = SkillManager.Instance.GetSkill("torrorex.utilitysorcery.skill." + id);
                Assert.Contains(world.Player.GetSkills().m_skillData, def => def.m_skill == skill.m_skill);
                // 30 XP is enough for the skill to reach level 1, as the level checks below
                // confirm.
                string xp = world.Type("rus_debug xp " + id + " 30");
                Assert.Contains("XP applied: True", xp);
                // The level-up message names the skill as registered, translated.
                Assert.Contains("[msg_skillup] " + char.ToUpperInvariant(id[0]) + id[1..] + ": 1", xp);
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
            // Air Shift is learned and enabled in the written record, so the first status query
            // reads true before the command turns it off.
            world.Player.m_customData[RecordKey] = SorceryDataCodec.Serialize(data);
            Assert.Contains("Saved Air Shift: True", world.Type("rus_debug air status"));
            Assert.Contains("Air Shift saved: True", world.Type("rus_debug air off"));
            Assert.Contains("Saved Air Shift: False", world.Type("rus_debug air status"));
            // granted=True shows the grant was applied here, unlike the read-only records in
            // SorceryRecordRules, which answer granted=False.
            Assert.Contains("granted=True", world.Type("rus_debug fragments 12"));
            Assert.Contains("Telekinesis learned=True", world.Type("rus_debug learn telekinesis"));
            string progression = world.Type("rus_debug progression");
            Assert.Contains("\"fragments\":12", progression);
            Assert.Contains("\"id\":\"telekinesis\"", progression);
            // Shift has had no XP in this world, so every native counter reads 0.
            Assert.Contains("Native shift: level=0; accumulator=0; totalProgress=0", world.Type("rus_debug progress shift"));

            // The file is edited while the world runs and then reloaded. With commands off,
            // rus_debug answers without any [DEBUG] text.
            SetConfig(folder, "Debug", "EnableCommands", "false");
            world.Type("sorcery config reload");
            Assert.DoesNotContain("[DEBUG]", world.Type("rus_debug progression"));
        }

        // Job 2: a changed value is applied and the sections named in Plugin's callback reapply.
        [Fact]
        public void ConfigReload_AppliesChangedValues()
        {
            using var world = new TestWorld();
            // The two values sit in different sections, so a single reload has to reapply both the
            // food item and the deer's spawn entry.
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
            // Checked both before and after the commands, so tokens missing at start and those
            // looked up while help text is built are both caught.
            Assert.DoesNotContain("localization token", world.Output);
            // An unknown rus_debug subcommand is used to draw its help text.
            string help = world.Type("sorcery") + world.Type("rus_debug nonsense");
            Assert.Contains("sorcery config reload", help);
            Assert.Contains("rus_debug fragments", help);
            // A token with no translation would show as bracketed text starting with its prefix,
            // which this rules out.
            Assert.DoesNotContain("[reddequs", help);
            Assert.Equal("Telekinesis", Localization.instance.Localize("$reddequs_skill_telekinesis_name"));
            Assert.DoesNotContain("localization token", world.Output);
        }
    }

    /// <summary>The rules of the save record: migration v1..v5 to v6 with a backup, and validation.</summary>
    public class SorceryRecordRules : IClassFixture<SorceryRecordRules.DebugWorld>
    {
        /// <summary>
        /// One debug world is built for the whole class and disposed after its last case, so every
        /// case runs on the same player. SaveAndLoadWith clears the previous case's keys first.
        /// </summary>
        public sealed class DebugWorld : IDisposable
        {
            public readonly TestWorld World = new(ProgressionJobTests.DebugFolder());
            public void Dispose() => World.Dispose();
        }

        private readonly TestWorld world;
        public SorceryRecordRules(DebugWorld fixture) => world = fixture.World;

        /// <summary>The character carries only the given record when it is saved and loaded again.</summary>
        private string SaveAndLoadWith(string json)
        {
            // Removes every key with the plug-in's prefix, so backups and pool values from earlier
            // cases cannot leak into this one. ToList copies the keys before removal changes the
            // dictionary.
            foreach (string key in world.Player.m_customData.Keys.Where(key => key.StartsWith("torrorex.")).ToList())
                world.Player.m_customData.Remove(key);
            world.Player.m_customData[ProgressionJobTests.RecordKey] = json;
            // Only output logged from here on is returned, so each case sees its own lines even
            // though the world is shared.
            int start = world.Output.Length;
            ProgressionJobTests.SaveAndLoad(world.Player);
            return world.Output.Substring(start);
        }

        /// <summary>
        /// Lets the data use single quotes: every ' becomes ", so a value cannot hold an apostrophe
        /// of its own.
        /// </summary>
        private static string Json(string text) => text.Replace('\'', '"');

        [Theory]
        [InlineData("{'version':1,'initiated':true,'highestUnlockedMarkTier':1,'activeSlot':2,'abilities':{'shift':{'airShiftEnabled':true}},'slots':[{'id':1,'abilityId':'shift'}],'learnedAbilities':[{'id':'shift','parameters':[]}]}",
            "_backup", "'abilities':{'shift':{'airShiftEnabled':true}},'activeSlot':1,", "'initiated':false,'learnedAbilities':[],'learnedModifiers':[],")]
        [InlineData("{'version':2,'initiated':true,'highestUnlockedMarkTier':1,'activeSlot':1,'abilities':{'shift':{'airShiftEnabled':false}},'slots':[{'id':1,'abilityId':'shift'}],'learnedAbilities':[{'id':'shift','parameters':[{'id':'airShift','enabled':true}]}]}",
            "_backup", "'learnedModifiers':[{'abilityId':'shift','fragmentsSpent':0,'id':'airShift','level':0,'power':0}]", "'parameters':[{'enabled':true,'id':'airShift'}]")]
        [InlineData("{'version':2,'initiated':true,'highestUnlockedMarkTier':1,'activeSlot':1}",
            "_backup", "'slots':[{'abilityId':null,'id':1}]", "'initiated':true")]
        [InlineData("{'version':3,'initiated':true,'highestUnlockedMarkTier':1,'capacityUpgrades':9,'fragments':50,'abilities':{'shift':{'airShiftEnabled':false}},'slots':[],'learnedAbilities':[{'id':'shift','level':40,'power':30,'parameters':[]}],'learnedModifiers':[]}",
            "_backup", "'capacityUpgrades':0,", "'fragments':0,")]
        [InlineData("{'version':4,'initiated':true,'highestUnlockedMarkTier':1,'abilities':{'shift':{'airShiftEnabled':false}},'slots':[],'learnedAbilities':[{'id':'shift','level':150,'power':150,'parameters':[]}],'learnedModifiers':[{'abilityId':'shift','id':'airShift','level':7,'power':3}]}",
            "_backup_vfour", "'id':'shift','level':100,'parameters':[],'power':100", "'id':'airShift','level':6,'power':2")]
        [InlineData("{'version':5,'initiated':true,'highestUnlockedMarkTier':1,'FirstAwakeningCompleted':true,'TranceUnlocked':true,'abilities':{'shift':{'airShiftEnabled':false}},'slots':[{'id':1,'abilityId':'shift'}],'learnedAbilities':[{'id':'shift','level':3,'power':2,'parameters':[]}],'learnedModifiers':[]}",
            "_backup_vfive", "'DreamAwakeningCompleted':true", "'id':'shift','level':3,'parameters':[],'power':2")]
        public void OlderRecordIsMigratedOnSaveAndKeptAsBackup(string old, string backup, string expected, string alsoExpected)
        {
            // Each case gives an old record, the suffix of its backup key and two fragments the v6
            // record must hold. For example, the v1 record's activeSlot 2 ends as 1, with
            // initiated false and empty learned lists. In the v4 record, shift's level and power
            // of 150 end at 100, and the modifier's 7 and 3 become 6 and 2.
            string log = SaveAndLoadWith(Json(old));
            Assert.DoesNotContain("Cannot", log);
            string stored = world.Player.m_customData[ProgressionJobTests.RecordKey];
            Assert.Contains("\"version\":6", stored);
            Assert.Contains(Json(expected), stored);
            Assert.Contains(Json(alsoExpected), stored);
            // The backup keeps the original text unchanged, under the record key plus the case's
            // suffix, such as "_backup_vfour" for the v4 record.
            Assert.Equal(Json(old), world.Player.m_customData[ProgressionJobTests.RecordKey + backup]);
        }

        [Theory]
        [InlineData("{'version':6,'abilities':{'shift':{}},'slots':[],'learnedAbilities':[{'id':'shift','level':101,'power':0,'parameters':[]}],'learnedModifiers':[]}")]
        [InlineData("{'version':6,'initiated':true,'highestUnlockedMarkTier':1,'abilities':{'shift':{}},'slots':[{'id':1},{'id':1}],'learnedAbilities':[],'learnedModifiers':[]}")]
        [InlineData("{'version':6,'initiated':true,'highestUnlockedMarkTier':0,'abilities':{'shift':{}},'slots':[],'learnedAbilities':[],'learnedModifiers':[]}")]
        [InlineData("{'version':5,'fragments':-1,'abilities':{'shift':{}},'slots':[],'learnedAbilities':[],'learnedModifiers':[]}")]
        [InlineData("{'version':7,'abilities':{'shift':{}},'slots':[],'learnedAbilities':[],'learnedModifiers':[]}")]
        [InlineData("{'version':6,'slots':[")]
        public void InvalidRecordIsPreservedAndReadOnly(string record)
        {
            // The cases are a level of 101, a repeated slot id, mark tier 0 on an initiated
            // record, negative fragments, version 7 and truncated JSON. Each one must be logged as
            // unreadable and stored back exactly as given.
            string log = SaveAndLoadWith(Json(record));
            Assert.Contains("Cannot read Utility Sorcery progression; original save preserved", log);
            Assert.Equal(Json(record), world.Player.m_customData[ProgressionJobTests.RecordKey]);
            // No backup is written for a record that could not be read.
            Assert.DoesNotContain(world.Player.m_customData.Keys, key => key.Contains("backup"));
            // While the record is unreadable, progression refuses changes, so a fragment grant is
            // not applied.
            Assert.Contains("granted=False", world.Type("rus_debug fragments 5"));
        }
    }

    /// <summary>The pool's rules on the saved value: clamped to the effective maximum, or read-only when unreadable.</summary>
    public class ConcentrationPoolRules
    {
        [Theory]
        [InlineData("1|30", true)]
        [InlineData("1|abc", false)]
        [InlineData("2|5", false)]
        [InlineData("1|-1", false)]
        public void SavedValueIsClampedOrKeptWhenUnreadable(string saved, bool readable)
        {
            // "1|30" is readable and above the maximum here. "1|abc" is no number, "2|5" carries
            // another version prefix and "1|-1" is negative; each of those three must be left as
            // it was.
            var data = ProgressionJobTests.Awakened();
            ProgressionJobTests.Learn(data, "passiveDefensiveShift");
            using var world = new TestWorld();
            world.Player.m_customData[ProgressionJobTests.RecordKey] = SorceryDataCodec.Serialize(data);
            // The saved value is written before the pool has been read from it; twenty frames then
            // let the plug-in read, clamp and publish it.
            world.Player.m_customData[ProgressionJobTests.ConcentrationKey] = saved;
            world.Frames(20);
            float maximum = ProgressionJobTests.Published(world, "maximum"), reserved = ProgressionJobTests.Published(world, "reserved");
            // Saving the profile writes the pool back to custom data, so the stored text can be
            // checked after the clamp.
            Game.instance.SavePlayerProfile(false);
            if (readable)
            {
                // The saved 30 is pulled down to the maximum less the passive defensive reserve.
                Assert.True(reserved > 0f);
                Assert.Equal(maximum - reserved, ProgressionJobTests.Published(world, "current"));
                // Parsing skips the two-character "1|" prefix and uses the invariant culture, so a
                // decimal point reads the same on every locale.
                Assert.Equal(maximum - reserved, float.Parse(world.Player.m_customData[ProgressionJobTests.ConcentrationKey][2..], CultureInfo.InvariantCulture));
            }
            else
            {
                Assert.Contains("Cannot read Concentration; original character resource data preserved.", world.Output);
                // An unreadable value leaves the pool unpublished, so its maximum reads as 0.
                Assert.Equal(0f, maximum);
                Assert.Equal(saved, world.Player.m_customData[ProgressionJobTests.ConcentrationKey]);
            }
        }
    }

    /// <summary>A rejected reload keeps every old value; a restart-only value waits for the next start.</summary>
    public class ConfigReloadRules : IClassFixture<ConfigReloadRules.PlainWorld>
    {
        /// <summary>
        /// One world without debug config is shared by the class. Each test restores the .cfg in
        /// finally, and the restart-only test also reloads the restored file so later tests start
        /// from the original values.
        /// </summary>
        public sealed class PlainWorld : IDisposable
        {
            public readonly TestWorld World = new();
            public void Dispose() => World.Dispose();
        }

        private readonly TestWorld world;
        public ConfigReloadRules(PlainWorld fixture) => world = fixture.World;

        private string Path => ProgressionJobTests.ConfigPath(world.DataFolder);

        [Theory]
        [InlineData("Food", "TremblingNeckTailHealth", "99")]
        [InlineData("Food", "TremblingNeckTailHealth", "lots")]
        [InlineData("RunicBear", "StoneRingMinDistance", "20")]
        [InlineData(null, null, "[Food]\nTremblingNeckTailHealth = 30")]
        [InlineData(null, null, "not a setting")]
        public void InvalidFileRejectsTheWholeReload(string section, string key, string value)
        {
            // The original text is kept so finally can restore it even when an assertion fails.
            string original = File.ReadAllText(Path);
            try
            {
                // A valid change goes in first, so the checks show it is dropped along with the
                // rejected one and not applied on its own.
                ProgressionJobTests.SetConfig(world.DataFolder, "Food", "TremblingNeckTailStamina", "20");
                // With a key, one existing setting gets a value the reload refuses: 99 or "lots"
                // for the food health, or 20 for the stone ring distance. Without a key, a
                // repeated section or a line that is no setting is appended.
                if (key != null) ProgressionJobTests.SetConfig(world.DataFolder, section, key, value);
                else File.AppendAllText(Path, "\n" + value + "\n");
                string reply = world.Type("sorcery config reload");
                Assert.Contains("Config reload rejected; previous settings retained", reply);
                Assert.Contains("Utility Sorcery config reload rejected", reply);
                var food = ObjectDB.instance.GetItemPrefab("TorrorexUS_TremblingNeckTail").GetComponent<ItemDrop>().m_itemData.m_shared;
                // Stamina 8 and health 25 are the values in force before. The bound entry still
                // reads 8, so the file's 20 never reached the config.
                Assert.Equal(8f, food.m_foodStamina);
                Assert.Equal(25f, food.m_food);
                Assert.Equal(8f, world.World.Plugin.Config.Bind("Food", "TremblingNeckTailStamina", 0f).Value);
            }
            finally { File.WriteAllText(Path, original); }
        }

        [Fact]
        public void RestartOnlySettingKeepsItsActiveValue()
        {
            string original = File.ReadAllText(Path);
            try
            {
                // AbilityCount changes only on a restart: the reload names it, the bound entry
                // keeps 0 and the file keeps the new 2 for the next start.
                ProgressionJobTests.SetConfig(world.DataFolder, "Debug", "AbilityCount", "2");
                string reply = world.Type("sorcery config reload");
                Assert.Contains("Config Debug.AbilityCount requires restart; active value retained.", reply);
                Assert.Equal(0, world.World.Plugin.Config.Bind("Debug", "AbilityCount", 0).Value);
                Assert.Contains("AbilityCount = 2", File.ReadAllText(Path));
            }
            finally { File.WriteAllText(Path, original); world.Type("sorcery config reload"); }
        }
    }
}
