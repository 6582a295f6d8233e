using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace GameOrient;

public sealed partial class World
{
    // ---- running speeds -------------------------------------------------------

    /// <summary>Seconds per km on a flat vehicle track, the fastest going there is (speed 1).</summary>
    public const int TrackPace = 300;
    /// <summary>Reading the map costs its whole factor at this pace or faster, in seconds per km ...</summary>
    public const int MapFullPace = 420;
    /// <summary>... and nothing from this pace on: a steep climb leaves time to read as one walks.</summary>
    public const int MapFreePace = 900;
    /// <summary>Gently downhill is faster than flat, but never more than this share of the flat track's speed.</summary>
    public const float DownhillFactor = 1.1f;
    /// <summary>Seconds per km on a track at a grade (in per cent, downhill below zero), flat being TrackPace.</summary>
    public static readonly (float pct, float sec)[] HillPaces =
    {
        (-40, 600), (-30, 450), (-20, 330), (-15, 290), (-10, 270), (-5, 275), (0, 300),
        (5, 345), (10, 400), (15, 470), (20, 550), (25, 640), (30, 740), (40, 960),
    };
    /// <summary>Speed walking backwards, as a share of going forwards.</summary>
    public const float BackwardsFactor = 0.5f;
    /// <summary>Speed while looking at the map, at the compass, or at both, as a share of running free.</summary>
    public const float MapFactor = 0.8f, CompassFactor = 0.9f, MapCompassFactor = 0.7f;

    /// <summary>Whether the sun and sky are baked into <see cref="Tex"/>; off where the renderer lights the ground itself.</summary>
    public static bool LightInTex { get; set; } = true;
    /// <summary>Whether a real map's own measured trees are planted, rather than trees strewn over its canopy.</summary>
    public static bool RealTrees { get; set; } = true;

    // ---- small geometry -------------------------------------------------------

    public static float Dist(PointF a, PointF b)
    {
        float dx = b.X - a.X, dy = b.Y - a.Y;
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Distance from p to the segment from a to b.</summary>
    public static float SegDist(PointF p, PointF a, PointF b)
    {
        float vx = b.X - a.X, vy = b.Y - a.Y, len2 = vx * vx + vy * vy;
        float t = len2 <= 0 ? 0 : Math.Clamp(((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len2, 0f, 1f);
        return Dist(p, new PointF(a.X + t * vx, a.Y + t * vy));
    }

    /// <summary>The smoothstep of t in 0..1.</summary>
    public static float Smooth01(float t) => t * t * (3 - 2 * t);

    /// <summary>A number in 0..1 fixed by a cliff's seed and an index, the same every run.</summary>
    public static float CliffHash(int seed, int k) => (Px.Hash(seed, k) & 0xFFFFFF) / 16777216f;

    /// <summary>Smooth value noise in 0..1 on a lattice one unit apart.</summary>
    static float Lattice(int seed, float x, float y)
    {
        int ix = (int)MathF.Floor(x), iy = (int)MathF.Floor(y);
        float fx = Smooth01(x - ix), fy = Smooth01(y - iy);
        float V(int a, int b) => (Px.Hash(a ^ seed * 0x3C6EF372, b + seed) & 0xFFFF) / 65535f;
        float top = V(ix, iy) + (V(ix + 1, iy) - V(ix, iy)) * fx;
        float bottom = V(ix, iy + 1) + (V(ix + 1, iy + 1) - V(ix, iy + 1)) * fx;
        return top + (bottom - top) * fy;
    }

    /// <summary>How far back from its brow a cliff's foot lies at a point along it: the cliff's lean,
    /// varying by a quarter either way every few metres.</summary>
    public static float CliffLean(Feature f, float along)
    {
        float u = along / 4f + 1000f;
        int k = (int)MathF.Floor(u);
        float a = CliffHash(f.Seed, 100 + k), b = CliffHash(f.Seed, 101 + k);
        return f.Lean * (0.75f + 0.5f * (a + (b - a) * Smooth01(u - k)));
    }

    /// <summary>The stretch of a cliff's face halfway down it, from one end to the other.</summary>
    (PointF, PointF) CliffFace(Feature c)
    {
        float cx = MathF.Cos(c.Angle), cy = MathF.Sin(c.Angle), back = CliffLean(c, 0) / 2, half = c.Length / 2;
        // the brow runs through (X, Y); the face falls away on the side against the normal (-cy, cx)
        float mx = c.X + cy * back, my = c.Y - cx * back;
        return (new PointF(mx - cx * half, my - cy * half), new PointF(mx + cx * half, my + cy * half));
    }

    // ---- trees -------------------------------------------------------------------

    /// <summary>A spruce's height from a height drawn for a stand: the tallest spruces outgrow the pines.</summary>
    public static float SpruceHeight(float h)
    {
        float over = MathF.Max(0f, h - 11f);
        return h + 0.03f * over * over;
    }

    /// <summary>A tree's height varied by where it stands: whole stands are taller or lower, and
    /// neighbours differ a little.</summary>
    public static float VaryTall(float h, float x, float y)
        => h * (0.85f + 0.3f * Lattice(5807, x / 45f, y / 45f)) * (0.95f + 0.1f * Lattice(911, x * 0.7f, y * 0.7f));

    // ---- the ground ---------------------------------------------------------------

    /// <summary>The height of a cell, clamped to the map.</summary>
    float Hc(int x, int y) => H[Math.Clamp(y, 0, Size - 1) * Size + Math.Clamp(x, 0, Size - 1)];

    /// <summary>Whether a point is in a pond or lake, or in a stream's channel.</summary>
    public bool IsWater(float x, float y)
    {
        if (GroundAt(x, y) == Ground.Water) return true;
        var (d, half, _, _, _, _) = StreamAt(x, y);
        return d < half;
    }

    /// <summary>How steep the ground is at a point: rise per metre along its fall line.</summary>
    public float Hillside(float x, float y)
    {
        float gx = (Height(x + 1, y) - Height(x - 1, y)) / 2, gy = (Height(x, y + 1) - Height(x, y - 1)) / 2;
        return MathF.Sqrt(gx * gx + gy * gy);
    }

    // ---- planning ways on the coarse model ---------------------------------------

    /// <summary>The steps a planned way may take on the model: to the eight neighbours, and the knight's moves.</summary>
    static readonly (int, int)[] PlanMoves =
    {
        (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1),
        (2, 1), (1, 2), (-1, 2), (-2, 1), (-2, -1), (-1, -2), (1, -2), (2, -1),
    };

    /// <summary>The model cell a point lies in, clamped to the model.</summary>
    int NearestGround(PointF p)
    {
        int m = Size / PlanCell;
        return Math.Clamp((int)(p.Y / PlanCell), 0, m - 1) * m + Math.Clamp((int)(p.X / PlanCell), 0, m - 1);
    }

    /// <summary>The nearest model cell to the given one where a way may begin: dry, off the water's edge and
    /// clear of any cliff; negative when there is none within 40 m.</summary>
    int OpenCell(int cell)
    {
        PlanGround();
        int m = Size / PlanCell, cx = cell % m, cy = cell / m, best = -1;
        for (int r = 0; r <= 8 && best < 0; r++)
        {
            float bestD = float.MaxValue;
            for (int y = cy - r; y <= cy + r; y++)
                for (int x = cx - r; x <= cx + r; x++)
                {
                    if (Math.Max(Math.Abs(x - cx), Math.Abs(y - cy)) != r || x < 0 || y < 0 || x >= m || y >= m) continue;
                    int i = y * m + x;
                    if (planGround[i] == Ground.Water || planWater[i] < PathFromWater || planCliff[i] < 4f) continue;
                    float d = (x - cx) * (x - cx) + (y - cy) * (y - cy);
                    if (d < bestD) { bestD = d; best = i; }
                }
        }
        return best;
    }

    // ---- paths --------------------------------------------------------------------

    /// <summary>Lays a path: it joins <see cref="Paths"/>, and every cell within 12.75 m of it that has no
    /// nearer path gets its distance (in twentieths of a metre), its kind and its section (path &lt;&lt; 16 |
    /// the index of the section's far point).</summary>
    void AddPathLine(List<PointF> line, PathKind kind)
    {
        int index = Paths.Count, n = Size;
        var pts = new List<PointF>(line);
        Paths.Add(pts);
        PathKinds.Add(kind);
        bridges = null;
        for (int s = 1; s < pts.Count; s++)
        {
            PointF a = pts[s - 1], b = pts[s];
            int x0 = Math.Max(0, (int)(MathF.Min(a.X, b.X) - 12.75f)), x1 = Math.Min(n - 1, (int)(MathF.Max(a.X, b.X) + 12.75f));
            int y0 = Math.Max(0, (int)(MathF.Min(a.Y, b.Y) - 12.75f)), y1 = Math.Min(n - 1, (int)(MathF.Max(a.Y, b.Y) + 12.75f));
            for (int y = y0; y <= y1; y++)
                for (int x = x0; x <= x1; x++)
                {
                    int v = (int)(SegDist(new PointF(x + 0.5f, y + 0.5f), a, b) * 20 + 0.5f), i = y * n + x;
                    if (v >= PathD[i]) continue;
                    PathD[i] = (byte)v;
                    PathK[i] = (byte)kind;
                    PathSeg[i] = index << 16 | s;
                }
        }
    }

    /// <summary>Every path section, filed under each bucket its box (grown by pad) touches.</summary>
    List<(int p, int s)>[] SectionGrid(float pad)
    {
        int b = Math.Max(1, Buckets);
        var grid = new List<(int, int)>[b * b];
        for (int p = 0; p < Paths.Count; p++)
            for (int s = 1; s < Paths[p].Count; s++)
            {
                PointF u = Paths[p][s - 1], v = Paths[p][s];
                int x0 = BucketOf(MathF.Min(u.X, v.X) - pad), x1 = BucketOf(MathF.Max(u.X, v.X) + pad);
                int y0 = BucketOf(MathF.Min(u.Y, v.Y) - pad), y1 = BucketOf(MathF.Max(u.Y, v.Y) + pad);
                for (int y = y0; y <= y1; y++)
                    for (int x = x0; x <= x1; x++)
                        (grid[y * b + x] ??= new List<(int, int)>()).Add((p, s));
            }
        return grid;
    }

    int BucketOf(float v) => Math.Clamp((int)(v / Bucket), 0, Math.Max(1, Buckets) - 1);

    List<(int p, int s)> SectionsNear(List<(int p, int s)>[] grid, PointF at)
        => grid[BucketOf(at.Y) * Math.Max(1, Buckets) + BucketOf(at.X)] ?? new List<(int p, int s)>();

    /// <summary>Where the segments a-b and c-d cross, if they do.</summary>
    static PointF? Crossing(PointF a, PointF b, PointF c, PointF d)
    {
        float rx = b.X - a.X, ry = b.Y - a.Y, sx = d.X - c.X, sy = d.Y - c.Y, den = rx * sy - ry * sx;
        if (MathF.Abs(den) < 1e-9f) return null;
        float t = ((c.X - a.X) * sy - (c.Y - a.Y) * sx) / den, u = ((c.X - a.X) * ry - (c.Y - a.Y) * rx) / den;
        return t >= 0 && t <= 1 && u >= 0 && u <= 1 ? new PointF(a.X + rx * t, a.Y + ry * t) : null;
    }

    /// <summary>Cuts out every loop where a line crosses itself, keeping the crossing point.</summary>
    static void Untangle(List<PointF> line)
    {
        for (int i = 0; i + 1 < line.Count; i++)
            for (int j = line.Count - 2; j > i + 1; j--)
                if (Crossing(line[i], line[i + 1], line[j], line[j + 1]) is PointF x)
                {
                    line.RemoveRange(i + 1, j - i);
                    line.Insert(i + 1, x);
                    break;
                }
    }

    /// <summary>Whether the ways already laid lead from a to b (both on ways) in no more than the given length.
    /// The ways are walked as points at most 4 m apart, and where one way comes within 2.5 m of another the two join.</summary>
    bool WayOnPaths(PointF a, PointF b, float most)
    {
        const float Touch = 2.5f;
        if (Paths.Count == 0 || Dist(a, b) > most) return false;
        var at = new List<PointF>();
        var way = new List<int>();
        var pieces = new List<(int u, int v)>();
        for (int p = 0; p < Paths.Count; p++)
            for (int s = 0; s < Paths[p].Count; s++)
            {
                var q = Paths[p][s];
                int parts = s == 0 ? 0 : Math.Max(1, (int)MathF.Ceiling(Dist(Paths[p][s - 1], q) / 4f));
                for (int k = 1; k <= parts; k++)
                {
                    var r = Paths[p][s - 1];
                    at.Add(new PointF(r.X + (q.X - r.X) * k / parts, r.Y + (q.Y - r.Y) * k / parts));
                    way.Add(p);
                    pieces.Add((at.Count - 2, at.Count - 1));
                }
                if (s == 0) { at.Add(q); way.Add(p); }
            }
        int side = Math.Max(1, Buckets);
        var grid = new List<int>[side * side];
        for (int k = 0; k < pieces.Count; k++)
        {
            PointF u = at[pieces[k].u], v = at[pieces[k].v];
            for (int y = BucketOf(MathF.Min(u.Y, v.Y) - Touch); y <= BucketOf(MathF.Max(u.Y, v.Y) + Touch); y++)
                for (int x = BucketOf(MathF.Min(u.X, v.X) - Touch); x <= BucketOf(MathF.Max(u.X, v.X) + Touch); x++)
                    (grid[y * side + x] ??= new List<int>()).Add(k);
        }
        IEnumerable<int> Near(PointF x)
            => (grid[BucketOf(x.Y) * side + BucketOf(x.X)] ?? new List<int>())
                .Where(k => SegDist(x, at[pieces[k].u], at[pieces[k].v]) <= Touch);
        var links = new List<(int to, float len)>[at.Count];
        void Link(int u, int v, float len)
        {
            (links[u] ??= new List<(int, float)>()).Add((v, len));
            (links[v] ??= new List<(int, float)>()).Add((u, len));
        }
        foreach (var (u, v) in pieces) Link(u, v, Dist(at[u], at[v]));
        for (int u = 0; u < at.Count; u++)
            foreach (int k in Near(at[u]))
                if (way[pieces[k].u] != way[u])
                {
                    Link(u, pieces[k].u, Dist(at[u], at[pieces[k].u]));
                    Link(u, pieces[k].v, Dist(at[u], at[pieces[k].v]));
                }
        var goal = new Dictionary<int, float>();
        foreach (int k in Near(b))
            foreach (int e in new[] { pieces[k].u, pieces[k].v })
                goal[e] = Math.Min(goal.TryGetValue(e, out var g) ? g : float.MaxValue, Dist(at[e], b));
        if (goal.Count == 0) return false;
        var dist = new float[at.Count];
        for (int i = 0; i < dist.Length; i++) dist[i] = float.MaxValue;
        var open = new PriorityQueue<int, float>();
        foreach (int k in Near(a))
            foreach (int e in new[] { pieces[k].u, pieces[k].v })
                if (Dist(a, at[e]) < dist[e]) { dist[e] = Dist(a, at[e]); open.Enqueue(e, dist[e]); }
        while (open.TryDequeue(out int u, out float d))
        {
            if (d > most) return false;
            if (d > dist[u]) continue;
            if (goal.TryGetValue(u, out var rest) && d + rest <= most) return true;
            if (links[u] == null) continue;
            foreach (var (v, len) in links[u])
                if (d + len < dist[v]) { dist[v] = d + len; open.Enqueue(v, d + len); }
        }
        return false;
    }

    /// <summary>How far a point lies outside the edge of the way nearest it, measured exactly from the way's
    /// line; below zero the point is on that way, whose kind is given (None and a large value where no way is near).</summary>
    float PathEdgeExact(PointF p, out PathKind kind)
    {
        kind = PathKindAt(p.X, p.Y);
        if (kind == PathKind.None) return 12.7f;
        return Dist(p, NearestOnPath(p.X, p.Y)) - HalfWidth(kind);
    }

    /// <summary>Finds where ways meet: the joins already noted, where two ways cross, and where one ends on
    /// another. Each meeting fills <see cref="JunctionD"/> (tenths of a metre, to 25.5 m); one in every
    /// JoinGap becomes a junction a control can stand on.</summary>
    void FindJunctions()
    {
        Junctions.Clear();
        Array.Fill(JunctionD, (byte)255);
        var found = new List<PointF>(joins);
        var grid = SectionGrid(2f);
        int b = Math.Max(1, Buckets);
        for (int g = 0; g < grid.Length; g++)
        {
            var list = grid[g];
            if (list == null) continue;
            for (int u = 0; u < list.Count; u++)
                for (int v = u + 1; v < list.Count; v++)
                {
                    var (p, s) = list[u]; var (q, t) = list[v];
                    if (p == q) continue;
                    // each crossing counted once, in the bucket it lies in
                    if (Crossing(Paths[p][s - 1], Paths[p][s], Paths[q][t - 1], Paths[q][t]) is PointF x
                        && BucketOf(x.Y) * b + BucketOf(x.X) == g) found.Add(x);
                }
        }
        for (int p = 0; p < Paths.Count; p++)
            foreach (var end in new[] { Paths[p][0], Paths[p][^1] })
                foreach (var (q, s) in SectionsNear(grid, end))
                {
                    if (q == p || SegDist(end, Paths[q][s - 1], Paths[q][s]) > 2f) continue;
                    var on = Nearest(end, Paths[q][s - 1], Paths[q][s]);
                    // ends meeting ends make one way; only an end on the middle of another is a junction
                    if (Dist(on, Paths[q][0]) > 3f && Dist(on, Paths[q][^1]) > 3f) found.Add(on);
                    break;
                }
        var meets = new List<(float x, float y, int count)>();
        foreach (var f in found)
        {
            int k = meets.FindIndex(m => Dist(new PointF(m.x / m.count, m.y / m.count), f) < 5f);
            if (k < 0) meets.Add((f.X, f.Y, 1));
            else meets[k] = (meets[k].x + f.X, meets[k].y + f.Y, meets[k].count + 1);
        }
        int n = Size;
        foreach (var (sx, sy, count) in meets)
        {
            var at = new PointF(sx / count, sy / count);
            if (PathKindAt(at.X, at.Y) != PathKind.None) at = NearestOnPath(at.X, at.Y);
            for (int y = Math.Max(0, (int)(at.Y - 26)); y <= Math.Min(n - 1, (int)(at.Y + 26)); y++)
                for (int x = Math.Max(0, (int)(at.X - 26)); x <= Math.Min(n - 1, (int)(at.X + 26)); x++)
                {
                    int v = (int)(Dist(new PointF(x + 0.5f, y + 0.5f), at) * 10 + 0.5f);
                    if (v < JunctionD[y * n + x]) JunctionD[y * n + x] = (byte)v;
                }
            if (Junctions.Any(j => Dist(new PointF(j.X, j.Y), at) < JoinGap)) continue;
            Junctions.Add(new Feature { Kind = FeatureKind.Junction, X = at.X, Y = at.Y, FlagX = at.X, FlagY = at.Y });
        }
    }

    static PointF Nearest(PointF p, PointF a, PointF b)
    {
        float vx = b.X - a.X, vy = b.Y - a.Y, len2 = vx * vx + vy * vy;
        float t = len2 <= 0 ? 0 : Math.Clamp(((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len2, 0f, 1f);
        return new PointF(a.X + t * vx, a.Y + t * vy);
    }

    /// <summary>A trail from the ways already laid out to a target no trail has gone to yet.</summary>
    void AddTrail(Random rnd, Noise nz, List<Feature> targets, HashSet<Feature> used)
    {
        var free = targets.Where(t => !used.Contains(t)).ToList();
        if (free.Count == 0 || Paths.Count == 0) return;
        var goal = free[rnd.Next(free.Count)];
        used.Add(goal);
        var to = new PointF(goal.FlagX, goal.FlagY);
        PointF from = default;
        float best = float.MaxValue;
        foreach (var line in Paths)
            foreach (var p in line)
                if (Dist(p, to) < best) { best = Dist(p, to); from = p; }
        if (best < 15f || best > 600f) return; // already by a way, or too far out for a trail
        var knolls = Features.Where(f => f.Kind == FeatureKind.Knoll && f != goal).ToList();
        if (PlanWay(from, to, PathKind.Trail, nz, (float)rnd.NextDouble() * 1000f, knolls) is { } plan)
            LayWay(plan.pts, plan.on, PathKind.Trail, ShortcutGain);
    }

    /// <summary>A trail across a stream, from one side of it to the other, towards a target where one is near.</summary>
    void TrailOverStream(Random rnd, Noise nz, List<Feature> targets)
    {
        if (Flow.Count == 0) return;
        int l = rnd.Next(Flow.Count);
        var line = Flow[l];
        if (line.Length < 12) return;
        int k = rnd.Next(5, line.Length - 5);
        var c = line[k];
        if (GroundAt(c.X, c.Y) == Ground.Water || FlowInfo[l][k].edge > 1.5f) return;
        float dx = line[k + 1].X - line[k - 1].X, dy = line[k + 1].Y - line[k - 1].Y;
        float len = MathF.Max(1e-4f, MathF.Sqrt(dx * dx + dy * dy)), nx = -dy / len, ny = dx / len;
        float da = 25 + 45 * (float)rnd.NextDouble(), db = 25 + 45 * (float)rnd.NextDouble();
        PointF Inside(float x, float y) => new PointF(Math.Clamp(x, 5f, Size - 6f), Math.Clamp(y, 5f, Size - 6f));
        PointF a = Inside(c.X + nx * da, c.Y + ny * da), b = Inside(c.X - nx * db, c.Y - ny * db);
        var near = targets.Where(t => Dist(new PointF(t.FlagX, t.FlagY), c) < 150f).ToList();
        if (near.Count > 0)
        {
            var t = near[rnd.Next(near.Count)];
            var tp = new PointF(t.FlagX, t.FlagY);
            if ((tp.X - c.X) * nx + (tp.Y - c.Y) * ny > 0) a = tp; else b = tp;
        }
        if (PlanWay(a, b, PathKind.Trail, nz, (float)rnd.NextDouble() * 1000f, null) is { } plan)
            LayWay(plan.pts, plan.on, PathKind.Trail, StreamShortcutGain);
    }

    /// <summary>Cuts each way level across the slope: the ground under a way is set to the height of its
    /// line, eased along it, and blends back to the hillside within two metres of its edge.</summary>
    void BenchPaths()
    {
        const float Fade = 2f;
        int n = Size;
        var line = new float[Paths.Count][];
        for (int p = 0; p < Paths.Count; p++)
        {
            var pts = Paths[p];
            var z = pts.Select(q => Height(q.X, q.Y)).ToArray();
            for (int pass = 0; pass < 4; pass++)
            {
                var was = (float[])z.Clone();
                for (int j = 1; j < z.Length - 1; j++) z[j] = 0.25f * was[j - 1] + 0.5f * was[j] + 0.25f * was[j + 1];
            }
            line[p] = z;
        }
        var before = (float[])H.Clone();
        Parallel.For(0, n, y =>
        {
            for (int x = 0; x < n; x++)
            {
                int i = y * n + x;
                if (PathK[i] == 0 || G[i] == Ground.Water || StreamD[i] < 40 || Ford[i] != 0) continue;
                float hw = HalfWidth((PathKind)PathK[i]), d = PathD[i] / 20f;
                if (d > hw + Fade) continue;
                int p = PathSeg[i] >> 16, v = PathSeg[i] & 0xffff;
                var pts = Paths[p];
                if (pts.Count < 2) continue;
                float best = float.MaxValue, centre = before[i];
                for (int s = Math.Max(1, v - 2); s <= Math.Min(pts.Count - 1, v + 2); s++)
                {
                    PointF a = pts[s - 1], b = pts[s];
                    float vx = b.X - a.X, vy = b.Y - a.Y, len2 = Math.Max(1e-6f, vx * vx + vy * vy);
                    float t = Math.Clamp(((x + 0.5f - a.X) * vx + (y + 0.5f - a.Y) * vy) / len2, 0f, 1f);
                    float ex = a.X + vx * t - x - 0.5f, ey = a.Y + vy * t - y - 0.5f;
                    if (ex * ex + ey * ey >= best) continue;
                    best = ex * ex + ey * ey;
                    centre = line[p][s - 1] + (line[p][s] - line[p][s - 1]) * t;
                }
                float w = d <= hw ? 1f : 1f - Smooth01((d - hw) / Fade);
                H[i] = before[i] + Math.Clamp(centre - before[i], -1.5f, 1.5f) * w;
            }
        });
    }

    /// <summary>Grass hummocks over the marshes, about a metre apart and thicker in some parts of a marsh;
    /// each raises the ground by up to TussockHigh.</summary>
    void MarshTussocks(int seed)
    {
        int n = Size;
        Parallel.For(0, n, y =>
        {
            for (int x = 0; x < n; x++)
            {
                int i = y * n + x;
                if (G[i] != Ground.Marsh || StreamD[i] < 30) continue;
                if (PathK[i] != 0 && PathD[i] / 20f < HalfWidth((PathKind)PathK[i]) + 0.3f) continue;
                float bump = Lattice(seed, x * 0.9f, y * 0.9f), patch = Lattice(seed + 1, x / 30f, y / 30f);
                float t = Math.Clamp((bump - 0.55f + 0.4f * (patch - 0.5f)) / 0.35f, 0f, 1f);
                Tussock[i] = (byte)(t * 255 + 0.5f);
                H[i] += Tussock[i] / 255f * TussockHigh;
            }
        });
    }

    /// <summary>Sets each knoll's flag on its highest ground near its middle.</summary>
    void KnollFlagsOnTop()
    {
        foreach (var f in Features)
        {
            if (f.Kind != FeatureKind.Knoll) continue;
            float reach = Math.Max(2f, f.Radius * 0.5f), top = Height(f.X, f.Y);
            var at = new PointF(f.X, f.Y);
            for (int y = (int)(f.Y - reach); y <= (int)(f.Y + reach); y++)
                for (int x = (int)(f.X - reach); x <= (int)(f.X + reach); x++)
                {
                    if (x < 0 || y < 0 || x >= Size || y >= Size) continue;
                    var c = new PointF(x + 0.5f, y + 0.5f);
                    if (Dist(c, new PointF(f.X, f.Y)) > reach || H[y * Size + x] <= top) continue;
                    top = H[y * Size + x];
                    at = c;
                }
            f.FlagX = at.X;
            f.FlagY = at.Y;
        }
    }

    /// <summary>Loose stones where the ground is too steep to hold soil and at the foot of cliffs, in patches
    /// that cover a quarter of such ground for each level (0 none, 3 the most).</summary>
    void AddScree(int seed, int level)
    {
        if (level <= 0) return;
        int n = Size;
        float share = Math.Min(3, level) * 0.25f;
        // below each cliff, the stones that fell from it, out to a little more than its height
        var fallen = new float[n * n];
        foreach (var f in Features)
        {
            if (f.Kind != FeatureKind.Cliff) continue;
            float cx = MathF.Cos(f.Angle), cy = MathF.Sin(f.Angle), reach = 2f + f.Size;
            float r = f.Length / 2 + f.Lean * 1.25f + reach + 1;
            for (int y = Math.Max(0, (int)(f.Y - r)); y <= Math.Min(n - 1, (int)(f.Y + r)); y++)
                for (int x = Math.Max(0, (int)(f.X - r)); x <= Math.Min(n - 1, (int)(f.X + r)); x++)
                {
                    float dx = x + 0.5f - f.X, dy = y + 0.5f - f.Y, along = dx * cx + dy * cy, s = dx * -cy + dy * cx;
                    if (Math.Abs(along) > f.Length / 2) continue;
                    float out_ = -s - CliffLean(f, along);
                    if (out_ < 0 || out_ > reach) continue;
                    fallen[y * n + x] = Math.Max(fallen[y * n + x], 1 - out_ / reach);
                }
        }
        Parallel.For(1, n - 1, y =>
        {
            for (int x = 1; x < n - 1; x++)
            {
                int i = y * n + x;
                if (G[i] == Ground.Water || G[i] == Ground.Marsh || StreamD[i] < 40) continue;
                if (PathK[i] != 0 && PathD[i] / 20f < HalfWidth((PathKind)PathK[i]) + 0.5f) continue;
                float gx = (H[i + 1] - H[i - 1]) / 2, gy = (H[i + n] - H[i - n]) / 2;
                float steep = Smooth01(Math.Clamp((MathF.Sqrt(gx * gx + gy * gy) - ScreeBare) / 0.5f, 0f, 1f));
                float likely = Math.Max(steep * (0.5f + 0.5f * Rock[i] / 255f), fallen[i]);
                if (likely <= 0) continue;
                float patch = Math.Clamp((Lattice(seed, x / 22f, y / 22f) - (1 - share)) / 0.15f, 0f, 1f);
                Scree[i] = (byte)Math.Max(Scree[i], (int)(likely * patch * 255 + 0.5f));
            }
        });
    }

    /// <summary>The dots of scree for the map: on a jittered three-metre grid, more of them where the stones lie thicker.</summary>
    public List<PointF> ScreeMarks()
    {
        var marks = new List<PointF>();
        for (int y = 0; y < Size; y += 3)
            for (int x = 0; x < Size; x += 3)
            {
                uint h = Px.Hash(x * 5 + 1, y * 3 + 7);
                float sx = x + 3 * (h & 255) / 256f, sy = y + 3 * ((h >> 8) & 255) / 256f, amount = ScreeAt(sx, sy);
                if (amount > 0.3f && ((h >> 16) & 255) / 255f < amount) marks.Add(new PointF(sx, sy));
            }
        return marks;
    }

    // ---- light and colour ---------------------------------------------------------

    /// <summary>Bakes the light: <see cref="Sun"/> is the direct sunlight a cell gets from a sun low in the
    /// south-west (Lambert's law, flat ground being fully lit) less the shade cast by higher ground between it
    /// and the sun; <see cref="Sky"/> is the share of the sky a cell sees over the horizon around it.</summary>
    void BakeShadows()
    {
        int n = Size;
        const float Up = 0.61f; // the sun's height, radians
        float sx = -0.6f, sy = 0.8f, climb = MathF.Tan(Up);
        float lx = sx * MathF.Cos(Up), ly = sy * MathF.Cos(Up), lz = MathF.Sin(Up);
        int[] toSun = { 1, 2, 3, 4, 6, 8, 12, 16, 24, 32, 48, 64, 96, 128 };
        int[] around = { 1, 2, 4, 8, 16, 32 };
        Parallel.For(0, n, y =>
        {
            for (int x = 0; x < n; x++)
            {
                int i = y * n + x;
                float h0 = H[i];
                float gx = (Hc(x + 1, y) - Hc(x - 1, y)) / 2, gy = (Hc(x, y + 1) - Hc(x, y - 1)) / 2;
                float facing = (-gx * lx - gy * ly + lz) / MathF.Sqrt(gx * gx + gy * gy + 1);
                float lit = Math.Clamp(facing / lz, 0f, 1f);
                foreach (int d in toSun)
                {
                    int px = (int)MathF.Round(x + sx * d), py = (int)MathF.Round(y + sy * d);
                    if (px < 0 || py < 0 || px >= n || py >= n || lit <= 0) break;
                    float over = H[py * n + px] - (h0 + d * climb);
                    if (over > 0) lit = Math.Min(lit, Math.Max(0f, 1 - over / 0.5f));
                }
                Sun[i] = (byte)(lit * 255 + 0.5f);
                float open = 0;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if ((dx | dy) == 0) continue;
                        float step = dx != 0 && dy != 0 ? 1.4142f : 1f, rise = 0;
                        foreach (int d in around)
                            rise = Math.Max(rise, (Hc(x + dx * d, y + dy * d) - h0) / (d * step));
                        open += 1 - rise / MathF.Sqrt(1 + rise * rise); // 1 - sine of the horizon's height
                    }
                Sky[i] = (byte)(open / 8 * 255 + 0.5f);
            }
        });
    }

    /// <summary>Bakes the ground's colour for every cell (0xRRGGBB): the colour of its ground kind, varied
    /// by dampness and a little noise, blended towards rock, scree, hummock straw, the dirt of paths and
    /// the dark of wet banks, and lit by the sun and sky when <see cref="LightInTex"/>.</summary>
    void BakeTexture()
    {
        int n = Size;
        var tex = new int[n * n];
        var nz = new Noise(4409);
        Parallel.For(0, n, y =>
        {
            for (int x = 0; x < n; x++)
            {
                int i = y * n + x;
                var g = G[i];
                (float r, float gr, float b) c = g == Ground.Water ? (46, 74, 82)
                    : g == Ground.Marsh ? (126, 138, 76)
                    : g == Ground.Green ? (70, 89, 46)
                    : g == Ground.Open ? (143, 160, 74)
                    : g == Ground.Path ? (128, 108, 78)
                    : (90, 107, 58);
                float tone = (1f - 0.18f * Damp[i] / 255f) * (0.94f + 0.12f * nz.Fbm(x / 23f, y / 23f, 2));
                c = (c.r * tone, c.gr * tone, c.b * tone);
                void Blend((float r, float g, float b) to, float k)
                {
                    k = Math.Clamp(k, 0f, 1f);
                    c = (c.r + (to.r - c.r) * k, c.gr + (to.g - c.gr) * k, c.b + (to.b - c.b) * k);
                }
                if (g != Ground.Water)
                {
                    Blend((128, 126, 118), Rock[i] / 255f);
                    Blend((150, 146, 136), Scree[i] / 255f);
                    if (g == Ground.Marsh) Blend((158, 146, 96), 0.5f * Tussock[i] / 255f);
                    if (PathK[i] != 0)
                    {
                        var k = (PathKind)PathK[i];
                        float hw = HalfWidth(k), d = PathD[i] / 20f;
                        var dirt = k == PathKind.Track ? (140f, 118f, 84f) : k == PathKind.Footpath ? (112f, 92f, 66f) : (96f, 82f, 60f);
                        Blend(dirt, 1 - Smooth01(Math.Clamp((d - 0.6f * hw) / (0.4f * hw + 0.3f), 0f, 1f)));
                    }
                    if (StreamD[i] < 30) Blend((52, 60, 44), 1 - StreamD[i] / 30f);
                }
                if (LightInTex)
                {
                    float light = (0.55f + 0.37f * Sun[i] / 255f) / 0.92f * (0.8f + 0.2f * Sky[i] / 255f);
                    c = (c.r * light, c.gr * light, c.b * light);
                }
                int R = Math.Clamp((int)c.r, 0, 255), Gr = Math.Clamp((int)c.gr, 0, 255), B = Math.Clamp((int)c.b, 0, 255);
                tex[i] = R << 16 | Gr << 8 | B;
            }
        });
        Tex = tex;
    }

    // ---- streams --------------------------------------------------------------------

    /// <summary>Hectares that must drain to a point before the water there runs as a stream.</summary>
    private const float HeadArea = 8f;
    /// <summary>Half a cell's diagonal: a cell whose centre is this near a line has some of the line in it.</summary>
    private const float Cellside = 0.71f;

    /// <summary>Where the water from every cell runs: the neighbour it drains to (-1 at the map's edge),
    /// found by flooding up from the edge lowest first, so that water leaves every hollow over its lowest
    /// rim; and the cells in the order they were reached, the edge first.</summary>
    (int[] down, int[] order) Drainage()
    {
        int n = Size, at = 0;
        var down = new int[n * n];
        var order = new int[n * n];
        var seen = new bool[n * n];
        var open = new PriorityQueue<int, float>();
        for (int k = 0; k < n; k++)
            foreach (int i in new[] { k, (n - 1) * n + k, k * n, k * n + n - 1 })
                if (!seen[i]) { seen[i] = true; down[i] = -1; open.Enqueue(i, H[i]); }
        while (open.TryDequeue(out int c, out float z))
        {
            order[at++] = c;
            int cx = c % n, cy = c / n;
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                {
                    int x = cx + dx, y = cy + dy;
                    if ((dx | dy) == 0 || x < 0 || y < 0 || x >= n || y >= n || seen[y * n + x]) continue;
                    int j = y * n + x;
                    seen[j] = true;
                    down[j] = c;
                    open.Enqueue(j, Math.Max(H[j], z + 2e-4f));
                }
        }
        return (down, order);
    }

    /// <summary>Lays the streams and their channels. The water of every cell is routed downhill (a marsh
    /// gives three times its share); a stream rises where HeadArea times amount has gathered, or where a
    /// lake drains, and runs until it meets another stream, the map's edge, or a few metres into a lake.
    /// Real maps give their own stream lines instead. Every line fills <see cref="Flow"/> and
    /// <see cref="Streams"/>, and per point <see cref="FlowInfo"/>: half width, speed of the water, distance
    /// along from the head, pond share (left at 0 until FitShores) and water level. Each channel is cut
    /// into <see cref="H"/> (the depth in <see cref="StreamCut"/>, 2 cm a unit), deeper where much water
    /// runs steeply, with walls no steeper than GorgeWall; every cell within 12.75 m gets the distance to the
    /// nearest centre line (<see cref="StreamD"/>, twentieths of a metre) and its section
    /// (<see cref="StreamSeg"/>). Steep drops of the bed become <see cref="Falls"/>, narrow slow stretches
    /// fords (<see cref="Ford"/> 1), and ends in lakes mouths and shores.</summary>
    void AddStreams(bool[] water, bool[] marsh, List<(PointF, float)> lakes, Random rnd, List<List<PointF>>? given, float amount)
    {
        int n = Size;
        var (down, order) = Drainage();
        var acc = new float[n * n];
        for (int i = 0; i < acc.Length; i++) acc[i] = marsh[i] ? 3f : 1f;
        for (int k = order.Length - 1; k >= 0; k--)
            if (down[order[k]] >= 0) acc[down[order[k]]] += acc[order[k]];
        int Cell(PointF p) => Math.Clamp((int)p.Y, 0, n - 1) * n + Math.Clamp((int)p.X, 0, n - 1);

        var lines = new List<List<PointF>>();
        if (given != null)
            foreach (var g in given)
            {
                var line = new List<PointF>(g);
                if (Height(line[0].X, line[0].Y) < Height(line[^1].X, line[^1].Y)) line.Reverse(); // runs downhill
                lines.Add(Resample(line, 1f));
            }
        else
        {
            float head = HeadArea * 10000f * amount;
            bool IsStream(int i) => !water[i] && acc[i] >= head;
            var fed = new bool[n * n];
            for (int i = 0; i < acc.Length; i++)
                if (IsStream(i) && down[i] >= 0) fed[down[i]] = true;
            var heads = new List<int>();
            for (int i = 0; i < acc.Length; i++)
                if (IsStream(i) && !fed[i]) heads.Add(i);
            // a lake always drains by a stream, however little runs into it
            foreach (var (at, _) in lakes)
            {
                int c = Cell(at);
                if (!water[c]) continue;
                while (c >= 0 && water[c]) c = down[c];
                if (c >= 0 && !IsStream(c)) heads.Add(c);
            }
            heads.Sort((a, b) => H[b].CompareTo(H[a])); // the highest first, so the longest claims the trunk
            int WetDonor(int c)
            {
                int best = -1;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int x = c % n + dx, y = c / n + dy;
                        if (x < 0 || y < 0 || x >= n || y >= n) continue;
                        int j = y * n + x;
                        if (down[j] == c && water[j] && (best < 0 || acc[j] > acc[best])) best = j;
                    }
                return best;
            }
            var claimed = new bool[n * n];
            foreach (int h in heads)
            {
                if (claimed[h]) continue;
                var cells = new List<int>();
                // an outlet starts a few metres out in the lake it leaves
                for (int w = WetDonor(h), k = 0; w >= 0 && k < PondReach; w = WetDonor(w), k++) cells.Insert(0, w);
                bool outlet = cells.Count > 0;
                int c = h, wet = 0;
                while (true)
                {
                    cells.Add(c);
                    if (c != h && claimed[c]) break;              // joins a stream already there
                    if (water[c] && ++wet > PondReach) break;     // a few metres into a lake
                    if (down[c] < 0) break;                       // off the map
                    c = down[c];
                }
                // a spring that soon sinks in, or an outlet that soon joins another stream, is none of its own
                if (cells.Count < SpringRun && (!outlet || claimed[c])) continue;
                foreach (int i in cells) claimed[i] = true;
                var pts = cells.Select(i => new PointF(i % n + 0.5f, i / n + 0.5f)).ToList();
                for (int pass = 0; pass < 3; pass++)
                {
                    var was = pts.ToArray();
                    for (int j = 1; j < pts.Count - 1; j++)
                        pts[j] = new PointF(0.25f * was[j - 1].X + 0.5f * was[j].X + 0.25f * was[j + 1].X,
                                            0.25f * was[j - 1].Y + 0.5f * was[j].Y + 0.25f * was[j + 1].Y);
                }
                pts = Resample(pts, 1f);
                // a gentle meander, faded out at both ends so joins and mouths stay where they are
                float phase = (float)rnd.NextDouble() * MathF.Tau, wave = 25f + 20f * (float)rnd.NextDouble();
                var bent = new List<PointF>(pts.Count);
                for (int j = 0; j < pts.Count; j++)
                {
                    var a = pts[Math.Max(0, j - 1)]; var b = pts[Math.Min(pts.Count - 1, j + 1)];
                    float dx = b.X - a.X, dy = b.Y - a.Y, len = MathF.Max(1e-4f, MathF.Sqrt(dx * dx + dy * dy));
                    float fade = Math.Min(1f, Math.Min(j, pts.Count - 1 - j) / 10f);
                    float off = 0.6f * fade * MathF.Sin(j * MathF.Tau / wave + phase);
                    if (water[Cell(pts[j])]) off = 0;
                    bent.Add(new PointF(pts[j].X - dy / len * off, pts[j].Y + dx / len * off));
                }
                lines.Add(bent);
            }
        }

        var carve = new float[n * n];
        Array.Fill(carve, float.MaxValue);
        foreach (var line in lines)
        {
            var p = line.ToArray();
            int count = p.Length, fi = Flow.Count;
            if (count < 2) continue;
            var info = new (float edge, float level, float slope, float flow, float fill)[count];
            var ground = new float[count]; var area = new float[count]; var half = new float[count];
            var along = new float[count]; var z = new float[count]; var wet = new bool[count]; var wade = new bool[count];
            for (int j = 0; j < count; j++)
            {
                int c = Cell(p[j]);
                wet[j] = water[c];
                ground[j] = Height(p[j].X, p[j].Y);
                float most = 0;
                for (int dy = -2; dy <= 2; dy++) // a line of a real map may lie a little beside the water's route
                    for (int dx = -2; dx <= 2; dx++)
                        most = Math.Max(most, acc[Cell(new PointF(p[j].X + dx, p[j].Y + dy))]);
                area[j] = Math.Max(j > 0 ? area[j - 1] : 0, (given != null ? most : acc[c]) / 10000f);
                half[j] = Math.Clamp(0.15f * MathF.Pow(area[j] / HeadArea, StreamFactor), 0.1f, 3f);
                if (j > 0) along[j] = along[j - 1] + Dist(p[j - 1], p[j]);
            }
            for (int j = 0; j < count; j++)
            {
                int a = Math.Max(0, j - 5), b = Math.Min(count - 1, j + 5);
                float slope = Math.Max(0, (ground[a] - ground[b]) / Math.Max(1f, along[b] - along[a]));
                float depth = 0.12f + 0.5f * half[j] + Math.Min(GorgeMax, GorgePower * area[j] * slope);
                if (marsh[Cell(p[j])]) depth *= 0.5f;
                float want = wet[j] ? ground[j] - 0.5f : ground[j] - depth;
                // the bed never climbs downstream, but cuts no deeper than GorgeMax below its own depth
                z[j] = j == 0 ? want : Math.Max(want - GorgeMax, Math.Min(z[j - 1], want));
                info[j].edge = half[j];
                info[j].slope = along[j];
                info[j].fill = wet[j] ? ground[j] : z[j] + 0.05f + 0.2f * half[j];
            }
            for (int j = 0; j < count; j++)
            {
                int a = Math.Max(0, j - 3), b = Math.Min(count - 1, j + 3);
                float fall = Math.Max(0, (info[a].fill - info[b].fill) / Math.Max(1f, along[b] - along[a]));
                info[j].level = wet[j] ? 0.05f : Math.Clamp(0.15f + 5f * MathF.Sqrt(fall), 0.1f, 5f);
                wade[j] = !wet[j] && half[j] <= 1.2f && info[j].level <= 2.5f;
            }
            // falls: stretches where the bed drops steeper than FallSteep
            for (int j = 1; j < count - 1; j++)
            {
                bool Steep(int k) => k > 0 && k < count - 1 && !wet[k] && (z[k - 1] - z[k + 1]) / Math.Max(0.5f, along[k + 1] - along[k - 1]) > FallSteep;
                if (!Steep(j)) continue;
                int e = j;
                while (Steep(e + 1)) e++;
                float drop = z[j - 1] - z[e + 1];
                int mid = (j + e) / 2;
                if (drop >= 0.5f) Falls.Add((p[mid].X, p[mid].Y, drop, 2 * half[mid]));
                j = e;
            }
            if (wet[count - 1])
            {
                Mouths.Add((p[^1].X, p[^1].Y, ground[count - 1], 2 * half[count - 1]));
                shores.Add((fi, count - 1, true, Mouths.Count - 1));
            }
            if (wet[0]) shores.Add((fi, 0, false, -1));
            for (int s = 1; s < count; s++)
            {
                PointF a = p[s - 1], b = p[s];
                float vx = b.X - a.X, vy = b.Y - a.Y, len2 = Math.Max(1e-6f, vx * vx + vy * vy);
                int x0 = Math.Max(0, (int)(MathF.Min(a.X, b.X) - 12.75f)), x1 = Math.Min(n - 1, (int)(MathF.Max(a.X, b.X) + 12.75f));
                int y0 = Math.Max(0, (int)(MathF.Min(a.Y, b.Y) - 12.75f)), y1 = Math.Min(n - 1, (int)(MathF.Max(a.Y, b.Y) + 12.75f));
                for (int y = y0; y <= y1; y++)
                    for (int x = x0; x <= x1; x++)
                    {
                        float t = Math.Clamp(((x + 0.5f - a.X) * vx + (y + 0.5f - a.Y) * vy) / len2, 0f, 1f);
                        float ex = a.X + vx * t - x - 0.5f, ey = a.Y + vy * t - y - 0.5f, d = MathF.Sqrt(ex * ex + ey * ey);
                        if (d >= 12.75f) continue;
                        int i = y * n + x, v = (int)(d * 20 + 0.5f);
                        if (v < StreamD[i]) { StreamD[i] = (byte)v; StreamSeg[i] = fi << 16 | s; }
                        float hw = half[s - 1] + (half[s] - half[s - 1]) * t;
                        if (!water[i])
                        {
                            // the bed is at least as wide as a cell, so that even a brook leaves its mark
                            float bed = z[s - 1] + (z[s] - z[s - 1]) * t + Math.Max(0f, d - Math.Max(0.6f * hw, Cellside)) * GorgeWall;
                            if (bed < carve[i]) carve[i] = bed;
                        }
                        if (wade[s - 1] && wade[s] && d <= hw + BankReach(hw) + Cellside) Ford[i] = 1;
                    }
            }
            Flow.Add(p);
            FlowInfo.Add(info);
            Streams.Add(line);
        }
        Parallel.For(0, n, y =>
        {
            for (int i = y * n; i < (y + 1) * n; i++)
            {
                if (carve[i] >= H[i]) continue;
                StreamCut[i] = (byte)Math.Min(255, (int)((H[i] - carve[i]) / 0.02f + 0.5f));
                H[i] = carve[i];
            }
        });
        bridges = null;
    }
}
