using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace GameOrient;

public sealed partial class World
{
    // ---- streams in beds, and crossings -------------------------------

    /// Every crossing is waded around its point, and where a way fords, the
    /// bed scooped under it is eased back toward the ground as it was before.
    void StreamFords(float[] before)
    {
        int n = Size;
        foreach (var (c, kind) in Crossings())
        {
            float reach = HalfWidth(kind) + FordReach + 2.5f;
            for (int y = Math.Max(0, (int)(c.Y - reach)); y <= Math.Min(n - 1, (int)(c.Y + reach)); y++)
                for (int x = Math.Max(0, (int)(c.X - reach)); x <= Math.Min(n - 1, (int)(c.X + reach)); x++)
                    if (StreamD[y * n + x] < 100 && Dist(new PointF(x, y), c) < reach)
                        Ford[y * n + x] = 2;
        }
        Parallel.For(0, n, y =>
        {
            for (int x = 0; x < n; x++)
            {
                int i = y * n + x;
                var kind = (PathKind)PathK[i];
                if (Ford[i] != 1 || PathK[i] == 0) continue;
                float off = PathD[i] / 20f - HalfWidth(kind);
                float keep = 0.35f + 0.65f * Smooth01(Math.Clamp(off / FordReach, 0f, 1f));
                H[i] = before[i] + (H[i] - before[i]) * keep;
                StreamCut[i] = (byte)(StreamCut[i] * keep);
            }
        });
        Falls.RemoveAll(f => Ford[Math.Clamp((int)f.Item2, 0, n - 1) * n + Math.Clamp((int)f.Item1, 0, n - 1)] == 1);
    }

    /// Where a way meets water, and how the two should meet.
    List<(PointF At, PathKind Kind)> Crossings()
    {
        int n = Size;
        var found = new List<(PointF At, PathKind Kind)>();
        foreach (var line in Flow)
        {
            for (int k = 0; k < line.Length; k++)
            {
                if (PathEdgeExact(line[k], out var first) >= 0) continue;
                int j = k; float run = 0;
                while (j + 1 < line.Length && PathEdgeExact(line[j + 1], out _) < 0)
                { run += Dist(line[j], line[j + 1]); j++; }
                var middle = line[(k + j) / 2];
                k = j;
                if (run > 2 * HalfWidth(first) + 6f) continue; // a pool, not a stream
                found.Add((middle, first));
            }
        }
        return found;
    }

    /// Where the walker perceives each bridge to be. A bridge is up on piles
    /// or rock a metre or two above the water it carries.
    public List<Bridge> Bridges
    {
        get
        {
            if (bridges != null) return bridges;
            int n = Size; var list = new List<Bridge>();
            foreach (var (at, kind) in Crossings())
            {
                if (Ford[Math.Clamp((int)at.Y, 0, n - 1) * n + Math.Clamp((int)at.X, 0, n - 1)] != 2) continue;
                var p = NearestOnPath(at.X, at.Y);
                if (list.Any(o => Dist(new PointF((o.A.X + o.B.X) / 2, (o.A.Y + o.B.Y) / 2), p) < 5)) continue;
                int seg = PathSeg[Math.Clamp((int)p.Y, 0, n - 1) * n + Math.Clamp((int)p.X, 0, n - 1)];
                var pts = Paths[seg >> 16]; int s = Math.Clamp(seg & 0xFFFF, 1, pts.Count - 1);
                float dx = pts[s].X - pts[s - 1].X, dy = pts[s].Y - pts[s - 1].Y, len = MathF.Max(1e-4f, MathF.Sqrt(dx * dx + dy * dy));
                dx /= len; dy /= len;
                var (_, wide, _, _, _, rockA) = StreamAt(p.X, p.Y);
                // Which way off the way leaves the water, so the bridge is axial to that,
                // not to the way. Where they cross at an angle the bank is not a straight
                // line along the way any more.
                float dxx = StreamAt(p.X + 1, p.Y).Item1 - StreamAt(p.X - 1, p.Y).Item1, dyy = StreamAt(p.X, p.Y + 1).Item1 - StreamAt(p.X, p.Y - 1).Item1;
                float dl = MathF.Sqrt(dxx * dxx + dyy * dyy);
                float across = dl < 1e-3f ? 1f : Math.Max(0.5f, MathF.Abs(dx * dxx + dy * dyy) / dl);
                float reach = (2 * (wide + BankReach(wide)) + 1.4f) / across;
                reach = Math.Clamp(reach, 2.5f, 8f);
                var a = new PointF(p.X - dx * reach / 2, p.Y - dy * reach / 2);
                var b = new PointF(p.X + dx * reach / 2, p.Y + dy * reach / 2);
                float hA = Height(a.X, a.Y) + 0.16f, hB = Height(b.X, b.Y) + 0.16f;
                // Wherever the ground between the banks stands above the deck, the way
                // at the middle of the crossing is a cutting, and the fill raises both
                // ends on one level.
                float under = Math.Max(rockA, Height(p.X, p.Y)) + 0.35f - (hA + hB) / 2;
                if (under > 0) { hA += under; hB += under; }
                list.Add(new Bridge { A = a, B = b, Width = kind == PathKind.Trail ? 0.85f : kind == PathKind.Track ? 3.4f : 1.05f,
                                      HA = hA, HB = hB, Seed = (int)p.X * 7919 + (int)p.Y });
            }
            return bridges = list;
        }
    }

    /// The bridge under the feet, and where along it the walker is, from 0 to 1.
    public (Bridge, float)? OnBridge(float x, float y, float slack = 0.15f)
    {
        var list = Bridges; if (list.Count == 0) return null;
        int i = Math.Clamp((int)y, 0, Size - 1) * Size + Math.Clamp((int)x, 0, Size - 1);
        if (Ford[i] != 2 && StreamD[i] > 160) return null; // on land far from any water
        foreach (var b in list)
        {
            float dx = b.B.X - b.A.X, dy = b.B.Y - b.A.Y, l2 = dx * dx + dy * dy;
            float t = ((x - b.A.X) * dx + (y - b.A.Y) * dy) / l2;
            if (t < 0 || t > 1) continue;
            float ex = b.A.X + dx * t - x, ey = b.A.Y + dy * t - y;
            if (ex * ex + ey * ey <= (b.Width / 2 + slack) * (b.Width / 2 + slack)) return (b, t);
        }
        return null;
    }

    /// Feet height, spanning any bridge below.
    public float WalkHeight(float x, float y)
    {
        float ground = Height(x, y);
        if (OnBridge(x, y) is not var (b, t)) return ground;
        return Math.Max(ground, b.HA + (b.HB - b.HA) * t);
    }

    void AddPath(Random rnd, Noise nz, List<Feature> knolls)
    {
        float R(float a, float b) => a + (float)rnd.NextDouble() * (b - a);
        int n = Size; bool horiz = rnd.Next(2) == 0;
        var start = horiz ? new PointF(R(300, n - 300), 0) : new PointF(0, R(300, n - 300));
        var end   = horiz ? new PointF(R(300, n - 300), n - 1) : new PointF(n - 1, R(300, n - 300));
        if (PlanWay(start, end, PathKind.Footpath, nz, R(0, 1000f), knolls) is var (pts, on))
            LayWay(pts, on, PathKind.Footpath);
    }

    (int Way, float Dist, int Side)? ParallelNear(PointF p, float heading)
    {
        float px = -MathF.Sin(heading), py = MathF.Cos(heading);
        (int, float, int)? best = null;
        for (int side = -1; side <= 1; side += 2)
            for (float d = 2; d <= ParallelLook; d += 2)
            {
                float x = p.X + px * side * d, y = p.Y + py * side * d;
                if (x < 0 || y < 0 || x >= Size || y >= Size) break;
                int i = (int)y * Size + (int)x;
                if (PathD[i] > 30) continue;
                int w = PathSeg[i] >> 16, s = PathSeg[i] & 0xFFFF;
                if (w >= Paths.Count || s < 1 || s >= Paths[w].Count) break;
                var a = Paths[w][s - 1]; var b = Paths[w][s];
                if (MathF.Abs(MathF.Cos(MathF.Atan2(b.Y - a.Y, b.X - a.X) - heading)) <= 0.85f) break;
                if (best == null || d < best.Value.Item2) best = (w, d, side);
                break;
            }
        return best;
    }

    /// A short line that for over a third of its points runs close beside
    /// another way going the same direction.
    bool MostlyBeside(List<PointF> pts)
    {
        float along = 0; int beside = 0;
        for (int i = 1; i < pts.Count; i++)
        {
            along += Dist(pts[i - 1], pts[i]);
            float heading = MathF.Atan2(pts[i].Y - pts[i - 1].Y, pts[i].X - pts[i - 1].X);
            if (ParallelNear(pts[i], heading) is var (_, d, _) && d <= 20) beside++;
        }
        return along < 300 && beside > (pts.Count - 1) * 0.35f;
    }

    void AddTrack(Random rnd, Noise nz)
    {
        float R(float a, float b) => a + (float)rnd.NextDouble() * (b - a);
        int n = Size; bool horiz = rnd.Next(2) == 0;
        var start = horiz ? new PointF(R(250, n - 250), 0) : new PointF(0, R(250, n - 250));
        var end   = horiz ? new PointF(R(250, n - 250), n - 1) : new PointF(n - 1, R(250, n - 250));
        if (PlanWay(start, end, PathKind.Track, nz, R(0, 1000f), null) is var (pts, on))
            LayWay(pts, on, PathKind.Track);
    }

    /// Distance to the nearest water cell within most metres, or most where
    /// there is none.
    float WaterNear(float x, float y, int most)
    {
        float best = most;
        int cx = (int)x, cy = (int)y;
        for (int dy = -most; dy <= most; dy++)
            for (int dx = -most; dx <= most; dx++)
            {
                int nx = cx + dx, ny = cy + dy;
                if (nx < 0 || ny < 0 || nx >= Size || ny >= Size || G[ny * Size + nx] != Ground.Water) continue;
                float d = MathF.Sqrt((nx + 0.5f - x) * (nx + 0.5f - x) + (ny + 0.5f - y) * (ny + 0.5f - y));
                if (d < best) best = d;
            }
        return best;
    }

    /// The shared ground model at five metres per cell. Generation asks what
    /// stands where many times over; it must all agree on one source, and that
    /// source must be the ground itself.
    void PlanGround()
    {
        if (planH is not null) return;
        int m = Size / 5;
        var h = planH = new float[m * m];
        var hill = planHill = new float[m * m];
        // Distance to every stretch of precipice, so a way can keep off it.
        var cliff = planCliff = new float[m * m];
        var ground = planGround = new Ground[m * m];
        var wet = planWater = new float[m * m];
        Array.Fill(cliff, float.MaxValue);
        // Every cell of the model is independent, and the exact height is a few
        // hundred flops of noise: run it across the machine.
        Parallel.For(0, m, y =>
        {
            for (int x = 0; x < m; x++)
            {
                float px = (x + 0.5f) * 5, py = (y + 0.5f) * 5;
                h[y * m + x] = Height(px, py);
                hill[y * m + x] = Hillside(px, py);
                ground[y * m + x] = GroundAt(px, py);
                wet[y * m + x] = WaterNear(px, py, 8);
            }
        });
        // The face is a property of the shape, not of any path, so it is laid
        // down once per cliff and read alongside everything else.
        foreach (var c in Features)
            if (c.Kind == FeatureKind.Cliff)
            {
                var (a, b) = CliffFace(c);
                int x0 = Math.Max(0, (int)((MathF.Min(a.X, b.X) - 12) / 5)), x1 = Math.Min(m - 1, (int)((MathF.Max(a.X, b.X) + 12) / 5));
                int y0 = Math.Max(0, (int)((MathF.Min(a.Y, b.Y) - 12) / 5)), y1 = Math.Min(m - 1, (int)((MathF.Max(a.Y, b.Y) + 12) / 5));
                for (int gy = y0; gy <= y1; gy++)
                    for (int gx = x0; gx <= x1; gx++)
                    {
                        float d = SegDist(new PointF((gx + 0.5f) * 5, (gy + 0.5f) * 5), a, b);
                        int i = gy * m + gx;
                        if (d < cliff[i]) cliff[i] = d;
                    }
            }
    }

    /// Run a gradient-bounded a-star across the usable ground, returning the
    /// cells reached and whether each already lies on a way.
    (List<PointF> pts, List<bool> on)? PlanWay(PointF a, PointF b, PathKind kind, Noise nz, float phase, List<Feature>? knolls)
    {
        PlanGround();
        int m = Size / 5;
        int cells = m * m;
        bool track = kind == PathKind.Track;
        bool trail = kind == PathKind.Trail;
        float clear = track ? 6f : 4f; float margin = track ? 0.65f : PlanMargin;
        var cost = new float[cells]; var on = new bool[cells];
        var h = planH!; var hill = planHill!; var cliff = planCliff!;
        var ground = planGround!;
        var wet = planWater!;
        {
            Parallel.For(0, m, y =>
            {
                for (int x = 0; x < m; x++)
                {
                    float px = (x + 0.5f) * 5, py = (y + 0.5f) * 5;
                    int i = y * m + x;
                    // The fine offsets are added when a way is laid, and the width
                    // they need is part of what a path's cost has to allow for.
                    float bare = cliff[i] - clear;
                    int fine = Math.Min(Size - 1, (int)py) * Size + Math.Min(Size - 1, (int)px);
                    if (ground[i] == Ground.Water || bare <= 0 || (!trail && wet[i] < PathFromWater)) cost[i] = float.PositiveInfinity;
                    else if (PathK[fine] != 0 && PathD[fine] <= 40) { cost[i] = 0.6f; on[i] = true; }
                    else cost[i] = ground[i] switch { Ground.Open => 1f, Ground.Marsh => 2.5f, Ground.Green => 3f, _ => 1.3f } + 3 * hill[i];
                }
            });
        }
        if (knolls is not null)
            foreach (var c in knolls) // ways keep off knolls
            {
                float r = c.Radius * 1.1f + 2;
                int x0 = Math.Max(0, (int)((c.X - r) / 5)), x1 = Math.Min(m - 1, (int)((c.X + r) / 5));
                int y0 = Math.Max(0, (int)((c.Y - r) / 5)), y1 = Math.Min(m - 1, (int)((c.Y + r) / 5));
                for (int gy = y0; gy <= y1; gy++)
                    for (int gx = x0; gx <= x1; gx++)
                    {
                        float dx = (gx + 0.5f) * 5 - c.X, dy = (gy + 0.5f) * 5 - c.Y;
                        if (dx * dx + dy * dy < r * r) cost[gy * m + gx] = float.PositiveInfinity;
                    }
            }
        int from = OpenCell(NearestGround(a)), goal = NearestGround(b);
        if (from < 0) return null;
        int gx2 = goal % m, gy2 = goal / m;
        var dist = new float[cells]; Array.Fill(dist, float.MaxValue);
        var prev = new int[cells];
        var open = new PriorityQueue<int, float>();
        // Distance to the goal, weighted by how cheap the ground next to each cell is.
        float Heur(int i)
        {
            int cx = i % m, cy = i / m;
            float d = MathF.Sqrt((cx - gx2) * (cx - gx2) + (cy - gy2) * (cy - gy2)) * 5;
            int lx = Math.Max(0, cx - 2), ly = Math.Max(0, cy - 2), hx = Math.Min(m - 1, cx + 2), hy = Math.Min(m - 1, cy + 2);
            float low = 5;
            for (int y = ly; y <= hy; y++)
                for (int x = lx; x <= hx; x++)
                    low = MathF.Min(low, cost[y * m + x]);
            return low > 4 ? d * 0.8f + low * d * 0.2f : d;
        }
        dist[from] = 0; prev[from] = -1; open.Enqueue(from, Heur(from));
        int best = from; float bestH = float.MaxValue;
        float kinkOf = track ? 8 : 4; // a track minds its grade more than a footpath
        while (open.TryDequeue(out int i, out float pri))
        {
            if (pri > dist[i] + Heur(i) + 1e-3f) continue;
            float hHere = Heur(i);
            if (hHere < bestH) { bestH = hHere; best = i; }
            if (i == goal) break;
            int x = i % m, y = i / m;
            foreach (var (ox, oy) in PlanMoves)
            {
                int nx = x + ox, ny = y + oy;
                if (nx < 0 || ny < 0 || nx >= m || ny >= m) continue;
                int ni = ny * m + nx; if (float.IsInfinity(cost[ni])) continue;
                // A knight's move is only taken when both cells it passes between are open.
                if (Math.Abs(ox) + Math.Abs(oy) == 3)
                {
                    int ax = x + (int)Math.Floor(ox / 2.0), ay = y + (int)Math.Floor(oy / 2.0);
                    int bx = x + (int)Math.Ceiling(ox / 2.0), by = y + (int)Math.Ceiling(oy / 2.0);
                    if (float.IsInfinity(cost[by * m + bx]) || float.IsInfinity(cost[ay * m + ax])) continue;
                }
                float len = MathF.Sqrt(ox * ox + oy * oy) * 5;
                float grade = MathF.Abs(h[ni] - h[i]) / len;
                // A move steeper than the allowed grade is not taken at all.
                if (grade > MaxPathGrade * margin) continue;
                float d = dist[i] + len * 0.5f * (cost[i] + cost[ni]) * (1 + kinkOf * grade);
                if (d < dist[ni]) { dist[ni] = d; prev[ni] = i; open.Enqueue(ni, d + Heur(ni)); }
            }
        }
        var route = new List<int>();
        for (int i = best; i >= 0; i = prev[i]) route.Add(i);
        route.Reverse();
        if (route.Count < 8) return null;
        var pts = new List<PointF>(route.Count); var ok = new List<bool>(route.Count);
        foreach (int i in route) { pts.Add(new PointF((i % m + 0.5f) * 5, (i / m + 0.5f) * 5)); ok.Add(on[i]); }
        return (pts, ok);
    }

    void LayWay(List<PointF> pts, List<bool> on, PathKind kind, float gain = 2f)
    {
        bool track = kind == PathKind.Track;
        int i = 0;
        while (i < pts.Count)
        {
            if (on[i]) { i++; continue; }
            int span = i; while (i < pts.Count && !on[i]) i++;
            int at = i - 1;
            // Join to the way already there at its exact point where one has been
            // found, rather than the line's own estimate of where it meets it.
            var a = new List<PointF>();
            PointF? entry = null; PointF? exitP = null;
            if (span > 0)
            {
                entry = JoinPoint(pts[span], pts[span - 1]);
                a.Add(entry.Value);
            }
            for (int k = span; k <= at; k++) a.Add(pts[k]);
            if (at + 1 < pts.Count)
            {
                exitP = JoinPoint(pts[at], pts[at + 1]);
                a.Add(exitP.Value);
            }
            float gainL = 0; for (int k = 1; k < a.Count; k++) gainL += Dist(a[k - 1], a[k]);
            // A leg shorter than this is not worth laying as a way of its own.
            if (gainL < (gain >= 2 ? 25 : 5)) continue;
            // A leg that lies on ways all along its length is not laid again.
            bool onWays = true;
            for (int k = span; k <= at && onWays; k++)
            {
                int ii = Math.Clamp((int)pts[k].Y, 0, Size - 1) * Size + Math.Clamp((int)pts[k].X, 0, Size - 1);
                onWays = PathK[ii] != 0 && PathD[ii] <= 160;
            }
            if (onWays) continue;
            // A path between two others may simply follow one already there rather
            // than lay a second way over it; the route still runs.
            if (kind == PathKind.Trail && entry is { } e0 && exitP is { } e1 && WayOnPaths(e0, e1, gain * gainL))
                continue;
            a = Resample(SmoothWithin(a, track ? 90 : 45), track ? 10 : 5);
            if (a.Count < (gain < 2 ? 2 : track ? 3 : 5) || MostlyBeside(a)) continue;
            Untangle(a);
            AddPathLine(a, kind);
            if (entry is { } e2) joins.Add(e2);
            if (exitP is { } e3 && a[^1] == e3) joins.Add(e3);
        }
    }

    /// Pull a line into a wide curve without letting it near water or a cliff,
    /// or worsening the worst gradient on it.
    List<PointF> SmoothWithin(List<PointF> line, int times)
    {
        var p = Resample(line, 2.5f).ToArray(); int count = p.Length;
        if (count < 3) return p.ToList();
        int mask = Size / 5;
        var cliff = planCliff!;

        // Each segment's climb uses only the stretch around it, the way the
        // model's is priced.
        float Climb(PointF a, PointF b) => MathF.Abs(Height(b.X, b.Y) - Height(a.X, a.Y)) / Math.Max(0.5f, Dist(a, b));

        float Own(int i)
        {
            var c = p[i];
            var a = p[Math.Max(0, i - 4)];
            var b = p[Math.Min(count - 1, i + 4)];
            return Math.Max(Math.Max(Climb(a, c), Climb(c, b)) / MaxPathGrade, Hillside(c.X, c.Y) / MaxHillside);
        }

        // The point with its neighbours four along on either side give one
        // comparable number for a move.
        float Worst(int i, PointF at)
        {
            var saved = p[i]; p[i] = at; float w = Own(i);
            if (i - 4 >= 0) w = Math.Max(w, Own(i - 4));
            if (i + 4 < count) w = Math.Max(w, Own(i + 4));
            p[i] = saved;
            return w;
        }

        void Smooth(int passes)
        {
            for (int pass = 0; pass < passes; pass++)
                for (int i = 1; i < count - 1; i++)
                {
                    var mid = new PointF(p[i].X * 0.5f + (p[i - 1].X + p[i + 1].X) * 0.25f,
                                         p[i].Y * 0.5f + (p[i - 1].Y + p[i + 1].Y) * 0.25f);
                    if (mid.X < 0 || mid.Y < 0 || mid.X >= Size || mid.Y >= Size ||
                        WaterNear(mid.X, mid.Y, 3) < 2f || cliff[Math.Clamp((int)(mid.Y / 5), 0, mask - 1) * mask + Math.Clamp((int)(mid.X / 5), 0, mask - 1)] < 4f) continue;
                    float after = Worst(i, mid);
                    if (after <= 0.85f || after <= Worst(i, p[i])) p[i] = mid;
                }
        }

        Smooth(times);
        // Then hill-climb on the worst gradient of the neighbourhood of a point:
        // a point on too steep a slope is moved sideways to wherever does best.
        for (int it = 0; it < 12; it++)
            for (int i = 1; i < count - 1; i++)
            {
                float bad = Worst(i, p[i]);
                if (bad <= 0.9f) continue;
                float nx = p[i + 1].X - p[i - 1].X, ny = p[i + 1].Y - p[i - 1].Y;
                float len = Math.Max(1e-4f, MathF.Sqrt(nx * nx + ny * ny)), tx = -ny / len, ty = nx / len;
                var bestCand = p[i];
                for (float s = -6; s <= 6; s += 0.5f)
                {
                    var cand = new PointF(p[i].X + tx * s, p[i].Y + ty * s);
                    if (s == 0 || cand.X < 0 || cand.Y < 0 || cand.X >= Size || cand.Y >= Size || WaterNear(cand.X, cand.Y, 3) < 2f
                        || cliff[Math.Clamp((int)(cand.Y / 5), 0, mask - 1) * mask + Math.Clamp((int)(cand.X / 5), 0, mask - 1)] < 4f) continue;
                    float w = Worst(i, cand);
                    if (w < bad) { bad = w; bestCand = cand; }
                }
                p[i] = bestCand;
            }
        Smooth(times / 3);
        return p.ToList();
    }

    /// Where a way leaves one it was running on: the exact point on that way,
    /// taken from the point off it when that still lies on the same way.
    PointF JoinPoint(PointF off, PointF on)
    {
        int a = Math.Clamp((int)off.Y, 0, Size - 1) * Size + Math.Clamp((int)off.X, 0, Size - 1);
        int b = Math.Clamp((int)on.Y, 0, Size - 1) * Size + Math.Clamp((int)on.X, 0, Size - 1);
        if (PathK[a] == 0 || PathSeg[a] >> 16 != PathSeg[b] >> 16) return NearestOnPath(on.X, on.Y);
        return NearestOnPath(off.X, off.Y);
    }

    /// The line laid out again with its points a fixed step apart, ending on its last point.
    static List<PointF> Resample(List<PointF> p, float step)
    {
        var result = new List<PointF> { p[0] };
        float carried = 0;
        for (int i = 1; i < p.Count; i++)
        {
            var a = p[i - 1]; var b = p[i];
            float len = Dist(a, b);
            float t = step - carried;
            for (; t <= len; t += step)
                result.Add(new PointF(a.X + (b.X - a.X) * t / len, a.Y + (b.Y - a.Y) * t / len));
            carried = len - (t - step);
        }
        if (Dist(result[^1], p[^1]) > step * 0.3f) result.Add(p[^1]);
        else result[^1] = p[^1];
        return result;
    }
}
