// Stand-in for the Unity player: it makes the scene as the scene file would (a GameObject with the game's Main), runs
// the stand-in's player loop (UnityEngine.StandIn.Engine) and plays the commands read, one a line, from the file named
// on the command line or from standard input. The commands and the environment variables: README.md, "Start the game".
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;

namespace Player
{
    public static class Program
    {
        const double QuitSeconds = 60;

        static int Main(string[] args)
        {
            if (args.Length > 1 || (args.Length == 1 && !File.Exists(args[0])))
            {
                Console.Error.WriteLine("usage: Player [script]   (commands from the script, else from standard input)");
                return 2;
            }
            UseDataFolder();
            if (!Boot()) return 3;
            TextReader input = args.Length == 1 ? File.OpenText(args[0]) : Console.In;
            bool typing = args.Length == 0 && !Console.IsInputRedirected;

            int number = 0;
            for (string line; (line = input.ReadLine()) != null;)
            {
                number++;
                try
                {
                    if (!Line(line)) return 1;
                }
                catch (FormatException e)
                {
                    Console.Error.WriteLine($"Player: line {number}: {e.Message}");
                    if (!typing) return 2;
                }
                if (Engine.HasQuit) return 0;
            }
            return Quit() ? 0 : 1;
        }

        /// <summary>Makes the scene as the scene file would (a GameObject with the game's Main) and boots the game
        /// assembly; false when Main is not built. Once a process: the player loop (Engine) is static.</summary>
        public static bool Boot()
        {
            Type main = typeof(GameOrient.GameData).Assembly.GetType("GameOrient.Main");
            if (main == null)
            {
                Console.Error.WriteLine("Player: GameOrient.Main is not in the GameOrient assembly " +
                    "(002_Assets/GameOrient.csproj does not compile src/Main.cs yet).");
                return false;
            }
            // The scene file also hands Main its compute shaders (the stand-in's run nothing but are there).
            Engine.Scene = () => { var m = new GameObject("Main", main).GetComponent<MonoBehaviour>(); foreach (var f in main.GetFields()) if (f.FieldType == typeof(ComputeShader)) f.SetValue(m, new ComputeShader()); };
            Engine.Boot(main.Assembly);
            return true;
        }

        /// <summary>Plays one command line (README.md, "Start the game"); false when it failed (an until not drawn, a
        /// quit not done). A line it can't read throws FormatException.</summary>
        public static bool Line(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return true;
            int cut = line.IndexOf(' ');
            string word = (cut < 0 ? line : line.Substring(0, cut)).ToLowerInvariant();
            string rest = cut < 0 ? "" : line.Substring(cut + 1).Trim();
            return word == "quit" ? Quit() : Run(word, rest);
        }

        // GAMEORIENT_DATA points a run at one folder: Application.persistentDataPath (PlayerPrefs) is that folder, and the
        // files the game keeps under the user's application data folder (PlayerFolder: the settings, results and own
        // maps) go in it too, through XDG_CONFIG_HOME, which .NET reads for that folder on Linux and macOS.
        public static void UseDataFolder()
        {
            string dir = Environment.GetEnvironmentVariable("GAMEORIENT_DATA");
            if (!string.IsNullOrEmpty(dir))
            {
                dir = Path.GetFullPath(dir);
                Environment.SetEnvironmentVariable("GAMEORIENT_DATA", dir);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            }
            // The game asks for that folder without making it (else .NET answers "", and the files land in the current
            // folder): on a fresh account it is made here, as the game's own platforms always have it.
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        }

        // One command; false when it failed (until). Each command that sets input runs a frame that sees it.
        static bool Run(string word, string rest)
        {
            string[] a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (word)
            {
                case "frames":
                    Frames(Count(Args(a, 1)[0]));
                    return true;
                case "key":
                    // Down for one frame, up on the next (so that the same key pressed again is a new press).
                    foreach (Key k in Keys(Args(a, 1)[0])) Engine.Press(k);
                    Frames(2);
                    return true;
                case "hold":
                    Key[] held = Keys(Args(a, 2)[0]);
                    int frames = Count(a[1]);
                    foreach (Key k in held) Engine.Hold(k);
                    Frames(frames);
                    foreach (Key k in held) Engine.Release(k);
                    Frames(1);
                    return true;
                case "click":
                case "rclick":
                    // A third word names keys held with the click, as "click X Y alt".
                    Key[] with = a.Length == 3 ? Keys(a[2]) : new Key[0];
                    foreach (Key k in with) Engine.Hold(k);
                    Engine.Click(At(a.Length == 3 ? a[..2] : Args(a, 2)), word == "click" ? 0 : 1);
                    Frames(2);
                    foreach (Key k in with) Engine.Release(k);
                    return true;
                case "move":
                    Engine.MoveMouse(At(Args(a, 2)));
                    Frames(1);
                    return true;
                case "drag":
                    // The left button down at the first point, held while the mouse moves to the second, then up.
                    Args(a, 4);
                    Engine.MoveMouse(At(a[..2]));
                    Engine.HoldButton(0);
                    Frames(1);
                    Engine.MoveMouse(At(a[2..]));
                    Frames(1);
                    Engine.ReleaseButton(0);
                    Frames(1);
                    return true;
                case "scroll":
                    Engine.Scroll(Number(Args(a, 1)[0]));
                    Frames(1);
                    return true;
                case "type":
                    if (rest.Length == 0) throw new FormatException("type needs a text");
                    Engine.Type(rest);
                    Frames(1);
                    return true;
                case "screen":
                    Args(a, 0);
                    Print(Console.Out);
                    return true;
                case "until":
                    return Until(rest);
                default:
                    throw new FormatException("unknown command: " + word);
            }
        }

        static void Frames(int n)
        {
            for (int i = 0; i < n && !Engine.HasQuit; i++) Engine.RunFrame();
        }

        // Frames until a text holding the text (as written) is drawn; SECONDS of real time at most (a last word that is a
        // number is taken for SECONDS).
        static bool Until(string rest)
        {
            double seconds = 300;
            string text = rest;
            int cut = rest.LastIndexOf(' ');
            if (cut > 0 && double.TryParse(rest.Substring(cut + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double s))
            {
                text = rest.Substring(0, cut).TrimEnd();
                seconds = s;
            }
            if (text.Length == 0) throw new FormatException("until needs a text");
            var clock = Stopwatch.StartNew();
            do
            {
                Engine.RunFrame();
                if (Engine.Texts.Any(t => t.Text.Contains(text, StringComparison.Ordinal))) return true;
            } while (!Engine.HasQuit && clock.Elapsed.TotalSeconds < seconds);
            Console.Error.WriteLine(Engine.HasQuit
                ? $"Player: \"{text}\" was not drawn before the game quit. The screen:"
                : FormattableString.Invariant($"Player: \"{text}\" was not drawn within {seconds} s. The screen:"));
            Print(Console.Error);
            return false;
        }

        // As Application.Quit does; frames run until the player loop has quit (the game may send its usage log first).
        static bool Quit()
        {
            Application.Quit();
            var clock = Stopwatch.StartNew();
            while (!Engine.HasQuit && clock.Elapsed.TotalSeconds < QuitSeconds) Engine.RunFrame();
            if (!Engine.HasQuit) Console.Error.WriteLine($"Player: the game did not quit within {QuitSeconds} s.");
            return Engine.HasQuit;
        }

        // Each text drawn on the last frame: its rectangle in GUI pixels from the top left (x,y widthxheight), then the text.
        static void Print(TextWriter to)
        {
            to.WriteLine($"screen, frame {Time.frameCount}: {Engine.Texts.Count} texts");
            foreach (var (r, text) in Engine.Texts)
                to.WriteLine(FormattableString.Invariant($"  {r.x:0},{r.y:0} {r.width:0}x{r.height:0}: {text.Replace("\n", "\\n")}"));
        }

        static string[] Args(string[] a, int count) =>
            a.Length == count ? a : throw new FormatException($"expected {count} argument(s), got {a.Length}");

        static int Count(string s) =>
            int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : throw new FormatException("not a count: " + s);

        static float Number(string s) =>
            float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : throw new FormatException("not a number: " + s);

        // A point of the 1920 x 1080 screen with y down, as Mouse.position gives it: from the bottom left.
        static Vector2 At(string[] a) => new Vector2(Number(a[0]), Screen.height - Number(a[1]));

        // "ctrl+g": the modifiers and the key, all held together.
        static Key[] Keys(string name) => name.Split('+').Select(KeyNamed).ToArray();

        static Key KeyNamed(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "enter": return Key.Enter;
                case "esc": case "escape": return Key.Escape;
                case "up": return Key.UpArrow;
                case "down": return Key.DownArrow;
                case "left": return Key.LeftArrow;
                case "right": return Key.RightArrow;
                case "ctrl": return Key.LeftCtrl;
                case "alt": return Key.LeftAlt;
                case "shift": return Key.LeftShift;
            }
            if (name.Length == 1 && name[0] >= '0' && name[0] <= '9') name = "Digit" + name;
            string known = Enum.GetNames(typeof(Key)).FirstOrDefault(n => n != "None" && n.Equals(name, StringComparison.OrdinalIgnoreCase));
            return known != null ? Enum.Parse<Key>(known) : throw new FormatException("unknown key: " + name);
        }
    }
}
