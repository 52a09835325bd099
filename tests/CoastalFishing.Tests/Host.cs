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
    public abstract class HostTest : System.IDisposable
    {
        /// <summary>
        /// Static, so the plug-in loads only once per test run; the assembly attribute keeps tests
        /// from running in parallel on this shared state.
        /// </summary>
        private static bool _loaded;
        private static readonly System.Collections.Generic.List<System.Exception> Errors = new();

        protected HostTest()
        {
            if (!_loaded)
            {
                _loaded = true;
                Scene.OnException = Errors.Add;
                // A fresh config directory makes the plug-in write its file from defaults, which
                // LoadTests reads back.
                if (Directory.Exists(BepInEx.Paths.ConfigPath)) Directory.Delete(BepInEx.Paths.ConfigPath, true);
                var loader = new GameObject("BepInEx_Manager");
                Object.DontDestroyOnLoad(loader);
                loader.AddComponent<Plugin>();
            }
            // Seeded after the reset and before the game starts, so every test sees the same
            // random rolls.
            Game.ResetScene();
            HaulHud.Hide(); // a haul cut off by the last test's failure leaves its HUD up
            Random.InitState(1);
            Game.StartGame();
        }

        /// <summary>A script that threw in a frame fails the test, as it would show in the game's log.</summary>
        public void Dispose()
        {
            // Copied and cleared before throwing, so the next test starts with no errors even when
            // this one fails.
            var errors = Errors.ToList();
            Errors.Clear();
            if (errors.Count > 0) throw new System.AggregateException(errors);
        }

        /// <summary>Runs frames of 1/30 s for the given simulated time.</summary>
        protected static void Run(float seconds)
        {
            // Stops once the summed steps reach the given time, so Run(1f) is about 30 frames.
            for (float t = 0f; t < seconds; t += 1f / 30f) Scene.RunFrame(1f / 30f);
        }

        /// <summary>Points the camera from the player's eyes at a point.</summary>
        protected static void Aim(Player p, Vector3 target)
        {
            // Eye height of 1.6 m above the player's feet.
            var eye = p.transform.position + Vector3.up * 1.6f;
            GameCamera.instance.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(target - eye));
        }

        /// <summary>Presses the buttons together for one frame, then releases them.</summary>
        protected static void Press(params string[] buttons)
        {
            foreach (var b in buttons) ZInput.SetButton(b, true);
            Scene.RunFrame(1f / 30f);
            foreach (var b in buttons) ZInput.SetButton(b, false);
        }

        /// <summary>Gear placed on the Karve's deck beside the player, with the camera on it.</summary>
        protected static T GearBeside<T>(Player p, string prefab) where T : GearBase
        {
            var gear = Object.Instantiate(IxleLio.PrefabFactory.Get(prefab)).GetComponent<T>();
            // 0.9 m to the player's right; OnKarve stands the player facing the bow, so this is
            // the ship's side.
            var at = p.transform.position + p.transform.right * 0.9f;
            gear.PlaceAt(at, p.transform.rotation, Karve);
            Run(0.1f);
            Aim(p, at + Vector3.up * 0.2f);
            return gear;
        }

        protected static ItemDrop.ItemData Give(Player p, string item, int amount = 1)
        {
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
            return p.GetInventory().GetAllItems().Last();
        }

        protected static Ship Karve => Object.FindAnyObjectByType<Ship>();

        /// <summary>The local player on the Karve's deck, 2 m aft of its middle, facing its bow.</summary>
        protected static Player OnKarve() => Game.SpawnPlayer(Karve.transform.TransformPoint(new Vector3(0f, 0.6f, -2f)));

        protected static int LogIndex(string text) => ManualLogSource.Lines.FindIndex(l => l.Contains(text));

        protected static string[] Messages => MessageHud.instance.m_shown.Select(m => m.text).ToArray();

        protected static string[] RunCommand(string line)
        {
            var console = global::Console.instance;
            // Only lines written by this command are returned, not earlier console output.
            int from = console.m_output.Count;
            console.TryRunCommand(line);
            return console.m_output.Skip(from).ToArray();
        }
    }
}
