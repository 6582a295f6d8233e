/*
 * Lays a square grid of 5-metre cells over the world and, once in the constructor, stores each
 * cell's height, its pace (the inverse of the fastest speed sampled there, infinite on water,
 * walls and blocking fences), a path flag and a wall flag. After that the arrays are only read.
 * Straight and Along price straight legs by stepping through the cells. Best runs Dijkstra over a
 * window around the two points and returns cost, path share and route. ChoiceAndDetour combines
 * Best, Straight and Over into a route-choice score and a detour ratio.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

namespace GameOrient;

// Navigeringskart: felter på 5 meter med tempoet der hvor det er farbart.
public sealed class RouteGrid
{
    public const int Cell = 5;
    /// <summary>
    /// m is the number of cells per side, and every array is indexed k = cy * m + cx.
    /// </summary>
    readonly int m; readonly float[] pace, height; readonly bool[] onPath, wall;

    public RouteGrid(World w, IEnumerable<(PointF, PointF)>? walls = null, IEnumerable<(PointF, PointF)>? fences = null)
    {
        m = w.Size / Cell;
        pace = new float[m * m]; height = new float[m * m]; onPath = new bool[m * m];
        // Each row writes only its own indices k, so the parallel rows never touch the same
        // element.
        Parallel.For(0, m, cy =>
        {
            for (int cx = 0; cx < m; cx++)
            {
                int k = cy * m + cx; float x = (cx + 0.5f) * Cell, y = (cy + 0.5f) * Cell;
                height[k] = w.Height(x, y);
                if (w.GroundAt(x, y) == Ground.Water) pace[k] = float.PositiveInfinity;
                else
                {
                    float best = 0;
                    // Nine sample points spaced 5/3 m apart cover the cell, and the fastest one
                    // wins. A road that clips any sample makes the whole cell fast, and any sample
                    // on a path marks the cell onPath.
                    for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++)
                    { float px = x + dx * 5 / 3f, py = y + dy * 5 / 3f; best = Math.Max(best, w.SpeedAt(px, py, 1f)); onPath[k] |= w.OnPath(px, py, 0.3f) != 0; }
                    pace[k] = best > 0 ? 1 / best : float.PositiveInfinity; // høyeste tilgjengelige tempo: bane og vei er fart å ta
                }
            }
        });
        // Murer stenger overalt; gjerder stenger ikke der det går en sti.
        wall = new bool[m * m];
        void Lag(IEnumerable<(PointF, PointF)>? lines, bool openOnPath)
        {
            if (lines == null) return;
            foreach (var (a, b) in lines)
            {
                // Samples every 0.5 m (Cell / 10) so no crossed cell is skipped. A 10 m line gives
                // 20 steps, which is 21 points.
                int steg = Math.Max(1, (int)(World.Dist(a, b) / (Cell / 10f)));
                for (int i = 0; i <= steg; i++)
                {
                    float x = a.X + (b.X - a.X) * i / steg, y = a.Y + (b.Y - a.Y) * i / steg;
                    if (x < 0 || y < 0 || x >= m * Cell || y >= m * Cell) continue;
                    int k = (int)(y / Cell) * m + (int)(x / Cell);
                    // Only fences pass this check. Their cells stay open where a path was found,
                    // while walls block regardless.
                    if (openOnPath && onPath[k]) continue;
                    wall[k] = true; pace[k] = float.PositiveInfinity;
                }
            }
        }
        Lag(walls, false);
        Lag(fences, true);
    }

    static float Hill(float dh, float dist) => World.HillFactor(dh / dist);
    /// <summary>
    /// Impassable cells cost infinity. Speed is capped at 1 before the hill factor and Squeeze are
    /// applied.
    /// </summary>
    static float Cost(float dist, float pace, float hill) => float.IsInfinity(pace) ? float.PositiveInfinity : dist / World.Squeeze(Math.Min(1f, 1 / pace) * hill);

    /// <summary>
    /// Points off the grid are clamped to the nearest edge cell.
    /// </summary>
    int CellOf(PointF p) => Math.Clamp((int)(p.Y / Cell), 0, m - 1) * m + Math.Clamp((int)(p.X / Cell), 0, m - 1);

    public float Straight(PointF a, PointF b)
    {
        float dist = World.Dist(a, b);
        // Uses half-cell steps, so 20 m becomes 8 steps of 2.5 m.
        int steps = Math.Max(1, (int)(dist / (Cell / 2f)));
        float cost = 0; int last = CellOf(a);
        for (int i = 1; i <= steps; i++)
        {
            var p = new PointF(a.X + (b.X - a.X) * i / steps, a.Y + (b.Y - a.Y) * i / steps);
            int c = CellOf(p); float d = dist / steps;
            // Gives the centre-to-centre distance used only as the slope's run, for example 7.07
            // to a diagonal neighbour. Within the same cell the value is 1 with zero climb, which
            // avoids dividing by zero.
            float step = c == last ? 1f : MathF.Sqrt(MathF.Pow((c % m - last % m) * Cell, 2) + MathF.Pow((c / m - last / m) * Cell, 2));
            // Averages the pace of the two cells, so entering an impassable cell makes the whole
            // sum infinite.
            cost += Cost(d, (pace[last] + pace[c]) * 0.5f, Hill(c == last ? 0 : height[c] - height[last], step));
            last = c;
        }
        return cost;
    }

    public float Along(IReadOnlyList<PointF> route)
    {
        float cost = 0;
        // A blocked leg is charged at three times its length, so one blocked leg does not make the
        // whole route infinite.
        for (int i = 1; i < route.Count; i++) { float c = Straight(route[i - 1], route[i]); cost += float.IsInfinity(c) ? World.Dist(route[i - 1], route[i]) * 3 : c; }
        return cost;
    }

    // Korteste farbare vei. Veiandelen (onPath) følger med i samme svepet.
    public (float Cost, float PathShare, List<PointF> Route) Best(PointF a, PointF b, bool openEnds = false)
    {
        // The search is limited to the endpoints' box plus a margin. At 400 m apart the margin is
        // 200 m, so detours outside it are never found.
        float dist = World.Dist(a, b), margin = Math.Max(150, dist * 0.5f);
        int sc = CellOf(a), gc = CellOf(b);
        // With openEnds, an impassable start or goal cell is walked at marsh pace instead of
        // blocking the search.
        float Pace(int c, float marsh) => openEnds && (c == sc || c == gc) && float.IsInfinity(pace[c]) ? marsh : pace[c]; // med åpne ender gås en ufarbar endeflate som myr
        int x0 = Math.Max(0, (int)((Math.Min(a.X, b.X) - margin) / Cell)), x1 = Math.Min(m - 1, (int)((Math.Max(a.X, b.X) + margin) / Cell));
        int y0 = Math.Max(0, (int)((Math.Min(a.Y, b.Y) - margin) / Cell)), y1 = Math.Min(m - 1, (int)((Math.Max(a.Y, b.Y) + margin) / Cell));
        int bw = x1 - x0 + 1, bh = y1 - y0 + 1;
        // Loc and Glob convert between global cell indices and indices in the window.
        int Loc(int c) => (c / m - y0) * bw + (c % m - x0);
        int Glob(int i) => (i / bw + y0) * m + i % bw + x0;
        var cost = new float[bw * bh]; var from = new int[bw * bh];
        Array.Fill(cost, float.PositiveInfinity); Array.Fill(from, -1);
        int s = Loc(CellOf(a)), g = Loc(gc);
        float marsh = 1f / World.Speed(Ground.Marsh);
        var open = new PriorityQueue<int, float>(); cost[s] = 0; open.Enqueue(s, 0);
        while (open.TryDequeue(out int c, out float d))
        {
            // Skips stale queue entries that a cheaper cost has since replaced.
            if (d > cost[c]) continue;
            if (c == g) break;
            int cx = c % bw, cy = c / bw, cg = Glob(c);
            for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++)
            {
                if (dx == 0 && dy == 0) continue;
                int x = cx + dx, y = cy + dy;
                if (x < 0 || y < 0 || x >= bw || y >= bh) continue;
                int ni = y * bw + x, ng = Glob(ni);
                // A diagonal move may not cut past the corner of a wall.
                if (dx != 0 && dy != 0 && (wall[Glob(cy * bw + x)] || wall[Glob(y * bw + cx)])) continue;
                float step = (dx != 0 && dy != 0 ? 1.4142f : 1f) * Cell;
                float stepCost = Cost(step, 0.5f * (Pace(cg, marsh) + Pace(ng, marsh)), Hill(height[ng] - height[cg], step));
                float costHere = d + stepCost;
                if (costHere >= cost[ni]) continue; cost[ni] = costHere; from[ni] = c; open.Enqueue(ni, costHere);
            }
        }
        var route = new List<PointF>();
        float onPathCost = 0, totalCost = 0;
        // Walks the from links back from the goal. If the goal was never reached, from[g] is -1
        // and the route holds only the goal cell.
        for (int i = g; i >= 0; i = from[i])
        {
            int gi = Glob(i);
            route.Add(new PointF((gi % m + 0.5f) * Cell, (gi / m + 0.5f) * Cell));
            if (from[i] >= 0)
            {
                int fg = Glob(from[i]);
                // The path share is measured by length, not cost, and only over steps where both
                // cells are on a path.
                float step = (gi / m != fg / m && gi % m != fg % m ? 1.4142f : 1f) * Cell;
                totalCost += step;
                if (onPath[gi] && onPath[fg]) onPathCost += step;
            }
        }
        route.Reverse();
        // Replaces the cell centres at the ends with the exact endpoints.
        if (route.Count > 0) { route[0] = a; route[^1] = b; }
        return (cost[g], totalCost > 0 ? onPathCost / totalCost : 0, route);
    }

    public float Choice(PointF a, PointF b) => ChoiceAndDetour(a, b).Choice;

    // To tall fra den samme løsningen: veivalget, og hvor mye raskere beste vei er enn den rette linja.
    public (float Choice, float Detour) ChoiceAndDetour(PointF a, PointF b)
    {
        var (cost, pathShare, _) = Best(a, b);
        // An unreachable goal gives a choice of 0 and a detour of 1.
        if (float.IsInfinity(cost)) return (0, 1);
        // Example: a climb of 25 over the higher endpoint gives (15 / 30) * 0.8 = 0.4.
        float over = Math.Clamp((Over(a, b) - 10f) / 30f, 0, 1) * 0.8f;    // starter når stigningen runder 10, full virkning ved 40
        float straight = Straight(a, b);
        return (Math.Max(over, PathChoice(a, b, cost, pathShare, straight)), straight / cost);
    }

    // Hvor mye tregere den rette linja er enn samme strekning på gress.
    public float StraightSlowness(PointF a, PointF b)
    {
        float d = World.Dist(a, b);
        // Legs under 1 m return 1 rather than dividing by a near-zero length.
        return d < 1 ? 1 : Straight(a, b) / (d / World.Squeeze(World.Speed(Ground.Grass)));
    }

    // Som mest over det høyeste endepunktet.
    public float Over(PointF a, PointF b)
    {
        // The floor is the higher endpoint's height. Interior points are sampled about once per
        // cell length.
        float floor = Math.Max(height[CellOf(a)], height[CellOf(b)]), top = floor;
        int steps = Math.Max(1, (int)(World.Dist(a, b) / Cell));
        for (int i = 1; i < steps; i++) top = Math.Max(top, height[CellOf(new PointF(a.X + (b.X - a.X) * i / steps, a.Y + (b.Y - a.Y) * i / steps))]);
        return top - floor;
    }

    float PathChoice(PointF a, PointF b, float best, float share, float straight)
    {
        if (share < 0.2f) return 0;
        if (float.IsInfinity(straight)) return share * 0.5f;   // ingen rett vei finnes
        float ratio = straight / best;
        // A ratio under 1.03 gives 0.25, and 1.03–1.3 gives 1. Beyond that the grade falls
        // linearly to 0 at 1.7, so 1.5 gives 0.5, and a share of 0.6 then scores 0.3.
        float grade = ratio < 1.03f ? 0.25f : ratio <= 1.3f ? 1 : Math.Max(0, 1 - (ratio - 1.3f) / 0.4f);
        return share * grade;
    }
}
