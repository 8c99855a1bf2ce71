// Stand-in for the engine's saved settings (UnityEngine.PlayerPrefs): strings, ints and floats kept in
// <Application.persistentDataPath>/PlayerPrefs.json, loaded lazily (again when that path changes), written by Save.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly object gate = new object();
        static string loadedFrom;
        static Dictionary<string, string> strings;
        static Dictionary<string, int> ints;
        static Dictionary<string, float> floats;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static void Load()
        {
            string path = FilePath;
            if (path == loadedFrom) return;
            loadedFrom = path;
            // A change of persistentDataPath drops every unsaved value and reloads from the file
            // at the new path.
            strings = new Dictionary<string, string>(); ints = new Dictionary<string, int>(); floats = new Dictionary<string, float>();
            if (!File.Exists(path)) return;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var root = doc.RootElement;
                if (root.TryGetProperty("strings", out var s)) foreach (var p in s.EnumerateObject()) strings[p.Name] = p.Value.GetString();
                if (root.TryGetProperty("ints", out var i)) foreach (var p in i.EnumerateObject()) ints[p.Name] = p.Value.GetInt32();
                if (root.TryGetProperty("floats", out var f)) foreach (var p in f.EnumerateObject()) floats[p.Name] = p.Value.GetSingle();
            }
            catch (JsonException e) { Debug.Log("PlayerPrefs: unreadable " + path + ": " + e.Message); }
        }

        static void Remove(string key) { strings.Remove(key); ints.Remove(key); floats.Remove(key); }

        /// <summary>
        /// Every call here locks gate, so any thread may use these methods, while Unity's
        /// PlayerPrefs throws when called off the main thread.
        /// </summary>
        public static string GetString(string key, string defaultValue) { lock (gate) { Load(); return strings.TryGetValue(key, out var v) ? v : defaultValue; } }
        public static float GetFloat(string key, float defaultValue = 0f) { lock (gate) { Load(); return floats.TryGetValue(key, out var v) ? v : defaultValue; } }
        public static void SetString(string key, string value) { lock (gate) { Load(); Remove(key); strings[key] = value ?? ""; } }
        public static void SetFloat(string key, float value) { lock (gate) { Load(); Remove(key); floats[key] = value; } }
        public static bool HasKey(string key) { lock (gate) { Load(); return strings.ContainsKey(key) || ints.ContainsKey(key) || floats.ContainsKey(key); } }
        public static void DeleteKey(string key) { lock (gate) { Load(); Remove(key); } }
        public static void DeleteAll() { lock (gate) { Load(); strings.Clear(); ints.Clear(); floats.Clear(); } }

        public static void Save()
        {
            lock (gate)
            {
                Load();
                Directory.CreateDirectory(Path.GetDirectoryName(loadedFrom));
                string json = JsonSerializer.Serialize(new { strings, ints, floats }, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(loadedFrom, json);
            }
        }
    }
}
