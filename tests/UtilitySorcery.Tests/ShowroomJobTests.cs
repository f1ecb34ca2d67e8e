using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace UtilitySorcery.Tests
{
    /// <summary>Jobs 26-27: the dream showroom with its spawn markers, and the dream music and ambience.</summary>
    public class ShowroomJobTests
    {
        /// <summary>A world whose config has the debug mode on, past the dream run's first handshake.</summary>
        private static TestWorld DebugWorld()
        {
            string data = Path.Combine(Path.GetTempPath(), "sorcery-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(data, "BepInEx", "config", "torrorex.utilitysorcery.cfg"), "[Progression]\nDebugMode = true\n");
            var world = new TestWorld(data);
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
            var hammer = world.Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Hammer"), 1);
            world.Player.EquipItem(hammer);
            world.Type("sorcery dream showroom forestcrypt");
            world.Frames(150);
            Vector3 landing = world.Player.transform.position;
            Assert.True(landing.y > 7000f, world.Output);

            // The landing lies outside the hall's first door; the hall's floor starts 1.6 m ahead.
            Vector3 spot = landing + world.Player.transform.forward * 2.6f;
            Look(world, spot);
            UnityEngine.Input.Press(KeyCode.Mouse0);
            world.Frames(3);
            Assert.Contains("Маркеров: 1", world.Output);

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
    }
}
