using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace GameOrient
{
    /// <summary>
    /// The pictures behind the menu, per map: the map, a photo from above, the drone's scene, the map's figures
    /// and a piece of the map for the backdrop. They are painted from the world with the game's own painters
    /// and kept in the terrain folder as «meny-v31-what-seed» files, which Maps.Forget deletes with the map.
    /// </summary>
    static class MenuBackground
    {
        /// <summary>The backdrop is this many metres of the map: the 1280 × 720 that the loading screen
        /// and the scale page count with.</summary>
        const int PieceW = 1280, PieceH = 720;

        /// <summary>Metres per pixel of the photo from above and of the drone's scene.</summary>
        const int PhotoMetres = 2;

        static readonly object paintLock = new object();   // one map is painted at a time
        static readonly object gate = new object();
        static readonly List<(int seed, string dir)> waiting = new List<(int, string)>();
        static readonly HashSet<int> failed = new HashSet<int>();
        static bool painting;
        static int paintingSeed;
        static Task realPainter;

        static Task<byte[]> reading;
        static int readingSeed;
        static Texture2D shown;
        static int shownSeed;
        static readonly System.Random lot = new System.Random();

        static string Name(string what, int seed, string ext) => $"{Maps.MenuTag}{what}-{seed}.{ext}";
        static string MapFile(int seed) => Name("kart", seed, "png");
        static string PhotoFile(int seed) => Name("flyfoto", seed, "png");
        static string DroneFile(int seed) => Name("drone", seed, "bin");
        static string FiguresFile(int seed) => Name("tall", seed, "json");
        static string PieceFile(int seed) => Name("bakgrunn", seed, "png");

        static bool Has(string dir, string name) => File.Exists(WorldCache.Existing(dir, name));

        /// <summary>Whether all the map's pictures are on disk.</summary>
        public static bool Ready(string dir, int seed) =>
            new[] { MapFile(seed), PhotoFile(seed), DroneFile(seed), PieceFile(seed), FiguresFile(seed) }.All(n => Has(dir, n));

        // ---- The backdrop -----------------------------------------------------------------------

        /// <summary>
        /// Picks the backdrop: the piece of the map <paramref name="seed"/> when it is painted, else, for the menu,
        /// another painted map at random; the loading screen keeps what it has. The file is read in the
        /// background and <see cref="Poll"/> hands it to the menu.
        /// </summary>
        public static void Choose(Menus menus, string dir, bool loading, int seed)
        {
            int pick = seed;
            if (seed == 0 || !Has(dir, PieceFile(seed)))
            {
                if (loading) return;
                var ready = Maps.All.Select(m => m.Seed).Append(RealMap.Seed).Where(s => Has(dir, PieceFile(s))).ToList();
                if (ready.Count > 1) ready.Remove(shownSeed);
                if (ready.Count == 0) return;
                pick = ready[lot.Next(ready.Count)];
            }
            if (pick == shownSeed && shown != null)
            {
                reading = null;
                menus.Background = shown;
                return;
            }
            string path = WorldCache.Existing(dir, PieceFile(pick));
            readingSeed = pick;
            reading = Task.Run(() => File.ReadAllBytes(path));
        }

        /// <summary>Once a frame: the backdrop read by <see cref="Choose"/> becomes the menu's.</summary>
        public static void Poll(Menus menus)
        {
            if (reading == null || !reading.IsCompleted) return;
            var read = reading;
            reading = null;
            var t = read.Status == TaskStatus.RanToCompletion ? Picture(read.Result, "Menybakgrunn " + readingSeed) : null;
            if (t == null) return;
            if (shown != null) UnityEngine.Object.Destroy(shown);
            shown = t;
            shownSeed = readingSeed;
            menus.Background = t;
        }

        // ---- Reading ------------------------------------------------------------------------------

        /// <summary>The map (<paramref name="aerial"/> false) or the photo from above, or null when not painted.</summary>
        public static Texture2D LoadPreview(string dir, int seed, bool aerial)
        {
            string path = WorldCache.Existing(dir, aerial ? PhotoFile(seed) : MapFile(seed));
            try
            {
                return File.Exists(path) ? Picture(File.ReadAllBytes(path), (aerial ? "Flyfoto " : "Kartbilde ") + seed) : null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning("GameOrient: kunne ikke lese kartbildet (" + e.Message + ").");
                return null;
            }
        }

        static Texture2D Picture(byte[] png, string name)
        {
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                name = name, wrapMode = TextureWrapMode.Clamp, anisoLevel = 4,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            if (ImageConversion.LoadImage(t, png)) return t;
            UnityEngine.Object.Destroy(t);
            return null;
        }

        /// <summary>The figures measured on the map, or null when not painted.</summary>
        public static MapFigures LoadFigures(string dir, int seed)
        {
            string path = WorldCache.Existing(dir, FiguresFile(seed));
            try
            {
                if (!File.Exists(path) || !(Json.Parse(File.ReadAllText(path)) is Dictionary<string, object> d)) return null;
                return new MapFigures
                {
                    Forest = (float)Json.Num(d, "Skog"), Open = (float)Json.Num(d, "Aapen"),
                    Dense = (float)Json.Num(d, "Tett"), Marsh = (float)Json.Num(d, "Myr"),
                    Water = (float)Json.Num(d, "Vann"), Rock = (float)Json.Num(d, "Fjell"),
                    Height = (float)Json.Num(d, "Hoyde"), Slope = (float)Json.Num(d, "Helning"),
                    Ponds = (int)Json.Num(d, "Tjern"),
                };
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException)
            {
                Debug.LogWarning("GameOrient: kunne ikke lese tallene om kartet (" + e.Message + ").");
                return null;
            }
        }

        /// <summary>The drone's scene, or null when not painted. Runs off the main thread.</summary>
        public static DroneScene LoadDrone(string dir, int seed)
        {
            string path = WorldCache.Existing(dir, DroneFile(seed));
            try
            {
                return File.Exists(path) ? DroneScene.Read(path) : null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException)
            {
                Debug.LogWarning("GameOrient: kunne ikke lese dronebildet (" + e.Message + ").");
                return null;
            }
        }

        // ---- Painting -----------------------------------------------------------------------------

        /// <summary>
        /// Paints all the map's pictures from its world and writes them; the figures last, for a map with
        /// figures counts as done. Runs off the main thread.
        /// </summary>
        public static void Prepare(World w, int seed, string dir)
        {
            lock (paintLock)
            {
                Directory.CreateDirectory(dir);
                MapRecipe recipe = Maps.Find(seed)?.Recipe;
                var things = Things.Layout(w, recipe?.Things ?? 2, recipe?.Fences ?? 2);
                Pixels map = MapPicture.Paint(w, null, things, null, Maps.PowerLinesFor(seed));
                Write(dir, PieceFile(seed), Piece(map));
                Write(dir, MapFile(seed), Shrunk(map));
                map = null;
                DroneScene scene = Scene(w);
                Write(dir, PhotoFile(seed), Photo(scene));
                string drone = Path.Combine(dir, DroneFile(seed));
                scene.Write(drone + ".tmp");
                Replace(drone);
                MapFigures f = Measure(w);
                Write(dir, FiguresFile(seed), System.Text.Encoding.UTF8.GetBytes(Json.Write(new Dictionary<string, object>
                {
                    ["Skog"] = f.Forest, ["Aapen"] = f.Open, ["Tett"] = f.Dense, ["Myr"] = f.Marsh, ["Vann"] = f.Water,
                    ["Fjell"] = f.Rock, ["Hoyde"] = f.Height, ["Helning"] = f.Slope, ["Tjern"] = f.Ponds,
                })));
            }
        }

        /// <summary>
        /// Has the map's pictures painted in the background when its world is on disk and they are not; true while
        /// they are being painted or wait for it. A world that is not made is not made here.
        /// </summary>
        public static bool PrepareLater(int seed, string dir)
        {
            if (seed == RealMap.Seed) return PaintReal(dir);
            lock (gate)
            {
                if ((painting && paintingSeed == seed) || waiting.Any(x => x.seed == seed)) return true;
                if (failed.Contains(seed) || Ready(dir, seed) || !WorldCache.Has(seed, Maps.Size, dir)) return false;
                waiting.Add((seed, dir));
                if (!painting)
                {
                    painting = true;
                    Task.Run(PaintWaiting);
                }
                return true;
            }
        }

        static void PaintWaiting()
        {
            while (true)
            {
                (int seed, string dir) next;
                lock (gate)
                {
                    if (waiting.Count == 0)
                    {
                        painting = false;
                        paintingSeed = 0;
                        return;
                    }
                    next = waiting[0];
                    waiting.RemoveAt(0);
                    paintingSeed = next.seed;
                }
                try
                {
                    Prepare(WorldCache.Get(next.seed, Maps.Size, next.dir, out _), next.seed, next.dir);
                }
                catch (Exception e)
                {
                    lock (gate) failed.Add(next.seed);
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>
        /// Has the real map's pictures painted from its terrain file, once, in the background. True while they are
        /// being painted; false when they are there, or when there is no file or the painting failed.
        /// </summary>
        public static bool PaintReal(string dir)
        {
            lock (gate)
            {
                if (realPainter != null && !realPainter.IsCompleted) return true;
                if (realPainter != null && realPainter.IsFaulted) return false;   // said in the log; not tried again
                if (Ready(dir, RealMap.Seed)) return false;
                string file = RealMap.File();
                if (file == null) return false;
                realPainter = Task.Run(() => Prepare(WorldCache.GetReal(file, dir, out _, null), RealMap.Seed, dir));
                realPainter.ContinueWith(t => Debug.LogException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
                return true;
            }
        }

        /// <summary>Deletes the pictures that show the map (the map and the backdrop), so they are painted again;
        /// the photo, the drone's scene and the figures do not change with the map's lines.</summary>
        public static void ForgetMapPictures(string dir, int seed)
        {
            foreach (string name in new[] { MapFile(seed), PieceFile(seed) })
            {
                try { File.Delete(Path.Combine(dir, name)); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                { Debug.LogWarning("GameOrient: kunne ikke slette det gamle kartbildet (" + e.Message + ")."); }
            }
            if (shownSeed == seed) shownSeed = 0;
        }

        static void Write(string dir, string name, byte[] bytes)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path + ".tmp", bytes);
            Replace(path);
        }

        /// <summary>The finished «.tmp» takes the file's place, so a reader never meets half a file.</summary>
        static void Replace(string path)
        {
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".tmp", path);
        }

        static byte[] Png(byte[] rgba, int w, int h) =>
            ImageConversion.EncodeArrayToPNG(rgba, GraphicsFormat.R8G8B8A8_SRGB, (uint)w, (uint)h);

        /// <summary>The backdrop: PieceW × PieceH metres from the middle of the map, at the map's own scale.
        /// A texture holds the bottom row first, so north stays up.</summary>
        static byte[] Piece(Pixels map)
        {
            int w = Math.Min(PieceW * MapPicture.Scale, map.W), h = Math.Min(PieceH * MapPicture.Scale, map.H);
            int x0 = (map.W - w) / 2, y0 = (map.H - h) / 2;
            var rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                Buffer.BlockCopy(map.Rgba, ((y0 + y) * map.W + x0) * 4, rgba, (h - 1 - y) * w * 4, w * 4);
            return Png(rgba, w, h);
        }

        /// <summary>The whole map at a pixel per metre, each pixel the mean of the map's pixels under it.</summary>
        static byte[] Shrunk(Pixels map)
        {
            int k = MapPicture.Scale, w = map.W / k, h = map.H / k;
            var rgba = new byte[w * h * 4];
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                    for (int c = 0; c < 4; c++)
                    {
                        int sum = 0;
                        for (int dy = 0; dy < k; dy++)
                            for (int dx = 0; dx < k; dx++)
                                sum += map.Rgba[((y * k + dy) * map.W + x * k + dx) * 4 + c];
                        rgba[((h - 1 - y) * w + x) * 4 + c] = (byte)(sum / (k * k));
                    }
            });
            return Png(rgba, w, h);
        }

        /// <summary>
        /// The photo map with heights that the drone flies over: the world's ground colours and heights, PhotoMetres
        /// to a pixel, with the trees' crowns on it as high as the trees.
        /// </summary>
        static DroneScene Scene(World w)
        {
            int n = w.Size, p = n / PhotoMetres, k = PhotoMetres * PhotoMetres;
            var rgb = new byte[p * p * 3];
            var height = new float[p * p];
            Parallel.For(0, p, y =>
            {
                for (int x = 0; x < p; x++)
                {
                    int r = 0, g = 0, b = 0;
                    float h = 0f;
                    for (int dy = 0; dy < PhotoMetres; dy++)
                        for (int dx = 0; dx < PhotoMetres; dx++)
                        {
                            int i = (y * PhotoMetres + dy) * n + x * PhotoMetres + dx, c = w.Tex[i];
                            r += c >> 16 & 255;
                            g += c >> 8 & 255;
                            b += c & 255;
                            h += w.H[i];
                        }
                    int o = y * p + x;
                    rgb[3 * o] = (byte)(r / k);
                    rgb[3 * o + 1] = (byte)(g / k);
                    rgb[3 * o + 2] = (byte)(b / k);
                    height[o] = h / k;
                }
            });
            foreach (Tree[] bucket in w.Trees)
                foreach (Tree t in bucket)
                {
                    // The crown as the world measures it (spruce, pine, leaf tree), never smaller than a pixel.
                    float crown = Math.Max(t.H * (t.Type == 1 ? 0.24f : t.Type == 2 ? 0.37f : 0.27f), 0.75f * PhotoMetres);
                    var leaf = t.Type == 1 ? (r: 58f, g: 74f, b: 42f) : t.Type == 2 ? (r: 84f, g: 108f, b: 52f) : (r: 34f, g: 52f, b: 34f);
                    float ground = w.Height(t.X, t.Y);
                    int x0 = Math.Max(0, (int)((t.X - crown) / PhotoMetres)), x1 = Math.Min(p - 1, (int)((t.X + crown) / PhotoMetres));
                    int y0 = Math.Max(0, (int)((t.Y - crown) / PhotoMetres)), y1 = Math.Min(p - 1, (int)((t.Y + crown) / PhotoMetres));
                    for (int y = y0; y <= y1; y++)
                        for (int x = x0; x <= x1; x++)
                        {
                            float ex = (x + 0.5f) * PhotoMetres - t.X, ey = (y + 0.5f) * PhotoMetres - t.Y;
                            float d = (float)Math.Sqrt(ex * ex + ey * ey) / crown;
                            int o = y * p + x;
                            float top = ground + t.H * (1f - 0.5f * d * d);
                            if (d > 1f || top <= height[o]) continue;
                            float shade = 1f - 0.25f * d;
                            rgb[3 * o] = (byte)(leaf.r * shade);
                            rgb[3 * o + 1] = (byte)(leaf.g * shade);
                            rgb[3 * o + 2] = (byte)(leaf.b * shade);
                            height[o] = top;
                        }
                }
            return new DroneScene(p, PhotoMetres, rgb, height);
        }

        /// <summary>The photo from above: the drone's scene seen straight down, shaded by its slopes.</summary>
        static byte[] Photo(DroneScene s)
        {
            int p = s.P;
            var rgba = new byte[p * p * 4];
            Parallel.For(0, p, y =>
            {
                for (int x = 0; x < p; x++)
                {
                    s.Sample((x + 0.5f) * s.Metres, (y + 0.5f) * s.Metres, out float r, out float g, out float b, out _);
                    int o = ((p - 1 - y) * p + x) * 4;
                    rgba[o] = (byte)Math.Min(255f, r);
                    rgba[o + 1] = (byte)Math.Min(255f, g);
                    rgba[o + 2] = (byte)Math.Min(255f, b);
                    rgba[o + 3] = 255;
                }
            });
            return Png(rgba, p, p);
        }

        /// <summary>
        /// The shares of the ground in percent (bare rock before what grows on it), the height difference in metres,
        /// the mean slope on land in percent and the number of ponds.
        /// </summary>
        static MapFigures Measure(World w)
        {
            int n = w.Size, forest = 0, open = 0, dense = 0, marsh = 0, water = 0, rock = 0, land = 0;
            float low = float.MaxValue, high = float.MinValue;
            double slope = 0;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    int i = y * n + x;
                    low = Math.Min(low, w.H[i]);
                    high = Math.Max(high, w.H[i]);
                    Ground g = w.G[i];
                    if (g == Ground.Water)
                    {
                        water++;
                        continue;
                    }
                    if (w.OnBareRock(x, y)) rock++;
                    else if (g == Ground.Open) open++;
                    else if (g == Ground.Green) dense++;
                    else if (g == Ground.Marsh) marsh++;
                    else forest++;
                    // The cells are a metre apart.
                    float gx = (w.H[y * n + Math.Min(n - 1, x + 1)] - w.H[y * n + Math.Max(0, x - 1)]) / 2f;
                    float gy = (w.H[Math.Min(n - 1, y + 1) * n + x] - w.H[Math.Max(0, y - 1) * n + x]) / 2f;
                    slope += Math.Sqrt(gx * gx + gy * gy);
                    land++;
                }
            float all = (float)n * n;
            return new MapFigures
            {
                Forest = 100f * forest / all, Open = 100f * open / all, Dense = 100f * dense / all,
                Marsh = 100f * marsh / all, Water = 100f * water / all, Rock = 100f * rock / all,
                Height = high - low,
                Slope = land == 0 ? 0f : (float)(100 * slope / land),
                Ponds = w.Features.Count(f => f.Kind == FeatureKind.Pond),
            };
        }
    }
}
