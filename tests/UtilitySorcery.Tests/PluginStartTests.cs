/*
 * Starts a test world with the plug-in and checks its startup log, its Harmony patches on Player
 * and the help text of its console commands. It then checks the output gathered before shutdown
 * for error and frame exception lines. A second test builds a world, disposes it and starts
 * another, so the plug-in must initialise again in the same process.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace UtilitySorcery.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void PluginStartsWithEveryPatchAndStopsCleanly()
        {
            string output;
            using (var world = new TestWorld())
            {
                Assert.Contains("Registered native skills torrorex.utilitysorcery.skill.shift, torrorex.utilitysorcery.skill.telekinesis; abilities=2", world.Output);
                Assert.DoesNotContain("initialization failed", world.Output);
                // The item visuals find the game's item material on every source item.
                Assert.DoesNotContain("could not be fully applied", world.Output);
                Assert.True(world.World.Plugin.enabled);
                Assert.Contains(Harmony.GetAllPatchedMethods(), method => method.DeclaringType == typeof(Player));
                string help = world.Type("help");
                Assert.Contains("sorcery", help);
                Assert.Contains("rus_debug", help);
                // The log is copied while the world still runs, and the error checks below read
                // that copy once the world has been disposed.
                output = world.Output;
            }
            Assert.DoesNotContain("[Error", output);
            Assert.DoesNotContain("[Frame exception]", output);
        }

        [Fact]
        public void WorldStartsAgainAfterShutdown()
        {
            // An empty using block builds and disposes a whole world, so the next one starts after
            // a full shutdown.
            using (new TestWorld()) { }
            using var world = new TestWorld();
            Assert.True(world.Output.Contains("abilities=2"), world.Output);
            Assert.DoesNotContain("initialization failed", world.Output);
        }
    }
}
