using System;
using System.IO;
using System.Linq;
using Talsaro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Talsaro.Tests
{
    /// <summary>One game for every test, booted through the player's own start, with its saves in a temporary folder.</summary>
    public sealed class GameFixture
    {
        public static readonly System.Collections.Generic.List<string> Log = new System.Collections.Generic.List<string>();
        public static readonly System.Collections.Generic.List<string> Errors = new System.Collections.Generic.List<string>();

        public GameFixture()
        {
            var home = Path.Combine(Path.GetTempPath(), "talsaro-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            Application.logMessageReceived += (msg, st, type) =>
            {
                lock (Log) Log.Add(msg);
                if (type == LogType.Error || type == LogType.Exception) lock (Errors) Errors.Add(msg + "\n" + st);
            };
            Loop.Boot(typeof(Game).Assembly);
            Play.Until(() => Log.Any(l => l.StartsWith("[Boot] main menu ready")), 600);
            // The music is synthesised on a task, so this waits on the wall clock.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!AudioManager.Ready && clock.Elapsed.TotalSeconds < 120) { Play.Frames(1); System.Threading.Thread.Sleep(5); }
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }

    /// <summary>Drives the shared game: fixed 1/60 s frames, menu buttons and test input.</summary>
    public static class Play
    {
        public static void Frames(int n) { for (int i = 0; i < n; i++) Loop.Step(1f / 60f); }
        public static void Seconds(float s) => Frames(Mathf.CeilToInt(s * 60f));
        public static void Until(Func<bool> done, int maxFrames = 60 * 20)
        {
            for (int i = 0; i < maxFrames; i++) { if (done()) return; Loop.Step(1f / 60f); }
            Assert.True(done(), "condition not reached in time; errors: " + string.Join("\n", GameFixture.Errors.Take(5)));
        }

        public static GameObject Find(string name) => UnityEngine.Object.FindObjectsByType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == name);
        public static GameObject FindButton(string label) => UnityEngine.Object.FindObjectsByType<Button>().Select(b => b.gameObject).FirstOrDefault(g => g.name == "Btn_" + label || g.name.StartsWith("Btn_" + label));
        /// <summary>Presses the menu button whose label starts with the given text, then lets a frame run.</summary>
        public static void Press(string label)
        {
            var go = FindButton(label);
            Assert.True(go != null, "no button " + label);
            go.GetComponent<Button>().onClick.Invoke();
            Frames(2);
        }

        /// <summary>From wherever the game is, back to the title and into a fresh game in the given slot.</summary>
        public static void NewGame(int slot = 1, string name = "Tester", string archetype = null)
        {
            Game.I.ShowMainMenu();
            Frames(3);
            SaveSystem.Delete(slot);
            Game.I.NewGame(new PlayerState { heroName = name, archetype = archetype ?? "Bladeward" }, slot);
            Until(() => Game.Player != null && Game.Region == "shallows", 600);
            Seconds(1.5f);
        }
    }
}
