/*
 * Holds a square terrain grid of Size by Size cells, stored row by row at index y*Size+x, with a
 * height, a ground kind and byte layers that readers scale to 0..1 or to metres, plus the path and
 * stream polylines that some layers point back into. Point queries clamp coordinates into the
 * grid, then either interpolate a layer or follow a cell's packed PathSeg or StreamSeg to a few
 * nearby polyline sections for an exact distance. SpeedAt combines ground, path, scree, rock,
 * stream, bridge and ford into a speed relative to TrackPace. Green thickness is built lazily,
 * once, by Thick. FitShores reads WetD through WetAt, which SmoothWater fills from the Water
 * cells, so that layer must be built before FitShores runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace GameOrient
{
    public sealed partial class World
    {
        public const int MapVersion = 31;
        public const int LooksVersion = 6;
        public const int StandardSize = 2400;
        public const int Bucket = 32;

        public readonly int Size;
        public readonly float[] H;      // height, m above sea level
        public readonly Ground[] G;
        // 0..255
        public readonly byte[] Rock;    // bare rock
        public readonly byte[] Damp;    // how wet the ground stays
        public readonly byte[] Tussock; // grass hummocks
        public readonly byte[] Scree;   // loose stones
        public readonly byte[] WetD;    // open water
        public readonly byte[] Sun;
        public readonly byte[] Sky;
        public readonly byte[] PathD;
        public readonly byte[] PathK;   // kind of the nearest path
        /// <summary>
        /// Packed as path index in the high 16 bits and vertex index in the low 16, as
        /// NearestOnPath unpacks it; PathDistAt consults it only where PathK is set.
        /// </summary>
        public readonly int[] PathSeg;  // that path's section
        public readonly byte[] JunctionD;
        /// <summary>
        /// 255 means no stream near this cell: the constructor fills it so, StreamAt skips such
        /// cells, and SurfaceAt only treats bytes up to 75 as water.
        /// </summary>
        public readonly byte[] StreamD;
        public readonly byte[] StreamCut;
        /// <summary>
        /// Packs the Flow index in the high 16 bits and the vertex index in the low 16; StreamAt
        /// follows it into Flow and FlowInfo.
        /// </summary>
        public readonly int[] StreamSeg;
        public readonly byte[] Ford;     // a marked wade, 1 where one may be taken

        public System.Drawing.PointF Start;
        public bool FixedStart;
        public float MinH, MaxH;

        public const float PathHeadroom = 2.1f;
        public const byte LightGreen = 1, MidGreen = 2, DarkGreen = 3;
        /// <summary>
        /// MakeThick gives this kind to patches over 20000 cells, then decides each of their cells
        /// from large-scale noise.
        /// </summary>
        private const byte Regional = 9; // not a colour: a cluster too large to call either way by itself
        /// <summary>
        /// Half-width of the noise band, shifted by DarkShare, in which a Regional cell stays
        /// undecided and falls through to the per-cell score.
        /// </summary>
        private const float PartMixed = 0.048f;
        /// <summary>
        /// Green level per cell, 0 outside green, built by MakeThick on the first call to Thick.
        /// </summary>
        [System.NonSerialized] private byte[] thick;

        public const float SlowestFactor = 5f;
        public const float InWater = 0.01f;
        public const float InScreeSpeed = 0.01f;
        public const float FordReach = 1.5f;
        public const float StreamFactor = 0.5f;
        public const float SpringRun = 40f;
        private const float GorgePower = 0.12f;
        private const float GorgeMax = 4.5f;
        private const float GorgeWall = 1.4f;
        public const float CliffFaceWidth = 0.28f;
        public const float FlowShow = 1.4f;
        public const float PondReach = 3f;
        public const float FallSteep = 0.45f;
        public const float TussockHigh = 0.3f;
        public const float EdgeBlend = 0.3f;
        private const float MouthGap = 15f;
        private const float JoinGap = 40f;
        [System.NonSerialized] private List<Bridge> bridges;
        private const float ParallelLook = 45f;
        private const float PathFromWater = 3f;
        private const int PlanCell = 5;
        private const float PlanMargin = 0.75f;
        [System.NonSerialized] private float[] planH;
        [System.NonSerialized] private float[] planHill;
        [System.NonSerialized] private float[] planCliff;
        [System.NonSerialized] private float[] planWater;
        [System.NonSerialized] private Ground[] planGround;
        private const float StreamShortcutGain = 1.25f;
        private const float ShortcutGain = 2f;
        private const float BeyondBridge = 10f;
        private const float MaxPathGrade = 0.268f;
        private const float MaxHillside = 0.577f;
        private const float KnollHeight = 0.6f;
        private const float ViewOver = 9f;
        private const float DepressionMaxRimRise = 1.6f;
        private const float DepressionLeast = 0.4f;
        private const float ShelterInWet = -0.4f;
        private const float OpenByWeather = 0.6f;
        private const float DenseByWeather = 0.6f;
        private const float CliffMinSlope = 0.2f;
        private const float ScreeBare = 0.55f;
        private const float ScreeSlide = 0.008f;
        public const float ScreeDot = 1.4f;
        public const float ContourInterval = 5f;
        private const float FlatRange = 2.5f, FlatAcross = 25f;
        private const float FlatNear = 1f;
        private const float FlatClear = 0.5f;
        private const float RingArea = 1000f, RingReach = 0.7f, RingClear = 0.3f;
        private const int RingSpread = 4; private const int RingFade = 2;

        /// <summary>
        /// Integer division, so a Size of 2400 gives 75 and any remainder is dropped.
        /// </summary>
        public int Buckets => Size / Bucket;

        public int[] Tex = System.Array.Empty<int>();
        public readonly List<Feature> Features = new List<Feature>();
        public readonly List<List<PointF>> Paths = new List<List<PointF>>();
        public readonly List<PathKind> PathKinds = new List<PathKind>();
        public readonly List<Feature> Junctions = new List<Feature>();
        public readonly List<List<PointF>> Streams = new List<List<PointF>>();
        /// <summary>
        /// Each Flow polyline has a FlowInfo array of the same length; StreamAt indexes both with
        /// one vertex number, and FitShores rewrites their flow and fill entries.
        /// </summary>
        public readonly List<PointF[]> Flow = new List<PointF[]>();
        // per Flow vertex
        public readonly List<(float edge, float level, float slope, float flow, float fill)[]> FlowInfo
            = new List<(float, float, float, float, float)[]>();
        public readonly List<(float cx, float cy, float drop, float width)> Falls
            = new List<(float, float, float, float)>();
        /// <summary>
        /// FitShores moves an entry referenced by a shore to the shore vertex it finds, keeping its
        /// level and width.
        /// </summary>
        public readonly List<(float x, float y, float level, float width)> Mouths
            = new List<(float, float, float, float)>();
        private readonly List<PointF> joins = new List<PointF>();
        /// <summary>
        /// One entry per shore: the Flow index, a vertex index, whether it is a mouth, and an index
        /// into Mouths, or below zero for none.
        /// </summary>
        private readonly List<(int flow, int index, bool mouth, int fall)> shores
            = new List<(int, int, bool, int)>();
        public Tree[][] Trees = System.Array.Empty<Tree[]>();

        public Feature[] Boulders = System.Array.Empty<Feature>();
        /// <summary>
        /// MakeThick reads this once: 0 makes all green light, 1 or more all dark, and values
        /// between shift its thresholds; an array Thick has already built is not rebuilt when it
        /// changes.
        /// </summary>
        [System.NonSerialized]
        public float DarkShare = -1f; // share of green read as dark; below zero, whatever the terrain finds
        [System.NonSerialized] private readonly object thickLock = new object();

        /// <summary>
        /// Every layer is allocated at Size*Size; PathD, JunctionD and StreamD start at 255, which
        /// StreamAt takes as no stream and JunctionDistAt reads as 25.5 m, while other layers start
        /// at zero.
        /// </summary>
        public World(int size)
        {
            Size = size;
            H = new float[size * size];
            G = new Ground[size * size];
            Rock = new byte[size * size];
            Damp = new byte[size * size];
            Tussock = new byte[size * size];
            Scree = new byte[size * size];
            WetD = new byte[size * size];
            Sun = new byte[size * size];
            Sky = new byte[size * size];
            PathD = new byte[size * size];
            PathK = new byte[size * size];
            PathSeg = new int[size * size];
            System.Array.Fill(PathD, (byte)255);
            JunctionD = new byte[size * size];
            System.Array.Fill(JunctionD, (byte)255);
            StreamD = new byte[size * size];
            StreamCut = new byte[size * size];
            StreamSeg = new int[size * size];
            Ford = new byte[size * size];
            System.Array.Fill(StreamD, (byte)255);
        }

        /// <summary>How far onto the ground a path marks itself, in metres from its centre.</summary>
        public static float HalfWidth(PathKind k) => k switch
        {
            PathKind.Track => 1.6f,
            PathKind.Footpath => 0.7f,
            PathKind.Trail => 0.35f,
            _ => 0f
        };

        /// <summary>
        /// Paces are seconds per kilometre from MinKm, e.g. Trail 6:30 is 390 s; kinds or grounds
        /// not listed get 0, and Speed returns 0 for them instead of dividing.
        /// </summary>
        static int Pace(PathKind k)
            => k == PathKind.Track ? MinKm(5, 00) : k == PathKind.Footpath ? MinKm(5, 10) : k == PathKind.Trail ? MinKm(6, 30) : 0;
        static int Pace(Ground g)
            => g == Ground.Path ? MinKm(5, 10) : g == Ground.Open ? MinKm(6, 00) : g == Ground.Forest ? MinKm(7, 00) : g == Ground.Marsh ? MinKm(8, 30) : g == Ground.Green ? MinKm(13, 34) : 0;
        static int MinKm(int min, int sec) => min * 60 + sec;
        /// <summary>
        /// TrackPace over the pace, so a slower pace gives a smaller ratio.
        /// </summary>
        public static float Speed(PathKind k) => Pace(k) == 0 ? 0f : (float)TrackPace / Pace(k);
        public static float Speed(Ground g) => Pace(g) == 0 ? 0f : (float)TrackPace / Pace(g);

        /// <summary>
        /// Light green is 570 s/km and dark 1320; MidGreen, 0 or any other level falls back to the
        /// marsh pace of 510.
        /// </summary>
        static int GreenPace(byte level) => level == LightGreen ? MinKm(9, 30) : level == DarkGreen ? MinKm(22, 00) : Pace(Ground.Marsh);
        public static float GreenSpeed(byte level) => (float)TrackPace / GreenPace(level);

        /// <summary>
        /// Points outside the grid read the nearest edge cell; the first call builds the thickness
        /// layer.
        /// </summary>
        public byte GreenAt(float x, float y)
        {
            int ix = System.Math.Clamp((int)x, 0, Size - 1), iy = System.Math.Clamp((int)y, 0, Size - 1);
            int cell = iy * Size + ix;
            return G[cell] == Ground.Green ? Thick()[cell] : (byte)0;
        }

        /// <summary>
        /// After the first build the unlocked read returns the cached array; the lock with ??=
        /// makes concurrent first callers build it once and share that one array.
        /// </summary>
        public byte[] Thick()
        {
            if (thick != null) return thick;
            lock (thickLock)
                return thick ??= MakeThick();
        }

        /// <summary>
        /// Green speed depends on the local thickness level; every other ground only on its kind.
        /// </summary>
        private float GroundSpeed(Ground g, float x, float y)
            => g == Ground.Green ? GreenSpeed(GreenAt(x, y)) : Speed(g);

        private byte[] MakeThick()
        {
            int n = Size;
            // Green cells start at 80 and others at 0; the two chamfer passes below (1 per
            // straight step, 1.4142 per diagonal) turn this into the distance in cells to the
            // nearest non-green cell, capped at 80.
            float[] d = new float[n * n];
            for (int i = 0; i < d.Length; i++) d[i] = G[i] == Ground.Green ? 80 : 0;
            // Forward pass: each cell takes the minimum over its left and upper neighbours, which
            // are already final for this pass.
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    int i = y * n + x;
                    if (d[i] == 0) continue;
                    float v = d[i];
                    if (x > 0) v = System.Math.Min(v, d[i - 1] + 1);
                    if (y > 0) { v = System.Math.Min(v, d[i - n] + 1); if (x > 0) v = System.Math.Min(v, d[i - n - 1] + 1.4142f); if (x < n - 1) v = System.Math.Min(v, d[i - n + 1] + 1.4142f); }
                    d[i] = v;
                }
            // Backward pass over right and lower neighbours; without it, distances would only be
            // measured to non-green cells above or to the left.
            for (int y = n - 1; y >= 0; y--)
                for (int x = n - 1; x >= 0; x--)
                {
                    int i = y * n + x;
                    if (d[i] == 0) continue;
                    float v = d[i];
                    if (x < n - 1) v = System.Math.Min(v, d[i + 1] + 1);
                    if (y < n - 1) { v = System.Math.Min(v, d[i + n] + 1); if (x < n - 1) v = System.Math.Min(v, d[i + n + 1] + 1.4142f); if (x > 0) v = System.Math.Min(v, d[i + n - 1] + 1.4142f); }
                    d[i] = v;
                }
            float share = DarkShare;
            // sit is the share of small patches made light; with no share set it is an even split.
            float sit = share < 0 ? 0.5f : 1 - share;
            // A share of exactly 0 or at least 1 skips patches and noise and paints every green
            // cell one level.
            if (share == 0 || share >= 1)
            {
                byte[] flat = new byte[n * n];
                for (int i = 0; i < flat.Length; i++)
                    if (d[i] > 0) flat[i] = share == 0 ? LightGreen : DarkGreen;
                return flat;
            }
            // For share 0.3 the shifts are 0.08 and 0.12, raising both light thresholds; a share
            // above 0.5 makes them negative and favours dark; with no share set both are zero.
            float shiftPart = share < 0 ? 0 : (0.5f - share) * 0.4f;
            float shiftScore = share < 0 ? 0 : (0.5f - share) * 0.6f;
            int[] patch = new int[d.Length];
            var kinds = new List<byte>();
            var queue = new Queue<int>();
            var members = new List<int>();
            // Flood-fills each 4-connected green patch with an id from 1; 0 means not yet visited,
            // and kinds[id-1] holds that patch's choice.
            for (int i = 0; i < d.Length; i++)
            {
                if (d[i] == 0 || patch[i] != 0) continue;
                int p = kinds.Count + 1;
                members.Clear();
                patch[i] = p; queue.Enqueue(i);
                while (queue.Count > 0)
                {
                    int j = queue.Dequeue(); members.Add(j);
                    int jx = j % n;
                    if (jx > 0 && d[j - 1] > 0 && patch[j - 1] == 0) { patch[j - 1] = p; queue.Enqueue(j - 1); }
                    if (jx < n - 1 && d[j + 1] > 0 && patch[j + 1] == 0) { patch[j + 1] = p; queue.Enqueue(j + 1); }
                    if (j >= n && d[j - n] > 0 && patch[j - n] == 0) { patch[j - n] = p; queue.Enqueue(j - n); }
                    if (j < patch.Length - n && d[j + n] > 0 && patch[j + n] == 0) { patch[j + n] = p; queue.Enqueue(j + n); }
                }
                // u is the low 16 bits of Px.Hash at the patch's first cell in row order, scaled
                // to 0..1, so the same layout always gives the same choice.
                float u = (float)(Px.Hash(i % n, i / n) & 0xffff) / 65536f;
                // With share 0.3, sit is 0.7: a small patch is light for u below 0.7; a medium
                // patch is light below 0.56, dark up to 0.8, and otherwise left to the per-cell
                // score.
                byte k = members.Count < 1500
                    ? (u < sit ? LightGreen : DarkGreen)
                    : members.Count <= 20000 ? (u < 0.8f * sit ? LightGreen : u < 0.8f ? DarkGreen
                       : (byte)0) // fell between the bands outright
                    : Regional;
                kinds.Add(k);
            }
            var pert = new Noise(4061);
            byte[] tex = new byte[d.Length];
            // Rows run in parallel; each iteration writes only the tex cells of its own row.
            Parallel.For(0, n, y =>
            {
                for (int x = 0; x < n; x++)
                {
                    int i = y * n + x;
                    if (d[i] == 0) continue;
                    byte k = kinds[patch[i] - 1];
                    if (k == Regional)
                    {
                        // A huge area still has its own light and dark parts
                        float v = pert.Fbm(x / 170f + 700, y / 170f - 900, 2);
                        // Noise at a 170-cell scale gives wide light and dark zones; inside the
                        // band around shiftPart, k stays 0 and the cell is scored below.
                        k = v < -PartMixed + shiftPart ? LightGreen : v > PartMixed + shiftPart ? DarkGreen : (byte)0;
                    }
                    if (k != 0) { tex[i] = k; continue; }
                    // The score mixes mid-scale noise with depth into the patch: at shade 0.5, a
                    // cell 25 or more cells deep scores 0.675 and goes dark, one 5 deep scores
                    // 0.395 and stays light.
                    float shade = System.Math.Clamp(0.5f + 0.8f * pert.Fbm(x / 40.0f, y / 40.0f, 3), 0f, 1f);
                    float s = 0.65f * shade + 0.35f * System.Math.Min(1f, d[i] / 25f);
                    // Cells touching non-green have d of 1 or 1.4142, under 1.5, so every mixed
                    // area keeps a light rim.
                    tex[i] = d[i] < 1.5f || s < 0.46f + shiftScore ? LightGreen : DarkGreen;
                }
            });
            return tex;
        }

        /// <summary>
        /// full and free are the speed ratios for MapFullPace and MapFreePace; at a share of free
        /// or slower the factor is ignored, at full it applies whole, e.g. halfway gives 1 +
        /// (3-1)*0.5 = 2 for a factor of 3.
        /// </summary>
        public static float MapCost(float factor, float share)
        {
            float full = (float)TrackPace / MapFullPace, free = (float)TrackPace / MapFreePace;
            float pull = System.Math.Clamp((share - free) / (full - free), 0f, 1f);
            return 1f + (factor - 1f) * pull;
        }

        /// <summary>
        /// Linear interpolation in HillPaces, a table of (percent grade, seconds per km) that needs
        /// at least two rows, turned into a speed ratio.
        /// </summary>
        public static float HillFactor(float grade)
        {
            float pct = grade * 100;
            var t = HillPaces;
            // Picks the first row at or above the grade, or the last row when the grade is beyond
            // the table, so the ends extrapolate from their outer segment.
            int i = 1; while (i < t.Length - 1 && pct > t[i].pct) i++;
            var (pct0, sec0) = t[i - 1]; var (pct1, sec1) = t[i];
            float sec = sec0 + (sec1 - sec0) * (pct - pct0) / (pct1 - pct0);
            // Beyond either end the extrapolated pace may not drop below that end's own pace, so
            // speed never rises past the table's ends.
            if (pct < t[0].pct) sec = System.Math.Max(sec, t[0].sec);
            if (pct > t[^1].pct) sec = System.Math.Max(sec, t[^1].sec);
            // The ratio is capped at DownhillFactor.
            return System.Math.Min(DownhillFactor, TrackPace / sec);
        }

        /// <summary>
        /// Shares of 0.25 or more pass through, capped at DownhillFactor; below, a power curve with
        /// exponent ln 0.8 / ln 0.1 (about 0.097) maps 0.025 to 0.2 and 0.25 to 0.25, and any share
        /// under 0.025 reads as 0.2.
        /// </summary>
        public static float Squeeze(float share)
            => share >= 0.25f
                ? System.Math.Min(share, DownhillFactor)
                : 0.25f * MathF.Pow(System.Math.Max(share, 0.025f) / 0.25f, MathF.Log(0.2f / 0.25f) / MathF.Log(0.1f));

        /// <summary>
        /// Trail, None and any other kind all get the small-path name.
        /// </summary>
        public static string Name(PathKind k) => k switch
        {
            PathKind.Track => Lang.T("Traktorvei", "Vehicle track", "Traktorväg"),
            PathKind.Footpath => Lang.T("Sti", "Footpath", "Stig"),
            _ => Lang.T("Smal sti", "Small path", "Smal stig")
        };

        /// <summary>
        /// 12.7 m is both the answer where the cell has no path kind and the cap on any distance.
        /// </summary>
        public float PathDistAt(float x, float y)
        {
            int ix = System.Math.Clamp((int)x, 0, Size - 1);
            int iy = System.Math.Clamp((int)y, 0, Size - 1);
            if (PathK[iy * Size + ix] == 0) return 12.7f;
            PointF near = NearestOnPath(x, y);
            return System.Math.Min(12.7f, MathF.Sqrt((near.X - x) * (near.X - x) + (near.Y - y) * (near.Y - y)));
        }

        public PointF NearestOnPath(float x, float y)
        {
            int i = System.Math.Clamp((int)y, 0, Size - 1) * Size
                    + System.Math.Clamp((int)x, 0, Size - 1);
            // Finds the path and vertex this cell was marked with; the result only means something
            // where that cell's PathSeg was written.
            var path = Paths[PathSeg[i] >> 16];
            int v = PathSeg[i] & 0xffff;
            float best = float.MaxValue;
            PointF result = new PointF(x, y);
            // Only the segments ending at vertices v-2 to v+2 are searched; a path of one point
            // leaves the loop empty and returns the query point.
            for (int s = System.Math.Max(1, v - 2); s <= System.Math.Min(path.Count - 1, v + 2); s++)
            {
                var a = path[s - 1]; var b = path[s];
                float dx = b.X - a.X, dy = b.Y - a.Y;
                // A floor on the squared length keeps repeated points from dividing by zero; t is
                // clamped so the nearest point stays on the segment.
                float len2 = System.Math.Max(1e-6f, dx * dx + dy * dy);
                float t = System.Math.Clamp(((x - a.X) * dx + (y - a.Y) * dy) / len2, 0f, 1f);
                float gx = a.X + dx * t - x, gy = a.Y + dy * t - y;
                if (gx * gx + gy * gy < best)
                {
                    best = gx * gx + gy * gy;
                    result = new PointF(a.X + dx * t, a.Y + dy * t);
                }
            }
            return result;
        }

        /// <summary>
        /// Smooth returns byte/255, so times 25.5 gives byte/10: the layer stores tenths of a
        /// metre, up to 25.5 m.
        /// </summary>
        public float JunctionDistAt(float x, float y) => Smooth(JunctionD, x, y) * 25.5f;
        /// <summary>
        /// The cell's marked kind, with no distance test; OnPath adds that.
        /// </summary>
        public PathKind PathKindAt(float x, float y)
        {
            int ix = System.Math.Clamp((int)x, 0, Size - 1);
            int iy = System.Math.Clamp((int)y, 0, Size - 1);
            return (PathKind)PathK[iy * Size + ix];
        }
        /// <summary>The path underfoot, if the point lies within its half width plus the slack.</summary>
        public PathKind OnPath(float x, float y, float slack = 0.5f)
        {
            // For a Footpath, half width 0.7 plus the default slack gives 1.2 m from the centre
            // line.
            var k = PathKindAt(x, y);
            return k != PathKind.None && PathDistAt(x, y) <= HalfWidth(k) + slack ? k : PathKind.None;
        }

        /// <summary>
        /// Water gives 0; scree off a path gives 0.01; otherwise path or ground speed, then the
        /// stream rules below.
        /// </summary>
        public float SpeedAt(float x, float y, float pathReach = 1f)
        {
            var g = GroundAt(x, y);
            if (g == Ground.Water) return 0f;
            // The slack is set so half width plus slack equals (half width + 0.5) * pathReach: a
            // Track with reach 2 counts up to 4.2 m from its centre; reach 1 equals the default.
            var k = pathReach == 1f
                ? OnPath(x, y)
                : OnPath(x, y, (HalfWidth(PathKindAt(x, y)) + 0.5f) * pathReach - HalfWidth(PathKindAt(x, y)));
            // Off the path, a scree is going you can't hurry over
            if (k == PathKind.None && InScree(x, y)) return 0.01f;
            // On bare rock above 0.45, ground other than marsh is never slower than open ground.
            float open = k != PathKind.None
                ? Speed(k)
                : (g != Ground.Marsh && RockAt(x, y) > 0.45f ? System.Math.Max(GroundSpeed(g, x, y), Speed(Ground.Open)) : GroundSpeed(g, x, y));
            var (smd, shw, _, _, _, _) = StreamAt(x, y);
            // Points beyond the water's half width plus its bank reach keep the speed found so
            // far.
            if (smd >= shw + BankReach(shw)) return open;
            // Within the bank reach: a bridge gives path speed, Trail where the cell has no path;
            // otherwise the bank margin or a ford halves speed and the channel itself gives 0.01.
            if (OnBridge(x, y, 0.15f) != null) return Speed((PathKind)PathKindAt(x, y) is PathKind.None ? PathKind.Trail : PathKindAt(x, y));
            // A place marked for crossing is known crossable
            return smd >= shw || AtFord(x, y) ? open * 0.5f : 0.01f;
        }

        public float PathEdgeAt(float x, float y)
        {
            // Negative on the path, zero at its edge, 12.7 where the cell has no path kind.
            var k = (PathKind)PathK[System.Math.Clamp((int)y, 0, Size - 1) * Size + System.Math.Clamp((int)x, 0, Size - 1)];
            return k != PathKind.None ? PathDistAt(x, y) - HalfWidth(k) : 12.7f;
        }

        /// <summary>A marked wade within reach of a path's edge.</summary>
        public bool AtFord(float x, float y)
        {
            // Needs the cell's Ford flag and a point less than 1.5 m outside the path edge; points
            // on the path read negative and pass.
            bool here = Ford[System.Math.Clamp((int)y, 0, Size - 1) * Size
                                             + System.Math.Clamp((int)x, 0, Size - 1)] == 1;
            return here && PathEdgeAt(x, y) < 1.5f;
        }

        public string PlaceName(float x, float y)
        {
            // Order sets precedence: bridge, then stream, then path, then scree, then the ground's
            // own name.
            if (OnBridge(x, y, 0.15f) != null) return Lang.T("Bro", "Footbridge", "Spång");
            if (InStream(x, y)) return Lang.T("Bekk", "Stream", "Bäck");
            var k = OnPath(x, y);
            if (k == PathKind.None)
                return InScree(x, y) ? Lang.T("Steinur", "Scree", "Stenur") : Name(GroundAt(x, y));
            return Name(k);
        }

        /// <summary>Straight-line distance to a stream centre line; large when there is none here.</summary>
        public (float dist, float half, float speed, float mnx, float mny, float level) StreamAt(float x, float y)
        {
            // The items returned are, in order, the distance, then the edge, level, slope, flow
            // and fill values from FlowInfo interpolated at the nearest point; none carries 12.75
            // and zeros.
            var none = (12.75f, 0f, 0f, 0f, 0f, 0f);
            int ix = System.Math.Clamp((int)x, 0, Size - 1);
            int iy = System.Math.Clamp((int)y, 0, Size - 1);
            if (StreamD[iy * Size + ix] == 255) return none;
            float best = float.MaxValue;
            var result = none;
            // Only the few centre-line sections whose cells lie near this point
            int x0 = System.Math.Clamp((int)MathF.Floor(x - 0.5f), 0, Size - 2);
            int y0 = System.Math.Clamp((int)MathF.Floor(y - 0.5f), 0, Size - 2);
            Span<int> near = stackalloc int[4];
            for (int t = 0; t < 4; t++) near[t] = (y0 + (t >> 1)) * Size + x0 + (t & 1);
            foreach (int seg in near)
            {
                if (StreamD[seg] == 255) continue;
                var water = Flow[StreamSeg[seg] >> 16];
                var info = FlowInfo[StreamSeg[seg] >> 16];
                int v = StreamSeg[seg] & 0xffff;
                // As in NearestOnPath, only the segments around the marked vertex are checked,
                // with squared distances compared until one wins.
                for (int s = System.Math.Max(1, v - 2); s <= System.Math.Min(water.Length - 1, v + 2); s++)
                {
                    var a = water[s - 1]; var b = water[s];
                    float dx = b.X - a.X, dy = b.Y - a.Y;
                    float len2 = System.Math.Max(1e-6f, dx * dx + dy * dy);
                    float t = System.Math.Clamp(((x - a.X) * dx + (y - a.Y) * dy) / len2, 0f, 1f);
                    float gx = a.X + dx * t - x, gy = a.Y + dy * t - y;
                    float cand = gx * gx + gy * gy;
                    if (cand >= best) continue;
                    best = cand;
                    var ia = info[s - 1]; var ib = info[s];
                    // t, the projection along the winning segment, blends the FlowInfo values of
                    // its two ends.
                    result = (MathF.Sqrt(cand),
                        ia.edge + (ib.edge - ia.edge) * t,
                        ia.level + (ib.level - ia.level) * t,
                        ia.slope + (ib.slope - ia.slope) * t,
                        ia.flow + (ib.flow - ia.flow) * t,
                        ia.fill + (ib.fill - ia.fill) * t);
                }
            }
            // A nearest centre line farther than 12.75 m is reported as none.
            return result.Item1 < 12.75f ? result : none;
        }

        public float StreamDistAt(float x, float y) => StreamAt(x, y).dist;
        /// <summary>
        /// half here is the interpolated edge value from FlowInfo.
        /// </summary>
        public float StreamHalfWidthAt(float x, float y) => StreamAt(x, y).half;
        /// <summary>The ground's height before streams cut into it and without its tussocks.</summary>
        public float MapHeight(int i) => H[i] + StreamCut[i] * 0.02f - Tussock[i] * (0.3f / 255f);

        /// <summary>
        /// True within the water's half width plus its bank reach.
        /// </summary>
        public bool InStream(float x, float y)
        {
            var (d, half, _, _, _, _) = StreamAt(x, y);
            return d < half + BankReach(half);
        }

        /// <summary>
        /// 0.5 m for a half width of 0.3 m or more, 0.1 m at 0.06 m or less, e.g. 0.25 m at 0.15 m.
        /// </summary>
        private static float BankReach(float half)
            => 0.5f * System.Math.Clamp(half / 0.3f, 0.2f, 1f);

        public float WetAt(float x, float y) => Smooth(WetD, x, y);
        private void SmoothWater()
        {
            // A 0/1 water mask, blurred by BoxBlur and rounded to bytes, gives WetAt a soft 0..1
            // edge around open water.
            var w = new float[Size * Size];
            for (int i = 0; i < w.Length; i++) w[i] = G[i] == Ground.Water ? 1 : 0;
            BoxBlur(w, Size, 1, 2);
            for (int i = 0; i < w.Length; i++) WetD[i] = (byte)System.Math.Clamp((int)(w[i] * 255 + .5f), 0, 255);
        }

        private void FitShores()
        {
            // Shores are handled per flow so each flow's levels build up in one array before being
            // written back.
            foreach (var fl in shores.GroupBy(s => s.flow))
            {
                int fi = fl.Key;
                var water = Flow[fi];
                var info = FlowInfo[fi];
                var lvl = new float[water.Length];
                foreach (var (_, index, mouth, fall) in fl)
                {
                    // Mouth shores search forward from 30 vertices before their index for the
                    // first vertex with WetAt at least 0.5; other shores search from vertex 0 for
                    // the first vertex below 0.5.
                    int k = index;
                    if (mouth)
                    {
                        k = System.Math.Max(0, index - 30);
                        while (k < water.Length - 1 && WetAt(water[k].X, water[k].Y) < 0.5f) k++;
                    }
                    else
                    {
                        k = 0;
                        while (k < water.Length - 1 && WetAt(water[k].X, water[k].Y) >= 0.5f) k++;
                    }
                    // dir points from k into the water: forward for a mouth, backward otherwise.
                    int dir = mouth ? 1 : -1;
                    float reach = 0;
                    // Walking away from the water up to 3 m, level falls by smoothstep from 1 at
                    // k, e.g. 0.5 at 1.5 m; Max keeps the highest when shores overlap.
                    for (int d = k; d >= 0 && d < water.Length; d -= dir)
                    {
                        if (d != k) reach += Dist(water[d + dir], water[d]);
                        if (reach >= 3f) break;
                        float f = 1 - reach / 3f;
                        lvl[d] = System.Math.Max(lvl[d], f * f * (3 - 2 * f));
                    }
                    reach = 0;
                    // Walking into the water, level rises from 1 to 2 over 3 m and then stays at
                    // 2, overwriting earlier values.
                    for (int d = k + dir; d >= 0 && d < water.Length; d += dir)
                    {
                        reach += Dist(water[d - dir], water[d]);
                        lvl[d] = 1 + System.Math.Min(1f, reach / 3f);
                    }
                    // The referenced mouth is moved to the shore vertex found.
                    if (fall >= 0) Mouths[fall] = (water[k].X, water[k].Y, Mouths[fall].level, Mouths[fall].width);
                }
                // This writes in place because info is an array of tuples; vertices no shore
                // reached get 0, and flows with no shore keep their flow values.
                for (int i = 0; i < water.Length; i++) info[i].flow = lvl[i];
            }
            // What a rise would raise the edge to: the lowest ground that still lets the water out.
            Parallel.For(0, Flow.Count, fl =>
            {
                // Each iteration reads and writes only its own flow's arrays.
                var water = Flow[fl];
                var info = FlowInfo[fl];
                var z = new float[water.Length];
                for (int i = 0; i < water.Length; i++)
                {
                    var a = water[System.Math.Max(0, i - 4)]; var b = water[System.Math.Min(water.Length - 1, i + 4)];
                    float dx = b.X - a.X, dy = b.Y - a.Y;
                    float len = System.Math.Max(0.0001f, MathF.Sqrt(dx * dx + dy * dy));
                    // Unit normal from the chord between vertices four back and four ahead, which
                    // smooths out single kinks.
                    float nx = -dy / len, ny = dx / len;
                    float r1 = info[i].edge;
                    var z1 = Height(water[i].X + nx * r1, water[i].Y + ny * r1);
                    float r2 = info[i].edge;
                    var z2 = Height(water[i].X - nx * r2, water[i].Y - ny * r2);
                    // Ground height at both banks, one edge distance out; the lower bank is where
                    // a rise spills, but never below the height at the centre.
                    z[i] = System.Math.Max(Height(water[i].X, water[i].Y), System.Math.Min(z1, z2));
                }
                // A moving average over up to seven vertices, shortened at the ends, becomes the
                // fill value.
                int half = 3;
                for (int i = 0; i < water.Length; i++)
                {
                    int lo = System.Math.Max(0, i - half), hi = System.Math.Min(water.Length - 1, i + half);
                    float s = 0;
                    for (int k = lo; k <= hi; k++) s += z[k];
                    info[i].fill = s / (hi - lo + 1);
                }
            });
        }

        /// <summary>Where water lies: over a channel its level plus a crown; just past its edge, blended
        /// into the land; elsewhere, what the land says.</summary>
        public float SurfaceAt(float x, float y)
        {
            float land = Height(x, y);
            // Only cells with StreamD up to 75 and points within half width plus 0.3 m take the
            // water surface; lvl here is the sixth item, the fill height.
            if (StreamD[System.Math.Clamp((int)y, 0, Size - 1) * Size + System.Math.Clamp((int)x, 0, Size - 1)] <= 75
                && StreamAt(x, y) is var (d, half, speed, _, _, lvl) && d < half + 0.3f)
            {
                // A half width of 0 always lands here, since d is never negative, so the division
                // below never sees zero.
                if (d >= half)
                {
                    // Blends from water to land over 0.3 m by smoothstep: 0.15 m out is halfway.
                    float f = (d - half) / 0.3f;
                    return lvl + (land - lvl) * f * f * (3 - 2 * f);
                }
                // Parabolic crown, highest at the centre and 0 at the edge where it meets the
                // blend; StreamCrown gives 0.015 m for a third item of 2.75 and a half width of
                // 0.15.
                float u = d / half;
                return lvl + StreamCrown(speed, half) * (1 - u * u);
            }
            return land;
        }

        /// <summary>How high the water rides above its level at the centre of a channel.</summary>
        /// <param name="speed">How fast the water moves down the channel.</param>
        /// <param name="half">Half of the waterway's width, in metres.</param>
        public static float StreamCrown(float speed, float half)
            => 0.06f * System.Math.Clamp((speed - 1.5f) / 2.5f, 0f, 1f) * System.Math.Min(1f, half / 0.3f);

        public float LightAt(float x, float y, float overcast)
        {
            float sun = Smooth(Sun, x, y);
            float sky = Smooth(Sky, x, y);
            // Overcast lifts shaded ground toward full light; at overcast 1 every cell counts as
            // sunlit.
            float island = sun + (1 - sun) * overcast;
            // Full sun and sky give exactly 1; no sun, no overcast and sky 0.5 give 0.598 * 0.9,
            // about 0.54.
            return (0.55f + 0.37f * island) / 0.92f * (0.8f + 0.2f * sky);
        }

        public float DampAt(float x, float y) => Smooth(Damp, x, y);
        public float RockAt(float x, float y) => Smooth(Rock, x, y);
        public bool OnBareRock(float x, float y) => RockAt(x, y) > 0.33f;

        // How far the ground stands above a ring around it; below zero in a dip
        public float Hollow(float x, float y)
        {
            // Mean height of eight points on a 2.5 m circle, subtracted from the centre height.
            float near = 0f;
            for (int i = 0; i < 8; i++)
                near += Height(x + 2.5f * MathF.Cos(i * 6.2831855f / 8), y + 2.5f * MathF.Sin(i * 6.2831855f / 8));
            return Height(x, y) - near / 8f;
        }

        /// <summary>
        /// A dip more than 0.08 m below its ring.
        /// </summary>
        public bool InRockCrevice(float x, float y) => Hollow(x, y) < -0.08f;
        public float ScreeAt(float x, float y) => Smooth(Scree, x, y);
        public bool InScree(float x, float y) => ScreeAt(x, y) > 0.5f;
        public float TussockAt(float x, float y) => Smooth(Tussock, x, y);

        private float Smooth(byte[] a, float x, float y)
        {
            // The half-cell offset puts sample points at cell centres, so a centre reads its own
            // byte exactly; the result is in 0..1.
            x = System.Math.Clamp(x - .5f, 0, Size - 1.001f);
            y = System.Math.Clamp(y - .5f, 0, Size - 1.001f);
            int ix = (int)x, iy = (int)y;
            int ix1 = System.Math.Min(ix + 1, Size - 1), iy1 = System.Math.Min(iy + 1, Size - 1);
            float fx = x - ix, fy = y - iy;
            float top = a[iy * Size + ix] + (a[iy * Size + ix1] - a[iy * Size + ix]) * fx;
            float bot = a[iy1 * Size + ix] + (a[iy1 * Size + ix1] - a[iy1 * Size + ix]) * fx;
            return (top + (bot - top) * fy) / 255f;
        }

        public float Height(float x, float y)
        {
            // Heights sit at cell corners, with no half-cell offset; clamping below Size-1 keeps
            // the +1 and +Size neighbours in range, e.g. x 3.25 weighs H[3] by 0.75 and H[4] by
            // 0.25.
            x = System.Math.Clamp(x, 0, Size - 1.001f); y = System.Math.Clamp(y, 0, Size - 1.001f);
            int ix = (int)x, iy = (int)y; float fx = x - ix, fy = y - iy;
            int i = iy * Size + ix;
            return (H[i] + (H[i + 1] - H[i]) * fx) * (1 - fy) + (H[i + Size] + (H[i + Size + 1] - H[i + Size]) * fx) * fy;
        }

    } // class World

} // namespace GameOrient
