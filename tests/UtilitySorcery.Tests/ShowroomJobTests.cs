using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using ElbeTec.Dreams;
using UnityEngine;
using UnityEngine.UI;
using UtilitySorcery.Example;
using Xunit;

namespace UtilitySorcery.Tests
{
    /// <summary>Jobs 26-27: the dream showroom with its spawn markers, and the dream music and ambience.</summary>
    public class ShowroomJobTests
    {
        /// <summary>A world whose config has the debug mode on, past the dream run's first handshake.</summary>
        private static TestWorld DebugWorld()
        {
            var world = new TestWorld(ProgressionJobTests.DebugFolder());
            world.Frames(350);
            return world;
        }

        private static void Look(TestWorld world, Vector3 point)
        {
            world.Player.SetLookDir(point - world.Player.m_eye.position);
            world.Frames(3);
        }

        [Fact]
        public void ShowroomPlacesAMarkerSetsItsTypesAndExportsThem()
        {
            using var world = DebugWorld();
            // The hammer lying by the spawn point, picked up and taken in hand from the hotbar.
            Look(world, StandInWorld.Hammer);
            UnityEngine.Input.Press(KeyCode.E);
            world.Frames(3);
            var hammer = world.Player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_hammer");
            UnityEngine.Input.Press(KeyCode.Alpha1 + hammer.m_gridPos.x);
            world.Frames(3);
            world.Type("sorcery dream showroom forestcrypt");
            world.Frames(150);
            Vector3 landing = world.Player.transform.position;
            Assert.True(landing.y > 7000f, world.Output);

            // The landing lies outside the hall's first door; the hall's floor starts 1.6 m ahead.
            Vector3 spot = landing + world.Player.transform.forward * 2.6f;
            int Markers() => int.Parse(Regex.Matches(world.Output, "Маркеров: (\\d+)").Last().Groups[1].Value);
            int before = Markers();
            Look(world, spot);
            UnityEngine.Input.Press(KeyCode.Mouse0);
            world.Frames(3);
            Assert.Equal(before + 1, Markers());

            Look(world, spot + Vector3.up * .5f);
            UnityEngine.Input.Hold(KeyCode.LeftShift, true);
            UnityEngine.Input.Press(KeyCode.E);
            world.Frames(3);
            UnityEngine.Input.Hold(KeyCode.LeftShift, false);
            var buttons = Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<Button>();
            buttons.Single(b => b.GetComponentInChildren<Text>().text.EndsWith("Enemy")).onClick.Invoke();
            buttons.Single(b => b.GetComponentInChildren<Text>().text == "Apply").onClick.Invoke();
            world.Frames(3);

            string export = world.Type("sorcery dream mark export");
            string file = Path.Combine(world.DataFolder, "BepInEx", "config", "UtilitySorcery", "Dreams", "spawn_points.json");
            Assert.Contains(file, export);
            Assert.Contains("\"types\":[\"Loot\",\"Enemy\"]", File.ReadAllText(file));
        }
        /// <summary>A catalog of one marker in the first room of the embedded room catalog.</summary>
        private static string OneMarker(string marker) =>
            "{\"version\":2,\"roomCatalogVersion\":3,\"rooms\":[{\"id\":\"" + DreamCatalogData.Current.Rooms[0].id +
            "\",\"markers\":[" + marker + "]}]}";

        [Theory]
        [InlineData("{\"id\":\"m\",\"type\":\"Exit\",\"position\":[0,0,0],\"yaw\":90}", "[\"Exit\"]")]
        [InlineData("{\"id\":\"m\",\"types\":[\"Exit\",\"Loot\",\"Enemy\"],\"position\":[0,0,0],\"yaw\":0}", "[\"Loot\",\"Enemy\",\"Exit\"]")]
        public void SpawnPointsLoadAsOrderedTypesAndRoundTrip(string marker, string types)
        {
            var catalog = DreamSpawnPointCatalog.Load(OneMarker(marker));
            string json = catalog.Json();
            Assert.Contains("\"types\":" + types, json);
            Assert.DoesNotContain("\"type\"", json);
            Assert.Equal(json, DreamSpawnPointCatalog.Load(json).Json());
        }

        [Theory]
        [InlineData("{\"id\":\"m\",\"type\":\"Exit\",\"types\":[\"Exit\"],\"position\":[0,0,0],\"yaw\":0}")]
        [InlineData("{\"id\":\"m\",\"types\":[\"Boss\"],\"position\":[0,0,0],\"yaw\":0}")]
        [InlineData("{\"id\":\"m\",\"types\":[\"Loot\",\"Loot\"],\"position\":[0,0,0],\"yaw\":0}")]
        [InlineData("{\"id\":\"m\",\"types\":[],\"position\":[0,0,0],\"yaw\":0}")]
        [InlineData("{\"id\":\"m\",\"types\":[\"Loot\"],\"position\":[0,0,99],\"yaw\":0}")]
        [InlineData("{\"id\":\"m\",\"types\":[\"Loot\"],\"position\":[0,0,0],\"yaw\":360}")]
        [InlineData("{\"id\":\"m n\",\"types\":[\"Loot\"],\"position\":[0,0,0],\"yaw\":0}")]
        [InlineData("{\"id\":\"m\",\"types\":[\"Loot\"],\"position\":[0,0,0],\"yaw\":0},{\"id\":\"m\",\"types\":[\"Exit\"],\"position\":[0,0,0],\"yaw\":0}")]
        public void SpawnPointsRejectInvalidMarkers(string markers)
        {
            Assert.Throws<InvalidDataException>(() => DreamSpawnPointCatalog.Load(OneMarker(markers)));
        }

        [Fact]
        public void WorkspaceCyclesSetsTypesKeepsDataOnRejectAndImportsWhatItExported()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sorcery-tests", Guid.NewGuid().ToString("N"));
            string room = DreamCatalogData.Current.Rooms[0].id;
            var workspace = new DreamMarkerWorkspace(folder);
            workspace.Edit(c =>
            {
                c.rooms.Clear();
                c.rooms.Add(new DreamRoomMarkers { id = room, markers = {
                    new DreamSpawnMarkerData { id = "m", types = new[] { "Exit", "Merchant" }, position = new[] { 0f, 0f, 0f } } } });
            });
            // Cycling takes the first type's successor alone, and wraps after Exit.
            workspace.Cycle(room, "m");
            Assert.Equal(new[] { "Craftsman" }, workspace.Data.Markers(room).Single().Types);
            workspace.SetTypes(room, "m", new[] { "Exit" });
            workspace.Cycle(room, "m");
            Assert.Equal(new[] { "Loot" }, workspace.Data.Markers(room).Single().Types);
            Assert.Throws<InvalidDataException>(() => workspace.SetTypes(room, "m", new string[0]));
            Assert.Equal(new[] { "Loot" }, workspace.Data.Markers(room).Single().Types);

            workspace.SetTypes(room, "m", new[] { "Exit", "Enemy" });
            workspace.Export();
            workspace.SetTypes(room, "m", new[] { "Loot" });
            workspace.Import();
            Assert.Equal(new[] { "Enemy", "Exit" }, workspace.Data.Markers(room).Single().Types);
            // A fresh workspace reads the working file the import wrote.
            Assert.Equal(new[] { "Enemy", "Exit" }, new DreamMarkerWorkspace(folder).Data.Markers(room).Single().Types);
        }

        /// <summary>The dungeon track (its intro, then the loop) and the crypt's loop replace the game's music,
        /// ambient loop and weather sounds in the dream, and waking hands them back.</summary>
        [Fact]
        public void DreamTakesOverMusicAndAmbienceAndWakingHandsThemBack()
        {
            using var world = new TestWorld(ProgressionJobTests.DebugFolder());
            var music = typeof(MusicMan).GetField("m_currentMusic", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var loop = (AudioSource)typeof(AudioMan).GetField("m_ambientLoopSource", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(AudioMan.instance);
            string Music() => ((MusicMan.NamedMusic)music.GetValue(MusicMan.instance))?.m_name;
            // The crypt's night fog tells the dream's render from the world's.
            EnvMan.instance.m_environments.Find(e => e.m_name == "Crypt").m_fogColorNight = Color.red;
            for (int i = 0; i < 150 && !DreamRunManager.Current.CanOpenShowroom; i++) EngineLoop.RunSeconds(0.2f, 0.02f);
            Assert.Equal("meadows", Music());
            Assert.Equal("wind", loop.clip.name);
            var weather = ((GameObject)typeof(EnvMan).GetField("m_currentEnvObject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(EnvMan.instance)).GetComponent<AudioSource>();

            // The floor's enemies strike the player meanwhile; it outlasts them.
            world.Player.SetGodMode(true);
            world.Type("sorcery dream create");
            EngineLoop.RunSeconds(1f, 0.02f);
            world.Type("sorcery dream enter");
            for (int i = 0; i < 200 && !(DreamRunManager.Current.Active && world.Type("sorcery dream status").Contains("state=Active")); i++)
                EngineLoop.RunSeconds(0.2f, 0.02f);
            EngineLoop.RunSeconds(5f, 0.02f);
            // The host prints what is heard: the intro, then the loop.
            Assert.Matches(@"\[Heard\] music: UtilitySorcery\.Dreams\.TheNorthernPath\.Intro\r?\n(.*\n)*\[Heard\] music: UtilitySorcery\.Dreams\.TheNorthernPath\r?\n",
                world.Output);
            Assert.DoesNotContain("[DreamMusic] The Northern Path unavailable", world.Output);
            Assert.Contains("[DreamAmbient] profile=Crypt", world.Output);
            Assert.Contains("[DreamAtmosphere] profile=Crypt", world.Output);
            // The game's music cannot start; the crypt's loop replaces the wind.
            Assert.Equal("UtilitySorcery.Dreams.TheNorthernPath", Music());
            Assert.True(MusicMan.instance.StartMusic("meadows"));
            EngineLoop.RunSeconds(1f, 0.02f);
            Assert.Equal("UtilitySorcery.Dreams.TheNorthernPath", Music());
            Assert.Equal("crypt", loop.clip.name);
            Assert.True(weather.mute);
            // The frame's render of the main camera has the crypt's night fog, and the world's own fog after it.
            Color fog = default, outside = RenderSettings.fogColor;
            Camera.CameraCallback read = c => fog = RenderSettings.fogColor;
            Camera.onPreCull += read;
            try { world.Frames(1); }
            finally { Camera.onPreCull -= read; }
            Assert.Equal(Color.red, fog);
            Assert.Equal(outside, RenderSettings.fogColor);

            world.Type("sorcery dream wake");
            for (int i = 0; i < 200 && (DreamRunManager.Current.Active || world.Player.transform.position.y > 100f); i++)
                EngineLoop.RunSeconds(0.2f, 0.02f);
            EngineLoop.RunSeconds(5f, 0.02f);
            Assert.Equal("wind", loop.clip.name);
            Assert.False(weather.mute);
            Assert.Equal("meadows", Music());
        }

        [Fact]
        public void SafeRoomMusicTakesAKindOnlyAfterItHeldAndStartsOverOnANewFloor()
        {
            var state = new DreamSafeRoomMusicState();
            Assert.Null(state.Update("run", 1, DreamEncounterKind.Merchant, 10f));
            Assert.Null(state.Update("run", 1, DreamEncounterKind.Merchant, 11.4f));
            Assert.Equal(DreamEncounterKind.Merchant, state.Update("run", 1, DreamEncounterKind.Merchant, 11.5f));
            // Stepping out and back in restarts the wait; the shown kind holds meanwhile.
            Assert.Equal(DreamEncounterKind.Merchant, state.Update("run", 1, null, 12f));
            Assert.Equal(DreamEncounterKind.Merchant, state.Update("run", 1, DreamEncounterKind.Campfire, 13f));
            Assert.Equal(DreamEncounterKind.Campfire, state.Update("run", 1, DreamEncounterKind.Campfire, 14.5f));
            // A new revision, or leaving the run, goes back to the dungeon track at once.
            Assert.Null(state.Update("run", 2, DreamEncounterKind.Campfire, 15f));
            Assert.Equal(DreamEncounterKind.Campfire, state.Update("run", 2, DreamEncounterKind.Campfire, 16.5f));
            Assert.Null(state.Update(null, 0, DreamEncounterKind.Campfire, 17f));
            Assert.Null(state.Update("run", 2, DreamEncounterKind.Campfire, 17.1f));
        }
        [Fact]
        public void DreamMusicPlaysTheIntroOnceThroughThenTheLoopAndKeepsOwnershipThroughTheStopFade()
        {
            var playback = new DreamMusicPlayback();
            Assert.True(playback.Update(true, true, false));
            // Silence before the intro was heard, or during a fade, is no end of the intro.
            Assert.False(playback.AdvanceIntro(true, true, false, false));
            Assert.False(playback.AdvanceIntro(true, true, true, false));
            Assert.False(playback.AdvanceIntro(true, true, false, true));
            Assert.True(playback.AdvanceIntro(true, true, false, false));
            Assert.True(playback.IntroCompleted);
            Assert.False(playback.AdvanceIntro(true, true, false, false));
            // Waking stops the music but keeps the player until the native music is silent; the next
            // dream starts with the intro again.
            Assert.True(playback.Update(false, true, false));
            Assert.False(playback.Playing);
            Assert.False(playback.Update(false, true, true));
            playback.AdvanceIntro(false, false, false, false);
            Assert.False(playback.IntroCompleted);
        }

        [Theory]
        [InlineData(true, false, false, false, 0)]
        [InlineData(true, false, true, false, 1)]
        [InlineData(true, false, false, true, 1)]
        [InlineData(false, true, true, false, 0)]
        [InlineData(false, false, true, false, 2)]
        public void DreamMusicKeepsQueuesOrCancelsThePendingChange(bool current, bool queued, bool hasQueued, bool stopping, int expected)
        {
            Assert.Equal((DreamMusicSelection)expected, DreamMusicPlayback.Select(current, queued, hasQueued, stopping));
        }
    }
}
