/*
 * Reshapes the height field H so that nearly flat ground does not sit right on a multiple of 5,
 * which is where contour lines fall, and so that tiny closed contour rings are removed.
 * ClearContourLevels works on a half-resolution copy of H and works out per-cell height changes
 * there. Move then widens those changes, smooths them, scales them by a 0..1 protection mask and
 * adds them back into H by bilinear upsampling. Spread (a square max or min filter) and BoxBlur
 * are the shared helpers. Every round re-samples H, because each Move call changes it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GameOrient
{
    public sealed partial class World
    {
        /// <summary>
        /// When spareStreams is true, steep 2x2 blocks and their surroundings are protected from
        /// change; when it is false, keep stays 1 everywhere and no area is protected.
        /// </summary>
        internal void ClearContourLevels(bool spareStreams)
        {
            // m is the coarse grid side; coarse cell (x, y) covers full cells (2x..2x+1,
            // 2y..2y+1).
            int n = Size, m = n / 2, cells = m * m, spread = 6;
            var keep = new float[cells];
            Parallel.For(0, m, y =>
            {
                for (int x = 0; x < m; x++)
                {
                    int px = x * 2, py = y * 2;
                    float lo = float.MaxValue, hi = float.MinValue;
                    for (int i = py; i <= py + 1; i++) for (int j = px; j <= px + 1; j++)
                    {
                        float hv = H[i * n + j];
                        if (hv < lo) lo = hv;
                        if (hv > hi) hi = hv;
                    }
                    keep[y * m + x] = spareStreams && hi - lo >= FlatRange ? 0 : 1;
                }
            });
            // The min filter grows each zero by 12 cells, and two blur passes of radius 6 reach at
            // most 12 cells. So steep cells stay exactly 0, and the mask eases back to 1 outside
            // that border.
            Spread(keep, m, spread * 2, false);
            BoxBlur(keep, m, 6, 2);

            // Phase one moves whole flat regions off contour levels, for at most two rounds.
            for (int round = 0; round < 2; round++)
            {
                float[] heights = Coarse();
                float[] lo = (float[])heights.Clone(), hi = (float[])heights.Clone();
                Spread(hi, m, spread, true);
                Spread(lo, m, spread, false);
                var lab = new int[cells];
                var shift = new List<float> { 0 };
                var stack = new Stack<int>();
                for (int s = 0; s < cells; s++)
                {
                    // A cell counts as flat when the height range over its 13x13 neighbourhood is
                    // below FlatRange; labelled cells are skipped, so each region is filled once.
                    if (lab[s] != 0 || hi[s] - lo[s] >= FlatRange) continue;
                    // Label ids start at 1 and match indices into shift, whose entry 0 is the zero
                    // move for unlabelled cells.
                    int id = shift.Count;
                    float low = float.MaxValue, high = float.MinValue, keepLo = 1;
                    lab[s] = id;
                    stack.Push(s);
                    while (stack.Count > 0)
                    {
                        int p = stack.Pop(), x = p % m, y = p / m;
                        low = Math.Min(low, heights[p]);
                        high = Math.Max(high, heights[p]);
                        keepLo = Math.Min(keepLo, keep[p]);
                        if (x > 0) Try(p - 1);
                        if (x < m - 1) Try(p + 1);
                        if (y > 0) Try(p - m);
                        if (y < m - 1) Try(p + m);
                        void Try(int q)
                        {
                            if (lab[q] != 0 || hi[q] - lo[q] >= FlatRange) return;
                            lab[q] = id;
                            stack.Push(q);
                        }
                    }
                    float delta = 0, above = MathF.Ceiling(high / 5f) * 5f;
                    // A region is moved only if its top or bottom is within 1 of a multiple of 5,
                    // it lies wholly where keep is 1, and it spans at most 4.
                    if ((above - high < 1 || low - (above - 5) < 1) && keepLo > 0.999f && high - low <= 4)
                    {
                        float mid = (low + high) / 2f;
                        // Centres the region halfway between contours, leaving it inside [5k+0.5,
                        // 5k+4.5]. Example: low 9.5, high 10.5, mid 10, delta = 12.5 - 10 = 2.5.
                        delta = (MathF.Floor(mid / 5f) + 0.5f) * 5f - mid;
                    }
                    shift.Add(delta);
                }
                // Stops early when no region needed a move.
                if (!shift.Exists(v => v != 0)) break;
                var moves = new float[cells];
                Parallel.For(0, cells, i => moves[i] = shift[lab[i]]);
                Move(moves, m, 2, spread * 2, 6, keep);
            }

            var nearFlat = new bool[cells];
            // Cells near notch, indent or reentrant features are marked so that phase two leaves
            // rings touching them alone; feature coordinates are full-resolution, hence the
            // halving.
            foreach (var f in Features) if (f.Kind == FeatureKind.Notch || f.Kind == FeatureKind.Indent || f.Kind == FeatureKind.Reentrant)
                {
                    float reach = Math.Max(f.Radius, f.Length / 2f) + 4;
                    for (int y = Math.Max(0, (int)((f.Y - reach) / 2)); y <= Math.Min(m - 1, (int)((f.Y + reach) / 2)); y++)
                        for (int x = Math.Max(0, (int)((f.X - reach) / 2)); x <= Math.Min(m - 1, (int)((f.X + reach) / 2)); x++)
                            if ((x * 2 - f.X) * (x * 2 - f.X) + (y * 2 - f.Y) * (y * 2 - f.Y) <= reach * reach) nearFlat[y * m + x] = true;
                }
            int maxCrust = 250;
            // Phase two, for at most three passes, flattens small blobs that barely cross a
            // contour level.
            for (int pass = 0; pass < 3; pass++)
            {
                var heights = Coarse();
                var seen = new bool[cells];
                var move = new float[cells];
                var stack = new Stack<int>();
                var bounds = new List<int>();
                bool any = false;
                for (int s = 0; s < cells; s++)
                {
                    if (seen[s]) continue;
                    float level = MathF.Round(heights[s] / 5f) * 5f;
                    // Only seeds within RingReach of the nearest multiple of 5 start a blob; other
                    // cells stay unseen and may still join a later blob.
                    if (MathF.Abs(heights[s] - level) >= RingReach) continue;
                    bool upper = heights[s] >= level, whole = true;
                    float drop = 0;
                    bounds.Clear();
                    seen[s] = true;
                    stack.Push(s);
                    while (stack.Count > 0)
                    {
                        int p = stack.Pop(), x = p % m, y = p / m;
                        bounds.Add(p);
                        drop = Math.Max(drop, MathF.Abs(heights[p] - level));
                        // A blob that touches the grid edge, a marked feature area or any
                        // protected cell is left unchanged.
                        if (x == 0 || y == 0 || x == m - 1 || y == m - 1 || nearFlat[p] || keep[p] < 0.999f) whole = false;
                        if (x > 0) Try(p - 1);
                        if (x < m - 1) Try(p + 1);
                        if (y > 0) Try(p - m);
                        if (y < m - 1) Try(p + m);
                        // (heights[q] >= level) == upper keeps the fill on one side of the level;
                        // a same-side neighbour beyond RingReach means the blob is not a shallow
                        // ring.
                        void Try(int q) { if (heights[q] >= level == upper) { if (MathF.Abs(heights[q] - level) >= RingReach) whole = false; else if (!seen[q]) { seen[q] = true; stack.Push(q); } } }
                    }
                    if (!whole || bounds.Count > maxCrust) continue;
                    // Pushes the blob across the level by its largest excess plus 0.3. Example:
                    // upper, drop 0.4 gives -0.7, so 10.4 becomes 9.7.
                    float push = (drop + 0.3f) * (upper ? -1 : 1);
                    foreach (int p in bounds) move[p] = push;
                    any = true;
                }
                if (!any) break;
                // Spread 4 against two blur passes of radius 2 keeps the full push across the blob
                // itself.
                Move(move, m, 2, 4, 2, keep);
            }

            // Takes the top-left sample of each 2x2 block of the current H.
            float[] Coarse()
            {
                var g = new float[cells];
                Parallel.For(0, m, y =>
                {
                    for (int x = 0; x < m; x++) g[y * m + x] = H[y * 2 * n + x * 2];
                });
                return g;
            }
        }

        /// <summary>
        /// change is on the coarse grid with cell size c; it is added to H scaled by keep.
        /// </summary>
        private void Move(float[] change, int m, int c, int spread, int fade, float[] keep)
        {
            int n = Size, cells = m * m;
            var up = new float[cells]; var down = new float[cells];
            // Rises and drops are widened separately, with a max and a min filter, so that
            // opposite changes do not cancel before they are summed.
            Parallel.For(0, cells, i => { float v = change[i]; if (v > 0) up[i] = v; else down[i] = v; });
            Spread(up, m, spread, true); Spread(down, m, spread, false);
            Parallel.For(0, cells, i => up[i] += down[i]);
            BoxBlur(up, m, fade, 2);
            Parallel.For(0, cells, i => up[i] *= keep[i]);
            var h = H;
            Parallel.For(0, n, y =>
            {
                // Clamping to m - 1.001 keeps wy + 1 and wx + 1 inside the grid on the last rows
                // and columns.
                float fy = Math.Min(y / (float)c, m - 1.001f); int wy = (int)fy; float ty = fy - wy;
                for (int x = 0; x < n; x++)
                {
                    float fx = Math.Min(x / (float)c, m - 1.001f); int wx = (int)fx; float tx = fx - wx;
                    int i = wy * m + wx;
                    h[y * n + x] += (up[i] * (1 - tx) + up[i + 1] * tx) * (1 - ty) + (up[i + m] * (1 - tx) + up[i + m + 1] * tx) * ty;
                }
            });
        }

        /// <summary>
        /// Separable square filter of side 2r+1, clipped at the edges; a min filter is done by
        /// negating, taking the max and negating back.
        /// </summary>
        private static void Spread(float[] a, int n, int r, bool highest)
        {
            var tmp = new float[a.Length];
            float sign = highest ? 1 : -1;
            Parallel.For(0, n, y =>
            {
                int row = y * n;
                for (int x = 0; x < n; x++)
                {
                    float best = float.MinValue;
                    for (int i = Math.Max(0, x - r), hi = Math.Min(n - 1, x + r); i <= hi; i++) best = Math.Max(best, sign * a[row + i]);
                    tmp[row + x] = best;
                }
            });
            Parallel.For(0, n, x =>
            {
                for (int y = 0; y < n; y++)
                {
                    float best = float.MinValue;
                    for (int i = Math.Max(0, y - r), hi = Math.Min(n - 1, y + r); i <= hi; i++) best = Math.Max(best, tmp[i * n + x]);
                    a[y * n + x] = sign * best;
                }
            });
        }

        /// <summary>
        /// Separable running-sum mean of width 2r+1, with edge samples repeated; each pass is one
        /// row sweep and one column sweep.
        /// </summary>
        private static void BoxBlur(float[] a, int n, int r, int passes)
        {
            var tmp = new float[a.Length];
            float inv = 1f / (2 * r + 1);
            for (int pass = 0; pass < passes; pass++)
            {
                Parallel.For(0, n, y =>
                {
                    int row = y * n; float sum = 0;
                    // Primes the window for x = 0 with clamped indices, so the left edge value is
                    // counted r+1 times.
                    for (int i = -r; i <= r; i++) sum += a[row + Math.Clamp(i, 0, n - 1)];
                    for (int x = 0; x < n; x++)
                    {
                        tmp[row + x] = sum * inv;
                        // Slides the window one step: the clamped entering sample is added and the
                        // leaving one is removed, keeping each output O(1).
                        sum += a[row + Math.Min(x + r + 1, n - 1)] - a[row + Math.Max(x - r, 0)];
                    }
                });
                Parallel.For(0, n, x =>
                {
                    float sum = 0;
                    for (int i = -r; i <= r; i++) sum += tmp[Math.Clamp(i, 0, n - 1) * n + x];
                    for (int y = 0; y < n; y++)
                    {
                        a[y * n + x] = sum * inv;
                        sum += tmp[Math.Min(y + r + 1, n - 1) * n + x] - tmp[Math.Max(y - r, 0) * n + x];
                    }
                });
            }
        }
    }
}
