/*
 * RealMap finds a pre-baked terrain file for one fixed place by checking three folders in turn,
 * and turns a missing file into an exception with a hint in three languages. RunMaps keeps records
 * for each run, keyed by the ticks of the run's time. Cut copies a rectangle of map pixels around
 * a course into a PNG on a pool thread, Save writes that PNG once the cut finishes, and SaveRoutes
 * writes the run and fastest routes as text. Routes, RouteTimes and Load read those files back
 * into static caches and remember a miss for two seconds, while Delete drops a run's cache entries
 * and all its files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace GameOrient
{
    /// <summary>Sognsvann på ekte: terrenget henter vi fra Kartverket og lagrer ferdig bakt.</summary>
    public static class RealMap
    {
        /// <summary>
        /// Passed into Info below together with the place name.
        /// </summary>
        public const int Seed = 111;

        /// <summary>Terrenget (.ekte) legges ved med prosjektet, i samme mappe som kartet.</summary>
        const string FileName = "sognsvann.ekte";

        /// <summary>Kildemappa med originalkartet.</summary>
        const string SourceFolder = @"C:\Ola\kildekode\OGame\orginalkart";

        public static string Name
        {
            get { return "Sognsvann"; }
        }

        public static string Credit
        {
            get { return Lang.T("Kartdata © Kartverket", "Map data © Kartverket", "Kartdata © Kartverket"); }
        }

        /// <summary>Finn det bakte terrenget – først ved siden av prosjektet, så i kildemappa og til slutt i StreamingAssets.</summary>
        public static string File()
        {
            // Goes two folders up from the Unity data folder and into a sibling folder;
            // GetFullPath collapses the ".." parts into a plain absolute path.
            string beside = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "orginalkart", FileName));
            if (System.IO.File.Exists(beside)) return beside;
            string source = Path.Combine(SourceFolder, FileName);
            if (System.IO.File.Exists(source)) return source;
            string bundled = Path.Combine(Application.streamingAssetsPath, FileName);
            // A null result means none of the three places had the file; Load turns that null into
            // the exception.
            return System.IO.File.Exists(bundled) ? bundled : null;
        }

        /// <summary>Terrenget bakes av verktøyet EkteKart (Tools~/EkteKart i unity-ogame); finnes ikke filen, kastes FileNotFoundException.</summary>
        public static World Load(string file, IProgress<string> progress = null)
        {
            // Null here is what File() returns when all three lookups failed.
            if (file == null)
                throw new FileNotFoundException(
                    Lang.T("Fant ikke sognsvann.ekte: lag den med verktøyet i unity-ogame/Tools~/EkteKart (dotnet run -c Release -- sognsvann).",
                        "Could not find sognsvann.ekte: make it with the tool in unity-ogame/Tools~/EkteKart (dotnet run -c Release -- sognsvann).",
                        "Hittade inte sognsvann.ekte: skapa den med verktyget i unity-ogame/Tools~/EkteKart (dotnet run -c Release -- sognsvann)."));
            return World.FromReal(file, progress);
        }

        /// <summary>
        /// Describes the place in three languages in the same order as the Lang.T calls above:
        /// Norwegian, English, Swedish.
        /// </summary>
        public static readonly MapInfo Info = new MapInfo("Sognsvann", Seed, null,
            "stedfast kart, ekte terreng fra Kartverket",
            "real place, terrain from Kartverket",
            "platsbunden karta, riktig terräng från Kartverket");
    }

    /// <summary>
    /// Løpskartet: utsnitt av kartet rundt løypa, lagret som PNG sammen med rutene som ble løpt.
    /// Kuttingen og lagringen gjøres i bakgrunnen.
    /// </summary>
    static class RunMaps
    {
        /// <summary>Meter rundt løypa som tas med i utsnittet.</summary>
        const float Margin = 200f;

        /// <summary>Utsnittet som PNG bytes, med hjørnet i meter. Bare omkopiering av kartpikslene.</summary>
        public static Task<(byte[], int, int)> Cut(Pixels map, Course course)
        {
            return Task.Run(() =>
            {
                // The map has two pixels per metre, so dividing the pixel width by this gives
                // metres, and metre coordinates are multiplied by it to get pixels.
                const int metres = 2;
                // Bounding box of all course points, in metres.
                float minx = float.MaxValue, miny = float.MaxValue, maxx = float.MinValue, maxy = float.MinValue;
                foreach (PointF p in course.Points())
                {
                    minx = Math.Min(minx, p.X); miny = Math.Min(miny, p.Y);
                    maxx = Math.Max(maxx, p.X); maxy = Math.Max(maxy, p.Y);
                }
                // Both x and y are clamped against this one side, taken from the map width.
                int side = map.W / metres;
                // The corner is pushed out by the margin and clamped at zero, e.g. minx 150 gives
                // 150 - 200 = -50, clamped to 0, so the corner is never negative.
                int x0 = Mathf.Clamp((int)(minx - Margin), 0, side), y0 = Mathf.Clamp((int)(miny - Margin), 0, side);
                // The +1 keeps a truncated far edge inside the cut, and the lower bound x0 + 1
                // makes the cut at least one metre wide; e.g. maxx 900 gives 900 + 200 + 1 = 1101.
                int x1 = Mathf.Clamp((int)(maxx + Margin) + 1, x0 + 1, side), y1 = Mathf.Clamp((int)(maxy + Margin) + 1, y0 + 1, side);
                // Width in pixels: with x0 0 and x1 1101, w is 1101 * 2 = 2202.
                int w = (x1 - x0) * metres, h = (y1 - y0) * metres;
                var rgba = new byte[w * h * 4];
                // Source row y0*2 + y is written to destination row h - 1 - y, so the first map
                // row becomes the last PNG row; each pixel is four bytes.
                for (int y = 0; y < h; y++)         // PNG begynner oppe: radene vendes
                    System.Buffer.BlockCopy(map.Rgba, ((y0 * metres + y) * map.W + x0 * metres) * 4, rgba, ((h - 1 - y) * w) * 4, w * 4);
                // The corner is returned in metres so Save can put it in the file name.
                return (ImageConversion.EncodeArrayToPNG(rgba, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, (uint)w, (uint)h), x0, y0);
            });
        }

        public static void Save(Task<(byte[], int, int)> cut, string folder, RunResult run)
        {
            // Nothing is written when no cut was started.
            if (cut == null) return;
            long ticks = run.When.Ticks;
            // Continues on the default pool scheduler, so the file write stays off the calling
            // thread.
            cut.ContinueWith(t =>
            {
                // Covers both faulted and cancelled cuts; on cancel Exception is null, hence the
                // null-conditional.
                if (t.Status != TaskStatus.RanToCompletion)
                {
                    Debug.LogWarning("GameOrient: løpskartet kunne ikke lages (" + t.Exception?.GetBaseException().Message + ").");
                    return;
                }
                try
                {
                    Directory.CreateDirectory(folder);
                    // Name is ticks-x0-y0.png, the three-part name that Load splits on '-'; x0 and
                    // y0 are clamped to zero or more, so they add no minus sign.
                    File.WriteAllBytes(Path.Combine(folder, ticks + "-" + t.Result.Item2 + "-" + t.Result.Item3 + ".png"), t.Result.Item1);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                { Debug.LogWarning("GameOrient: løpskartet ble ikke lagret (" + e.Message + ")."); }
            }, TaskScheduler.Default);
        }

        /// <summary>Ruta som ble løpt og beste ruta: «ticks-ruter.txt» (l er ran, f fastest, t tidene for ruta som ble løpt).</summary>
        public static void SaveRoutes(string folder, RunResult run, List<List<PointF>> ran, List<List<double>> ranTimes, List<List<PointF>> fastest)
        {
            long ticks = run.When.Ticks;
            // Kopiert her, for skrivingen skjer i bakgrunnen og listene kan endres i mellomtida.
            var mine = ran.ConvertAll(r => new List<PointF>(r));
            var clock = ranTimes.ConvertAll(t => new List<double>(t));
            var best = fastest.ConvertAll(r => new List<PointF>(r));
            Task.Run(() =>
            {
                var s = new System.Text.StringBuilder();
                // Each leg gives three lines, l, t and f, up to the longer of the two route lists;
                // a missing leg is written as a bare "l" or "f" line.
                for (int l = 0; l < Math.Max(mine.Count, best.Count); l++)
                {
                    Write('l', l < mine.Count ? mine[l] : new List<PointF>(), s);
                    s.Append('t');
                    // Invariant culture keeps the decimal point a period, so float.Parse in Routes
                    // reads it back on any locale.
                    if (l < clock.Count) foreach (double v in clock[l]) s.Append(' ').Append(v.ToString("0.#", CultureInfo.InvariantCulture));
                    s.Append('\n');
                    Write('f', l < best.Count ? best[l] : new List<PointF>(), s);
                }
                try
                {
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(Path.Combine(folder, ticks + "-ruter.txt"), s.ToString());
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                { Debug.LogWarning("GameOrient: rutene ble ikke lagret (" + e.Message + ")."); }
            });
        }

        /// <summary>
        /// Writes one line of the kind letter followed by x y pairs, each rounded to at most one
        /// decimal by "0.#".
        /// </summary>
        static void Write(char kind, List<PointF> pts, System.Text.StringBuilder s)
        {
            s.Append(kind);
            var c = CultureInfo.InvariantCulture;
            foreach (PointF p in pts) s.Append(' ').Append(p.X.ToString("0.#", c)).Append(' ').Append(p.Y.ToString("0.#", c));
            s.Append('\n');
        }

        /// <summary>Slett løpet: ruta og kartet det hører til.</summary>
        public static void Delete(string folder, RunResult run)
        {
            long ticks = run.When.Ticks;
            // Cached textures are destroyed before the entry is dropped, since they are kept from
            // Unity's automatic unloading.
            routes.Remove(ticks);
            routeTimes.Remove(ticks);
            if (loaded.TryGetValue(ticks, out var dr))
            {
                UnityEngine.Object.Destroy(dr.tex);
                loaded.Remove(ticks); order.Remove(ticks);
            }
            try
            {
                // The pattern ticks-* matches both the PNG and the routes text of this run.
                if (Directory.Exists(folder))
                    foreach (string f in Directory.GetFiles(folder, ticks + "-*")) File.Delete(f);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            { Debug.LogWarning("GameOrient: løpskartet ble ikke slettet (" + e.Message + ")."); }
        }

        /// <summary>Tidene for ruta som ble løpt, strekk for strekk; null for løp uten lagrede tider.</summary>
        public static List<List<float>> RouteTimes(string folder, RunResult run) =>
            Routes(folder, run) != null && routeTimes.TryGetValue(run.When.Ticks, out var rt) && rt.Count > 0 ? rt : null;

        /// <summary>Ruta og beste ruta for et løp, fra «ticks-ruter.txt». null for løp som ikke har blitt tatt vare på.</summary>
        public static (List<List<Vector2>> ran, List<List<Vector2>> fastest)? Routes(string folder, RunResult run)
        {
            long ticks = run.When.Ticks;
            if (routes.TryGetValue(ticks, out var r)) return r;
            // Løpene uten ruta spørres om hver bilderamme: sjekk ikke filsystemet om igjen med én gang.
            if (noRoutes.TryGetValue(ticks, out float at) && Time.unscaledTime - at < 2f) return null;
            string file = Path.Combine(folder, ticks + "-ruter.txt");
            try
            {
                if (!File.Exists(file)) { noRoutes[ticks] = Time.unscaledTime; return null; }
                var ran = new List<List<Vector2>>(); var fast = new List<List<Vector2>>();
                var times = new List<List<float>>();
                foreach (string line in File.ReadAllLines(file))
                {
                    // Empty lines are skipped.
                    if (line.Length == 0) continue;
                    string[] parts = line.Split(' ');
                    if (line[0] == 't')
                    {
                        var t = new List<float>();
                        // Empty tokens from doubled spaces are skipped.
                        for (int i = 1; i < parts.Length; i++) if (parts[i].Length > 0) t.Add(float.Parse(parts[i], CultureInfo.InvariantCulture));
                        times.Add(t);
                        continue;
                    }
                    var leg = new List<Vector2>();
                    // Reads tokens in x y pairs; a lone trailing token is ignored.
                    for (int i = 1; i + 1 < parts.Length; i += 2)
                        leg.Add(new Vector2(float.Parse(parts[i], CultureInfo.InvariantCulture), float.Parse(parts[i + 1], CultureInfo.InvariantCulture)));
                    (line[0] == 'l' ? ran : fast).Add(leg);
                }
                // Hold hurtiglageret lite.
                if (routes.Count > 10) { routes.Clear(); routeTimes.Clear(); }
                routes[ticks] = (ran, fast);
                routeTimes[ticks] = times;
                return routes[ticks];
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException)
            {
                Debug.LogWarning("GameOrient: kunne ikke lese rutene (" + e.Message + ").");
                noRoutes[ticks] = Time.unscaledTime;
                return null;
            }
        }

        /// <summary>
        /// Parsed routes per run ticks, filled only by Routes.
        /// </summary>
        static readonly Dictionary<long, (List<List<Vector2>>, List<List<Vector2>>)> routes = new Dictionary<long, (List<List<Vector2>>, List<List<Vector2>>)>();
        /// <summary>
        /// Unscaled time of the last failed lookup per run.
        /// </summary>
        static readonly Dictionary<long, float> noRoutes = new Dictionary<long, float>();
        static readonly Dictionary<long, List<List<float>>> routeTimes = new Dictionary<long, List<List<float>>>();
        /// <summary>
        /// Loaded textures with the metre rectangle each covers; order below holds their load order
        /// for eviction.
        /// </summary>
        static readonly Dictionary<long, (Texture2D tex, Rect rect)> loaded = new Dictionary<long, (Texture2D, Rect)>();
        static readonly List<long> order = new List<long>();

        /// <summary>Utsnittet av et løp + hvor mange meter det dekker (metres.x/y er hjørnet i meter). null: ingen fil, og da tegnes ikke kartet.</summary>
        public static Texture2D Load(string folder, RunResult run, out Rect metres)
        {
            metres = Rect.zero;
            long ticks = run.When.Ticks;
            if (loaded.TryGetValue(ticks, out var c)) { metres = c.rect; return c.tex; }
            // Spørres hver bilderamme når løpet ikke har kart: sjekk ikke filsystemet om igjen med én gang.
            if (missing.TryGetValue(ticks, out float at) && Time.unscaledTime - at < 2f) return null;
            try
            {
                // Only the first matching PNG is used.
                string[] hits = Directory.Exists(folder) ? Directory.GetFiles(folder, ticks + "-*.png") : new string[0];
                // Expected parts are ticks, x0 and y0.
                string[] part = hits.Length > 0 ? Path.GetFileNameWithoutExtension(hits[0]).Split('-') : null;
                // A 2x2 placeholder with mipmaps; LoadImage resizes it to the PNG's size.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "Løpskart", wrapMode = TextureWrapMode.Clamp };
                // Destroys the placeholder on failure so a bad file leaves no texture behind.
                if (part == null || part.Length != 3 || !tex.LoadImage(File.ReadAllBytes(hits[0])))
                { UnityEngine.Object.Destroy(tex); missing[ticks] = Time.unscaledTime; return null; }
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 4;
                // Keeps the texture from being unloaded as unused; it is freed only by the
                // eviction below or by Delete.
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                const int metresPerPixel = 2;
                // E.g. name ticks-0-0 with a 2202x1800 texture gives a rectangle at (0, 0) that is
                // 1101 by 900 metres.
                metres = new Rect(int.Parse(part[1]), int.Parse(part[2]), tex.width / (float)metresPerPixel, tex.height / (float)metresPerPixel);
                loaded[ticks] = (tex, metres);
                order.Add(ticks);
                // At most three textures stay loaded; the oldest is destroyed first.
                while (order.Count > 3) { UnityEngine.Object.Destroy(loaded[order[0]].tex); loaded.Remove(order[0]); order.RemoveAt(0); }
                return tex;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException)
            {
                // FormatException here comes from int.Parse on the corner parts of the name.
                Debug.LogWarning("GameOrient: kunne ikke lese løpskartet (" + e.Message + ").");
                missing[ticks] = Time.unscaledTime;
                return null;
            }
        }

        /// <summary>
        /// Like noRoutes, but for runs whose map PNG was missing or unreadable.
        /// </summary>
        static readonly Dictionary<long, float> missing = new Dictionary<long, float>();
    }
}
