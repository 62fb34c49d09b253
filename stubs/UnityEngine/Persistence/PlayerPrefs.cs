// Stand-in for Unity's PlayerPrefs: string preferences kept in prefs.json under persistentDataPath.
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly object Gate = new object();
        static Dictionary<string, string> values;
        static string loadedFrom;

        public static string GetString(string key, string defaultValue)
        {
            lock (Gate) return Store().TryGetValue(key, out var v) ? v : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            lock (Gate) Store()[key] = value ?? "";
        }

        /// <summary>Writes every key to disk; until then changes live only in this process.</summary>
        public static void Save()
        {
            lock (Gate)
            {
                var store = Store();
                var options = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
                string tmp = loadedFrom + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(store, options));
                File.Move(tmp, loadedFrom, true);
            }
        }

        // Loaded on first use, and again if persistentDataPath has moved since (unsaved changes are dropped then).
        static Dictionary<string, string> Store()
        {
            string file = Path.Combine(Application.persistentDataPath, "prefs.json");
            if (values != null && file == loadedFrom) return values;
            values = new Dictionary<string, string>();
            loadedFrom = file;
            if (File.Exists(file))
            {
                try { values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? values; }
                catch (JsonException e) { Debug.LogWarning($"PlayerPrefs: ignoring unreadable {file}: {e.Message}"); }
            }
            return values;
        }
    }
}
