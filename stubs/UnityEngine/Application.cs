// Stand-in for Unity's player services (UnityEngine.Application, Time, Screen, Cursor, CursorLockMode, CursorMode,
// PlayerPrefs, JsonUtility): a player (not the editor) on a 1920 x 1080 screen whose time steps 1/60 s a frame.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Application
    {
        static string root, persistent;

        public static bool isEditor => false;
        public static string version => "0.1";
        public static bool isFocused => Engine.focused;
        public static int targetFrameRate { get; set; } = -1;

        // The game's assets folder: 002_Assets in the repository, found upwards from the current folder
        // (or from the program's) unless GAMEORIENT_ROOT names the repository.
        public static string dataPath => Path.Combine(Root, "002_Assets");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        // GAMEORIENT_DATA, else GameOrient in the user's local application data folder.
        public static string persistentDataPath
        {
            get
            {
                if (persistent != null) return persistent;
                string dir = Environment.GetEnvironmentVariable("GAMEORIENT_DATA");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "GameOrient");
                Directory.CreateDirectory(dir);
                return persistent = Path.GetFullPath(dir);
            }
        }

        static string Root
        {
            get
            {
                if (root != null) return root;
                string env = Environment.GetEnvironmentVariable("GAMEORIENT_ROOT");
                if (!string.IsNullOrEmpty(env)) return root = Path.GetFullPath(env);
                foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                    for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                        if (Directory.Exists(Path.Combine(dir.FullName, "002_Assets"))) return root = dir.FullName;
                return root = Directory.GetCurrentDirectory();
            }
        }

        // Asked when the player would quit; any false keeps it running.
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;

        // The player quits at the end of the frame, unless wantsToQuit says no.
        public static void Quit() => Engine.quitAsked = true;

        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        internal static bool AskToQuit()
        {
            bool ok = true;
            if (wantsToQuit != null)
                foreach (Func<bool> ask in wantsToQuit.GetInvocationList()) ok &= ask();
            return ok;
        }

        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    public static class Time
    {
        internal const float Step = 1f / 60f;
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        public static float deltaTime => Step;
        public static float unscaledDeltaTime => Step;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked }

    public enum CursorMode { Auto }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    // Kept in PlayerPrefs.json under Application.persistentDataPath, written by Save (and when the player quits).
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> Ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> Floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> Strings { get; set; } = new Dictionary<string, string>();
        }

        static Store store;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Store Prefs
        {
            get
            {
                if (store != null) return store;
                try { if (File.Exists(FilePath)) store = JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)); }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: " + FilePath + " could not be read (" + e.Message + ")."); }
                return store ?? (store = new Store());
            }
        }

        public static bool HasKey(string key) => Prefs.Ints.ContainsKey(key) || Prefs.Floats.ContainsKey(key) || Prefs.Strings.ContainsKey(key);

        public static int GetInt(string key, int defaultValue = 0) => Prefs.Ints.TryGetValue(key, out int v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Prefs.Floats.TryGetValue(key, out float v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Prefs.Strings.TryGetValue(key, out string v) ? v : defaultValue;

        public static void SetInt(string key, int value) { Forget(key); Prefs.Ints[key] = value; }
        public static void SetFloat(string key, float value) { Forget(key); Prefs.Floats[key] = value; }
        public static void SetString(string key, string value) { Forget(key); Prefs.Strings[key] = value; }

        static void Forget(string key)
        {
            Prefs.Ints.Remove(key);
            Prefs.Floats.Remove(key);
            Prefs.Strings.Remove(key);
        }

        public static void Save()
        {
            if (store == null) return;
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(store));
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(tmp, FilePath);
        }
    }

    // The public fields of an object to JSON and back; a null string is written as "", as Unity writes it.
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new NullStringAsEmpty() },
        };

        sealed class NullStringAsEmpty : System.Text.Json.Serialization.JsonConverter<string>
        {
            public override bool HandleNull => true;
            public override string Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions o) => reader.GetString();
            public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions o) => writer.WriteStringValue(value ?? "");
        }

        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), options);

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }
}
