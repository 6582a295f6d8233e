/*
 * Builds a complete world from a seed, a size and a MapRecipe, in one fixed sequence of stages.
 * Terrain comes first: the base height field, massifs, ridges, drainage, knolls, depressions and
 * cliffs. Ponds are then carved into flat basins, marsh is spread to a target share, shores are
 * fitted and reentrants are cut. Heights are then rescaled to the recipe height, and the remaining
 * stages add streams, ground types, bare rock, forest classes, tracks, paths and trails, boulders
 * and trees before the final baking. The row-parallel passes (ShapeRow, RidgeRow, WetRow,
 * ForestRow) read shared state held by the Making object, so each matching Making call or property
 * must be set before its Parallel.For.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using GameOrient;

namespace GameOrient;

public sealed partial class World
{
    /// <summary>
    /// Returns the finished world. A null recipe falls back to a default MapRecipe, and a progress
    /// object that also implements IWorldProgress is handed the world before any stage runs.
    /// </summary>
    public static World Generate(int seed, int size, IProgress<string>? progress, MapRecipe? recipe = null)
    {
        recipe ??= new MapRecipe();
        var w = new World(size) { DarkShare = recipe.DarkShare };
        (progress as IWorldProgress)?.Begun(w);
        var rnd = new Random(seed);
        var nz = new Noise(seed);
        // Seeded from a value derived from the seed, so this noise field differs from nz.
        var nz2 = new Noise(seed * 7 + 3);
        int n = size;
        var H = w.H;
        // Grows with the square of size; it is handed to Making together with the other generation
        // inputs.
        var area = (float)size * size / 5760000f;

        progress?.Report("Former åser og daler …");

        // Clamped to 0–1, so Hilly 50 gives 0.5 and any Hilly of 100 or more gives 1.
        var kup = Math.Clamp(recipe.Hilly / 100f, 0f, 1f);
        // The low 16 bits of the hash are mapped to an angle in [0, π), so a hash of 0x8000 gives
        // π/2.
        float aa = ((uint)Px.Hash(seed, 77) & 65535) / 65536f * MathF.PI;
        float ca = MathF.Cos(aa), sa = MathF.Sin(aa);
        // Equals 1 when kup is 0 and grows linearly with HillyGrain as kup rises.
        float drawn = 1f + HillyGrain * kup;
        // The using declaration keeps making alive for every row callback in this method and
        // disposes it on return.
        using var making = Making.Begin(w, seed, recipe, rnd, nz, nz2, area, kup, ca, sa, drawn);
        Parallel.For(0, n, ShapeRow);
        Rescale(H, 0, 60);

        // At least three massifs are placed, and more on large maps through PerArea.
        for (int r = 0; r < Math.Max(3, PerArea(6)); r++)
        {
            // Hillier recipes lower the tops: with kup 1, apex shrinks by the fraction
            // HillyLowerTops.
            var apex = Between(28, 70) * (1f - HillyLowerTops * kup);
            // The width is kept at 4.2 times the apex or more, so an apex of 70 forces a width of
            // at least 294.
            var width = Math.Max(Between(220, 420), apex * 4.2f);
            AddMassif(H, n, RandomPoint(200), width, apex, nz2);
        }
        // A recipe height of 140 leaves H unchanged, and heights of 180 or more cap the factor at
        // 180/140 ≈ 1.29.
        var extreme = Math.Min(recipe.Height, 180) / 140f;
        // Equals 1 up to a height of 180 and Height/180 above it, for example 1.5 for 270.
        var east = recipe.Height / Math.Min((float)recipe.Height, 180f);
        if (extreme != 1)
            for (int k = 0; k < H.Length; k++) H[k] *= extreme;
        // Above 180, the blurred broad shape is scaled by east while local detail gets only 1 +
        // 0.25·(east−1), so east 1.5 gives 1.125 and the extra height goes mostly into large
        // forms.
        if (east > 1)
        {
            var wide = (float[])H.Clone();
            BoxBlur(wide, n, 70, 3);
            var sharpness = 1 + 0.25f * (east - 1);
            for (int k = 0; k < H.Length; k++) H[k] = wide[k] * east + (H[k] - wide[k]) * sharpness;
        }

        // The ridge pass and its damping run only when the recipe asks for some hilliness.
        if (kup > 0)
        {
            progress?.Report("Former rygger og koller …");
            // The range before ridges is kept so the relief they add can be measured.
            var before = H.Max() - H.Min();
            var nz3 = new Noise(seed * 13 + 5);
            // Must be set before RidgeRow runs, because the row callback reads it from making.
            making.Ridges = nz3;
            Parallel.For(0, n, RidgeRow);
            var after = H.Max() - H.Min();
            // When ridges widen the range, the broad component is pulled toward its minimum by
            // calmness while the fine detail H−broad is kept. Example: before 100, after 130,
            // broad range 120 gives calmness 1−30/120 = 0.75.
            if (after > before)
            {
                var broad = (float[])H.Clone();
                BoxBlur(broad, n, 150, 3);
                var relief = broad.Min();
                var calmness = Math.Clamp(1 - (after - before) / Math.Max(1f, broad.Max() - relief), 0.3f, 1f);
                for (int k = 0; k < H.Length; k++)
                    H[k] = relief + (broad[k] - relief) * calmness + (H[k] - broad[k]);
            }
        }

        progress?.Report("Lar vannet forme dalene …");
        // The fill factor passed to Drain shrinks as kup grows, and the returned silt is passed on
        // to making.Wet.
        var silt = Drain(H, n, 1f - HillyLessFill * kup);

        progress?.Report("Legger ut koller, søkk og stup …");
        for (int i = 0; i < PerArea(80); i++)
        {
            var c = RandomPoint(60);
            // Gives a knoll size between 1.2 and 3.
            var grain = Between(2, 5) * 0.6f;
            var reach = Between(6, 14);
            AddKnoll(H, w.Rock, n, c, reach, grain);
            w.Features.Add(new Feature { Kind = FeatureKind.Knoll, X = c.X, Y = c.Y, Size = grain, Radius = reach, FlagX = c.X, FlagY = c.Y, Where = "toppen" });
        }

        // The depression count comes from MapRecipe.ByLevel applied to recipe.Pits.
        for (int i = 0; i < MapRecipe.ByLevel(PerArea(55), recipe.Pits, 2f); i++)
        {
            var q = RandomPoint(60);
            var bottom = Between(1.5f, 3f);
            var reach = Between(5f, 10f);
            // A null result places nothing for this candidate. On success, AddDepression's return
            // value replaces bottom and is stored as the feature Size.
            var spot = FlattestNear(H, n, q, reach);
            if (spot is not null) { q = spot.Value; bottom = AddDepression(H, w.Damp, n, q, reach, bottom); w.Features.Add(new Feature { Kind = FeatureKind.Depression, X = q.X, Y = q.Y, Size = bottom, Radius = reach, FlagX = q.X, FlagY = q.Y, Where = "bunnen" }); }
        }

        // Cliff levels 2 and up always force the flag, level 1 forces it only when CliffHash of
        // the index is below 0.4, and level 0 never does.
        for (int f = 0; f < PerArea(26); f++)
            AddCliff(Between, RandomPoint, f, recipe.Cliffs >= 2
                || recipe.Cliffs == 1 && CliffHash(seed * 7919 + f * 104729, 11) < 0.4f);
        // Level 3 adds a second round driven by its own Random so rnd's sequence is untouched, and
        // its indices start at 1000 so the hash inputs stay distinct from the first round.
        if (recipe.Cliffs == 3)
        {
            var more = new Random(seed * 31 + 17);
            for (int f = 0; f < PerArea(26); f++)
                AddCliff((lo, hi) => Between(more, lo, hi), margin => RandomPoint(more, margin), 1000 + f, true);
        }

        progress?.Report("Fyller putter og myrer …");
        // A widely smoothed copy of the current heights, used later as the reference surface for
        // marsh, flattening, exposure and tree types.
        var blur = (float[])H.Clone();
        BoxBlur(blur, n, 40, 3);
        var water = new bool[n * n];
        // Scales recipe.Ponds by map area and rounds to the nearest whole pond count.
        int want = (int)MathF.Round(recipe.Ponds * (float)size * size / 12960000f);

        // Draws at least 40 candidates per wanted pond and tries them in order of a low-frequency
        // Perlin value, lowest first.
        var cand = Enumerable.Range(0, Math.Max(PerArea(700), want * 40))
            .Select(_ => RandomPoint(60)).OrderBy(c => nz.Perlin(c.X / 520f + 3.7f, c.Y / 520f - 1.1f)).ToList();
        var placed = new List<(PointF c, float reach)>();
        var basins = new List<(PointF c, float reach, float level, List<int> cells)>();
        foreach (var c in cand)
        {
            if (placed.Count >= want) break;
            // Skips any candidate closer to an existing pond than that pond's extent plus 130.
            if (placed.Any(p => Dist(p.c, c) < p.reach + 130)) continue;

            var reach = Between(22, 46);
            var lobeCount = 3 + rnd.Next(3);
            // Lobe 0 sits on the centre with a radius near reach, and the other lobes are offset
            // satellites with smaller radii.
            var lobe = new (float X, float Y, float size, float reach, float dx, float dy)[lobeCount];
            float seen = 0;
            for (int i = 0; i < lobeCount; i++)
            {
                var t = Between(0, 2 * MathF.PI);
                var d = i == 0 ? 0 : reach * Between(0.5f, 1.25f);
                var r = i == 0 ? reach * Between(0.8f, 1.2f) : reach * Between(0.3f, 0.75f);
                var e = r * Between(0.3f, 0.9f);
                var a2 = Between(0, 2 * MathF.PI);
                // Keeps each satellite overlapping lobe 0: with a main radius of 40 and r = 20,
                // its offset is capped at 42.
                if (i > 0) d = Math.Min(d, (lobe[0].reach + r) * 0.7f);
                lobe[i] = (c.X + MathF.Cos(t) * d, c.Y + MathF.Sin(t) * d, r, e, MathF.Cos(a2), MathF.Sin(a2));
                // Tracks the furthest reach of any lobe with a 1.3 margin; this becomes the scan
                // span and the spacing radius.
                seen = Math.Max(seen, d + r * 1.3f);
            }
            float ph = Between(0, 100);
            int span = (int)seen + 3;
            // Rejects ponds whose scan square comes within about two cells of the edge, which
            // keeps the i±1 and i±n neighbours below inside the grid.
            if (c.X - span < 2 || c.Y - span < 2 || c.X + span > n - 3 || c.Y + span > n - 3) continue;

            var region = new HashSet<int>();
            for (int y = (int)c.Y - span; y <= c.Y + span; y++)
                for (int x = (int)c.X - span; x <= c.X + span; x++)
                    if (InPond(x, y, lobe, ph)) region.Add(y * n + x);
            var cells = new List<int>();
            var st = new Stack<int>();
            int s0 = (int)c.Y * n + (int)c.X;
            // Flood fill from the centre cell. Removing a cell from region marks it visited, so
            // only the 4-connected part holding the centre becomes the pond, and a centre outside
            // the shape drops the candidate.
            if (!region.Remove(s0)) continue;
            st.Push(s0);
            while (st.Count > 0)
            {
                int i = st.Pop();
                cells.Add(i);
                foreach (int d in new[] { i - 1, i + 1, i - n, i + n })
                    if (region.Remove(d)) st.Push(d);
            }
            // Ponds smaller than 200 cells are discarded.
            if (cells.Count < 200) continue;

            // Collects the heights of outside neighbours, so a cell touching several pond cells is
            // counted once per contact.
            var ring = new List<float>();
            var cellSet = new HashSet<int>(cells);
            foreach (int i in cells)
                foreach (int d in new[] { i - 1, i + 1, i - n, i + n })
                    if (!cellSet.Contains(d)) ring.Add(H[d]);
            ring.Sort();
            float basinLevel = 0;
            bool found = false;
            // Tries water levels at the LowShore, 35th and 50th percentile of the rim heights,
            // taking the first where no ground within 30 cells stands more than 2 above level plus
            // ShoreRise. With 200 rim samples, 35 picks index 70.
            foreach (int pct in new[] { LowShore, 35, 50 })
            {
                basinLevel = ring.Count == 0 ? H[s0] : ring[Math.Min(ring.Count - 1, ring.Count * pct / 100)];
                // A local window padded by 30 and clipped to 1..n−2, so the distance grid covers
                // the whole shore band.
                var x0 = Math.Max(1, (int)c.X - span - 30);
                var x1 = Math.Min(n - 2, (int)c.X + span + 30);
                var y0 = Math.Max(1, (int)c.Y - span - 30);
                var y1 = Math.Min(n - 2, (int)c.Y + span + 30);
                var w0 = x1 - x0 + 1;
                var h0 = y1 - y0 + 1;
                var isWater = new bool[w0 * h0];
                foreach (int i in cells) isWater[((i / n) - y0) * w0 + (i % n) - x0] = true;
                var wd = WaterDistance(isWater, w0, 0, 0, w0, h0);
                float high = 0;
                for (int j = 0; j < h0; j++)
                    for (int q0 = 0; q0 < w0; q0++)
                    {
                        float d = wd[j * w0 + q0];
                        // Distances of zero or less are pond cells; only the shore band out to 30
                        // is checked.
                        if (d <= 0 || d > 30) continue;
                        high = Math.Max(high, H[(j + y0) * n + q0 + x0] - basinLevel - ShoreRise(d));
                    }
                if (high <= 2) { found = true; break; }
            }
            if (!found) continue;

            // Flattens the pond to its level and marks its cells as water for every later stage.
            foreach (int i in cells) { H[i] = basinLevel; water[i] = true; }
            placed.Add((c, seen));
            basins.Add((c, seen, basinLevel, cells));

            // Steps outward in half-cell steps along the chosen side until leaving the pond or
            // exceeding seen+2; the flag goes 3 cells beyond that point.
            var (side, nx, ny) = Side(rnd);
            float fall = 0;
            while (fall < seen + 2 && InPond((int)(c.X + nx * fall), (int)(c.Y + ny * fall), lobe, ph)) fall += 0.5f;

            float across = 0;
            // The pond's size is its widest extent over 8 directions spanning a half circle, with
            // +1 counting the width of the end cell.
            for (int a = 0; a < 8; a++)
            {
                float ax = MathF.Cos(a * MathF.PI / 8), ay = MathF.Sin(a * MathF.PI / 8);
                float lo = float.MaxValue, hi = float.MinValue;
                foreach (int i in cells)
                {
                    float t = (i % n) * ax + (i / n) * ay;
                    lo = Math.Min(lo, t);
                    hi = Math.Max(hi, t);
                }
                across = Math.Max(across, hi - lo + 1);
            }
            w.Features.Add(new Feature { Kind = FeatureKind.Pond, X = c.X, Y = c.Y, Radius = reach, Size = across,
                FlagX = c.X + nx * (fall + 3), FlagY = c.Y + ny * (fall + 3), Where = side });
        }

        var marsh = new bool[n * n];
        var filled = new bool[n * n];
        var dry = new bool[n * n];
        // Per-basin draws come from rnd2, so they do not consume rnd.
        var rnd2 = new Random(seed * 7727 + 3);
        // Marsh 15 or more gives full strength, and Marsh 0 makes th zero, so no shore marsh
        // forms.
        float mSize = Math.Clamp(recipe.Marsh / 15f, 0f, 1f);
        var ridges = new List<Feature>();
        foreach (var (center, reach, level, cells) in basins)
        {
            var typeRand = rnd2.NextDouble();
            // About one basin in six tries a shore cliff.
            bool ridge = rnd2.NextDouble() < 0.16666666666666666;
            // Drawn for every basin, so the rnd2 sequence does not depend on whether a cliff is
            // tried.
            int seed2 = rnd2.Next();
            int x0 = Math.Max(1, (int)(center.X - reach - 30));
            int x1 = Math.Min(n - 2, (int)(center.X + reach + 30));
            int y0 = Math.Max(1, (int)(center.Y - reach - 30));
            int y1 = Math.Min(n - 2, (int)(center.Y + reach + 30));
            int w0 = x1 - x0 + 1;
            int h0 = y1 - y0 + 1;
            // Measures distance to all water placed so far, not only this basin.
            float[] wd = WaterDistance(water, n, x0, y0, w0, h0);
            for (int j = 0; j < h0; j++)
                for (int q0 = 0; q0 < w0; q0++)
                {
                    int gi = (j + y0) * n + q0 + x0;
                    float d = wd[j * w0 + q0];
                    if (d <= 0 || d > 30) continue;

                    float th = mSize * (14 + 8 * nz.Perlin((q0 + x0) / 9f, (j + y0) / 9f));
                    float amount = H[gi] - level;
                    // typeRand below 0.4 gives a wide band allowed up to 2 + 0.05·d above level.
                    // Values of 0.4–0.75 give a reach of 1.3·th but a lower height limit. Higher
                    // values give no marsh. Non-marsh cells within 18 become dry for every type
                    // from 0.4 up.
                    if (typeRand < 0.4 ? d < th && amount < 2f + 0.05f * d
                        : typeRand < 0.75 ? d < th * 1.3f && amount < 0.3f + 0.012f * d
                        : false)
                        marsh[gi] = true;
                    else if (typeRand >= 0.4 && d < 18)
                        dry[gi] = true;
                }

            if (!ridge) continue;
            // The cliff search looks at cells within 1.5 of water and builds the away-from-water
            // direction by summing the negated offsets of water cells in a 7×7 sample spaced 2
            // apart.
            PointF bestAt = default, bestDir = default;
            float bestRise = 3.5f;
            for (int j = 0; j < h0; j++)
                for (int q0 = 0; q0 < w0; q0++)
                {
                    float d0 = wd[j * w0 + q0];
                    if (d0 <= 0 || d0 > 1.5f) continue;

                    float gap = 0, cross = 0;
                    for (int dy = -6; dy <= 6; dy += 2)
                        for (int dx = -6; dx <= 6; dx += 2)
                        {
                            int qx = q0 + dx, qy = j + dy;
                            if (qx < 0 || qy < 0 || qx >= w0 || qy >= h0) continue;
                            if (wd[qy * w0 + qx] > 0) continue;
                            gap -= dx;
                            cross -= dy;
                        }
                    float cl = MathF.Sqrt(gap * gap + cross * cross);
                    if (cl < 0.001f) continue;
                    gap /= cl;
                    cross /= cl;
                    float x = q0 + x0 + 0.5f, y = j + y0 + 0.5f;
                    float rise = H[Math.Clamp((int)(y + cross * 15f), 0, n - 1) * n + Math.Clamp((int)(x + gap * 15f), 0, n - 1)]
                        - level;
                    float near = H[Math.Clamp((int)(y + cross * 8f), 0, n - 1) * n + Math.Clamp((int)(x + gap * 8f), 0, n - 1)]
                        - level;
                    // The ground 8 cells inland must stand at least 1.8 above the water, and the
                    // best rise 15 cells inland must beat 3.5.
                    if (!(near < 1.8f) && rise > bestRise)
                    {
                        bestRise = rise;
                        bestAt = new PointF(x, y);
                        bestDir = new PointF(gap, cross);
                    }
                }
            if (bestRise <= 3.5f) continue;
            {
                var cliffRnd = new Random(seed2);
                // The cliff height is capped at 0.8 of the rise, and its length at 1.2 times the
                // basin reach.
                float spanA = Math.Min(2 + 2.5f * (float)cliffRnd.NextDouble(), 0.8f * bestRise);
                float alongB = Math.Min(15f + 25f * (float)cliffRnd.NextDouble(), reach * 1.2f);
                var cliff = new Feature
                {
                    Kind = FeatureKind.Cliff, Size = spanA, Length = alongB, Seed = seed2, Where = "foten",
                    Angle = MathF.Atan2(-bestDir.X, bestDir.Y), Lean = spanA * CliffFaceWidth * (0.85f + 0.3f * CliffHash(seed2, 9))
                };
                // The centre is moved Lean−1 inland from the shore point, and the flag is set 3
                // cells toward the water.
                cliff.X = bestAt.X + bestDir.X * (cliff.Lean - 1);
                cliff.Y = bestAt.Y + bestDir.Y * (cliff.Lean - 1);
                cliff.FlagX = bestAt.X - bestDir.X * 3;
                cliff.FlagY = bestAt.Y - bestDir.Y * 3;
                ridges.Add(cliff);
            }
        }
        float strict = 1f;

        // Samples every fourth cell. Water and dry cells are left out, and existing marsh counts
        // toward the target instead of being tested.
        var samples = new List<(float rise, float damp, float steep)>();
        int sampled = 0, wetAlready = 0;
        for (int y = 2; y < n; y += 4)
            for (int x = 2; x < n; x += 4)
            {
                int gi = y * n + x;
                sampled++;
                if (water[gi] || dry[gi]) continue;
                if (marsh[gi]) wetAlready++;
                else samples.Add((H[gi] - blur[gi], Dampness(x, y), Steepness(x, y)));
            }
        // Can be negative. Then every count exceeds it, the lower bound keeps rising, and strict
        // ends near 40.
        int wetWanted = (int)(recipe.Marsh / 100f * sampled) - wetAlready;
        float loLog = MathF.Log(0.05f), hiLog = MathF.Log(40f);
        // Twenty-four halvings in log space between 0.05 and 40. The result is hiLog, the side
        // where the count last fell at or below the target.
        for (int it = 0; it < 24; it++)
        {
            float mid = (loLog + hiLog) / 2f;
            float trial = MathF.Exp(mid);
            int wet = 0;
            foreach (var (rise, damp, steep) in samples)
                if (IsWet(rise, damp, steep, trial)) wet++;
            if (wet > wetWanted) loLog = mid;
            else hiLog = mid;
        }
        strict = MathF.Exp(hiLog);
        // Stores the wetness inputs before WetRow reads them.
        making.Wet(water, marsh, filled, dry, blur, silt, strict);
        Parallel.For(0, n, WetRow);

        // Blurs the marsh and filled mask and pulls those heights toward blur by up to 40%: full
        // cover with H 5 above blur lowers it by 2.
        var nm = new float[n * n];
        for (int i = 0; i < nm.Length; i++)
            nm[i] = marsh[i] || filled[i] ? 1 : 0;
        BoxBlur(nm, n, 5, 2);
        for (int i = 0; i < H.Length; i++)
            if (nm[i] > 0 && !water[i]) H[i] -= 0.4f * nm[i] * (H[i] - blur[i]);

        var fit = new bool[n * n];
        foreach (var (center, reach, level, cells) in basins)
        {
            int x0 = Math.Max(1, (int)(center.X - reach - 4 - 40));
            int x1 = Math.Min(n - 2, (int)(center.X + reach + 4 + 40));
            int y0 = Math.Max(1, (int)(center.Y - reach - 4 - 40));
            int y1 = Math.Min(n - 2, (int)(center.Y + reach + 4 + 40));
            int w0 = x1 - x0 + 1;
            int h0 = y1 - y0 + 1;
            // Only this basin's cells are set in fit, so d measures distance to this basin alone.
            // Cells nearer to other water are skipped, and the cells are cleared again for the
            // next basin.
            foreach (int i in cells) fit[i] = true;
            float[] d = WaterDistance(fit, n, x0, y0, w0, h0);
            float[] dwater = WaterDistance(water, n, x0, y0, w0, h0);
            foreach (int i in cells) fit[i] = false;
            float target = level + 0.02f;
            float rise = 0;
            // Finds how far ground within 14.5 cells sits below the rim level+0.08.
            for (int j = 0; j < h0; j++)
                for (int q0 = 0; q0 < w0; q0++)
                {
                    int gi = (j + y0) * n + q0 + x0;
                    float dh = d[j * w0 + q0];
                    if (water[gi] || dh > 14.5f || dwater[j * w0 + q0] < dh) continue;
                    rise = Math.Max(rise, level + 0.08f - H[gi]);
                }
            // A deeper shortfall gives a longer fade, clamped 12–37.5: a rise of 2 gives 20.
            float fade = Math.Clamp(10f * rise, 12f, 37.5f);
            for (int j = 0; j < h0; j++)
                for (int q0 = 0; q0 < w0; q0++)
                {
                    int gi = (j + y0) * n + q0 + x0;
                    float dh = d[j * w0 + q0];
                    if (water[gi] || dh > 40 || dwater[j * w0 + q0] < dh) continue;
                    // Low ground is raised to the rim within 2.5 cells, then a smoothstep blends
                    // back to the original height by 2.5+fade.
                    if (H[gi] < target)
                    {
                        if (dh > 2.5f + fade) continue;
                        float rim = level + 0.08f;
                        float t = Math.Max(0, dh - 2.5f) / fade;
                        H[gi] = rim + (H[gi] - rim) * t * t * (3 - 2 * t);
                    }
                    else
                    {
                        // High ground is softly capped at target+ShoreRise(dh), but never below
                        // the smaller of its own height and the rim.
                        H[gi] = Math.Max(SmoothMin(H[gi], target + ShoreRise(dh), 1), Math.Min(H[gi], level + 0.08f));
                    }
                }
        }
        // Shore cliffs are cut only after shore fitting, then registered as features.
        foreach (var f in ridges)
        {
            ShoreCliff(H, water, marsh, n, f);
            w.Features.Add(f);
        }

        if (progress is not null) progress.Report("Former søkk …");
        // Candidates keep gradient magnitudes (Item4) between 0.1 and 0.4 and are tried steepest
        // first.
        var picks = Enumerable.Range(0, PerArea(900)).Select(_ => RandomPoint(60))
            .Select(Gradient)
            .Where(q => q.Item4 > 0.1f && q.Item4 < 0.4f)
            .OrderByDescending(q => q.Item4).ToList();
        int picked = 0;
        foreach (var (c, gx, gy, rise) in picks)
        {
            if (picked >= PerArea(40)) break;
            // Skips points near existing features: half the length plus 35 for cliffs, and radius
            // plus 30 for the rest.
            if (w.Features.Any(f => Dist(new PointF(f.X, f.Y), c) < (f.Kind == FeatureKind.Cliff ? f.Length / 2f + 35f : f.Radius + 30f))) continue;

            // Rejects a site when any water or marsh appears in a 61×61 square sampled every 3
            // cells.
            bool open = false;
            for (int y = (int)c.Y - 30; y <= c.Y + 30 && !open; y += 3)
                for (int x = (int)c.X - 30; x <= c.X + 30 && !open; x += 3)
                    open = water[y * n + x] || marsh[y * n + x];
            if (open) continue;
            float reach2 = Between(55, 95), bottom = Between(7, 12), depth = Between(1.6f, 3);
            // Passes the unit gradient direction; a null line means no reentrant here.
            var line = FallLine(w, c, gx / rise, gy / rise, reach2);
            if (line is null) continue;
            AddReentrant(H, n, line, bottom, depth);
            // The flag sits at 30%, 50% or 68% along the line, with the Where label matching.
            var (mwhere, mf) = rnd.Next(3) switch { 0 => ("nedre del", 0.3f), 1 => ("", 0.5f), _ => ("øvre del", 0.68f) };
            var mpos = AlongLine(line, mf);
            var a1 = line[0]; var a2 = line[line.Count - 1];
            w.Features.Add(new Feature { Kind = FeatureKind.Reentrant, X = (a1.X + a2.X) / 2, Y = (a1.Y + a2.Y) / 2,
                Size = depth, Radius = reach2 / 2, Angle = MathF.Atan2(a2.Y - a1.Y, a2.X - a1.X), Length = MathF.Sqrt((a2.X - a1.X) * (a2.X - a1.X) + (a2.Y - a1.Y) * (a2.Y - a1.Y)),
                FlagX = mpos.X, FlagY = mpos.Y, Where = mwhere });
            picked++;
        }

        // Stretches heights so their range equals recipe.Height with the minimum kept: min 10, max
        // 70 and Height 120 give scale 2. Heights stored in feature sizes are scaled to match.
        float minH = H.Min(), maxH = H.Max();
        var scale = recipe.Height / (maxH - minH);
        for (int i = 0; i < H.Length; i++) H[i] = minH + (H[i] - minH) * scale;
        foreach (var f in w.Features)
            if (f.Kind is FeatureKind.Knoll or FeatureKind.Depression or FeatureKind.Cliff or FeatureKind.Reentrant)
                f.Size *= scale;

        progress?.Report("Lager bekker …");
        // A height snapshot taken before AddStreams and later passed to StreamFords.
        var streamH = (float[])H.Clone();
        // Streams 1 gives 2, Streams 3 gives 0.5, and any other value gives 1.
        var streamAmount = recipe.Streams == 1 ? 2f : recipe.Streams == 3 ? 0.5f : 1f;
        w.AddStreams(water, marsh, placed, new Random(seed * 31 + 7), null, streamAmount);

        progress?.Report("Blåser berget bart …");
        var G = w.G;
        for (int k = 0; k < G.Length; k++)
            G[k] = water[k] ? Ground.Water : marsh[k] ? Ground.Marsh : Ground.Forest;
        // Receives minH and scale so the pre-rescale blur can be mapped into rescaled heights.
        var exposure = Exposure(w, water, marsh, blur, minH, scale, recipe.Height, seed);
        AddBareRock(w, exposure, seed, recipe.Rock);

        progress?.Report("Planter skog …");
        var shelter = new float[n * n];
        for (int k = 0; k < shelter.Length; k++)
            shelter[k] = float.IsNaN(exposure[k]) ? ShelterInWet : exposure[k];
        BoxBlur(shelter, n, 15, 2);

        var eList = new List<float>();
        var oList = new List<float>();
        var dList = new List<float>();
        var ebucket = new List<(int x, int y)>();
        int spots = 0;
        // spots counts every sample, so the Open and Dense percentages are shares of the whole
        // map, not just of tree ground.
        for (int y = 2; y < n; y += 4)
            for (int x = 2; x < n; x += 4)
            {
                spots++;
                int gi = y * n + x;
                if (!CanGrowTrees(gi)) continue;
                eList.Add(shelter[gi]);
                oList.Add(-ObstacleDistance(x, y));
                dList.Add(SkylineDistance(x, y));
                ebucket.Add((x, y));
            }
        float[] eRank = Quantiles(eList);
        float[] oRank = Quantiles(oList);
        float[] dRank = Quantiles(dList);
        float[] values = new float[ebucket.Count];
        for (int i = 0; i < ebucket.Count; i++)
            values[i] = OpenScore(Rank(eRank, eList[i]), Rank(oRank, oList[i]));
        float[] sortedOpenScores = (float[])values.Clone();
        Array.Sort(sortedOpenScores);
        // openFrom is the openCount-th highest score: with 10 scores and openCount 3 it is
        // sorted[7]. A count of 0 gives MaxValue, so nothing is open.
        int openCount = Math.Min((int)(recipe.Open / 100f * spots), sortedOpenScores.Length);
        float openFrom = openCount == 0 ? float.MaxValue : sortedOpenScores[sortedOpenScores.Length - openCount];
        var denseScores = new List<float>();
        // Dense cells are chosen only among those below the open threshold.
        for (int i = 0; i < ebucket.Count; i++)
            if (values[i] < openFrom) denseScores.Add(DenseScore(Rank(eRank, eList[i]), Rank(dRank, dList[i])));
        denseScores.Sort();
        int denseCount = Math.Min((int)(recipe.Dense / 100f * spots), denseScores.Count);
        float denseFrom = denseCount == 0 ? float.MaxValue : denseScores[denseScores.Count - denseCount];
        // Stores the thresholds and ranks before ForestRow runs.
        making.Forest(shelter, eRank, oRank, dRank, openFrom, denseFrom);
        Parallel.For(0, n, ForestRow);

        progress?.Report("Legger stier og traktorveier …");
        // Paths 1 gives 0.5, Paths 3 gives 1.7, and any other value gives 1; the value also scales
        // the stream crossings below.
        var ways = recipe.Paths == 1 ? 0.5f : recipe.Paths == 3 ? 1.7f : 1f;
        for (int k = 0; k < ByWays(Math.Max(2, PerArea(2))); k++)
            w.AddTrack(rnd, nz);
        var targets = w.Features.Where(IsPathTarget).ToList();
        for (int k = 0; k < ByWays(Math.Max(3, PerArea(3))); k++)
            w.AddPath(rnd, nz, targets);
        int trails = ByWays(Math.Max(10, PerArea(16)));
        float trailLength = trails * 440;
        float walked = 0;
        var used = new HashSet<Feature>();
        // Adds trails until their total length reaches trails·440 or 4·trails attempts are used.
        // Only paths appended in each attempt, from index first on, are measured.
        for (int k = 0; k < trails * 4 && walked < trailLength; k++)
        {
            int first = w.Paths.Count;
            w.AddTrail(rnd, nz, targets, used);
            for (int p = first; p < w.Paths.Count; p++)
                for (int q = 1; q < w.Paths[p].Count; q++)
                    walked += Dist(w.Paths[p][q - 1], w.Paths[p][q]);
        }
        // Stream length in thousands of units: 2.5 gives 75 crossings when ways is 1.
        float streamLength = 0;
        foreach (PointF[] flow in w.Flow)
            for (int k = 1; k < flow.Length; k++)
                streamLength += Dist(flow[k - 1], flow[k]) / 1000f;
        for (int k = 0; k < (int)(streamLength * 30f * ways); k++)
            w.TrailOverStream(rnd, nz, targets);

        w.planWater = null;
        w.planH = w.planHill = w.planCliff = null;
        w.planGround = null;
        w.FindJunctions();
        w.StreamFords(streamH);
        // The start is a random path point passing IsStartSpot, or the map centre if there is
        // none.
        var starts = w.Paths.SelectMany(p => p).Where(IsStartSpot).ToList();
        w.Start = starts.Count > 0 ? starts[rnd.Next(starts.Count)] : new PointF(n / 2f, n / 2f);
        // Shifts all heights so the start sits at 100; the tree pass subtracts lift again.
        float lift = 100f - w.Height(w.Start.X, w.Start.Y);
        for (int k = 0; k < H.Length; k++) H[k] += lift;

        progress?.Report("Holder flatene unna høydekurvene …");
        w.ClearContourLevels(false);
        w.BenchPaths();
        w.MarshTussocks(seed);
        w.KnollFlagsOnTop();
        w.AddScree(seed, recipe.Scree);
        // Recorded after the shore, bench, tussock and scree steps have edited heights.
        w.MinH = H.Min();
        w.MaxH = H.Max();

        var boulders = new List<Feature>();
        int wantBoulders = MapRecipe.ByLevel(PerArea(170), recipe.Boulders, 1.8f);
        // Draws points until enough pass the ground and distance tests. IsCrowded removal
        // afterwards can leave fewer boulders than wanted.
        while (boulders.Count < wantBoulders)
        {
            var p = RandomPoint(60);
            var ground = w.GroundAt(p.X, p.Y);
            if (ground is Ground.Water or Ground.Marsh) continue;
            if (w.PathDistAt(p.X, p.Y) < 4f || w.StreamDistAt(p.X, p.Y) < 3f) continue;
            float bsize = Between(0.9f, 2.4f);
            var (bwhere, bx, by) = Side(rnd);
            boulders.Add(new Feature { Kind = FeatureKind.Boulder, X = p.X, Y = p.Y, Size = bsize,
                FlagX = p.X + bx * (bsize * 0.9f + 0.8f), FlagY = p.Y + by * (bsize * 0.9f + 0.8f), Where = bwhere });
        }
        boulders.RemoveAll(IsCrowded);
        w.Boulders = boulders.ToArray();
        w.Features.AddRange(boulders);

        progress?.Report("Setter opp trærne …");
        // Trees are bucketed by 32-cell squares, and the clamping folds edge trees into the last
        // row and column.
        var buckets = new List<Tree>[w.Buckets * w.Buckets];
        for (int k = 0; k < buckets.Length; k++) buckets[k] = new List<Tree>();
        var rocky = new bool[n * n];
        // Rocky means Rock above 115 on dry ground; the distance to it is given to making.
        for (int k = 0; k < rocky.Length; k++)
            rocky[k] = w.Rock[k] > 115 && !water[k] && !marsh[k];
        var toRock = WaterDistance(rocky, n, 0, 0, n, n);
        making.ToRock = toRock;

        // A 5-cell grid with each point jittered inside its cell; points past the map edge are
        // dropped.
        for (float ty = 0; ty < n; ty += 5)
            for (float tx = 0; tx < n; tx += 5)
            {
                float x = tx + Between(0, 5);
                float y = ty + Between(0, 5);
                if (x >= n || y >= n) continue;
                var ground = w.GroundAt(x, y);
                var kind = w.PathKindAt(x, y);
                // Keeps trees off paths and streams, with a smaller margin for trails than for
                // other path kinds.
                if (kind != PathKind.None && w.PathDistAt(x, y) < HalfWidth(kind) + (kind == PathKind.Trail ? 0.6f : 1.2f)) continue;
                if (w.StreamDistAt(x, y) < w.StreamHalfWidthAt(x, y) + 1.2f) continue;
                float chance = ground switch
                {
                    Ground.Forest => 0.55f,
                    Ground.Green => 0.9f,
                    Ground.Open => 0.05f,
                    Ground.Marsh => 0.1f,
                    _ => 0f
                };
                if (rnd.NextDouble() >= chance) continue;
                int gi = (int)y * n + (int)x;
                // Height above the smoothed surface in rescaled units. Example: minH 10, scale 2
                // and blur 30 give 50, so H−lift of 52 gives above = 2, which is over 1.875 and
                // yields Type 1.
                float above = H[gi] - lift - (minH + (blur[gi] - minH) * scale);
                float rockiness = RockShare(gi);
                Tree tree = ground switch
                {
                    Ground.Green => new Tree { X = x, Y = y, H = Between(3, 7), Type = 2 },
                    Ground.Marsh => new Tree { X = x, Y = y, H = Between(4, 9), Type = 1 },
                    _ => above > 1.875f || rnd.NextDouble() < 0.22 + 0.5 * rockiness
                        ? new Tree { X = x, Y = y, H = Between(14, 22), Type = 1 }
                        : new Tree { X = x, Y = y, H = SpruceHeight(Between(11, 24)), Type = 0 }
                };
                // Full rockiness halves the height.
                tree.H = VaryTall(tree.H, x, y) * (1f - 0.5f * rockiness);
                if (w.OnBareRock(x, y))
                {
                    uint hash = Px.Hash((int)(x * 7.3f), (int)(y * 13.1f));
                    // On bare rock, only crevice points whose low hash byte is 110 or less keep a
                    // tree, which is then replaced by a small one.
                    if (!w.InRockCrevice(x, y) || (hash & 255) > 110) continue;
                    float v = ((hash >> 8) & 255) / 255f;
                    tree = ((hash >> 16) & 1) != 0
                        ? new Tree { X = x, Y = y, H = 1.5f + 2f * v, Type = 2 }
                        : new Tree { X = x, Y = y, H = 2f + 3f * v, Type = 1 };
                }
                if (kind != PathKind.None)
                {
                    // The crown radius is a fraction of height by type. Crowns reaching past the
                    // path edge plus 0.3 get capped headroom and a unit direction toward the
                    // nearest path point.
                    float crown = tree.H * (tree.Type == 1 ? 0.24f : tree.Type == 2 ? 0.37f : 0.27f);
                    if (w.PathDistAt(x, y) - HalfWidth(kind) - 0.3f < crown)
                    {
                        tree.Clear = Math.Min(PathHeadroom, 0.6f * tree.H);
                        var onPath = w.NearestOnPath(x, y);
                        float dx = onPath.X - x;
                        float dy = onPath.Y - y;
                        float len = MathF.Max(0.001f, MathF.Sqrt(dx * dx + dy * dy));
                        tree.PathDx = dx / len;
                        tree.PathDy = dy / len;
                    }
                }
                buckets[Math.Min((int)(y / 32f), w.Buckets - 1) * w.Buckets + Math.Min((int)(x / 32f), w.Buckets - 1)].Add(tree);
            }
        foreach (var bucket in buckets)
            bucket.RemoveAll(IsOutOfPlace);

        for (int y = 0; y < n; y += 5)
            for (int x = 0; x < n; x += 5)
            {
                uint hash = Px.Hash(x * 7 + 3, y * 11 + 5);
                float sx = x + 5 * (hash & 255) / 255f;
                float sy = y + 5 * ((hash >> 8) & 255) / 255f;
                // Adds small scree shrubs where the hash's third byte is below 20 and scree is at
                // least 0.3, giving heights from 0.6 to 1.6.
                if (sx >= n - 1 || sy >= n - 1 || ((hash >> 16) & 255) >= 20 || w.ScreeAt(sx, sy) < 0.3f) continue;
                buckets[Math.Min((int)(sy / 32f), w.Buckets - 1) * w.Buckets + Math.Min((int)(sx / 32f), w.Buckets - 1)]
                    .Add(new Tree { X = sx, Y = sy, H = 0.6f + 1f * (hash >> 24) / 255f, Type = 1 });
            }
        w.Trees = buckets.Select(b => b.ToArray()).ToArray();
        w.RemoveTreesNear(w.Boulders.Select(b => new PointF(b.X, b.Y)), 2.5f);
        w.RemoveTreesNear(w.Junctions.Select(j => new PointF(j.X, j.Y)), 3.5f);

        if (progress is not null) progress.Report("Maler terrenget …");
        // Water, shore, feature and tree cleanup run in this order; shadows and texture are baked
        // last, after all of it.
        w.SmoothWater();
        w.FitShores();
        w.Features.RemoveAll(IsRedundant);
        w.RemoveTreesByWater();

        w.BakeShadows();
        w.BakeTexture();
        return w;
    }
}
