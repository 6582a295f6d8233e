/*
 * Builds orienteering courses on a generated world, either by search (Create) or from drawn points
 * (FromPoints), and rates how hard each leg is. Create picks a start and a finish, filters
 * features into candidate control places, then builds many random control sequences greedily, leg
 * by leg. If no sequence fits, it loosens its limits in numbered stages. The acceptable sequences
 * are ranked by route choice on a RouteGrid, and the winner gets its fastest routes and random
 * control codes. The integer rules level gates which of these behaviours apply, and small marsh
 * patches are found once per world and cached.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace GameOrient;

/// <summary>
/// An orienteering course: a start, controls taken in order and a finish, with the fastest route
/// and time for every leg.
/// </summary>
public sealed class Course
{
    // small marshes, found once per world
    private static readonly ConditionalWeakTable<World, List<Feature>> marshes = new();

    /// <summary>
    /// Scales the score reward for legs whose straight line is slow going. It is a shared mutable
    /// static, so changing it affects every later Create call.
    /// </summary>
    public static float SlowLegBonus = 0.6f;
    /// <summary>
    /// Weight of the detour term added per leg when the acceptable courses are ranked; the term
    /// runs from 0 at a detour ratio of 1.08 to the full weight at 1.28.
    /// </summary>
    public static float DetourWeight = 2f;
    /// <summary>
    /// Create stops a relax round once this many acceptable courses are collected, at rules 3 and
    /// above; lower rules always use 24.
    /// </summary>
    public static int Compared = 24; // how many good candidates a course is chosen from

    /// <summary>
    /// Obstacles held on a coarse grid, so a leg that runs past one can be told apart.
    /// </summary>
    private sealed class Blocks
    {
        /// <summary>
        /// Grid cell size in world units, shared by Disc when marking and by InTheWay when
        /// sampling.
        /// </summary>
        private const float Cell = 4;
        private readonly int side;
        private readonly bool[] mark;
        /// <summary>
        /// Cache of InTheWay answers keyed by the ordered pair, so (a, b) and (b, a) are stored
        /// separately.
        /// </summary>
        private readonly Dictionary<(PointF, PointF), bool> legs = new();

        /// <summary>
        /// Marks cells only for knolls, boulders, ponds, cliffs and the extra things; every other
        /// feature kind leaves the grid clear.
        /// </summary>
        public Blocks(World w, List<Feature> things)
        {
            // For example, a world of size 1000 gives a side of 250 cells.
            side = (int)MathF.Ceiling(w.Size / Cell);
            mark = new bool[side * side];
            foreach (var f in w.Features)
                switch (f.Kind)
                {
                    case FeatureKind.Knoll: Disc(f.X, f.Y, f.Radius + 2); break;
                    case FeatureKind.Boulder: Disc(f.X, f.Y, 3); break;
                    case FeatureKind.Pond: Disc(f.X, f.Y, f.Radius + 2); break;
                    case FeatureKind.Cliff:
                        var cx = MathF.Cos(f.Angle);
                        var cy = MathF.Sin(f.Angle);
                        // A cliff is marked as a row of small discs every 2 units along its
                        // length, centred on its position and turned by its angle.
                        for (var t = -f.Length / 2; t <= f.Length / 2; t += 2)
                            Disc(f.X + cx * t, f.Y + cy * t, 3);
                        break;
                }
            foreach (var f in things) Disc(f.X, f.Y, 5);
        }

        private void Disc(float x, float y, float r)
        {
            // Bounding box of the disc in cell indices; the loops below clip it to the grid, so
            // discs near the edge are cut off rather than failing.
            var x0 = (int)((x - r) / Cell);
            var x1 = (int)((x + r) / Cell);
            var y0 = (int)((y - r) / Cell);
            var y1 = (int)((y + r) / Cell);
            for (var j = Math.Max(0, y0); j <= Math.Min(side - 1, y1); j++)
                for (var i = Math.Max(0, x0); i <= Math.Min(side - 1, x1); i++)
                {
                    var dx = (i + 0.5f) * Cell - x;
                    var dy = (j + 0.5f) * Cell - y;
                    // Tests the cell centre against r + 2, so every disc is grown by 2 units; with
                    // r = 3, any cell whose centre lies within 5 units is marked.
                    if (dx * dx + dy * dy <= (r + 2) * (r + 2)) mark[j * side + i] = true;
                }
        }

        /// <remarks>
        /// Only the middle of the leg, from 20% to 80% of its length, is checked.
        /// </remarks>
        public bool InTheWay(PointF a, PointF b)
        {
            if (legs.TryGetValue((a, b), out var v)) return v;
            var d = World.Dist(a, b);
            var hit = false;
            // Samples one point per cell length from 20% to 80% of the leg; a leg of 100 is
            // checked at 20, 24 and so on up to 80, so 16 samples, and the loop stops at the first
            // marked cell.
            for (var t = d * 0.2f; t <= d * 0.8f && !hit; t += Cell)
            {
                var px = a.X + (b.X - a.X) * t / d;
                var py = a.Y + (b.Y - a.Y) * t / d;
                var i = (int)(px / Cell);
                var j = (int)(py / Cell);
                // Sample points outside the grid count as free, not as blocked.
                hit = i >= 0 && j >= 0 && i < side && j < side && mark[j * side + i];
            }
            return legs[(a, b)] = hit;
        }
    }

    public required CourseSpec Spec;

    public List<Post> Controls { get; } = [];
    /// <summary>
    /// Holds one route per leg, so it has Controls.Count + 1 entries, in the same order as Points.
    /// </summary>
    public List<List<PointF>> FastestRoutes { get; } = [];
    public List<float> FastestTimes { get; } = [];
    public PointF Start;
    public PointF Finish;
    public RouteGrid? Grid;
    /// <summary>
    /// Create stores the summed straight-line length of all legs here, and FromPoints stores the
    /// spec's target.
    /// </summary>
    public float Length;

    /// <summary>
    /// The highest rules level this class tests for is 8.
    /// </summary>
    public const int CurrentRules = 8;
    public int Rules = 1;

    /// <summary>
    /// Least distance between any two controls, and the starting least distance of a control from
    /// the start and finish; only the latter drops to 30 in later relax stages.
    /// </summary>
    private const float MinGap = 60f;
    /// <summary>
    /// Flags chosen by Create must lie this far inside every map edge, while drawn courses use the
    /// smaller HandMargin.
    /// </summary>
    private const float Margin = 120f;
    /// <summary>
    /// From rules 6 on, a new leg must keep this far from earlier route points until crossings are
    /// allowed.
    /// </summary>
    private const float LegClear = 70f;
    /// <summary>
    /// Multiplied by the leg-length slack, this is the score penalty for a leg that crosses an
    /// earlier one at rules 6 and above.
    /// </summary>
    private const float CrossLegCost = 0.3f;
    private const float CrossCost = 1f;
    private const float HandMargin = 40f;

    /// <summary>
    /// The world's own start where allowed, else a random path point away from the edges, water,
    /// streams and the areas to avoid.
    /// </summary>
    public static PointF PickStart(World w, int seed, int rules, IReadOnlyList<PointF[]>? avoid = null)
    {
        // a hand-drawn start is the one that was asked for
        if ((rules < 4 || w.FixedStart) && !Inside(avoid, w.Start)) return w.Start;
        // Without a usable fixed start, candidates are path points at least 400 from every edge,
        // off water, more than 4 from a stream and outside the areas to avoid.
        var n = w.Size;
        var spots = w.Paths.SelectMany(p => p).Where(p =>
            p.X > 400 && p.Y > 400 && p.X < n - 400 && p.Y < n - 400
            && w.GroundAt(p.X, p.Y) != Ground.Water
            && w.StreamDistAt(p.X, p.Y) > 4 && !Inside(avoid, p)).ToList();
        // Seed + 4517 keeps this draw apart from Create's own generator. With no candidate it
        // falls back to the world start even if that lies in an avoided area.
        return spots.Count > 0 ? spots[new Random(seed + 4517).Next(spots.Count)] : w.Start;
    }

    /// <summary>
    /// Whether the point lies inside any of the areas, by the even-odd rule.
    /// </summary>
    public static bool Inside(IReadOnlyList<PointF[]>? areas, PointF p)
    {
        if (areas is null) return false;
        foreach (var poly in areas)
        {
            var inside = false;
            // Ray casting: for each edge whose ends lie on either side of p's horizontal line, it
            // finds where the edge meets that line and flips the state when p lies to the left.
            // The straddle test guarantees the divisor is never zero.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if (poly[i].Y > p.Y != poly[j].Y > p.Y
                    && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y)
                        + poly[i].X)
                    inside = !inside;
            // A point in any one polygon counts as inside, so overlapping polygons do not cancel
            // each other.
            if (inside) return true;
        }
        return false;
    }

    /// <summary>
    /// Whether the straight line from a to b runs through any of the areas, sampled every 5 m.
    /// </summary>
    private static bool Through(IReadOnlyList<PointF[]>? areas, PointF a, PointF b)
    {
        if (areas is null || areas.Count == 0) return false;
        var d = World.Dist(a, b);
        // Both ends are always sampled; a leg of 23 gives 4 steps of 5.75, and a leg shorter than
        // 10 is sampled only at its ends.
        var steps = Math.Max(1, (int)(d / 5));
        for (var i = 0; i <= steps; i++)
            if (Inside(areas, new PointF(a.X + (b.X - a.X) * i / steps,
                a.Y + (b.Y - a.Y) * i / steps))) return true;
        return false;
    }

    /// <summary>
    /// Checks each consecutive segment of a routed path, stopping at the first one that enters an
    /// area.
    /// </summary>
    private static bool Through(IReadOnlyList<PointF[]>? areas, List<PointF> route)
    {
        if (areas is null || areas.Count == 0) return false;
        for (var i = 1; i < route.Count; i++)
            if (Through(areas, route[i - 1], route[i])) return true;
        return false;
    }

    /// <summary>
    /// start through each post, and the finish.
    /// </summary>
    public IEnumerable<PointF> Points()
    {
        // Yields Controls.Count + 2 points, so leg i runs from item i to item i + 1.
        yield return Start;
        foreach (var c in Controls) yield return c.Pos;
        yield return Finish;
    }

    /// <summary>
    /// Plain overload: rules level 1, with no extra things, no progress reports and no areas to
    /// avoid.
    /// </summary>
    public static Course Create(World w, CourseSpec spec, int seed)
        => Create(w, spec, seed, null, null, 1);

    public static Course Create(World w, CourseSpec spec, int seed, IEnumerable<Feature>? things,
        IProgress<string>? slower, int rules, PointF? startAt = null, IReadOnlyList<PointF[]>? avoid = null)
    {
        // An empty list becomes null, so every later `avoid is not null` test means there really
        // are areas.
        if (avoid is not null && avoid.Count == 0) avoid = null;
        // All random choices in Create are drawn from this one generator in a fixed order.
        var rnd = new Random(seed + 991);
        var start = startAt ?? PickStart(w, seed, rules, avoid);
        // Areas that contain the start are dropped for the legs that touch the start or finish, so
        // a start inside an area can still be left and reached.
        IReadOnlyList<PointF[]>? nearAvoid = avoid?.Where(a => !Inside([a], start)).ToList();
        if (nearAvoid is not null && nearAvoid.Count == 0) nearAvoid = null;
        var n = spec.Controls;
        var target = spec.Target;
        var slack = spec.MaxLeg - spec.MinLeg;
        // Per-kind control limits: with 12 controls perType is max(3, 15/4) = 3 and perMarsh is
        // max(1, 2) = 2.
        var perType = Math.Max(3, (n + 3) / 4);
        var perMarsh = Math.Max(1, n / 6);
        var perJunction = perType;
        // Only easy courses may use path junctions as controls from the first round.
        var legs = spec.Level switch
        {
            Difficulty.Easy => w.Features.Concat(w.Junctions),
            _ => w.Features,
        };
        // Candidate flags must be inside the margin, not on green or water, more than 2 from a
        // stream and outside the avoided areas; depressions are only allowed from rules 5.
        var places = legs.Where(f =>
            f.FlagX > Margin && f.FlagY > Margin && f.FlagX < w.Size - Margin
            && f.FlagY < w.Size - Margin
            && w.GroundAt(f.FlagX, f.FlagY) is not (Ground.Green or Ground.Water)
            && w.StreamDistAt(f.FlagX, f.FlagY) > 2
            && !Inside(avoid, new PointF(f.FlagX, f.FlagY))
            && (rules >= 5 || f.Kind != FeatureKind.Depression)).ToList();
        var extra = (things ?? []).ToList();
        // From rules 2, small marshes and the extra things are added under the same filter.
        if (rules >= 2)
            places = places.Concat(SmallMarshes(w).Where(f =>
                f.FlagX > Margin && f.FlagY > Margin && f.FlagX < w.Size - Margin
                && f.FlagY < w.Size - Margin
                && w.GroundAt(f.FlagX, f.FlagY) is not (Ground.Green or Ground.Water)
                && w.StreamDistAt(f.FlagX, f.FlagY) > 2
                && !Inside(avoid, new PointF(f.FlagX, f.FlagY)))).Concat(extra.Where(f =>
                f.FlagX > Margin && f.FlagY > Margin && f.FlagX < w.Size - Margin
                && f.FlagY < w.Size - Margin
                && w.GroundAt(f.FlagX, f.FlagY) is not (Ground.Green or Ground.Water)
                && w.StreamDistAt(f.FlagX, f.FlagY) > 2
                && !Inside(avoid, new PointF(f.FlagX, f.FlagY)))).ToList();
        // The obstacle grid exists only from rules 2 and also treats each extra thing as an
        // obstacle.
        var blocks = rules >= 2 ? new Blocks(w, extra) : null;
        var grid = new RouteGrid(w);
        var slowness = new Dictionary<(PointF, PointF), float>();
        var pathPts = w.Paths.SelectMany(p => p).ToList(); // the wood's own tracks, for the "path near post" bonus
        var bias = new Dictionary<Feature, float>();

        // Memoises grid.StraightSlowness per ordered pair, because the same leg is scored again
        // and again across attempts.
        float Slowness(PointF a, PointF b)
        {
            if (slowness.TryGetValue((a, b), out var known)) return known;
            return slowness[(a, b)] = grid.StraightSlowness(a, b);
        }

        // Extra score for a candidate, measured to the nearest path vertex. Easy courses add 1.5
        // per unit beyond 25, so 45 away costs 30. Hard courses add 100 minus the distance plus 40
        // for big features, so a pond 30 away costs 110.
        float Bias(Feature f)
        {
            if (bias.TryGetValue(f, out var known)) return known;
            var toPath = pathPts.Count == 0 ? 1000f
                : pathPts.Min(p => World.Dist(p, new PointF(f.FlagX, f.FlagY)));
            return bias[f] = spec.Level switch
            {
                Difficulty.Easy => Math.Max(0, toPath - 25) * 1.5f,
                Difficulty.Hard => Math.Max(0, 100 - toPath) + (IsBig(f) ? 40 : 0),
                _ => 0,
            };
        }

        // The finish is a random path point 120 to 300 from the start, outside the start-side
        // areas; otherwise it is placed 200 east of the start without further checks.
        var finishes = pathPts.Where(p =>
        {
            var d = World.Dist(p, start);
            return d > 120f && d < 300 && !Inside(nearAvoid, p);
        }).ToList();
        var finish = finishes.Count > 0 ? finishes[rnd.Next(finishes.Count)] : new PointF(start.X + 200, start.Y);
        List<Feature>? best = null;
        var bestScore = float.MaxValue;
        var bestTotal = 0f;
        // Courses that meet every target, each kept with its straight length, fit score and number
        // of leg crossings.
        var good = new List<(List<Feature> chosen, float total, float score, int xings)>();
        // A course counts as acceptable when its length is within half the allowed length range of
        // the target.
        var leewayM = (spec.MaxLength - spec.MinLength) / 2;
        var minLeg = spec.MinLeg;
        var maxLeg = spec.MaxLeg;
        var minGap = MinGap;
        var easyOnly = false;
        var softOnly = false;
        var crossing = false;

        // The clearance rule applies only from rules 6 and is dropped once crossings are allowed
        // in relax stage 3.
        float Clear() => rules < 6 || crossing ? 0f : LegClear;

        // Stages loosen limits cumulatively. The loop runs until some attempt completes; at rules
        // 8 it also keeps going until an acceptable course exists, but only up to stage 4. From
        // stage 5 it is reached only while nothing has completed.
        for (var relax = 0; best is null || (rules >= 8 && good.Count == 0 && relax <= 4); relax++)
        {
            if (relax == 1)
            {
                slower?.Report(Lang.T(
                    "Dette kartet har få slags steder å sette poster på, så det tar litt lengre tid å lage løypa …",
                    "This map has few kinds of places for controls, so the course takes a little longer to make …",
                    "Den här kartan har få sorters platser att sätta kontroller på, så det tar lite längre tid att skapa banan …"));
                if (rules >= 8)
                {
                    // At rules 8 the per-kind caps grow by 2 and 1, and the extra things are added
                    // again; Distinct removes the repeated entries.
                    perType += 2;
                    perMarsh++;
                    places = places.Concat(things?.Where(f =>
                        f.FlagX > Margin && f.FlagY > Margin && f.FlagX < w.Size - Margin
                        && f.FlagY < w.Size - Margin
                        && w.GroundAt(f.FlagX, f.FlagY) is not (Ground.Green or Ground.Water)
                        && w.StreamDistAt(f.FlagX, f.FlagY) > 2
                        && !Inside(avoid, new PointF(f.FlagX, f.FlagY))) ?? []).Distinct().ToList();
                }
                else
                {
                    // Below rules 8, the kind limits are lifted entirely and junctions join the
                    // candidates.
                    perType = perMarsh = n;
                    places = places.Concat(w.Junctions.Where(f =>
                        f.FlagX > Margin && f.FlagY > Margin && f.FlagX < w.Size - Margin
                        && f.FlagY < w.Size - Margin
                        && w.GroundAt(f.FlagX, f.FlagY) is not (Ground.Green or Ground.Water)
                        && w.StreamDistAt(f.FlagX, f.FlagY) > 2
                        && !Inside(avoid, new PointF(f.FlagX, f.FlagY)))).Concat(things?.Where(f =>
                        f.FlagX > Margin && f.FlagY > Margin && f.FlagX < w.Size - Margin
                        && f.FlagY < w.Size - Margin
                        && w.GroundAt(f.FlagX, f.FlagY) is not (Ground.Green or Ground.Water)
                        && w.StreamDistAt(f.FlagX, f.FlagY) > 2
                        && !Inside(avoid, new PointF(f.FlagX, f.FlagY))) ?? []).Distinct().ToList();
                }
            }
            else if (relax == 2)
            {
                // Stage 2 admits depressions at any rules level, and junctions at rules 8.
                places = places.Concat(w.Features.Where(f =>
                    f.Kind is FeatureKind.Depression
                    && f.FlagX > Margin && f.FlagY > Margin && f.FlagX < w.Size - Margin
                    && f.FlagY < w.Size - Margin
                    && w.GroundAt(f.FlagX, f.FlagY) is not (Ground.Green or Ground.Water)
                    && w.StreamDistAt(f.FlagX, f.FlagY) > 2
                    && !Inside(avoid, new PointF(f.FlagX, f.FlagY)))).Distinct().ToList();
                if (rules >= 8)
                    places = places.Concat(w.Junctions.Where(f =>
                        f.FlagX > Margin && f.FlagY > Margin && f.FlagX < w.Size - Margin
                        && f.FlagY < w.Size - Margin
                        && w.GroundAt(f.FlagX, f.FlagY) is not (Ground.Green or Ground.Water)
                        && w.StreamDistAt(f.FlagX, f.FlagY) > 2
                        && !Inside(avoid, new PointF(f.FlagX, f.FlagY)))).Distinct().ToList();
                // The same kind may now follow itself, sharp turns back are allowed, and legs may
                // run from 0.7 to 1.4 times the spec's limits.
                easyOnly = softOnly = true;
                minLeg = spec.MinLeg * 0.7f;
                maxLeg = spec.MaxLeg * 1.4f;
            }
            else if (relax == 3)
            {
                if (rules >= 8)
                {
                    perType = perMarsh = n;
                    perJunction += 2;
                }
                // Stage 3 allows crossing legs, which also switches off the clearance rule, widens
                // legs to 0.5 to 2 times the limits and lets controls come within 30 of the start
                // and finish.
                crossing = true;
                minLeg = spec.MinLeg * 0.5f;
                maxLeg = spec.MaxLeg * 2f;
                minGap = 30;
            }
            else if (relax == 4)
            {
                // Stage 4 lifts the junction cap and allows legs from 30 up to three times the
                // longest leg.
                perJunction = n;
                minLeg = 30;
                maxLeg = 3f * spec.MaxLeg;
                minGap = 30;
            }
            else if (relax >= 5)
            {
                // Each further stage drops one control; when only one would remain, it gives up.
                if (n <= 1) throw new InvalidOperationException(Lang.T(
                    "Fant ingen steder å sette poster i dette terrenget.",
                    "No places for controls in this terrain.",
                    "Hittade inga platser att sätta kontroller på i den här terrängen."));
                n--;
            }
            var span = maxLeg - minLeg;
            // The first round gets 4000 attempts and each later round 1500.
            for (var attempt = 0; attempt < (relax == 0 ? 4000 : 1500); attempt++)
            {
                // A random set of leg indices that are forced short; if ShortLegs exceeds n, every
                // leg is in the set.
                var shortLegs = new HashSet<int>(Enumerable.Range(0, n).OrderBy(_ => rnd.Next()).Take(spec.ShortLegs));
                var chosen = new List<Feature>();
                var counts = new int[Enum.GetValues<FeatureKind>().Length];
                var pos = start;
                var route = new List<PointF> { start };
                float total = 0, ux = 0, uy = 0;
                FeatureKind? last = null;
                var stuck = false;
                var cuts = 0;
                for (var i = 0; i < n; i++)
                {
                    // Legs still to run, including the finish leg; with 10 controls at i = 0 that
                    // is 11.
                    var left = n - i + 1;
                    // Shares the remaining length, less 30% of the straight distance to the
                    // finish, among the remaining legs and clamps it inside the leg range by
                    // span/15. With target 4000, finish 200 away, 11 legs, legs 150 to 600: (4000
                    // − 60)/11 ≈ 358, inside [180, 570].
                    var ideal = Math.Clamp((target - total - World.Dist(pos, finish) * 0.3f) / left, minLeg + span / 15, maxLeg - span / 15);
                    // One leg in four aims at 1.044 to 1.288 times the long-leg length.
                    if (rnd.NextDouble() < 0.25)
                        ideal = spec.LongLeg * (1.044f + (float)rnd.NextDouble() * 0.244f);
                    // A forced short leg aims at 15% to 85% of the way from MinLeg to ShortLeg,
                    // overriding a long draw.
                    if (shortLegs.Contains(i))
                        ideal = spec.MinLeg + (spec.ShortLeg - spec.MinLeg) * (0.15f + 0.7f * (float)rnd.NextDouble());
                    Feature? pick = null;
                    var pickScore = float.MaxValue;
                    var clear = Clear();
                    foreach (var cand in places)
                    {
                        var cp = new PointF(cand.FlagX, cand.FlagY);
                        var d = World.Dist(pos, cp);
                        if (d < minLeg || d > maxLeg) continue;
                        // Two controls of the same kind in a row are skipped until stage 2.
                        if (!easyOnly && last is { } l && cand.Kind == l) continue;
                        if (counts[(int)cand.Kind] >= (cand.Kind == FeatureKind.Marsh ? perMarsh
                            : cand.Kind == FeatureKind.Junction && rules >= 8 ? perJunction : perType)) continue;
                        // Controls too near the start or finish are skipped; the distance to other
                        // controls uses the fixed MinGap in TooNear.
                        if (World.Dist(cp, start) < minGap || World.Dist(cp, finish) < minGap) continue;
                        if (TooNear(chosen, cp)) continue;
                        // no sharp turn back along the previous leg
                        if (!softOnly && i > 0 && (ux * (cp.X - pos.X) + uy * (cp.Y - pos.Y)) / d < -0.6f) continue;
                        // Crossing is checked unless crossings are allowed below rules 6. Below
                        // rules 6 a crossing leg is skipped; at rules 6 and above it is only
                        // penalised.
                        var blocked = (!crossing || rules >= 6) && CrossesEarlier(route, cp);
                        if (blocked && !crossing && rules < 6) continue;
                        if (clear > 0 && PassesNear(route, cp, finish, clear)) continue;
                        // The first leg is checked against the start-side areas only.
                        if (avoid is not null
                            && Through(pos == start ? nearAvoid : avoid, pos, cp)) continue;
                        // How far the finish would lie beyond the length left after this leg: with
                        // target 4000, 3200 used and d = 500, 300 is left, and a finish 450 away
                        // gives 150, costing 300.
                        var notTooLong = Math.Max(0, World.Dist(cp, finish) - (target - total - d));
                        // Score sums the miss from the ideal length, random noise up to 4/15 of
                        // the slack, the level bias and twice the overshoot; lower is better.
                        var score = Math.Abs(d - ideal) // match distance,
                            + (float)rnd.NextDouble() * slack * 4 / 15 + Bias(cand) + notTooLong * 2;
                        if (blocked && rules >= 6) score += slack * CrossLegCost;
                        // Legs that run past an obstacle are favoured by lowering their score.
                        if (blocks is not null && blocks.InTheWay(pos, cp)) score -= slack * 0.2f;
                        // Slowness is computed only when the largest possible bonus could still
                        // beat the current pick. The bonus grows from 0 at slowness 1.15 to full
                        // at 1.75, and is 0.2 when unreachable; with slack 450 the full bonus is
                        // 270, and slowness 1.45 earns 135.
                        if (rules >= 3 && score - slack * SlowLegBonus < pickScore)
                        {
                            var v = Slowness(pos, cp);
                            score -= slack * SlowLegBonus * (float.IsInfinity(v)
                                ? 0.2f
                                : Math.Clamp((v - 1.15f) / 0.6f, 0, 1));
                        }
                        if (score < pickScore) { pickScore = score; pick = cand; }
                    }
                    // An attempt with no usable candidate for some leg is thrown away as a whole.
                    if (pick is null) { stuck = true; break; }
                    var pcp = new PointF(pick.FlagX, pick.FlagY);
                    var step = World.Dist(pos, pcp);
                    // Unit direction of this leg, used by the turn test on the next leg.
                    ux = (pcp.X - pos.X) / step;
                    uy = (pcp.Y - pos.Y) / step;
                    total += step;
                    pos = pcp;
                    last = pick.Kind;
                    counts[(int)pick.Kind]++;
                    // Runs before the control is added to route, so the route's last point is
                    // still the leg's origin.
                    if (rules >= 6 && CrossesEarlier(route, pcp)) cuts++;
                    chosen.Add(pick);
                    route.Add(pcp);
                }
                if (stuck) continue;
                total += World.Dist(pos, finish);
                var fc = CrossesEarlier(route, finish);
                // At rules 6 and above, a finish leg that crosses is counted as a crossing rather
                // than as a near finish.
                if (rules >= 6 && fc) { cuts++; fc = false; }
                // Passing route.Count − 1 leaves out the last control, which is the finish leg's
                // own start.
                var nearFinish = fc || NearPoints(route, route.Count - 1, pos, finish, Clear());
                // Lengths of the control legs only; the finish leg is not part of the long and
                // short leg counts.
                var prevFin = new List<float>();
                var p2 = start;
                foreach (var f in chosen)
                {
                    var cp2 = new PointF(f.FlagX, f.FlagY);
                    prevFin.Add(World.Dist(p2, cp2));
                    p2 = cp2;
                }
                var longLegs = prevFin.Count(l => l > spec.LongLeg);
                var enoughShort = prevFin.Count(l => l <= spec.ShortLeg) >= spec.ShortLegs;
                // Fit is the length miss plus target/10 for fewer than two long legs, target/5 for
                // a crowded finish leg and target/10 for too few short legs; with target 4000,
                // missing long legs adds 400.
                var fit = Math.Abs(total - target)
                    + (longLegs < 2 ? target / 10 : 0) + (nearFinish ? target / 5 : 0)
                    + (enoughShort ? 0 : target / 10);
                // best keeps the lowest fit over every attempt and stage, acceptable or not.
                if (fit < bestScore) { bestScore = fit; best = chosen; bestTotal = total; }
                if (Math.Abs(total - target) <= leewayM
                    && longLegs >= 2 && enoughShort && !nearFinish)
                    good.Add((chosen, total, fit, cuts));
                // Ends the current stage early once enough acceptable courses are held.
                if (good.Count >= (rules >= 3 ? Compared : 24)) break;
            }
        }
        // Cache keyed by list reference, so a course routed in the avoid check below is not routed
        // again for the result.
        var fastestDone = new Dictionary<List<Feature>, (float[] Time, List<PointF>[] Ways)>();
        (float[] Time, List<PointF>[] Ways) FastestOf(List<Feature> controls)
        {
            if (fastestDone.TryGetValue(controls, out var o)) return o;
            var legPts = new List<PointF> { start };
            legPts.AddRange(controls.Select(c => new PointF(c.FlagX, c.FlagY)));
            legPts.Add(finish);
            var fWays = new List<PointF>[legPts.Count - 1];
            var fSecs = new float[fWays.Length];
            // Each leg is routed on its own and written to its own slot, so the parallel order
            // does not change the result; the middle value of the tuple is discarded.
            Parallel.For(0, fWays.Length, i => (fSecs[i], _, fWays[i]) = grid.Best(legPts[i], legPts[i + 1], true));
            return fastestDone[controls] = (fSecs, fWays);
        }
        // With one or no acceptable course, best stays the lowest-fit attempt.
        if (good.Count > 1)
        {
            // The values are all computed before anything is chosen between; the first of equal
            // values wins, so the chosen course does not depend on how many cores there are.
            var values = new float[good.Count];
            // A course's value sums route choice per leg: seconds plus a detour term from rules 3,
            // or grid.Choice below that. It then subtracts 4 × fit/target and 1 per crossing; fit
            // 200 at target 4000 costs 0.8.
            Parallel.For(0, good.Count, k =>
            {
                var legPts = new List<PointF> { start };
                legPts.AddRange(good[k].chosen.Select(c => new PointF(c.FlagX, c.FlagY)));
                legPts.Add(finish);
                var score = 0f;
                for (var i = 1; i < legPts.Count; i++)
                    if (rules < 3)
                        score += grid.Choice(legPts[i - 1], legPts[i]);
                    else
                    {
                        var (seconds, detour) = grid.ChoiceAndDetour(legPts[i - 1], legPts[i]);
                        score += seconds + DetourWeight
                            * (float.IsInfinity(detour) ? 0.2f : Math.Clamp((detour - 1.08f) / 0.2f, 0, 1));
                    }
                values[k] = score - good[k].score / target * 4 - 1 * good[k].xings;
            });
            // IndexOf returns the first of equal maxima.
            var k = Array.IndexOf(values, values.Max());
            best = good[k].chosen;
            bestTotal = good[k].total;
            // Prefer the best-valued course whose fastest routes stay out of the areas to avoid;
            // if there is none, the best one stays.
            if (avoid is not null)
                foreach (var i in Enumerable.Range(0, good.Count).OrderByDescending(i => values[i])
                         .ThenBy(i => i))
                {
                    // Courses are tried from highest value down, ties by index, and the first
                    // whose fastest routes all stay outside the areas wins.
                    var (_, tryWays) = FastestOf(good[i].chosen);
                    // The first and last legs are checked against the start-side areas only.
                    if (tryWays.Where((r, j) => Through(j == 0 || j == tryWays.Length - 1
                        ? nearAvoid
                        : avoid, r)).Any()) continue;
                    best = good[i].chosen;
                    bestTotal = good[i].total;
                    break;
                }

        }
        // Reached only if no attempt in any stage completed every leg.
        if (best is null) throw new InvalidOperationException(Lang.T(
            "Fant ingen løype som passer i dette terrenget. Prøv igjen eller velg en annen løype.",
            "No course fits this terrain. Try again or choose another course.",
            "Hittade ingen bana som passar i den här terrängen. Försök igen eller välj en annan bana."));
        var course = new Course
        {
            Spec = spec,
            Start = start,
            Finish = finish,
            Length = bestTotal,
            Rules = rules,
        };
        // Control codes 31..99 are drawn at random, not given in the order the posts were picked.
        var pool = Enumerable.Range(31, 69).OrderBy(_ => rnd.Next()).ToList();
        // Each control gets a distinct code from the 69 shuffled ones.
        for (var i = 0; i < best.Count; i++)
            course.Controls.Add(new Post { Feature = best[i], Code = pool[i] });
        // Reuses the cached routes when the avoid check already computed them.
        var (times, ways) = FastestOf(best);
        course.FastestRoutes.AddRange(ways);
        course.FastestTimes.AddRange(times);
        course.Grid = grid;
        return course;
    }

    /// <summary>
    /// Every feature a control may stand on.
    /// </summary>
    public static List<Feature> Places(World w, IEnumerable<Feature>? things) =>
        [.. w.Features.Concat(w.Junctions).Concat(SmallMarshes(w)).Concat(things ?? []).Where(
            f => f.FlagX > HandMargin && f.FlagY > HandMargin && f.FlagX < w.Size - HandMargin
                && f.FlagY < w.Size - HandMargin
                && w.GroundAt(f.FlagX, f.FlagY) is not (Ground.Green or Ground.Water)
                && w.StreamDistAt(f.FlagX, f.FlagY) > 2)];

    /// <summary>
    /// Returns the feature whose flag is nearest p within the given distance, or null; among equal
    /// distances the later feature wins, because only larger distances are skipped.
    /// </summary>
    public static Feature? Nearest(IEnumerable<Feature> places, PointF p, float within)
    {
        Feature? hit = null;
        var best = within;
        foreach (var f in places)
        {
            var d = World.Dist(p, new PointF(f.FlagX, f.FlagY));
            if (d > best) continue;
            best = d;
            hit = f;
        }
        return hit;
    }

    /// <summary>
    /// A seed taken from the course's own points, so the same drawn course always gets the same
    /// control codes.
    /// </summary>
    public static int OwnNumber(IReadOnlyList<PointF> pts)
    {
        // Hashes the coordinates rounded to tenths with the usual multiply-by-31 scheme; overflow
        // wraps around.
        var h = 17;
        foreach (var p in pts) h = (h * 31 + (int)MathF.Round(p.X * 10)) * 31 + (int)MathF.Round(p.Y * 10);
        // The result always lies from 1,000,000,000 to 1,999,999,999, which fits in an int.
        return 1_000_000_000 + (int)((uint)h % 1_000_000_000);
    }

    /// <summary>
    /// Rebuilds a course from drawn points: the start, a control on the place nearest each inner
    /// point, and the finish.
    /// </summary>
    public static Course FromPoints(World w, IReadOnlyList<PointF> pts, IEnumerable<Feature>? things,
        int rules)
    {
        // Fewer than three points cannot hold a start, a control and a finish.
        if (pts.Count < 3) throw new InvalidOperationException(Lang.T(
            "Løypa trenger start, minst én post og mål.",
            "The course needs a start, at least one control and a finish.",
            "Banan behöver start, minst en kontroll och mål."));
        var places = Places(w, things);
        var chosen = new List<Feature>();
        // Each inner point must lie within 1.5 units of a place's flag, or the build fails naming
        // that control's number.
        for (var i = 1; i < pts.Count - 1; i++)
            chosen.Add(Nearest(places, pts[i], 1.5f) ?? throw new InvalidOperationException(Lang.T(
                $"Post {i} står ikke lenger på noe i terrenget.",
                $"Control {i} no longer stands on anything in the terrain.",
                $"Kontroll {i} står inte längre på något i terrängen.")));
        var spec = CourseSpec.Own(pts);
        var course = new Course { Spec = spec, Start = pts[0], Finish = pts[^1],
            Length = spec.Target, Rules = rules };
        // Control codes are drawn from the course's own shape, so they are the same every time.
        var rnd = new Random(OwnNumber(pts));
        var pool = Enumerable.Range(31, 69).OrderBy(_ => rnd.Next()).ToList();
        for (var i = 0; i < chosen.Count; i++)
            course.Controls.Add(new Post { Feature = chosen[i], Code = pool[i % pool.Count] });
        var grid = new RouteGrid(w);
        var legPts = course.Points().ToList();
        var ways = new List<PointF>[legPts.Count - 1];
        var secs = new float[ways.Length];
        // Routes each leg in parallel, the same way as in Create.
        Parallel.For(0, ways.Length, i => (secs[i], _, ways[i]) = grid.Best(legPts[i], legPts[i + 1], true));
        course.FastestRoutes.AddRange(ways);
        course.FastestTimes.AddRange(secs);
        course.Grid = grid;
        return course;
    }

    /// <summary>
    /// Marsh patches of 150 to 2500 cells, mostly bordered by open or green ground and not touching
    /// water, each as a marsh feature with its flag on one edge.
    /// </summary>
    private static List<Feature> SmallMarshes(World w) => marshes.GetValue(w, w =>
    {
        // Treats the ground array as a square of Size by Size cells, one per world unit.
        var side = w.Size;
        var seen = new bool[side * side];
        var found = new List<Feature>();
        var stack = new Stack<int>();
        var cells = new List<int>();
        // Flood fill from each marsh cell not yet seen, so every patch is visited once.
        for (var start = 0; start < seen.Length; start++)
        {
            if (seen[start] || w.G[start] != Ground.Marsh) continue;
            cells.Clear();
            int sides = 0, clear = 0;
            var water = false;
            var open = false;
            stack.Push(start);
            seen[start] = true;
            while (stack.Count > 0)
            {
                var c = stack.Pop();
                // Keeps at most 2501 cells; a bigger patch is flagged and rejected, but filling
                // continues so all of its cells are marked seen.
                if (cells.Count <= 2500) cells.Add(c); else open = true;
                int x = c % side, y = c / side;
                foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    int nx = x + dx, ny = y + dy;
                    // A map edge counts as a border side that is not clear, so patches on the edge
                    // need more open neighbours.
                    if (nx < 0 || ny < 0 || nx >= side || ny >= side) { sides++; continue; }
                    var ni = ny * side + nx;
                    var g = w.G[ni];
                    if (g == Ground.Marsh)
                    {
                        if (!seen[ni]) { seen[ni] = true; stack.Push(ni); }
                        continue;
                    }
                    // Every non-marsh neighbour is a border side; open or green ground counts as
                    // clear, and water rejects the patch.
                    sides++;
                    if (g is Ground.White or Ground.Green) clear++;
                    else if (g == Ground.Water) water = true;
                }
            }
            // Kept only when between 150 and 2500 cells, free of water and with at least 75% of
            // its border clear.
            if (open || water || cells.Count < 150 || clear < sides * 0.75f) continue;
            double sx = 0, sy = 0;
            foreach (var c in cells) { sx += c % side; sy += c / side; }
            var cx = (float)(sx / cells.Count);
            var cy = (float)(sy / cells.Count);
            // Which edge the flag sits on varies from marsh to marsh.
            var side4 = (cells.Count + start) % 4;
            int best = cells[0];
            float bestOut = float.MinValue, bestAcross = float.MaxValue;
            foreach (var c in cells)
            {
                int x = c % side, y = c / side;
                // Outward picks the extreme row or column for the chosen side, and ties go to the
                // cell nearest the centroid along the other axis.
                float outward = side4 switch
                {
                    0 => -y,
                    1 => y,
                    2 => x,
                    _ => -x,
                };
                float across = side4 < 2 ? MathF.Abs(x - cx) : MathF.Abs(y - cy);
                if (outward > bestOut || (outward == bestOut && across < bestAcross))
                { bestOut = outward; bestAcross = across; best = c; }
            }
            // The flag sits at the centre of that cell.
            var flagX = best % side + 0.5f;
            var flagY = best / side + 0.5f;
            var where = side4 switch
            {
                0 => "nordkanten",
                1 => "sørkanten",
                2 => "østkanten",
                _ => "vestkanten",
            };
            // Radius is that of a circle of the same area: 314 cells gives about 10.
            found.Add(new Feature
            {
                Kind = FeatureKind.Marsh, X = cx, Y = cy, Size = cells.Count,
                Radius = MathF.Sqrt(cells.Count / 3.1415927f), FlagX = flagX, FlagY = flagY,
                Where = where,
            });
        }
        return found;
    });

    private static bool TooNear(List<Feature> chosen, PointF p) =>
        chosen.Any(c => World.Dist(p, new PointF(c.FlagX, c.FlagY)) < MinGap);

    /// <summary>
    /// Whether the leg from the route's last point to p crosses a leg already chosen.
    /// </summary>
    private static bool CrossesEarlier(List<PointF> route, PointF p)
    {
        // The leg's origin is the last route point; j + 2 < Count skips the last segment, which
        // shares that point. A route of 4 points is checked against segments 0–1 and 1–2.
        var from = route[^1];
        for (var j = 0; j + 2 < route.Count; j++)
            if (Cross(route[j], route[j + 1], from, p)) return true;
        return false;
    }

    /// <summary>
    /// Rejects a leg that passes near an earlier point, or whose line comes near the finish, or
    /// whose control lies near an earlier segment other than the one just run.
    /// </summary>
    private static bool PassesNear(List<PointF> route, PointF p, PointF finish, float clear)
    {
        var from = route[^1];
        if (NearPoints(route, route.Count - 1, from, p, clear)) return true;
        if (SegDist(finish, from, p) < clear) return true;
        for (var j = 0; j + 2 < route.Count; j++)
            if (SegDist(p, route[j], route[j + 1]) < clear) return true;
        return false;
    }

    /// <summary>
    /// Checks only the first n route points; a zero clearance turns the check off.
    /// </summary>
    private static bool NearPoints(List<PointF> route, int n, PointF a, PointF b, float clear)
    {
        if (clear <= 0) return false;
        for (var i = 0; i < n; i++)
            if (SegDist(route[i], a, b) < clear) return true;
        return false;
    }

    /// <summary>
    /// Projects p onto the segment and clamps to its ends; a zero-length segment gives the distance
    /// to a.
    /// </summary>
    private static float SegDist(PointF p, PointF a, PointF b)
    {
        var vx = b.X - a.X;
        var vy = b.Y - a.Y;
        var len2 = vx * vx + vy * vy;
        var t = len2 <= 0 ? 0 : Math.Clamp(((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len2, 0, 1);
        return World.Dist(p, new PointF(a.X + t * vx, a.Y + t * vy));
    }

    /// <summary>
    /// Strict signs mean only a true crossing counts: touching, shared ends and collinear overlap
    /// do not.
    /// </summary>
    private static bool Cross(PointF a, PointF b, PointF c, PointF d)
    {
        static float Side(PointF o, PointF u, PointF v) =>
            (u.X - o.X) * (v.Y - o.Y) - (u.Y - o.Y) * (v.X - o.X);
        return Side(a, b, c) * Side(a, b, d) < 0 && Side(c, d, a) * Side(c, d, b) < 0;
    }

    /// <summary>
    /// Difficulty 1..10 of one leg, from its length, the kind and size of the control it leads to,
    /// how far that control is from a path, and how much rough ground lies on the straight line.
    /// </summary>
    public int LegDifficulty(World w, int leg)
    {
        // Leg index runs from 0 to Controls.Count; the last one is the finish leg, which gets no
        // control terms.
        var pts = Points().ToList();
        var a = pts[leg];
        var b = pts[leg + 1];
        var dist = World.Dist(a, b);
        // Length adds up to 2.5: a 600 leg adds 2.
        var grade = 1 + Math.Min(2.5f, dist / 300);
        if (leg < Controls.Count)
        {
            var destination = Controls[leg].Feature; // the post this leg is walked to
            grade += destination.Kind switch
            {
                FeatureKind.Pond or FeatureKind.Junction => 0,
                FeatureKind.Knoll or FeatureKind.Cliff => 1,
                FeatureKind.Reentrant => 1.5f,
                _ => 2,
            };
            if (!IsBig(destination)) grade += 1;
            // Distance from the control to the nearest path vertex adds up to 3 at 180 or more.
            var onPath = w.Paths.Count == 0 ? 1000
                : w.Paths.SelectMany(p => p).Min(p => World.Dist(p, b));
            grade += Math.Min(3, onPath / 60f);
        }
        // Samples at least 3 points along the straight line, about every 10 units.
        var n = Math.Max(2, (int)(dist / 10));
        var tough = 0;
        for (var i = 0; i <= n; i++)
        {
            var p = w.GroundAt(a.X + (b.X - a.X) * i / n, a.Y + (b.Y - a.Y) * i / n);
            if (p is Ground.Green or Ground.Marsh) tough++;
        }
        // Adds up to 1.5 for the share of green or marsh samples.
        grade += 1.5f * tough / (n + 1f);
        // For example, a 600 leg to a small reentrant 90 from a path with half rough ground gives
        // 1 + 2 + 1.5 + 1 + 1.5 + 0.75 = 7.75, which rounds to 8.
        return Math.Clamp((int)MathF.Round(grade), 1, 10);
    }

    /// <summary>
    /// Whether the feature is easy to see from a distance.
    /// </summary>
    private static bool IsBig(Feature f) => f.Kind switch
    {
        FeatureKind.Pond or FeatureKind.Junction => true,
        FeatureKind.Knoll or FeatureKind.Cliff => f.Size > 5,
        FeatureKind.Boulder => f.Size > 2,
        _ => false,
    };
}
