/*
 * Builds a playable world from a binary map file: the header, height grid, ground-kind grid,
 * paths, boulder spots and start point are read in fixed order, with canopy and tree lists added
 * for version 2 and stream lines for version 3. The heights are then changed in place (lakes
 * flattened, streams added), and knolls, depressions, ponds, cliffs, path joins, boulders and
 * trees are derived from the grids. The local functions at the end share the reader's results (n,
 * kind, water, near, round, rnd, w) with the main body. One Random drives most choices, so the
 * world depends on the exact order of its draws; moving a step that draws from it changes the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GameOrient;

public sealed partial class World
{
    /// <summary>Builds the world from a map file written by EkteKart: heights, ground kinds, paths, streams,
    /// boulders and trees as the file holds them. The seeds are fixed, so the same file always gives the
    /// same world.</summary>
    public static World FromReal(string file, IProgress<string>? progress)
    {
        // Every Report call is skipped when progress is null.
        progress?.Report("Leser det ekte kartet …");
        // Stays null for version 1 files, which later sends tree placement to fixed densities per
        // ground kind.
        byte[]? canopy = null;
        var realTrees = new List<(float x, float y, float h)>();
        var streams = new List<List<PointF>>();
        var paths = new List<(PathKind kind, List<PointF> line)>();
        var boulderSpots = new List<PointF>();
        int n, version;
        World w;
        byte[] kind;
        // BinaryReader cannot skip fields, so each read must match the file layout in this exact
        // order; the file is closed before any derived work starts.
        using (var rd = new BinaryReader(File.OpenRead(file)))
        {
            var magic = new string(rd.ReadChars(4));
            if (magic != "OEKT") throw new InvalidDataException("ikke en fil fra EkteKart");
            version = rd.ReadInt32();
            if (version is not (1 or 2 or 3)) throw new InvalidDataException("ukjent versjon " +
                $"{version} av filen fra EkteKart");
            n = rd.ReadInt32();
            rd.ReadDouble(); rd.ReadDouble();                    // the map's origin, unused here
            w = new World(n);
            // n*n floats of 4 bytes each, copied raw into w.H in row-major order, so cell (col,
            // row) is at row*n+col throughout this method.
            var rawH = rd.ReadBytes(n * n * 4);
            Buffer.BlockCopy(rawH, 0, w.H, 0, rawH.Length);
            // One byte per cell, read back through Kind(i) as a RealGround value.
            kind = rd.ReadBytes(n * n);
            int pathn = rd.ReadInt32();
            for (; pathn > 0; pathn--)
            {
                // Each path is a kind byte, a point count, then that many x,y float pairs.
                var pk = (PathKind)rd.ReadByte();
                int pn = rd.ReadInt32();
                var wl = new List<PointF>();
                for (; pn > 0; pn--) wl.Add(new PointF(rd.ReadSingle(), rd.ReadSingle()));
                paths.Add((pk, wl));
            }
            int bouldern = rd.ReadInt32();
            for (; bouldern > 0; bouldern--) boulderSpots.Add(new PointF(rd.ReadSingle(), rd.ReadSingle()));
            w.Start = new PointF(rd.ReadSingle(), rd.ReadSingle());
            w.FixedStart = true;
            if (version >= 2)
            {
                // Canopy is one byte per cell; each real tree is an x, y, height triple.
                canopy = rd.ReadBytes(n * n);
                for (int treen = rd.ReadInt32(); treen > 0; treen--)
                    realTrees.Add((rd.ReadSingle(), rd.ReadSingle(), rd.ReadSingle()));
            }
            if (version >= 3)
            {
                for (int sn = rd.ReadInt32(); sn > 0; sn--)
                {
                    var line = new List<PointF>();
                    for (int vn = rd.ReadInt32(); vn > 0; vn--) line.Add(new PointF(rd.ReadSingle(), rd.ReadSingle()));
                    // Stream lines with fewer than two points are dropped.
                    if (line.Count >= 2) streams.Add(line);
                }
            }
        }
        // Feature counts scale with map area relative to 5.76e6 cells; for n=1200 this is 0.25, so
        // Count(130,150) yields 32 to 37 knolls. Version 1 files keep a factor of 1.
        float area = version >= 2 ? (float)n * n / 5.76e6f : 1f;
        // Shared by Count, Range, Side, the pond and boulder code and tree placement.
        var rnd = new Random(111);
        // H is the same array as w.H, so the flattening and blurring sources below read and write
        // the world's heights.
        float[] H = w.H;
        progress?.Report("Fyller vann og myr …");

        var water = new bool[n * n];
        var marsh = new bool[n * n];
        // Water, marsh and green map to themselves, the four built-up or open kinds become Open,
        // and every other byte value becomes Forest.
        for (int i = 0; i < kind.Length; i++)
        {
            water[i] = Kind(i) == RealGround.Water;
            marsh[i] = Kind(i) == RealGround.Marsh;
            w.G[i] = Kind(i) switch
            {
                RealGround.Water => Ground.Water,
                RealGround.Marsh => Ground.Marsh,
                RealGround.Green => Ground.Green,
                RealGround.Open or RealGround.Settled or RealGround.Paved or RealGround.Building => Ground.Open,
                _ => Ground.Forest,
            };
        }

        // every body of water lies flat at its median height
        var lakes = new List<(PointF at, float r)>();
        // Each entry in bodies lines up by index with the same entry in lakes.
        var bodies = new List<List<int>>();
        var seen = new bool[n * n];
        var stack = new Stack<int>();
        for (int i = 0; i < water.Length; i++)
        {
            if (!water[i] || seen[i]) continue;
            var body = new List<int>();
            stack.Push(i);
            seen[i] = true;
            while (stack.Count > 0)
            {
                int v = stack.Pop();
                body.Add(v);
                int vx = v % n;
                // The column check stops v-1 and v+1 wrapping to the far end of the neighbouring
                // row, e.g. at column 0, v-1 is column n-1 of the row above.
                foreach (int u in new[] { v - 1, v + 1, v - n, v + n })
                    if (u >= 0 && u < water.Length && Math.Abs(u % n - vx) <= 1 && water[u] && !seen[u])
                    {
                        seen[u] = true;
                        stack.Push(u);
                    }
            }
            var levels = body.Select(v => H[v]).OrderBy(h => h).ToList();
            // For an even count this takes the upper median: heights 3, 5, 8, 9 give index 2,
            // level 8.
            float level = levels[levels.Count / 2];
            foreach (int v in body) H[v] = level;
            float cx = (float)body.Average(v => v % n + 0.5);
            float cy = (float)body.Average(v => v / n + 0.5);
            // The radius is the distance from the body's mean cell centre to its farthest cell
            // centre.
            float radius = body.Max(v => Dist(new PointF(v % n + 0.5f, v / n + 0.5f), new PointF(cx, cy)));
            lakes.Add((new PointF(cx, cy), radius));
            bodies.Add(body);
        }

        // The blurred copies are taken after lakes are flattened, so the water levels carry into
        // them.
        var broad = (float[])H.Clone();
        BoxBlur(broad, n, 40, 3);
        progress?.Report("Finner koller og søkk …");
        var near = (float[])H.Clone();
        BoxBlur(near, n, 2, 2);
        var round = (float[])H.Clone();
        BoxBlur(round, n, 14, 3);
        // Knolls need near to exceed round by at least 1.2; depressions need it to fall short by
        // at least 1.
        AddBumps(FeatureKind.Knoll, 1, 1.2f, Count(130, 150));
        AddBumps(FeatureKind.Depression, -1, 1f, Count(55, 60));

        for (int i = 0; i < bodies.Count; i++)
        {
            var (pond, r) = lakes[i];
            // Only bodies of 150 to 15000 cells become pond features, though every body was
            // flattened.
            if (bodies[i].Count < 150 || bodies[i].Count > 15000) continue;
            var (where, dx, dy) = Side(rnd);
            float hn = 0f;
            // Walks out from the pond centre in half-unit steps along the chosen side while the
            // clamped cell is still water, stopping at r+5; the flag goes 3 units past that point.
            for (; hn < r + 5f && w.G[Math.Clamp((int)(pond.Y + dy * hn), 0, n - 1) * n
                     + Math.Clamp((int)(pond.X + dx * hn), 0, n - 1)] == Ground.Water; hn += 0.5f)
            {
            }
            w.Features.Add(new Feature
            {
                Kind = FeatureKind.Pond, X = pond.X, Y = pond.Y, Radius = r,
                FlagX = pond.X + dx * (hn + 3f), FlagY = pond.Y + dy * (hn + 3f), Where = where,
            });
        }

        progress?.Report("Lager bekker …");
        // Heights before streams are cut, passed to StreamFords later.
        var beforeStreams = (float[])H.Clone();
        // Stream lines from the file are used only for version 3; other versions pass null.
        w.AddStreams(water, marsh, lakes, new Random(7), version >= 3 ? streams : null, 1f);

        progress?.Report("Legger stiene …");
        foreach (var (pk, line) in paths)
        {
            // Paths shorter than 5 units in total are left out.
            float len = 0;
            for (int i = 1; i < line.Count; i++) len += Dist(line[i - 1], line[i]);
            if (len >= 5f) w.AddPathLine(line, pk);
        }

        // where three or more path ends meet, there is a join
        var ends = w.Paths.SelectMany(p => new[] { p[0], p[p.Count - 1] }).ToList();
        var taken = new bool[ends.Count];
        for (int a = 0; a < ends.Count; a++)
        {
            if (taken[a]) continue;
            // Greedy grouping: each untaken end gathers every untaken end from itself onward
            // within 3 of it. Ends at (0,0), (1,0), (2.5,0) and (5,0) give one join at about
            // (1.17,0); (5,0) stays alone.
            var group = Enumerable.Range(a, ends.Count - a)
                .Where(b => !taken[b] && Dist(ends[a], ends[b]) < 3f).ToList();
            foreach (int b in group) taken[b] = true;
            if (group.Count >= 3)
                w.joins.Add(new PointF(group.Average(b => ends[b].X), group.Average(b => ends[b].Y)));
        }

        progress?.Report("Finner stup …");
        var steep = new bool[n * n];
        // Border rows and columns are skipped so the central differences stay in the grid; each
        // row writes only its own cells, so rows can run in parallel. A cell is steep when squared
        // slope exceeds 1, e.g. sx=0.8, sy=0.7 gives 1.13.
        Parallel.For(1, n - 1, row =>
        {
            for (int col = 1; col < n - 1; col++)
            {
                int i = row * n + col;
                float sx = (H[i + 1] - H[i - 1]) / 2f;
                float sy = (H[i + n] - H[i - n]) / 2f;
                steep[i] = !water[i] && sx * sx + sy * sy > 1f;
            }
        });
        var inCliff = new bool[n * n];
        var cliffStack = new Stack<int>();
        var cliffs = new List<(float x, float y, float gx, float gy, float drop, float length)>();
        for (int i = 0; i < steep.Length; i++)
        {
            if (!steep[i] || inCliff[i]) continue;
            var cells = new List<int>();
            cliffStack.Push(i);
            inCliff[i] = true;
            while (cliffStack.Count > 0)
            {
                int v = cliffStack.Pop();
                cells.Add(v);
                int vx = v % n;
                // Eight-way fill; border cells are never steep, so the H[v±1] and H[v±n] reads
                // below stay in range.
                foreach (int u in new[] { v - 1, v + 1, v - n, v + n, v - n - 1, v - n + 1, v + n - 1, v + n + 1 })
                    if (u >= 0 && u < steep.Length && Math.Abs(u % n - vx) <= 1 && steep[u] && !inCliff[u])
                    {
                        inCliff[u] = true;
                        cliffStack.Push(u);
                    }
            }
            // Groups of fewer than 6 cells are dropped.
            if (cells.Count < 6) continue;
            float cx = (float)cells.Average(v => v % n + 0.5);
            float cy = (float)cells.Average(v => v / n + 0.5);
            float sxx = 0f, syy = 0f, sxy = 0f, gx = 0f, gy = 0f;
            foreach (int v in cells)
            {
                float ox = v % n + 0.5f - cx;
                float oy = v / n + 0.5f - cy;
                sxx += ox * ox;
                syy += oy * oy;
                sxy += ox * oy;
                gx += (H[v + 1] - H[v - 1]) / 2f;
                gy += (H[v + n] - H[v - n]) / 2f;
            }
            // Principal axis of the cell scatter from its second moments; cells on a horizontal
            // line give sxy=0, syy=0 and an axis of 0.
            float axis = 0.5f * MathF.Atan2(2f * sxy, sxx - syy);
            float ax = MathF.Cos(axis);
            float ay = MathF.Sin(axis);
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (int v in cells)
            {
                float along = (v % n + 0.5f - cx) * ax + (v / n + 0.5f - cy) * ay;
                lo = Math.Min(lo, along);
                hi = Math.Max(hi, along);
            }
            // Extent along the axis plus one cell.
            float length = hi - lo + 1f;
            // The summed gradient points uphill; after normalising, drop compares w.Hc 4 units
            // uphill with 4 units downhill of the centre, and cliffs under 2 are dropped.
            float g = MathF.Sqrt(gx * gx + gy * gy);
            if (length < 6f || g < 0.001f) continue;
            gx /= g;
            gy /= g;
            float drop = w.Hc((int)(cx + gx * 4f), (int)(cy + gy * 4f)) - w.Hc((int)(cx - gx * 4f), (int)(cy - gy * 4f));
            if (drop < 2f) continue;
            cliffs.Add((cx, cy, gx, gy, drop, length));
        }
        int k = 0;
        // Version 1 keeps scan order; later versions rank by capped drop times capped length, so
        // drop 10 and length 30 scores 240, ahead of drop 5 and length 50 at 200.
        var ordered = version < 2
            ? cliffs.AsEnumerable()
            : cliffs.OrderByDescending(f => Math.Min(f.drop, 8f) * Math.Min(f.length, 40f));
        foreach (var (x, y, gx, gy, drop, length) in ordered.Take(Count(40, 80)))
        {
            // Each cliff's seed depends only on its rank k.
            int seed = 879009 + k * 104729;
            w.Features.Add(new Feature
            {
                Kind = FeatureKind.Cliff, X = x, Y = y, Size = Math.Min(drop, 8f), Angle = MathF.Atan2(-gx, gy),
                Length = Math.Min(length, 40f), FlagX = x - gx * 2.5f, FlagY = y - gy * 2.5f,
                Where = "foten", Seed = seed, Lean = 0.5f + 1.8f * CliffHash(seed, 9),
            });
            k++;
        }

        // These passes run once paths, streams and cliffs exist, and MinH and MaxH are taken after
        // all height edits above.
        w.FindJunctions();
        w.StreamFords(beforeStreams);
        w.BenchPaths();
        w.MarshTussocks(111);
        w.MinH = H.Min();
        w.MaxH = H.Max();

        var boulders = new List<Feature>();
        foreach (var p in boulderSpots)
        {
            // Boulders within 2 of the edge, on marsh or water, within 2.5 of a path or within 2
            // of a stream are skipped.
            if (p.X < 2f || p.Y < 2f || p.X >= n - 2 || p.Y >= n - 2) continue;
            if (w.GroundAt(p.X, p.Y) is Ground.Marsh or Ground.Water) continue;
            if (w.PathDistAt(p.X, p.Y) < 2.5f || w.StreamDistAt(p.X, p.Y) < 2f) continue;
            float size = Range(1f, 2f);
            var (where, dx, dy) = Side(rnd);
            boulders.Add(new Feature
            {
                Kind = FeatureKind.Boulder, X = p.X, Y = p.Y, Size = size,
                FlagX = p.X + dx * (size * 0.9f + 0.8f), FlagY = p.Y + dy * (size * 0.9f + 0.8f), Where = where,
            });
        }
        // The same boulders go into both Boulders and Features.
        w.Boulders = boulders.ToArray();
        w.Features.AddRange(boulders);

        progress?.Report("Setter opp trærne …");
        // Trees are grouped into 32-unit square buckets; the index clamps to the last bucket at
        // the far edges.
        var buckets = new List<Tree>[w.Buckets * w.Buckets];
        for (int i = 0; i < buckets.Length; i++) buckets[i] = new List<Tree>();
        float[]? cover = null;
        // Canopy bytes above 10 mark cover; blurring turns this into a fractional density that
        // sets each candidate's chance as 0.9 times the cover.
        if (canopy != null && !RealTrees)
        {
            cover = new float[n * n];
            for (int i = 0; i < cover.Length; i++) cover[i] = canopy[i] > 10 ? 1 : 0;
            BoxBlur(cover, n, 4, 2);
        }
        var trees = new List<Tree>();
        if (canopy != null && RealTrees)
        {
            foreach (var (x, y, h) in realTrees)
            {
                // Real trees off the grid or failing TreeFits are skipped. Marsh gives type 1,
                // height under 8 gives type 2, otherwise rise over 1.5 or a 22% draw gives type 1;
                // the draw only happens in that last branch.
                if (x < 0f || y < 0f || x >= n || y >= n || !TreeFits(x, y, w.PathKindAt(x, y))) continue;
                int i = (int)y * n + (int)x;
                float rise = H[i] - broad[i];
                byte type = w.G[i] == Ground.Marsh ? (byte)1
                    : h < 8f ? (byte)2
                    : rise > 1.5f || rnd.NextDouble() < 0.22 ? (byte)1 : (byte)0;
                trees.Add(new Tree { X = x, Y = y, H = Math.Clamp(h, 2.5f, 32f), Type = type });
            }
        }
        else
        {
            // One candidate per 5-by-5 square, jittered inside it; both Range draws are taken even
            // when the point then falls off the grid.
            for (float gy = 0f; gy < n; gy += 5f)
            for (float gx = 0f; gx < n; gx += 5f)
            {
                float x = gx + Range(0f, 5f);
                float y = gy + Range(0f, 5f);
                if (x >= n || y >= n) continue;
                int i = (int)y * n + (int)x;
                var ground = w.GroundAt(x, y);
                if (!TreeFits(x, y, w.PathKindAt(x, y))) continue;
                // Settled, paved and building kinds override the cover or ground chance; other
                // kinds use cover when present.
                float chance = Kind(i) switch
                {
                    RealGround.Settled => 0.12f,
                    RealGround.Paved or RealGround.Building => 0f,
                    _ => cover != null
                        ? 0.9f * cover[i]
                        : ground switch
                        {
                            Ground.Forest => 0.55f,
                            Ground.Green => 0.9f,
                            Ground.Open => 0.05f,
                            Ground.Marsh => 0.1f,
                            _ => 0f,
                        },
                };
                if (rnd.NextDouble() >= chance) continue;
                float rise = H[i] - broad[i];
                Tree tree;
                // The tree type follows GroundAt, not the raw kind byte.
                switch (ground)
                {
                    case Ground.Green:
                        tree = new Tree { X = x, Y = y, H = Range(3f, 7f), Type = 2 };
                        break;
                    case Ground.Marsh:
                        tree = new Tree { X = x, Y = y, H = Range(4f, 9f), Type = 1 };
                        break;
                    default:
                        if (rise > 1.5f || rnd.NextDouble() < 0.22)
                            tree = new Tree { X = x, Y = y, H = Range(14f, 22f), Type = 1 };
                        else
                            tree = new Tree { X = x, Y = y, H = SpruceHeight(Range(11f, 24f)), Type = 0 };
                        break;
                }
                tree.H = VaryTall(tree.H, x, y);
                trees.Add(tree);
            }
        }
        foreach (var t0 in trees)
        {
            var t = t0;
            var pk = w.PathKindAt(t.X, t.Y);
            if (pk != PathKind.None)
            {
                // Crown radius scales with height by type. For H=20, type 0, the crown is 5.4; a
                // path 4 away with half width 1 leaves 2.7, so the tree is cleared with Clear =
                // min(PathHeadroom, 12).
                float crown = t.H * (t.Type == 1 ? 0.24f : t.Type == 2 ? 0.37f : 0.27f);
                if (w.PathDistAt(t.X, t.Y) - HalfWidth(pk) - 0.3f < crown)
                {
                    t.Clear = Math.Min(PathHeadroom, 0.6f * t.H);
                    var onPath = w.NearestOnPath(t.X, t.Y);
                    float dx = onPath.X - t.X;
                    float dy = onPath.Y - t.Y;
                    // The floor keeps the division finite when the tree stands on the path's
                    // nearest point.
                    float len = MathF.Max(0.001f, MathF.Sqrt(dx * dx + dy * dy));
                    t.PathDx = dx / len;
                    t.PathDy = dy / len;
                }
            }
            buckets[Math.Min((int)(t.Y / 32f), w.Buckets - 1) * w.Buckets + Math.Min((int)(t.X / 32f), w.Buckets - 1)].Add(t);
        }
        w.Trees = buckets.Select(b => b.ToArray()).ToArray();
        // Trees are cleared within 2.5 of boulders, 3.5 of junctions and 4 of the start.
        w.RemoveTreesNear(w.Boulders.Select(b => new PointF(b.X, b.Y)), 2.5f);
        w.RemoveTreesNear(w.Junctions.Select(j => new PointF(j.X, j.Y)), 3.5f);
        w.RemoveTreesNear(new[] { w.Start }, 4f);

        progress?.Report("Maler terrenget …");
        w.SmoothWater();
        w.FitShores();
        w.RemoveTreesByWater();
        w.BakeShadows();
        w.BakeTexture();
        return w;

        RealGround Kind(int i) => (RealGround)kind[i];

        // Inclusive of hi, scaled by area and truncated toward zero.
        int Count(int lo, int hi) => (int)(rnd.Next(lo, hi + 1) * area);

        float Range(float lo, float hi) => lo + (float)rnd.NextDouble() * (hi - lo);

        // A tree fits on dry, unpaved, unbuilt cells, and near a path only if it lies beyond the
        // path's half width.
        bool TreeFits(float x, float y, PathKind pk)
        {
            int i = (int)y * n + (int)x;
            return !water[i] && Kind(i) is not (RealGround.Paved or RealGround.Building)
                && (pk == PathKind.None || w.PathDistAt(x, y) > HalfWidth(pk));
        }

        // With sign +1 this finds peaks of near minus round (knolls), with -1 hollows
        // (depressions). The 8-cell margin keeps the 5-by-5 window inside the grid.
        void AddBumps(FeatureKind fk, int sign, float min, int count)
        {
            var found = new List<(int at, float rise)>();
            for (int row = 8; row < n - 8; row++)
            for (int col = 8; col < n - 8; col++)
            {
                int i = row * n + col;
                float rise = sign * (near[i] - round[i]);
                if (rise < min || water[i]) continue;
                bool top = true;
                for (int oy = -2; oy <= 2 && top; oy++)
                for (int ox = -2; ox <= 2; ox++)
                    if (sign * near[i + oy * n + ox] > sign * near[i]) { top = false; break; }
                if (top) found.Add((i, rise));
            }
            var placed = new List<PointF>();
            // Strongest rises are placed first, at least 15 apart, until count is reached; size is
            // capped at 4 and the flag sits size+2 away.
            foreach (var (i, rise) in found.OrderByDescending(f => f.rise))
            {
                if (placed.Count >= count) break;
                var spot = new PointF(i % n + 0.5f, i / n + 0.5f);
                if (placed.Any(p => Dist(p, spot) < 15f)) continue;
                placed.Add(spot);
                float size = Math.Min(rise, 4f);
                var (where, dx, dy) = Side(rnd);
                w.Features.Add(new Feature
                {
                    Kind = fk, X = spot.X, Y = spot.Y, Size = size,
                    FlagX = spot.X + dx * (size + 2f), FlagY = spot.Y + dy * (size + 2f), Where = where,
                });
            }
        }
    }
}
