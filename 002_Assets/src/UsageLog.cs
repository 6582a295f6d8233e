using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;

namespace GameOrient
{
    /// One log line per run, when the run ends: how long the player was there
    /// and how much of it (0-100) was active. A minute with no input counts as idle.
    public sealed partial class UsageLog : MonoBehaviour
    {
        const string Url = "https://logapp.example/api/logapp/gameorient_version_check";
        const float IdleAfter = 60f;

        const int WaitAtMost = 4;

        static UsageLog instance;
        static string dayId;

        float runSeconds, activeSeconds, sinceInput;
        readonly DateTime started = DateTime.Now;
        bool quitting, sent;

        internal static string EditorMark
        {
            get
            {
                string name = PcName;
                if (name == null) return Application.isEditor ? ",Dev_Unity" : "";
                return "," + name + (Application.isEditor ? "_Unity" : "");
            }
        }

        // "Lanmenia AS/logg-navn.txt" in the roaming application data folder. No file
        // gives null. Only ASCII letters, digits, '-' and '_' are kept, at most 40 of them.
        static string PcName
        {
            get
            {
                try
                {
                    string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanmenia AS", "logg-navn.txt");
                    if (!System.IO.File.Exists(path)) return null;
                    string name = new string(System.IO.File.ReadAllText(path).Where(c => c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '_')).Take(40).ToArray());
                    return name.Length > 0 ? name : null;
                }
                catch { return null; }
            }
        }

        static bool Silent
        {
            get
            {
                try { return System.IO.File.Exists(System.IO.Path.Combine(GameData.Local, "ikke-logg.txt")); }
                catch { return false; }
            }
        }

        // The newest version the call knows about, or null when it could not tell.
        // Behind says no there.
        public static string Latest { get; private set; }

        // Set when the call or the page behind it cannot be reached.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() { instance = null; Latest = null; CheckFailed = false; dayId = null; }
        public static bool CheckFailed { get; private set; }

        // Behind Latest, comparing number by number — "0.10.0" is newer than "0.9.0", which
        // a string comparison gets backwards.
        public static bool Behind
        {
            get
            {
                if (Latest == null) return false;
                string v = Application.version.Trim();
                int[] mine = Numbers(v), latest = Numbers(Latest);
                if (mine.Length == 0 || latest.Length == 0) return !string.Equals(Latest, v, StringComparison.OrdinalIgnoreCase);
                for (int i = 0; i < Math.Max(mine.Length, latest.Length); i++)
                {
                    int a = i < mine.Length ? mine[i] : 0, b = i < latest.Length ? latest[i] : 0;
                    if (a != b) return a < b;
                }
                return false;
            }
        }

        static int[] Numbers(string v) => System.Text.RegularExpressions.Regex.Matches(v, @"\d+")
            .Cast<System.Text.RegularExpressions.Match>().Select(m => int.TryParse(m.Value, out int n) ? n : 0).ToArray();

        // Created by the engine with no scene.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Create()
        {
            if (instance != null) return;
            new GameObject("UsageLog").AddComponent<UsageLog>();
        }

        void Awake()
        {
            if (instance != null && instance != this) { Destroy(gameObject); return; }
            instance = this;
            DontDestroyOnLoad(gameObject);
            Application.wantsToQuit += WantsToQuit;

            if (Silent) { StartCoroutine(DayOnly()); return; }
            Menus.LoadLanguage();
            StartCoroutine(Post(Json(("call", "update_checker_start"), ("version", Application.version),
                ("time", Stamp(started)), ("mastery", Mastery.AtStart), ("language", Language), ("pc", PcMark)),
                WaitAtMost,
                answer =>
                {
                    var v = (answer ?? "").Trim().Trim('"').Trim();
                    if (v.StartsWith("GameOrient", StringComparison.OrdinalIgnoreCase)) v = v.Substring("GameOrient".Length).Trim();
                    if (v.Length > 0 && v.Length < 40) Latest = v;
                },
                () => CheckFailed = true));
        }

        void OnDestroy()
        {
            if (instance == this)
                Application.wantsToQuit -= WantsToQuit;
        }

        static bool WantsToQuit()
        {
            if (instance == null || instance.sent) return true;
            SendThenQuit(Application.Quit);
            return false;
        }

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            runSeconds += dt;

            var keyboard = Keyboard.current;
            var mouse = Mouse.current;
            bool stirred = (keyboard != null && keyboard.anyKey.isPressed) ||
                           (mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed ||
                               mouse.middleButton.isPressed || mouse.delta.ReadValue() != Vector2.zero ||
                               mouse.scroll.ReadValue() != Vector2.zero));
            sinceInput = stirred ? 0f : sinceInput + dt;

            if (Application.isFocused && sinceInput < IdleAfter) activeSeconds += dt;
        }

        string EndReport()
        {
            int percent = runSeconds > 0f ? Mathf.Clamp(Mathf.RoundToInt(100f * activeSeconds / runSeconds), 0, 100) : 0;
            return Json(("call", "update_checker_end"),
                        ("version", Application.version),
                        ("time", Stamp(DateTime.Now)),
                        ("start", Stamp(started)),
                        ("active_seconds", Mathf.RoundToInt(activeSeconds)),
                        ("active_percent", percent),
                        ("mastery_start", Mastery.AtStart),
                        ("mastery", Mastery.Score),
                        ("language", Language),
                        ("pc", PcMark),
                        ("daily_rotating_id", dayId));
        }

        static string Stamp(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

        // The log's own code for Swedish is 'se'.
        static string Language => Lang.Code == "sv" ? "se" : Lang.Code;

        static string PcMark => EditorMark.Length > 0 ? EditorMark.Substring(1) : null;

        // Null fields are left out; ints are written as numbers in the invariant culture,
        // everything else as a string.
        static string Json(params (string k, object v)[] fields)
        {
            var s = new StringBuilder("{");
            foreach (var (k, v) in fields)
            {
                if (v == null) continue;
                if (s.Length > 1) s.Append(',');
                s.Append('"').Append(k).Append("\":");
                if (v is int i) s.Append(i.ToString(CultureInfo.InvariantCulture));
                else s.Append('"').Append(Escape(v.ToString())).Append('"');
            }
            return s.Append('}').ToString();
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

        public static void SendThenQuit(Action quit)
        {
            if (instance == null) { quit(); return; }
            if (instance.quitting) return;
            instance.quitting = true;
            instance.StartCoroutine(instance.Send(quit));
        }

        IEnumerator Send(Action quit)
        {
            // 4 seconds at most, and quit either way.
            if (!Dev.WasOn && !Silent && !CheckFailed) yield return Post(EndReport(), WaitAtMost, null);
            sent = true;
            quit();
        }

        static IEnumerator Post(string body, int timeout, Action<string> answered, Action failed = null)
        {
            using (var req = new UnityWebRequest(Url, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body)) { contentType = "application/json" };
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("accept", "*/*");
                req.timeout = timeout;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    TellDay(req);
                    KeepDayId(req);
                    answered?.Invoke(req.downloadHandler.text);
                }
                else
                {
                    Debug.Log($"GameOrient: bruksloggen nådde ikke serveren ({req.responseCode} {req.error})");
                    failed?.Invoke();
                }
            }
        }

        // One fetch and nothing else, for a run that is not logged: the day by the
        // server, or CheckFailed when the page cannot be reached.
        static IEnumerator DayOnly()
        {
            using (var req = UnityWebRequest.Head("https://logapp.example/"))
            {
                req.timeout = 20;
                yield return req.SendWebRequest();
                if (req.responseCode > 0) TellDay(req);
                else CheckFailed = true;
            }
        }

        // The id the server gives this player for the day, kept to go with the run's end line
        // (as daily_rotating_id), so the two lines of a run pair up; an answer without one keeps the last.
        static void KeepDayId(UnityWebRequest req)
        {
            string id = req.GetResponseHeader("daily_rotating_id");
            if (!string.IsNullOrEmpty(id)) dayId = id.Trim();
        }

        // The day by the server rather than the computer's clock.
        static void TellDay(UnityWebRequest req)
        {
            string date = req.GetResponseHeader("Date");
            if (!string.IsNullOrEmpty(date) && DateTime.TryParseExact(date.Trim(),
                "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime d))
            {
                Demo.ServerDay(d);
            }
        }
    }
}
