using System;
using System.IO;
using UnityEngine;
using UtilitySorcery.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UtilitySorcery.Tests
{
    /// <summary>
    /// Starts the example's world (the same start the example runs) in a fresh data folder and
    /// records what the game prints. The engine is one per process, so tests run one at a time.
    /// </summary>
    public sealed class TestWorld : IDisposable
    {
        private readonly StringWriter output = new();
        private readonly TextWriter console = System.Console.Out;
        public readonly string DataFolder;
        public readonly StandInWorld World;

        public TestWorld(string dataFolder = null)
        {
            DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "sorcery-tests", Guid.NewGuid().ToString("N"));
            System.Console.SetOut(output);
            EngineLoop.ExceptionThrown += Record;
            World = StandInWorld.Start(DataFolder);
        }

        public Player Player => World.Player;

        /// <summary>Everything printed since the world started.</summary>
        public string Output => output.ToString();

        public string Type(string line)
        {
            int start = output.GetStringBuilder().Length;
            World.Type(line);
            return output.ToString().Substring(start);
        }

        public void Frames(int count) => EngineLoop.RunFrames(count, StandInWorld.FrameTime);

        private void Record(Exception exception) => output.WriteLine("[Frame exception] " + exception);

        public void Dispose()
        {
            try { World.Dispose(); }
            finally
            {
                EngineLoop.ExceptionThrown -= Record;
                System.Console.SetOut(console);
            }
        }
    }
}
