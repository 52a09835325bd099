using System.IO;
using System.Linq;
using BepInEx.Logging;
using IxleLio;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoastalFishing.Tests
{
    /// <summary>Loads the plug-in once per run, as example/ does, and starts each test from a fresh scene.</summary>
    public abstract class HostTest
    {
        private static bool _loaded;

        protected HostTest()
        {
            if (!_loaded)
            {
                _loaded = true;
                if (Directory.Exists(BepInEx.Paths.ConfigPath)) Directory.Delete(BepInEx.Paths.ConfigPath, true);
                var loader = new GameObject("BepInEx_Manager");
                Object.DontDestroyOnLoad(loader);
                loader.AddComponent<Plugin>();
            }
            Game.ResetScene();
            Random.InitState(1);
            Game.StartGame();
        }

        /// <summary>Runs frames of 1/30 s for the given simulated time.</summary>
        protected static void Run(float seconds)
        {
            for (float t = 0f; t < seconds; t += 1f / 30f) Scene.RunFrame(1f / 30f);
        }

        protected static int LogIndex(string text) => ManualLogSource.Lines.FindIndex(l => l.Contains(text));

        protected static string[] Messages => MessageHud.instance.m_shown.Select(m => m.text).ToArray();

        protected static string[] RunCommand(string line)
        {
            var console = global::Console.instance;
            int from = console.m_output.Count;
            console.TryRunCommand(line);
            return console.m_output.Skip(from).ToArray();
        }
    }
}
