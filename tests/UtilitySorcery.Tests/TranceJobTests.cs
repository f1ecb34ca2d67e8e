/*
 * Exercises the trance screen, the awakening and the Sorcerer's Mark, ability sounds and effects,
 * and the upgrade economy. The world facts start a TestWorld, drive it with typed commands, key
 * presses and frame steps, and read results back from the screen text, playing audio sources,
 * particle counts, the progression dump and networked object fields. Private helpers reach the
 * awakening service's persistence record by reflection, so a test can change progression directly.
 * The remaining facts build the state classes on their own and pass explicit times, so they need
 * no world.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using ElbeTec.Audio;
using ElbeTec.Effects;
using ElbeTec.Equipment;
using ElbeTec.Progression;
using ElbeTec.UI;
using UnityEngine;
using UtilitySorcery.Example;
using Xunit;

namespace UtilitySorcery.Tests
{
    /// <summary>Jobs 17-19: the trance screen, the awakening and the Sorcerer's Mark, ability sounds and effects.</summary>
    public class TranceJobTests
    {
        /// <summary>
        /// Expected base colours of the mark for the shift and telekinesis selections, compared
        /// through Near with a tolerance rather than exact equality.
        /// </summary>
        private static readonly Color ShiftColor = new Color(0.6431373f, 0.45882353f, 1f), TelekinesisColor = new Color(0.33333334f, 0.8117647f, 1f);

        /// <summary>
        /// Config changes take effect only after the file is rewritten and the reload command is
        /// typed, so every setting change goes through this helper.
        /// </summary>
        private static void Setting(TestWorld world, string key, bool value)
        {
            string path = Path.Combine(world.DataFolder, "BepInEx", "config", "torrorex.utilitysorcery.cfg");
            // The multiline anchor means only a line that starts with the key is replaced; if no
            // line matches, the file is written back unchanged.
            File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), "(?m)^" + key + " = \\w+", key + " = " + (value ? "true" : "false")));
            world.Type("sorcery config reload");
        }

        /// <summary>
        /// Reflection reads the private "persistence" field of the current awakening service; this
        /// throws if that field does not exist or no service instance is present.
        /// </summary>
        private static SorceryPersistence Record() => (SorceryPersistence)typeof(SorceryAwakeningService)
            .GetField("persistence", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(SorceryAwakeningService.Current);

        /// <summary>The first awakening as the dream confirms it: the record's dream awakening and a full pool.</summary>
        private static void Awaken(TestWorld world)
        {
            // Update runs the callback on the player's record, and the test fails if Update
            // reports false.
            Assert.True(Record().Update(world.Player, SorceryProgression.AwakenInDream));
            var pool = ElbeTec.Concentration.ConcentrationService.Current.Get(world.Player);
            // Refunding the pool's available maximum fills it, so later casts are not refused for
            // lack of concentration.
            pool.Refund(pool.AvailableMaximum);
            world.Frames(15);
        }

        /// <summary>
        /// The look direction is the vector from the eye to the target, so the player faces the
        /// point from wherever it stands.
        /// </summary>
        private static void Look(TestWorld world, Vector3 point) => world.Player.SetLookDir(point - world.Player.m_eye.position);

        private static void Press(TestWorld world, KeyCode key, int frames)
        {
            // Registers the key press, then runs the given number of frames so the game can handle
            // it before the test checks the result.
            UnityEngine.Input.Press(key);
            world.Frames(frames);
        }

        /// <summary>
        /// Sums the absolute red, green and blue differences and ignores alpha; for example,
        /// differences of 0.00004 in two channels total 0.00008 and pass.
        /// </summary>
        private static void Near(Color expected, Color actual) => Assert.True(Math.Abs(expected.r - actual.r) + Math.Abs(expected.g - actual.g) + Math.Abs(expected.b - actual.b) < 1e-4f, expected + " != " + actual);

        /// <summary>Telekinesis learned into a second slot as the trance does, then selected with the switch key.</summary>
        private static void SelectTelekinesis(TestWorld world)
        {
            // The && chain stops at the first step that fails, so Update receives false and the
            // assert fails if learning, adding the slot, or assigning slot 2 fails.
            Assert.True(Record().Update(world.Player, data =>
                SorceryProgression.Learn(data, "telekinesis") && SorceryProgression.AddSlot(data) && SorceryProgression.Assign(data, 2, "telekinesis")));
            // H is the switch key; the 14 frames give the new selection time to publish before the
            // caller checks it.
            Press(world, KeyCode.H, 14);
        }

        private static string Screen() => string.Join("\n", ScreenText.Describe(out _));

        /// <summary>Clicks the first entry of the open screen whose line holds the text, then lets the page settle.</summary>
        private static void Click(TestWorld world, string text)
        {
            // Only lines that start with "[" count as clickable entries, and Click numbers them
            // from 1, so the zero-based index is shifted by one; a null return from Click is
            // required.
            var entries = ScreenText.Describe(out _).Where(line => line.StartsWith("[")).ToList();
            int index = entries.FindIndex(line => line.Contains(text));
            Assert.True(index >= 0, text + " is not on the screen:\n" + Screen());
            Assert.Null(ScreenText.Click(index + 1));
            world.Frames(80);
        }

        private static string Progression(TestWorld world) => world.Type("rus_debug progression");

        /// <summary>
        /// Returns null unless an active source is playing a clip with that exact name; sources on
        /// inactive objects are excluded.
        /// </summary>
        private static AudioSource Playing(string clip) => UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .FirstOrDefault(source => source.clip && source.clip.name == clip && source.isPlaying);

        /// <summary>
        /// Counts live particles across every system with that name, including those on inactive
        /// objects, so zero means none are currently alive.
        /// </summary>
        internal static int Particles(string system) => UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(particles => particles.name == system).Sum(particles => particles.particleCount);

        [Fact]
        public void TranceScreenOpensSeatedAndItsButtonsChangeTheRecord()
        {
            using var world = new TestWorld();
            // The trance key is tried while seated; before awakening it opens no screen and plays
            // the error sound instead.
            Look(world, world.World.Chair.transform.position);
            Press(world, KeyCode.E, 3);
            Assert.True(world.Player.IsSitting());
            Press(world, KeyCode.G, 3);
            Assert.DoesNotContain("Close", Screen());
            Assert.NotNull(Playing("ability_error"));

            // Commands and debug mode are turned on so the fragments command works; debug mode is
            // turned off again before the screen is opened.
            Setting(world, "EnableCommands", true);
            Setting(world, "DebugMode", true);
            Awaken(world);
            world.Type("rus_debug fragments 100");
            Setting(world, "DebugMode", false);
            Press(world, KeyCode.G, 150);
            Assert.Contains("Close", Screen());
            Assert.NotNull(Playing("trance_ambient"));
            // The open screen holds the player's input and lowers the world's sound.
            Assert.False(world.Player.TakeInput());
            Assert.True(AudioMan.instance.m_masterMixer.GetFloat("SfxVol", out float worldVolume) && worldVolume < 0f);

            Click(world, "runes/shift.png");
            Assert.Contains("Cost: 8 concentration", Screen());
            Assert.Contains("Range: 10 m", Screen());
            Click(world, "air_shift");
            // Entries are found by the text on their line, here an image path or a modifier id,
            // and each click waits for the page to settle before the next.
            Assert.Contains(": 100 / 25", Screen());
            Click(world, "Learn");
            Click(world, "Enable");
            Click(world, "Level up");
            // After Learn, Enable and Level up, the dumped record shows the modifier enabled and
            // at level 1.
            Assert.Contains("{\"enabled\":true,\"id\":\"airShift\"}", Progression(world));
            Assert.Contains("\"id\":\"airShift\",\"level\":1", Progression(world));

            Click(world, "runes/berkano");
            Click(world, "runes/berkano");
            Click(world, "Raise capacity");
            Click(world, "Show the mark");
            // The full image list is passed because Click takes the first entry that contains the
            // text, and a shorter text could match an earlier entry.
            Click(world, "Astral2DRune_Slot: effects/glow.png, frames/socket.png, rings/rim.png, runes/berkano.png, runes/lock.png");
            Click(world, "Buy slot");
            // One dump serves four checks: capacity raised once, mark hidden, an empty second slot
            // added, and the fragments left.
            string record = Progression(world);
            Assert.Contains("\"capacityUpgrades\":1", record);
            Assert.Contains("\"MarkVisible\":false", record);
            Assert.Contains("\"slots\":[{\"abilityId\":\"shift\",\"id\":1},{\"abilityId\":null,\"id\":2}]", record);
            Assert.Contains("\"fragments\":22", record);

            Press(world, KeyCode.Escape, 30);
            Assert.DoesNotContain("Close", Screen());
            Assert.True(world.Player.TakeInput());
            // Record writes each frame exception into the output with this prefix, so its absence
            // means no frame threw during the test.
            Assert.DoesNotContain("[Frame exception]", world.Output);
        }

        [Fact]
        public void AwakeningPublishesTheMarkWhichFollowsTheSelectionAndReactsToCasts()
        {
            using var world = new TestWorld();
            // The player's networked object carries the published awakening, visibility and
            // selected-visual fields that other clients read.
            ZDO zdo = world.Player.GetComponent<ZNetView>().GetZDO();
            Assert.False(SorceryAwakeningService.IsPublishedAwakened(zdo));
            Awaken(world);
            Assert.True(SorceryAwakeningService.IsPublishedVisible(zdo));
            Assert.Equal("shift", zdo.GetString("torrorex.utilitysorcery.zdo.sorcerers_mark.selected_visual", ""));
            var mark = world.Player.GetComponent<SorcerersMarkVisualController>();
            // The mark's effect anchor is parented under the Spine2 bone.
            Assert.Equal("Spine2", mark.EffectAnchor.parent.name);
            Near(ShiftColor, mark.MarkState.BaseColor(Time.time));

            Look(world, new Vector3(0f, 0f, 6f));
            // Casting shift flashes the mark, so its brightness rises above the resting level
            // shortly after the press.
            Press(world, KeyCode.G, 2);
            Assert.True(mark.MarkState.VisualBrightness(Time.time, 2f) > 1.05f);

            SelectTelekinesis(world);
            Assert.Equal("telekinesis", zdo.GetString("torrorex.utilitysorcery.zdo.sorcerers_mark.selected_visual", ""));
            Near(TelekinesisColor, mark.MarkState.BaseColor(Time.time));
            Assert.NotNull(Playing("ability_switch"));
            // Hiding the mark through the record also withdraws the published visible flag.
            Assert.True(Record().Update(world.Player, data => SorceryProgression.SetMarkVisible(data, false)));
            Assert.False(SorceryAwakeningService.IsPublishedVisible(zdo));
        }

        [Fact]
        public void ShiftingHoldingAndThrowingReachTheEffects()
        {
            using var world = new TestWorld();
            Awaken(world);
            Look(world, new Vector3(0f, 0f, 6f));
            // G casts shift toward a point 6 m ahead; the cast must produce both the sound and
            // particles at the departure and arrival points.
            Press(world, KeyCode.G, 2);
            Assert.NotNull(Playing("UtilitySorceryShift"));
            Assert.True(Particles("ShiftDepartureVfx") > 0 && Particles("ShiftArrivalVfx") > 0);

            SelectTelekinesis(world);
            // Reuses the telekinesis tests' helpers to grab the stone at a point and throw it at
            // the deer.
            TelekinesisJobTests.Grab(world, world.World.Stone, new Vector3(0f, 3f, 4f));
            Assert.NotNull(Playing("telekinesis_loop"));
            TelekinesisJobTests.Throw(world, world.World.Deer.transform.position);
            Assert.NotNull(Playing("impulse"));
            Assert.Null(Playing("telekinesis_loop"));
            ZDO zdo = world.World.Stone.GetComponent<ZNetView>().GetZDO();
            // The thrown stone's networked object holds the launch action under this key; -1 is
            // the default when the field is absent.
            Assert.Equal((int)ShockwaveAction.TelekinesisThrow, zdo.GetInt("torrorex.utilitysorcery.zdo.shockwave.action.v1", -1));
            // The shockwave effect's private state is read by reflection; a single throw must
            // occupy exactly one active slot.
            var waves = (ShockwaveState)typeof(TelekinesisShockwaveVfx).GetField("state", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(TelekinesisShockwaveVfx.Current);
            Assert.Single(waves.Slots, slot => slot.Active);
            Assert.Contains("Shockwave High: cloned vfx_StaffShield/staff_shield_shard", world.Output);
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(2, true)]
        [InlineData(3, true)]
        [InlineData(4, false)]
        public void ShockwaveAcceptsEveryLaunchActionOnceAndOnlyNearby(int value, bool valid)
        {
            // Values 1 to 3 pass Valid and 4 does not. For valid actions, Admit returns slot 0 for
            // a new wave, -1 when the same wave is admitted again, and -1 for a wave 70 m from the
            // listener at the origin.
            var action = (ShockwaveAction)value;
            var state = new ShockwaveState();
            var wave = new ShockwaveEvent(Guid.NewGuid(), Vector3.zero, Vector3.forward, action);
            Assert.Equal(valid, ShockwaveState.Valid(wave));
            if (!valid) return;
            Assert.Equal(0, state.Admit(wave, Vector3.one, 1f));
            Assert.Equal(-1, state.Admit(wave, Vector3.one, 1.01f));
            Assert.Equal(-1, state.Admit(new ShockwaveEvent(Guid.NewGuid(), new Vector3(0f, 0f, 70f), Vector3.forward, action), Vector3.zero, 1.02f));
            // Ticking past the admit time plus the profile duration (1.01 + Duration is later than
            // 1 + Duration) frees the slot.
            state.Tick(1.01f + ShockwaveProfile.For(action).Duration);
            Assert.False(state.Slots[0].Active);
        }

        [Fact]
        public void SurfaceGlowHoldsWhileAReasonLastsThenFadesFasterAfterAFastEnd()
        {
            var glow = new SurfaceGlowLifetime();
            object reason = new object();
            // While the reason is held the alpha stays 1; after a fast end, a tick at 0.3 gives
            // half alpha and one at 0.4 finishes the fade.
            glow.Begin(reason);
            glow.Tick(0f, 0.25f);
            Assert.Equal(1f, glow.Alpha);
            glow.End(reason, fast: true);
            glow.Tick(0.3f, 0.09f);
            Assert.Equal(0.5f, glow.Alpha, 3);
            glow.Tick(0.4f, 0.09f);
            Assert.True(glow.Finished);
        }

        [Fact]
        public void MarkStateSnapsToTheFirstSelectionAndAnErrorOutranksAFlash()
        {
            var mark = new MarkVisualController();
            // The first selection applies at once; the second, made at 1, is still blue at 1 and
            // fully red by 1.25.
            mark.Select(new Color(0f, 0f, 1f), 0f);
            Assert.Equal(new Color(0f, 0f, 1f), mark.Color(0f));
            mark.Select(Color.red, 1f);
            Assert.Equal(new Color(0f, 0f, 1f), mark.Color(1f));
            Assert.Equal(Color.red, mark.Color(1.25f));
            mark.Flash(Color.white, 2f);
            // An error at 2 gives a reddish colour even though a white flash began at the same
            // moment; a repeated error at 2.3 has faded by 2.4, leaving the selected red.
            mark.Error(2f);
            mark.Error(2.3f);
            Near(new Color(1f, 1f / 3f, 1f / 3f), mark.Color(2f));
            Assert.Equal(Color.red, mark.Color(2.4f));
            // Holding from 3 raises brightness to near 2 by 5.5; releasing at 5.5 brings it back
            // to 1 by 5.75.
            mark.Hold(true, 3f, 2f);
            Assert.True(mark.Brightness(5.5f, 2f) > 1.9f);
            mark.Hold(false, 5.5f, 2f);
            Assert.Equal(1f, mark.Brightness(5.75f, 2f), 4);
        }

        [Fact]
        public void ReactionRisesOverItsAttackAndAStopFadesItOut()
        {
            var reaction = new AbilityVisualReactionState();
            // A blank ability id throws; after that, the weight is half at 0.05 and full at 0.2,
            // and a stop at 0.2 is half faded at 0.3 and gone at 0.4.
            Assert.Throws<ArgumentException>(() => reaction.Start(" ", Color.white, 0f));
            reaction.Start("shift", Color.green, 0f);
            Assert.Equal(0.5f, reaction.Sample(0.05f).Weight, 3);
            Assert.Equal(1f, reaction.Sample(0.2f).Weight);
            reaction.Stop("shift", 0.2f);
            Assert.Equal(0.5f, reaction.Sample(0.3f).Weight, 3);
            Assert.Equal(0f, reaction.Sample(0.4f).Weight);
            // The extra argument ends the telekinesis reaction so that its weight is 0 by 1.5,
            // while the colour is still the one it started with.
            reaction.Start("telekinesis", new Color(0f, 0f, 1f), 1f, 0.5f);
            reaction.Sample(1.1f);
            Assert.Equal(new Color(0f, 0f, 1f), reaction.Sample(1.2f).ActiveColor);
            Assert.Equal(0f, reaction.Sample(1.5f).Weight);
        }

        [Fact]
        public void StatNumbersKeepTwoDecimalsAndSignOnlyPositiveBonuses()
        {
            // A plus sign appears only on positive signed values, zero stays unsigned, and whole
            // numbers show no decimals; NaN and an unknown unit throw.
            string Number(float value, bool signed) => AbilityStatsFormatting.Number(value, CultureInfo.InvariantCulture, signed);
            Assert.Equal(new[] { "0.0042", "1.5", "3", "+25", "-5", "0" },
                new[] { Number(0.0042f, false), Number(1.5f, false), Number(3f, false), Number(25f, true), Number(-5f, true), Number(0f, true) });
            Assert.Throws<ArgumentOutOfRangeException>(() => AbilityStatsFormatting.Number(float.NaN, CultureInfo.InvariantCulture));
            Assert.Throws<ArgumentOutOfRangeException>(() => AbilityStatsFormatting.UnitToken((AbilityStatUnit)99));
        }

        /// <summary>
        /// Builds a stereo 8000 Hz file with an odd-sized LIST chunk padded to 4 bytes and a data
        /// chunk declared one byte longer than its samples, followed by a single zero byte.
        /// </summary>
        private static byte[] Wav(short format, short bits, params short[] samples)
        {
            using var data = new MemoryStream();
            using var writer = new BinaryWriter(data);
            writer.Write("RIFF".ToCharArray()); writer.Write(36 + samples.Length * 2); writer.Write("WAVE".ToCharArray());
            writer.Write("LIST".ToCharArray()); writer.Write(3); writer.Write(new byte[] { 1, 2, 3, 0 });
            writer.Write("fmt ".ToCharArray()); writer.Write(16); writer.Write(format); writer.Write((short)2); writer.Write(8000);
            writer.Write(32000); writer.Write((short)4); writer.Write(bits);
            writer.Write("data".ToCharArray()); writer.Write(samples.Length * 2 + 1);
            foreach (short sample in samples) writer.Write(sample);
            writer.Write((byte)0);
            return data.ToArray();
        }

        [Fact]
        public void WavDecodesInterleavedPcm16AndRefusesAnythingElse()
        {
            // Five samples fill only two whole stereo frames, so four samples are kept, each
            // divided by 32768; for example, 16384 becomes 0.5 and -32768 becomes -1.
            var audio = WavPcm16.Decode(Wav(1, 16, 16384, -32768, 0, 32767, 5));
            Assert.Equal(2, audio.Channels);
            Assert.Equal(8000, audio.SampleRate);
            Assert.Equal(new[] { 0.5f, -1f, 0f, 32767f / 32768f }, audio.Samples);
            // Rejects a non-PCM format, 8-bit samples, a file cut at 40 bytes (inside the fmt
            // chunk, after the 12-byte header, the LIST chunk and the fmt header), and 12 zero
            // bytes.
            Assert.Throws<InvalidDataException>(() => WavPcm16.Decode(Wav(3, 16, 1, 2)));
            Assert.Throws<InvalidDataException>(() => WavPcm16.Decode(Wav(1, 8, 1, 2)));
            Assert.Throws<InvalidDataException>(() => WavPcm16.Decode(Wav(1, 16, 1, 2)[..40]));
            Assert.Throws<InvalidDataException>(() => WavPcm16.Decode(new byte[12]));
        }

        [Fact]
        public void HoldSoundPlaysOncePerOperationAndOnlyTheFirstLaunchCounts()
        {
            var state = new AbilitySfxState();
            Guid operation = Guid.NewGuid();
            // A failure gives feedback; a grab plays the hold sound only for telekinesis and only
            // once per operation; only the first launch counts, and a switch interrupts.
            Assert.Equal(SfxCommand.Feedback, state.Receive(AbilityEffectKind.Failed, "shift", operation));
            Assert.Equal(SfxCommand.None, state.Receive(AbilityEffectKind.Grabbed, "shift", operation));
            Assert.Equal(SfxCommand.Hold, state.Receive(AbilityEffectKind.Grabbed, "telekinesis", operation));
            Assert.Equal(SfxCommand.None, state.Receive(AbilityEffectKind.Grabbed, "telekinesis", operation));
            Assert.Equal(SfxCommand.Launch, state.Receive(AbilityEffectKind.Thrown, "telekinesis", operation));
            Assert.Equal(SfxCommand.None, state.Receive(AbilityEffectKind.ImpulseCommitted, "telekinesis", operation));
            Assert.Equal(SfxCommand.Interrupt, state.Receive(AbilityEffectKind.AbilitySwitched, "shift", operation));
        }

        private static PlayerSorceryData Awakened(long fragments)
        {
            // Builds a version 6 record with the given fragments and passes it through the dream
            // awakening.
            var data = new PlayerSorceryData { version = 6, fragments = fragments };
            SorceryProgression.AwakenInDream(data);
            return data;
        }

        [Fact]
        public void UpgradesCostTheirTargetLevelAndRefuseStaleOrUnaffordableRequests()
        {
            // The rules read a fresh config file in the temp folder.
            var rules = new LevelProgressionRules(new ConfigFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg"), true));
            var data = Awakened(5);
            // A record that has not awakened cannot buy capacity even with fragments.
            Assert.False(rules.Quote(new PlayerSorceryData { version = 6, fragments = 5 }, UpgradeKind.Capacity).CanPurchase);
            var quote = rules.Quote(data, UpgradeKind.Capacity);
            Assert.Equal(2, quote.Cost);
            // A purchase whose level differs from the quoted one is refused; the matching one
            // costs 2, leaving 3.
            Assert.False(rules.Purchase(data, UpgradeKind.Capacity, null, null, quote.Level + 1));
            Assert.True(rules.Purchase(data, UpgradeKind.Capacity, null, null, quote.Level));
            Assert.Equal(3, data.fragments);
            // The two ability purchases use up the remaining 3 fragments and raise shift to level
            // 2, while its power stays 0.
            Assert.True(rules.Purchase(data, UpgradeKind.Ability, "shift", null, 0));
            Assert.True(rules.SelectPower(data, "shift", null, 0));
            Assert.True(rules.Purchase(data, UpgradeKind.Ability, "shift", null, 1));
            Assert.Equal((2, 0, 0L), (SorceryProgression.FindAbility(data, "shift").level, SorceryProgression.FindAbility(data, "shift").power, data.fragments));
            Assert.False(rules.Quote(data, UpgradeKind.Modifier, "shift", "airShift").CanPurchase);
        }

        [Fact]
        public void ModifiersAndSlotsAreBoughtOnlyOnceAwakenedAndAtTheirPrice()
        {
            var data = Awakened(74);
            // Without awakening the modifier is refused; the first buy costs 25 (74 to 49), and
            // buying the same modifier again is refused.
            Assert.False(DreamProgressionEconomy.BuyModifier(new PlayerSorceryData { fragments = 100 }, "shift", "airShift"));
            Assert.True(DreamProgressionEconomy.BuyModifier(data, "shift", "airShift"));
            Assert.False(DreamProgressionEconomy.BuyModifier(data, "shift", "airShift"));
            Assert.Equal(49, data.fragments);
            // Slot 1 costs 50, so it fails at 49; slot 2 cannot be bought before slot 1, and slot
            // 3 is refused even with a large balance.
            Assert.False(DreamProgressionEconomy.BuySlot(data, 1));
            data.fragments = 50;
            Assert.False(DreamProgressionEconomy.BuySlot(data, 2));
            Assert.True(DreamProgressionEconomy.BuySlot(data, 1));
            Assert.Equal((2, 0L, 50L), (data.slots.Count, data.fragments, data.slotFragmentsSpent));
            data.fragments = 1_000_000;
            Assert.True(DreamProgressionEconomy.BuySlot(data, 2));
            Assert.False(DreamProgressionEconomy.BuySlot(data, 3));
        }
    }
}
