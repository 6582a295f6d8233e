using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace GameOrient;

public sealed partial class World
{
    // ---- World.Generate's helpers ---------------------------------------

    /// How much longer than wide the hills are drawn out at full small-scale hilliness.
    private const float HillyGrain = 0.8f;
    /// How much lower the big massifs stand at full hilliness, where ridges and knolls take over.
    private const float HillyLowerTops = 0.35f;
    /// How much less of a closed hollow the water fills at full hilliness, so hollows stay.
    private const float HillyLessFill = 0.5f;
    /// The share of a pond's rim, in percent, its level is tried at first.
    private const int LowShore = 20;
    /// From here on a cell's Rock byte reads as bare rock (OnBareRock: RockAt > 0.33).
    private const byte BareRock = 85;

    /// What Generate's helpers share while one world is made: the world, the recipe, the random
    /// numbers and the locals Generate hands on. Generate is static and may run on several threads
    /// at once, so the making is held per thread; a row function takes it along onto the threads
    /// that run its rows.
    private sealed class Making : IDisposable
    {
        [ThreadStatic] internal static Making Current;
        private readonly Making before;

        internal readonly World W;
        internal readonly int N, Seed;
        internal readonly MapRecipe Recipe;
        internal readonly Random Rnd;
        internal readonly Noise Nz, Nz2;
        internal readonly float Area, Kup, Ca, Sa, Drawn;
        internal Noise Ridges;
        internal bool[] Water, Marsh, Filled, Dry;
        internal float[] Blur, Silt;
        internal float Strict;
        internal float[] Shelter, ERank, ORank, DRank, ToRock;
        internal float OpenFrom, DenseFrom;

        // worked out once, the first time they are asked for
        private float[] wet, obstacle, skyline;
        private List<Feature> cliffs;
        private const int Coarse = 4;

        private Making(World w, int seed, MapRecipe recipe, Random rnd, Noise nz, Noise nz2,
            float area, float kup, float ca, float sa, float drawn)
        {
            W = w; N = w.Size; Seed = seed; Recipe = recipe; Rnd = rnd; Nz = nz; Nz2 = nz2;
            Area = area; Kup = kup; Ca = ca; Sa = sa; Drawn = drawn;
            before = Current;
        }

        internal static Making Begin(World w, int seed, MapRecipe recipe, Random rnd, Noise nz, Noise nz2,
            float area, float kup, float ca, float sa, float drawn)
            => Current = new Making(w, seed, recipe, rnd, nz, nz2, area, kup, ca, sa, drawn);

        public void Dispose() => Current = before;

        /// What the wet rows read and write.
        internal void Wet(bool[] water, bool[] marsh, bool[] filled, bool[] dry, float[] blur, float[] silt, float strict)
        {
            Water = water; Marsh = marsh; Filled = filled; Dry = dry; Blur = blur; Silt = silt; Strict = strict;
            WetField();
        }

        /// What the forest rows read.
        internal void Forest(float[] shelter, float[] eRank, float[] oRank, float[] dRank, float openFrom, float denseFrom)
        {
            Shelter = shelter; ERank = eRank; ORank = oRank; DRank = dRank; OpenFrom = openFrom; DenseFrom = denseFrom;
            Obstacles(); Skyline();
        }

        // The ground along the grain: stretched by Drawn along the direction (Ca, Sa).
        private (float u, float v) Grain(int x, int y) => ((x * Ca + y * Sa) / Drawn, -x * Sa + y * Ca);

        /// The broad lie of the land: big swells, hills between them and, the more hilly the map,
        /// the smaller bumps on them.
        internal void ShapeRow(int y)
        {
            var h = W.H;
            for (int x = 0; x < N; x++)
            {
                var (u, v) = Grain(x, y);
                h[y * N + x] = Nz.Fbm(u / 900f, v / 900f, 4)
                    + 0.45f * Nz2.Fbm(u / 300f + 17f, v / 300f - 5f, 4)
                    + (0.12f + 0.18f * Kup) * Nz.Fbm(u / 110f - 9f, v / 110f + 13f, 3);
            }
        }

        /// Ridges along the grain and knobs between them, as strong as the map is hilly.
        internal void RidgeRow(int y)
        {
            var h = W.H;
            for (int x = 0; x < N; x++)
            {
                var (u, v) = Grain(x, y);
                float ridge = Ridges.Ridged(u / 170f, v / 170f, 3) - 0.45f;
                float knob = Ridges.Fbm(u / 60f + 40f, v / 60f - 20f, 3);
                h[y * N + x] += Kup * (16f * ridge + 5f * knob);
            }
        }

        /// Marsh where the ground gathers water and holds it; the floors of filled hollows are noted.
        internal void WetRow(int y)
        {
            var h = W.H;
            for (int x = 0; x < N; x++)
            {
                int i = y * N + x;
                if (Marsh[i]) { W.Damp[i] = Math.Max(W.Damp[i], (byte)200); continue; }
                if (Water[i] || Dry[i]) continue;
                if (IsWet(h[i] - Blur[i], Dampness(x, y), Steepness(x, y), Strict))
                {
                    Marsh[i] = true;
                    W.Damp[i] = Math.Max(W.Damp[i], (byte)200);
                }
                else if (Silt[i] > 0.5f) Filled[i] = true;
            }
        }

        /// Open land and dense forest on the ground that grows trees, by the thresholds Generate found.
        internal void ForestRow(int y)
        {
            var g = W.G;
            for (int x = 0; x < N; x++)
            {
                int i = y * N + x;
                if (!CanGrowTrees(i)) continue;
                float e = Rank(ERank, Shelter[i]);
                if (OpenScore(e, Rank(ORank, -ObstacleDistance(x, y))) >= OpenFrom) g[i] = Ground.Open;
                else if (DenseScore(e, Rank(DRank, SkylineDistance(x, y))) >= DenseFrom) g[i] = Ground.Green;
            }
        }

        internal bool CanGrowTrees(int i) => W.G[i] == Ground.Forest && W.Rock[i] < BareRock;

        /// How much water the ground around gathers: the log of the area draining through it, on a four-metre
        /// grid, and what the ground holds by itself (a pit's bottom).
        internal float Dampness(int x, int y) => Sample(WetField(), x, y) + 3f * W.Damp[y * N + x] / 255f;

        internal float Steepness(int x, int y)
        {
            var h = W.H;
            int x0 = Math.Max(0, x - 2), x1 = Math.Min(N - 1, x + 2), y0 = Math.Max(0, y - 2), y1 = Math.Min(N - 1, y + 2);
            float gx = (h[y * N + x1] - h[y * N + x0]) / Math.Max(1, x1 - x0);
            float gy = (h[y1 * N + x] - h[y0 * N + x]) / Math.Max(1, y1 - y0);
            return MathF.Sqrt(gx * gx + gy * gy);
        }

        /// Metres to the nearest water, marsh, bare rock or cliff, at most 150.
        internal float ObstacleDistance(int x, int y) => Math.Min(150f, Obstacles()[y * N + x]);

        /// How far the ground lies below the highest ground within 80 m.
        internal float SkylineDistance(int x, int y) => Sample(Skyline(), x, y);

        private float[] WetField()
        {
            if (wet != null) return wet;
            int m = (N - 1) / Coarse + 1;
            var low = CoarseHeights(m);
            var order = new int[m * m];
            var key = new float[m * m];
            for (int k = 0; k < order.Length; k++) { order[k] = k; key[k] = -low[k]; }
            System.Array.Sort(key, order);
            var acc = new float[m * m];
            Array.Fill(acc, 1f);
            foreach (int k in order)
            {
                int x = k % m, y = k / m, to = -1;
                float best = 0;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int nx = x + dx, ny = y + dy;
                        if ((dx | dy) == 0 || nx < 0 || ny < 0 || nx >= m || ny >= m) continue;
                        float drop = (low[k] - low[ny * m + nx]) / (dx != 0 && dy != 0 ? 1.4142f : 1f);
                        if (drop > best) { best = drop; to = ny * m + nx; }
                    }
                if (to >= 0) acc[to] += acc[k];
            }
            for (int k = 0; k < acc.Length; k++) acc[k] = MathF.Log(1 + acc[k]);
            return wet = acc;
        }

        private float[] Obstacles()
        {
            if (obstacle != null) return obstacle;
            lock (this)
            {
                if (obstacle != null) return obstacle;
                var mask = new bool[N * N];
                for (int i = 0; i < mask.Length; i++)
                    mask[i] = W.G[i] is Ground.Water or Ground.Marsh || W.Rock[i] >= BareRock;
                foreach (var f in Cliffs())
                {
                    var (a, b) = (new PointF(f.X - MathF.Cos(f.Angle) * f.Length / 2, f.Y - MathF.Sin(f.Angle) * f.Length / 2),
                                  new PointF(f.X + MathF.Cos(f.Angle) * f.Length / 2, f.Y + MathF.Sin(f.Angle) * f.Length / 2));
                    for (float t = 0; t <= 1; t += 0.5f / Math.Max(1f, f.Length))
                    {
                        int x = Math.Clamp((int)(a.X + (b.X - a.X) * t), 0, N - 1), y = Math.Clamp((int)(a.Y + (b.Y - a.Y) * t), 0, N - 1);
                        mask[y * N + x] = true;
                    }
                }
                return obstacle = WaterDistance(mask, N, 0, 0, N, N);
            }
        }

        private float[] Skyline()
        {
            if (skyline != null) return skyline;
            lock (this)
            {
                if (skyline != null) return skyline;
                int m = (N - 1) / Coarse + 1;
                var low = CoarseHeights(m);
                var top = (float[])low.Clone();
                Spread(top, m, 80 / Coarse, true);
                for (int k = 0; k < top.Length; k++) top[k] -= low[k];
                return skyline = top;
            }
        }

        internal List<Feature> Cliffs() => cliffs ??= W.Features.Where(f => f.Kind == FeatureKind.Cliff).ToList();

        private float[] CoarseHeights(int m)
        {
            var low = new float[m * m];
            for (int y = 0; y < m; y++)
                for (int x = 0; x < m; x++)
                    low[y * m + x] = W.H[Math.Min(y * Coarse, N - 1) * N + Math.Min(x * Coarse, N - 1)];
            return low;
        }

        // A coarse field read between its points.
        private float Sample(float[] field, int x, int y)
        {
            int m = (N - 1) / Coarse + 1;
            float fx = Math.Min(x / (float)Coarse, m - 1.001f), fy = Math.Min(y / (float)Coarse, m - 1.001f);
            int ix = (int)fx, iy = (int)fy, k = iy * m + ix;
            fx -= ix; fy -= iy;
            return (field[k] * (1 - fx) + field[k + 1] * fx) * (1 - fy) + (field[k + m] * (1 - fx) + field[k + m + 1] * fx) * fy;
        }
    }

    private static Making Now => Making.Current
        ?? throw new InvalidOperationException("The terrain helpers run only inside World.Generate.");

    // The row functions are taken on Generate's own thread and run on others.
    private static Action<int> ShapeRow => Now.ShapeRow;
    private static Action<int> RidgeRow => Now.RidgeRow;
    private static Action<int> WetRow => Now.WetRow;
    private static Action<int> ForestRow => Now.ForestRow;

    /// A number between lo and hi from the random numbers of the world being made.
    private static float Between(float lo, float hi) => Between(Now.Rnd, lo, hi);
    private static float Between(Random rnd, float lo, float hi) => lo + (float)rnd.NextDouble() * (hi - lo);

    /// A point at least margin metres in from every edge.
    private static PointF RandomPoint(int margin) => RandomPoint(Now.Rnd, margin);
    private static PointF RandomPoint(Random rnd, int margin)
    {
        int n = Now.N;
        float x = Between(rnd, margin, n - margin);
        return new PointF(x, Between(rnd, margin, n - margin));
    }

    /// A count given for a standard map of 2400 m, for the size of this one.
    private static int PerArea(int count) => (int)(count * Now.Area);

    /// A count of ways given for medium paths, for how many paths the recipe asks for.
    private static int ByWays(int count) => MapRecipe.ByLevel(count, Now.Recipe.Paths, 1.7f);

    private static void Rescale(float[] a, float lo, float hi)
    {
        float min = a.Min(), max = a.Max(), k = max > min ? (hi - lo) / (max - min) : 0;
        for (int i = 0; i < a.Length; i++) a[i] = lo + (a[i] - min) * k;
    }

    /// A hill of the given height, round but for a ragged foot, reaching out width metres.
    private static void AddMassif(float[] h, int n, PointF c, float width, float apex, Noise nz)
    {
        int r = (int)(width * 1.25f) + 1;
        Parallel.For(Math.Max(0, (int)c.Y - r), Math.Min(n, (int)c.Y + r + 1), y =>
        {
            for (int x = Math.Max(0, (int)c.X - r); x < Math.Min(n, (int)c.X + r + 1); x++)
            {
                float d = MathF.Sqrt((x - c.X) * (x - c.X) + (y - c.Y) * (y - c.Y)) / width;
                if (d >= 1.25f) continue;
                d /= 1f + 0.25f * nz.Perlin(x / 160f + c.X * 0.01f, y / 160f - c.Y * 0.01f);
                if (d >= 1) continue;
                float b = 1 - d * d;
                h[y * n + x] += apex * b * b;
            }
        });
    }

    /// Lets the water find its way off the map: each closed hollow is filled the given share of the
    /// way up to where it would spill over. The ground is still broad here, so this is worked on a
    /// four-metre grid. Returns how deep each cell was filled.
    private static float[] Drain(float[] h, int n, float fill)
    {
        const int C = 4;
        int m = (n - 1) / C + 1;
        var low = new float[m * m];
        for (int y = 0; y < m; y++)
            for (int x = 0; x < m; x++)
                low[y * m + x] = h[Math.Min(y * C, n - 1) * n + Math.Min(x * C, n - 1)];
        var top = (float[])low.Clone();
        var done = new bool[m * m];
        var open = new PriorityQueue<int, float>();
        for (int k = 0; k < m * m; k++)
            if (k % m == 0 || k % m == m - 1 || k < m || k >= m * (m - 1)) { done[k] = true; open.Enqueue(k, low[k]); }
        while (open.TryDequeue(out int k, out _))
        {
            int x = k % m, y = k / m;
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                {
                    int nx = x + dx, ny = y + dy;
                    if (nx < 0 || ny < 0 || nx >= m || ny >= m || done[ny * m + nx]) continue;
                    int j = ny * m + nx;
                    done[j] = true;
                    top[j] = Math.Max(low[j], top[k] + 0.001f);
                    open.Enqueue(j, top[j]);
                }
        }
        var silt = new float[n * n];
        Parallel.For(0, n, y =>
        {
            float fy = Math.Min(y / (float)C, m - 1.001f); int cy = (int)fy; fy -= cy;
            for (int x = 0; x < n; x++)
            {
                float fx = Math.Min(x / (float)C, m - 1.001f); int cx = (int)fx; fx -= cx;
                int k = cy * m + cx;
                float depth = ((top[k] - low[k]) * (1 - fx) + (top[k + 1] - low[k + 1]) * fx) * (1 - fy)
                    + ((top[k + m] - low[k + m]) * (1 - fx) + (top[k + m + 1] - low[k + m + 1]) * fx) * fy;
                silt[y * n + x] = depth * fill;
                h[y * n + x] += depth * fill;
            }
        });
        return silt;
    }

    /// A knoll: a rounded top of the given height, a little drawn out one way, with some stone in it.
    private static void AddKnoll(float[] h, byte[] rock, int n, PointF c, float reach, float grain)
    {
        uint hash = Px.Hash((int)c.X, (int)c.Y);
        float stretch = 1 + 0.5f * (hash & 255) / 255f, turn = ((hash >> 8) & 255) / 255f * MathF.PI;
        float ax = MathF.Cos(turn), ay = MathF.Sin(turn), stone = 70f * ((hash >> 16) & 255) / 255f;
        int r = (int)(reach * stretch) + 1;
        for (int y = Math.Max(0, (int)c.Y - r); y <= Math.Min(n - 1, (int)c.Y + r); y++)
            for (int x = Math.Max(0, (int)c.X - r); x <= Math.Min(n - 1, (int)c.X + r); x++)
            {
                float dx = x + 0.5f - c.X, dy = y + 0.5f - c.Y;
                float u = (dx * ax + dy * ay) / stretch, v = -dx * ay + dy * ax;
                float d = MathF.Sqrt(u * u + v * v) / reach;
                if (d >= 1) continue;
                float b = 1 - d * d;
                int i = y * n + x;
                h[i] += grain * b * b;
                rock[i] = Math.Max(rock[i], (byte)(stone * b));
            }
    }

    /// The flattest spot within twenty metres where a pit of the given reach fits, or none where all is too steep.
    private static PointF? FlattestNear(float[] h, int n, PointF q, float reach)
    {
        PointF? best = null;
        float least = reach * 0.15f;
        for (int dy = -20; dy <= 20; dy += 4)
            for (int dx = -20; dx <= 20; dx += 4)
            {
                float x = q.X + dx, y = q.Y + dy;
                if (x < reach + 3 || y < reach + 3 || x > n - reach - 4 || y > n - reach - 4) continue;
                float c = h[(int)y * n + (int)x], tilt = 0;
                for (int a = 0; a < 8; a++)
                {
                    int px = (int)(x + reach * MathF.Cos(a * MathF.PI / 4)), py = (int)(y + reach * MathF.Sin(a * MathF.PI / 4));
                    tilt = Math.Max(tilt, MathF.Abs(h[py * n + px] - c));
                }
                if (tilt < least) { least = tilt; best = new PointF(x, y); }
            }
        return best;
    }

    /// A pit dug to the given depth below the lowest point of its rim, with a damp bottom. Returns how deep it is.
    private static float AddDepression(float[] h, byte[] damp, int n, PointF q, float reach, float bottom)
    {
        int cx = (int)q.X, cy = (int)q.Y, r = (int)reach + 1;
        float rim = float.MaxValue;
        for (int a = 0; a < 16; a++)
            rim = Math.Min(rim, h[(int)(q.Y + reach * MathF.Sin(a * MathF.PI / 8)) * n + (int)(q.X + reach * MathF.Cos(a * MathF.PI / 8))]);
        float floor = rim - bottom;
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
            {
                float d = MathF.Sqrt((x + 0.5f - q.X) * (x + 0.5f - q.X) + (y + 0.5f - q.Y) * (y + 0.5f - q.Y)) / reach;
                if (d >= 1) continue;
                float k = Math.Clamp((1 - d) / 0.65f, 0f, 1f);
                k = k * k * (3 - 2 * k);
                int i = y * n + x;
                if (h[i] > floor) h[i] += (floor - h[i]) * k;
                damp[i] = Math.Max(damp[i], (byte)(180 * k));
            }
        return rim - h[cy * n + cx];
    }

    /// A cliff near a random point, on the steepest ground there. The random numbers are drawn whether
    /// or not it is made, so the rest of the map stays the same either way.
    private static void AddCliff(Func<float, float, float> between, Func<int, PointF> randomPoint, int index, bool make)
    {
        var p = randomPoint(80);
        float length = between(10, 40), drop = between(2, 6), turn = between(0, 2 * MathF.PI);
        if (!make) return;
        var m = Now;
        var w = m.W;
        PointF at = p;
        float steepest = -1, gx = 0, gy = 0;
        for (int dy = -30; dy <= 30; dy += 5)
            for (int dx = -30; dx <= 30; dx += 5)
            {
                float x = p.X + dx, y = p.Y + dy;
                float sx = (w.Height(x + 2, y) - w.Height(x - 2, y)) / 4, sy = (w.Height(x, y + 2) - w.Height(x, y - 2)) / 4;
                if (sx * sx + sy * sy <= steepest) continue;
                steepest = sx * sx + sy * sy;
                at = new PointF(x, y); gx = sx; gy = sy;
            }
        int seed = m.Seed * 7919 + index * 104729;
        var f = new Feature
        {
            Kind = FeatureKind.Cliff, X = at.X, Y = at.Y, Size = drop, Length = length, Seed = seed, Where = "foten",
            Angle = steepest > 0.0004f ? MathF.Atan2(-gx, gy) : turn,
            Lean = drop * CliffFaceWidth * (0.85f + 0.3f * CliffHash(seed, 9)),
        };
        float nx = -MathF.Sin(f.Angle), ny = MathF.Cos(f.Angle);
        f.FlagX = f.X - nx * (f.Lean + 1.5f);
        f.FlagY = f.Y - ny * (f.Lean + 1.5f);
        CarveCliff(w.H, m.N, f, 0.5f, null);
        w.Features.Add(f);
    }

    /// A cliff at a pond's shore: the face is cut by raising the ground behind it, never by lowering
    /// the water's edge, and a little beach at its foot, where the flag stands, is made dry land.
    private static void ShoreCliff(float[] h, bool[] water, bool[] marsh, int n, Feature f)
    {
        float ax = MathF.Cos(f.Angle), ay = MathF.Sin(f.Angle), nx = -ay, ny = ax;
        float level = float.MaxValue;
        int r = (int)(f.Lean + 6);
        for (int y = Math.Max(0, (int)f.Y - r); y <= Math.Min(n - 1, (int)f.Y + r); y++)
            for (int x = Math.Max(0, (int)f.X - r); x <= Math.Min(n - 1, (int)f.X + r); x++)
                if (water[y * n + x]) level = Math.Min(level, h[y * n + x]);
        if (level < float.MaxValue)
            for (int y = Math.Max(0, (int)f.Y - r); y <= Math.Min(n - 1, (int)f.Y + r); y++)
                for (int x = Math.Max(0, (int)f.X - r); x <= Math.Min(n - 1, (int)f.X + r); x++)
                {
                    float dx = x + 0.5f - f.X, dy = y + 0.5f - f.Y, t = dx * ax + dy * ay, s = dx * nx + dy * ny;
                    int i = y * n + x;
                    float u = t / 6f, v = (s + f.Lean + 2) / 2.5f;
                    if (u * u + v * v > 1 || s > 0 || !(water[i] || marsh[i])) continue;
                    water[i] = marsh[i] = false;
                    h[i] = level + 0.2f;
                }
        CarveCliff(h, n, f, 0, water);
    }

    /// Cuts a cliff's face into the ground: across the face the ground steps by the cliff's height over
    /// its lean, the step made by lowering the foot by the share down and raising the top by the rest,
    /// fading out over some metres either side and over three metres at either end. Cells kept are not moved.
    private static void CarveCliff(float[] h, int n, Feature f, float down, bool[] keep)
    {
        float ax = MathF.Cos(f.Angle), ay = MathF.Sin(f.Angle), nx = -ay, ny = ax;
        float half = f.Length / 2, lean = Math.Max(f.Lean, 0.5f), fade = Math.Max(8f, 2 * f.Size);
        float At(float x, float y) => h[Math.Clamp((int)y, 0, n - 1) * n + Math.Clamp((int)x, 0, n - 1)];
        int steps = (int)f.Length + 2;
        var lack = new float[steps];
        for (int k = 0; k < steps; k++)
        {
            float t = -half + k * f.Length / (steps - 1);
            float top = At(f.X + ax * t + nx * 0.5f, f.Y + ay * t + ny * 0.5f);
            float foot = At(f.X + ax * t - nx * (lean + 0.5f), f.Y + ay * t - ny * (lean + 0.5f));
            lack[k] = Math.Max(0, f.Size - (top - foot));
        }
        float reach = half + lean + fade + 1;
        for (int y = Math.Max(0, (int)(f.Y - reach)); y <= Math.Min(n - 1, (int)(f.Y + reach)); y++)
            for (int x = Math.Max(0, (int)(f.X - reach)); x <= Math.Min(n - 1, (int)(f.X + reach)); x++)
            {
                float dx = x + 0.5f - f.X, dy = y + 0.5f - f.Y, t = dx * ax + dy * ay, s = dx * nx + dy * ny;
                int i = y * n + x;
                if (MathF.Abs(t) > half || s > fade || s < -(lean + fade) || keep != null && keep[i]) continue;
                float end = Math.Clamp((half - MathF.Abs(t)) / 3f, 0f, 1f);
                float step = lack[Math.Clamp((int)MathF.Round((t + half) / Math.Max(f.Length, 1e-3f) * (steps - 1)), 0, steps - 1)]
                    * end * end * (3 - 2 * end);
                h[i] += s >= 0 ? (1 - down) * step * (1 - s / fade)
                    : s > -lean ? step * (s + lean) / lean - down * step
                    : -down * step * (1 - (-lean - s) / fade);
            }
    }

    /// Whether a cell lies in a pond made of the given lobes: each an ellipse with its long reach along
    /// (dx, dy), its edge wavering with the phase.
    private static bool InPond(int x, int y, (float X, float Y, float size, float reach, float dx, float dy)[] lobes, float ph)
    {
        for (int i = 0; i < lobes.Length; i++)
        {
            var l = lobes[i];
            float ox = x + 0.5f - l.X, oy = y + 0.5f - l.Y;
            float u = (ox * l.dx + oy * l.dy) / l.size, v = (-ox * l.dy + oy * l.dx) / Math.Max(0.5f, l.reach);
            if (u * u + v * v >= 1.44f) continue;
            if (u * u + v * v < 0.64f) return true;
            float a = MathF.Atan2(v, u);
            float edge = 1 + 0.12f * MathF.Sin(3 * a + ph + i) + 0.08f * MathF.Sin(5 * a + 2 * ph - i);
            if (u * u + v * v < edge * edge) return true;
        }
        return false;
    }

    /// The distance from every cell of a window to the nearest marked cell: 0 on the marked ones, very
    /// large where the window holds none. Exact, by the lower envelope of parabolas, row by row after
    /// column by column.
    private static float[] WaterDistance(bool[] mask, int stride, int x0, int y0, int w, int h)
    {
        var d = new float[w * h];
        Parallel.For(0, w, x =>
        {
            var f = new float[h]; var r = new float[h]; var v = new int[h]; var z = new float[h + 1];
            for (int y = 0; y < h; y++) f[y] = mask[(y + y0) * stride + x + x0] ? 0 : 1e20f;
            Envelope(f, r, v, z, h);
            for (int y = 0; y < h; y++) d[y * w + x] = r[y];
        });
        Parallel.For(0, h, y =>
        {
            var f = new float[w]; var r = new float[w]; var v = new int[w]; var z = new float[w + 1];
            for (int x = 0; x < w; x++) f[x] = d[y * w + x];
            Envelope(f, r, v, z, w);
            for (int x = 0; x < w; x++) d[y * w + x] = MathF.Sqrt(r[x]);
        });
        return d;
    }

    // The squared distance transform of one line (Felzenszwalb and Huttenlocher).
    private static void Envelope(float[] f, float[] d, int[] v, float[] z, int count)
    {
        int k = 0;
        v[0] = 0; z[0] = float.NegativeInfinity; z[1] = float.PositiveInfinity;
        for (int q = 1; q < count; q++)
        {
            float s = (f[q] + (float)q * q - (f[v[k]] + (float)v[k] * v[k])) / (2f * (q - v[k]));
            while (s <= z[k])
            {
                k--;
                s = (f[q] + (float)q * q - (f[v[k]] + (float)v[k] * v[k])) / (2f * (q - v[k]));
            }
            k++;
            v[k] = q; z[k] = s; z[k + 1] = float.PositiveInfinity;
        }
        k = 0;
        for (int q = 0; q < count; q++)
        {
            while (z[k + 1] < q) k++;
            d[q] = (float)(q - v[k]) * (q - v[k]) + f[v[k]];
        }
    }

    /// How high a pond's shore may stand above its water, d metres from it.
    private static float ShoreRise(float d) => 0.1f * d + 0.015f * d * d;

    private static float Dampness(int x, int y) => Now.Dampness(x, y);
    private static float Steepness(int x, int y) => Now.Steepness(x, y);

    /// Whether ground this far above its surroundings, this damp and this steep is marsh, at the given strictness.
    private static bool IsWet(float rise, float damp, float steep, float strict)
        => damp * 2f / (1f + MathF.Exp(Math.Min(40f, 1.2f * rise))) / (1f + 20f * steep) > strict;

    /// The smaller of two values, rounded off where they come within k of each other.
    private static float SmoothMin(float a, float b, float k)
    {
        float t = Math.Clamp(0.5f + 0.5f * (b - a) / k, 0f, 1f);
        return b + (a - b) * t - k * t * (1 - t);
    }

    /// The point, the way the ground rises there (over six metres) and how steeply.
    private static (PointF, float, float, float) Gradient(PointF c)
    {
        var w = Now.W;
        float gx = (w.Height(c.X + 3, c.Y) - w.Height(c.X - 3, c.Y)) / 6;
        float gy = (w.Height(c.X, c.Y + 3) - w.Height(c.X, c.Y - 3)) / 6;
        return (c, gx, gy, MathF.Sqrt(gx * gx + gy * gy));
    }

    /// The line down the slope through c, reach metres long, from its lower end to its upper one; none
    /// where the slope runs out too soon.
    private static List<PointF> FallLine(World w, PointF c, float dx, float dy, float reach)
    {
        List<PointF> Trace(float sign, float length)
        {
            var pts = new List<PointF>();
            float px = c.X, py = c.Y, ux = dx * sign, uy = dy * sign;
            for (float walked = 0; walked < length; walked += 2)
            {
                float gx = (w.Height(px + 2, py) - w.Height(px - 2, py)) / 4, gy = (w.Height(px, py + 2) - w.Height(px, py - 2)) / 4;
                float g = MathF.Sqrt(gx * gx + gy * gy);
                if (g < 0.03f) break;
                ux = ux * 0.5f + sign * gx / g * 0.5f; uy = uy * 0.5f + sign * gy / g * 0.5f;
                float u = Math.Max(1e-4f, MathF.Sqrt(ux * ux + uy * uy));
                ux /= u; uy /= u;
                px += ux * 2; py += uy * 2;
                if (px < 10 || py < 10 || px > w.Size - 10 || py > w.Size - 10) break;
                pts.Add(new PointF(px, py));
            }
            return pts;
        }
        var down = Trace(-1, reach * 0.6f);
        var up = Trace(1, reach * 0.4f);
        if ((down.Count + up.Count) * 2 < reach * 0.5f) return null;
        down.Reverse();
        down.Add(c);
        down.AddRange(up);
        return down;
    }

    /// A re-entrant: a trough of the given width and depth along the line, fading in from its lower
    /// end and out towards its head.
    private static void AddReentrant(float[] h, int n, List<PointF> line, float width, float depth)
    {
        var at = new float[line.Count];
        for (int k = 1; k < line.Count; k++) at[k] = at[k - 1] + Dist(line[k - 1], line[k]);
        float total = Math.Max(at[^1], 1e-3f);
        int x0 = Math.Max(0, (int)(line.Min(p => p.X) - width - 1)), x1 = Math.Min(n - 1, (int)(line.Max(p => p.X) + width + 1));
        int y0 = Math.Max(0, (int)(line.Min(p => p.Y) - width - 1)), y1 = Math.Min(n - 1, (int)(line.Max(p => p.Y) + width + 1));
        Parallel.For(y0, y1 + 1, y =>
        {
            for (int x = x0; x <= x1; x++)
            {
                float best = float.MaxValue, along = 0;
                for (int k = 1; k < line.Count; k++)
                {
                    var a = line[k - 1]; var b = line[k];
                    float vx = b.X - a.X, vy = b.Y - a.Y, l2 = Math.Max(1e-6f, vx * vx + vy * vy);
                    float t = Math.Clamp(((x + 0.5f - a.X) * vx + (y + 0.5f - a.Y) * vy) / l2, 0f, 1f);
                    float ex = a.X + vx * t - x - 0.5f, ey = a.Y + vy * t - y - 0.5f, d2 = ex * ex + ey * ey;
                    if (d2 < best) { best = d2; along = (at[k - 1] + (at[k] - at[k - 1]) * t) / total; }
                }
                float d = MathF.Sqrt(best) / width;
                if (d >= 1) continue;
                float rise = Math.Clamp(along / 0.5f, 0f, 1f), head = Math.Clamp((1 - along) / 0.2f, 0f, 1f);
                float c = 1 - d * d;
                h[y * n + x] -= depth * rise * rise * (3 - 2 * rise) * head * head * (3 - 2 * head) * c * c;
            }
        });
    }

    /// The point the given share of the way along the line.
    private static PointF AlongLine(List<PointF> line, float share)
    {
        float total = 0;
        for (int k = 1; k < line.Count; k++) total += Dist(line[k - 1], line[k]);
        float left = share * total;
        for (int k = 1; k < line.Count; k++)
        {
            float d = Dist(line[k - 1], line[k]);
            if (d >= left && d > 0)
                return new PointF(line[k - 1].X + (line[k].X - line[k - 1].X) * left / d, line[k - 1].Y + (line[k].Y - line[k - 1].Y) * left / d);
            left -= d;
        }
        return line[^1];
    }

    /// How exposed each cell is, about -1 to 1: standing above the ground around, high on the map, and a
    /// broad wavering of its own. NaN marks water and marsh.
    private static float[] Exposure(World w, bool[] water, bool[] marsh, float[] blur, float minH, float scale, int height, int seed)
    {
        int n = w.Size;
        var h = w.H;
        var e = new float[n * n];
        var nz = new Noise(seed * 31 + 11);
        Parallel.For(0, n, y =>
        {
            for (int x = 0; x < n; x++)
            {
                int i = y * n + x;
                if (water[i] || marsh[i]) { e[i] = float.NaN; continue; }
                float rel = h[i] - (minH + (blur[i] - minH) * scale);
                e[i] = 0.55f * rel / (3f + MathF.Abs(rel)) + 0.35f * ((h[i] - minH) / Math.Max(1, height) - 0.5f)
                    + 0.4f * nz.Fbm(x / 150f, y / 150f, 3);
            }
        });
        return e;
    }

    /// Bare rock on the most exposed and steepest dry ground, as much of the map as the level asks for
    /// (in percent), with a stony fringe.
    private static void AddBareRock(World w, float[] exposure, int seed, int level)
    {
        if (level <= 0) return;
        int n = w.Size;
        var h = w.H;
        var nz = new Noise(seed * 17 + 3);
        var score = new float[n * n];
        Parallel.For(0, n, y =>
        {
            for (int x = 0; x < n; x++)
            {
                int i = y * n + x;
                if (float.IsNaN(exposure[i])) { score[i] = float.NaN; continue; }
                float gx = (h[y * n + Math.Min(n - 1, x + 1)] - h[y * n + Math.Max(0, x - 1)]) / 2;
                float gy = (h[Math.Min(n - 1, y + 1) * n + x] - h[Math.Max(0, y - 1) * n + x]) / 2;
                score[i] = exposure[i] + 0.8f * Math.Min(0.6f, MathF.Sqrt(gx * gx + gy * gy)) + 0.3f * nz.Fbm(x / 40f, y / 40f, 3);
            }
        });
        var dry = new List<float>();
        int all = 0;
        for (int i = 0; i < score.Length; i += 7)
        {
            all++;
            if (!float.IsNaN(score[i])) dry.Add(score[i]);
        }
        if (dry.Count == 0) return;
        var sorted = dry.ToArray();
        System.Array.Sort(sorted);
        float share = Math.Min(1f, level / 100f * all / dry.Count);
        float from = sorted[Math.Clamp((int)((1 - share) * sorted.Length), 0, sorted.Length - 1)];
        var rock = w.Rock;
        Parallel.For(0, n, y =>
        {
            for (int x = 0; x < n; x++)
            {
                int i = y * n + x;
                if (float.IsNaN(score[i]) || score[i] < from - 0.25f) continue;
                rock[i] = Math.Max(rock[i], (byte)Math.Clamp(BareRock + (score[i] - from) * 400, 0, 255));
            }
        });
    }

    private static bool CanGrowTrees(int gi) => Now.CanGrowTrees(gi);
    private static float ObstacleDistance(int x, int y) => Now.ObstacleDistance(x, y);
    private static float SkylineDistance(int x, int y) => Now.SkylineDistance(x, y);

    /// The values at every hundredth of the way through the sorted list.
    private static float[] Quantiles(List<float> values)
    {
        if (values.Count == 0) return new[] { 0f };
        var sorted = values.ToArray();
        System.Array.Sort(sorted);
        var q = new float[101];
        for (int k = 0; k <= 100; k++) q[k] = sorted[(int)((long)k * (sorted.Length - 1) / 100)];
        return q;
    }

    /// Where a value falls among the quantiles, from 0 to 1.
    private static float Rank(float[] q, float v)
    {
        if (q.Length < 2 || v <= q[0]) return 0;
        if (v >= q[^1]) return 1;
        int lo = 0, hi = q.Length - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (q[mid] <= v) lo = mid; else hi = mid;
        }
        float span = q[hi] - q[lo];
        return (lo + (span > 0 ? (v - q[lo]) / span : 0)) / (q.Length - 1);
    }

    /// Open land lies exposed, and by what keeps the forest back.
    private static float OpenScore(float exposed, float nearObstacle) => 0.75f * exposed + 0.25f * nearObstacle;

    /// Dense forest grows sheltered, low under the skyline.
    private static float DenseScore(float exposed, float belowSkyline) => 0.55f * (1 - exposed) + 0.45f * belowSkyline;

    /// What ways lead to and keep off the top of: knolls, pits and ponds.
    private static bool IsPathTarget(Feature f) => f.Kind is FeatureKind.Knoll or FeatureKind.Depression or FeatureKind.Pond;

    /// A point of a way to start from: well in from the edges, on dry ground and clear of streams.
    private static bool IsStartSpot(PointF p)
    {
        var w = Now.W;
        float margin = Math.Min(400f, w.Size / 4f);
        return p.X > margin && p.Y > margin && p.X < w.Size - margin && p.Y < w.Size - margin
            && w.GroundAt(p.X, p.Y) is not (Ground.Water or Ground.Marsh) && w.StreamDistAt(p.X, p.Y) > 6;
    }

    /// A boulder lying on or against another feature, or at a junction, where it would be read for that.
    private static bool IsCrowded(Feature b)
    {
        var w = Now.W;
        var p = new PointF(b.X, b.Y);
        foreach (var f in w.Features)
        {
            var c = new PointF(f.X, f.Y);
            if (f.Kind is FeatureKind.Knoll or FeatureKind.Depression && Dist(p, c) < f.Radius + 2) return true;
            if (f.Kind == FeatureKind.Cliff && ToFace(f, p) is var (along, s) && MathF.Abs(along) < f.Length / 2 + 3 && s < 4 && s > -f.Lean - 4) return true;
            if (f.Kind == FeatureKind.Reentrant && Dist(p, new PointF(f.FlagX, f.FlagY)) < 8) return true;
        }
        return w.Junctions.Any(j => Dist(p, new PointF(j.X, j.Y)) < 6);
    }

    /// A tree where none should stand: at the start, in water, or on a cliff's face.
    private static bool IsOutOfPlace(Tree t)
    {
        var m = Now;
        var p = new PointF(t.X, t.Y);
        if (Dist(p, m.W.Start) < 4 || m.W.GroundAt(t.X, t.Y) == Ground.Water) return true;
        foreach (var f in m.Cliffs())
            if (ToFace(f, p) is var (along, s) && MathF.Abs(along) < f.Length / 2 && s < 0.5f && s > -f.Lean - 1) return true;
        return false;
    }

    /// A feature the finished ground no longer bears out: drowned, flattened, or its flag off the map.
    private static bool IsRedundant(Feature f)
    {
        var w = Now.W;
        if (f.FlagX < 1 || f.FlagY < 1 || f.FlagX > w.Size - 1 || f.FlagY > w.Size - 1) return true;
        bool Wet(float x, float y) => w.GroundAt(x, y) == Ground.Water;
        float Ring(float r)
        {
            float sum = 0;
            for (int a = 0; a < 8; a++) sum += w.Height(f.X + r * MathF.Cos(a * MathF.PI / 4), f.Y + r * MathF.Sin(a * MathF.PI / 4));
            return sum / 8;
        }
        switch (f.Kind)
        {
            case FeatureKind.Knoll:
                return Wet(f.X, f.Y) || w.Height(f.X, f.Y) - Ring(f.Radius) < 0.3f * f.Size;
            case FeatureKind.Depression:
                return Wet(f.X, f.Y) || Ring(f.Radius) - w.Height(f.X, f.Y) < 0.3f * f.Size;
            case FeatureKind.Cliff:
                float nx = -MathF.Sin(f.Angle), ny = MathF.Cos(f.Angle);
                return Wet(f.X, f.Y) || Wet(f.X - nx * f.Lean, f.Y - ny * f.Lean);
            case FeatureKind.Boulder:
                return Wet(f.X, f.Y) || w.OnPath(f.X, f.Y) != PathKind.None;
            case FeatureKind.Reentrant:
                return Wet(f.FlagX, f.FlagY);
            default:
                return false;
        }
    }

    /// How rocky the ground at a cell is: its own rock, or nearness to bare rock within ten metres.
    private static float RockShare(int gi)
    {
        var m = Now;
        return Math.Max(m.W.Rock[gi] / 255f, Math.Clamp(1 - m.ToRock[gi] / 10f, 0f, 1f));
    }

    // A point in a cliff's frame: along its face, and out from it (above the brow when positive).
    private static (float along, float s) ToFace(Feature f, PointF p)
    {
        float ax = MathF.Cos(f.Angle), ay = MathF.Sin(f.Angle), dx = p.X - f.X, dy = p.Y - f.Y;
        return (dx * ax + dy * ay, -dx * ay + dy * ax);
    }
}
