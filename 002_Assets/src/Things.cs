/*
 * Places, describes and draws man-made landmarks in a generated orienteering world: ruins, hunting
 * towers, rail fences, stone walls, cairns and log bridges. The static side runs in order. Layout
 * picks positions from the world's ground, slope, streams and paths, using a seed taken from the
 * world. Place clears trees, derives fence barriers and fills the static grid that Covers and
 * Blocks read, and AsControls turns the same list into control features. Prepare turns each thing
 * and each world bridge into mesh data through Build, and an instance made from that Plan uploads
 * the meshes and draws those near the eye until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using UnityEngine;
using Color = UnityEngine.Color;
using UnityEngine.Rendering;

namespace GameOrient
{
    /// <summary>
    /// Instance state is only the GPU side: meshes, materials and one buffer. Placement state lives
    /// in static fields, so only the world from the last Place call can be queried.
    /// </summary>
    public sealed class Things : IDisposable
    {
        /// <summary>
        /// Layout never produces Bridge; Prepare creates Bridge things from the world's bridges
        /// only to build their meshes.
        /// </summary>
        public enum Kind { Ruin, Tower, Fence, StoneWall, Cairn, Bridge } // figurene på kartet

        /// <summary>
        /// One placed object. Point things form a rotated rectangle from X, Y, Angle and the half
        /// extents. Line things (fences and stone walls) keep their traced polyline in Line, with X
        /// and Y at its middle point and HalfW as the half thickness Inside uses.
        /// </summary>
        public sealed class Thing
        {
            public Kind Kind;
            /// <summary>
            /// Map coordinates in world units, with the angle in radians in the map plane; Build
            /// maps a map point to 3D as (X, height, -Y).
            /// </summary>
            public float X, Y, Angle;
            /// <summary>
            /// Half extents along and across Angle; line things leave HalfL at zero.
            /// </summary>
            public float HalfL, HalfW;
            /// <summary>
            /// Radius around a point thing inside which Place has the world remove trees; line
            /// things use fixed radii instead.
            /// </summary>
            public float Clear;
            /// <summary>
            /// Only cairns set this, which makes Blocks treat their footprint as impassable.
            /// </summary>
            public bool Solid;
            public List<PointF> Line;
            /// <summary>
            /// Offset into the noise of FenceState, hashed from the line's start point so a given
            /// fence always falls and leans at the same posts.
            /// </summary>
            public float Phase;
            /// <summary>
            /// Standing fence segments between consecutive post stations, filled by Place and read
            /// by Blocks; null for every kind but Fence.
            /// </summary>
            public List<(PointF, PointF)> Barrier;
        }
        public static List<Thing> Current = new List<Thing>();

        /// <summary>
        /// Maps each 32-unit cell to the things whose footprint may reach into it. Place replaces
        /// it whole; until then Covers and Blocks find nothing.
        /// </summary>
        private static Dictionary<(int, int), List<Thing>> grid = new Dictionary<(int, int), List<Thing>>();

        /// <summary>
        /// Noise value in roughly 0 to 1 for the post pair at station i. Below FenceFallen the pair
        /// is down, and below FenceLeaning it leans. BarrierOf and Build.Fence call this with the
        /// same indices, so collision matches what is drawn.
        /// </summary>
        static float FenceState(Thing t, int i) => Mathf.PerlinNoise(i * 0.11f + t.Phase, t.Phase * 0.3f);

        /// <summary>
        /// Spacing of fence post pairs along the line, shared by BarrierOf and Build.Fence so their
        /// station indices line up.
        /// </summary>
        const float FenceStep = 1.9f;
        const float FenceFallen = 0.28f;
        const float FenceLeaning = 0.42f;
        const float Cell = 32f;

        /// <summary>
        /// Mesh data from Prepare, kept apart from Unity objects: Meshes has one entry per thing in
        /// list order, Bridges one per world bridge, drawn with the wood material.
        /// </summary>
        public sealed class Plan
        {
            internal List<MeshData> Meshes = new List<MeshData>();
            internal List<MeshData> Bridges = new List<MeshData>();
        }

        /// <summary>
        /// Bounds are cached with each mesh because Draw tests their centre on every call.
        /// </summary>
        readonly List<(Mesh mesh, Bounds box)> models = new List<(Mesh, Bounds)>();
        readonly List<(Mesh mesh, Bounds box)> bridgeModels = new List<(Mesh, Bounds)>();
        readonly MaterialPropertyBlock props = new MaterialPropertyBlock();
        readonly Material mat, woodMat;
        /// <summary>
        /// Per-instance data bound as _Inst for the instanced shader; every draw reads it with an
        /// instance count of one.
        /// </summary>
        readonly ComputeBuffer inst;

        /// <summary>
        /// Largest distance from the eye to a mesh's bounds centre at which it is still drawn.
        /// </summary>
        const float Reach = 500f, BridgeReach = 250f;

        /// <summary>
        /// Returns a point and unit direction at every spacing units of arc length, starting at the
        /// first vertex. next is the arc length of the next station and covered the length already
        /// walked, so stations carry across vertices. Example: spacing 1.9 over segments of 3 and 2
        /// units gives stations at 0 and 1.9 on the first segment and 3.8, which is 0.8 into the
        /// second. A line with fewer than two points gives no stations.
        /// </summary>
        static List<(Vector2 at, Vector2 dir)> Stations(List<PointF> line, float spacing)
        {
            var stations = new List<(Vector2, Vector2)>();
            float next = 0f, covered = 0f;
            for (int i = 1; i < line.Count; i++)
            {
                var a = new Vector2(line[i - 1].X, line[i - 1].Y);
                var b = new Vector2(line[i].X, line[i].Y);
                float len = Vector2.Distance(a, b);
                if (len < 0.0001f) continue;
                var d = (b - a) / len;
                // A station exactly at a segment end is emitted once, because next has already
                // moved past it when the following segment starts.
                for (; next <= covered + len; next += spacing)
                    stations.Add((a + d * (next - covered), d));
                covered += len;
            }
            return stations;
        }

        /// <summary>
        /// True within a path's half width plus 1.2 units; fence segments and stone wall stations
        /// there are left out, so paths stay open.
        /// </summary>
        static bool PathHere(World w, Vector2 m)
        {
            var k = w.PathKindAt(m.x, m.y);
            return k != PathKind.None && w.PathDistAt(m.x, m.y) < World.HalfWidth(k) + 1.2f;
        }

        /// <summary>
        /// Builds the thing list for a world. level scales every kind but fences: 0 gives none, 1
        /// gives 0.4, 3 gives 2 and any other value 1. fences scales fences: 1 gives 0.4, 3 gives 4
        /// and any other value 1. The seed comes from the start point and size, so a world always
        /// gives the same list. Kinds are placed in a fixed order, and later ones avoid earlier
        /// ones through Free or the taken cells.
        /// </summary>
        public static List<Thing> Layout(World w, int level = 2, int fences = 2)
        {
            float map = level == 3 ? 2f : level == 1 ? 0.4f : level == 0 ? 0f : 1f;
            float fenceMap = fences == 1 ? 0.4f : fences == 3 ? 4f : 1f;
            var rnd = new System.Random((int)(w.Start.X * 53 + w.Start.Y * 29) + w.Size * 7);
            // area is the map area relative to 3600 by 3600, so the want counts below are per such
            // map; an 1800-unit map gives 0.25.
            float n = w.Size, area = n * n / (3600f * 3600f);
            var list = new List<Thing>();

            var avoid = new List<PointF>();
            foreach (var f in w.Features) avoid.Add(new PointF(f.X, f.Y));

            float R(float a, float b) => a + (float)rnd.NextDouble() * (b - a);

            {
                // Whether a point thing with radius room fits at (x, y). It must be 100 units
                // inside the edge, 60 from every placed thing (line things count only by their
                // middle point) and 15 from every feature. Nine samples, eight on the circle plus
                // the centre, must also avoid water, sand, bare rock unless rockOk is set, streams
                // with 3 units spare and paths with 0.8 spare.
                bool Free(float x, float y, float room, bool rockOk = false)
                {
                    float nn = w.Size;
                    if (x < 100 || y < 100 || x > nn - 100 || y > nn - 100) return false;
                    foreach (var t in list) { float dx = t.X - x, dy = t.Y - y; if (dx * dx + dy * dy < 60 * 60) return false; }
                    foreach (var p in avoid) { float dx = p.X - x, dy = p.Y - y; if (dx * dx + dy * dy < 15 * 15) return false; }
                    for (int m = 0; m < 9; m++)
                    {
                        // For m = 8 the radius is zero, so the ninth sample is the centre itself.
                        float am = m * Mathf.PI * 2f / 8, rm = m == 8 ? 0f : room;
                        float nx = x + Mathf.Cos(am) * rm, ny = y + Mathf.Sin(am) * rm;
                        var g = w.GroundAt(nx, ny);
                        if (g == Ground.Water || g == Ground.Sand) return false;
                        if (!rockOk && w.OnBareRock(nx, ny)) return false;
                        if (w.StreamDistAt(nx, ny) < w.StreamHalfWidthAt(nx, ny) + 3f) return false; // ikke i bekkdalen
                        var k = w.PathKindAt(nx, ny);
                        if (k != PathKind.None && w.PathDistAt(nx, ny) < World.HalfWidth(k) + 0.8f) return false;
                    }
                    return true;
                }
                // Gradient magnitude by central differences d units to each side; 0.15 means a
                // rise of 0.15 per unit.
                float Slope(float x, float y, float d)
                {
                    float dx = (w.Height(x + d, y) - w.Height(x - d, y)) / (2 * d);
                    float dy = (w.Height(x, y + d) - w.Height(x, y - d)) / (2 * d);
                    return Mathf.Sqrt(dx * dx + dy * dy);
                }
                float DownHill(float x, float y)
                {
                    float bx = w.Height(x + 3, y) - w.Height(x - 3, y);
                    float by = w.Height(x, y + 3) - w.Height(x, y - 3);
                    return Mathf.Atan2(bx, -by);
                }
                // goal is want times area times the kind's multiplier, rounded, and at least one
                // unless the multiplier is zero. Example: want 9, area 0.25 and multiplier 1 give
                // round(2.25) = 2. make returns null to reject a candidate. Attempts stop after
                // goal × 400 tries, so poor terrain can give fewer things.
                void Add(Kind kind, int want, Func<Thing> make)
                {
                    float s = kind == Kind.Fence ? fenceMap : map;
                    int goal = s == 0 ? 0 : Mathf.Max(1, Mathf.RoundToInt(want * area * s));
                    for (int n0 = 0, k = 0; k < goal && n0 < goal * 400; n0++)
                    {
                        var p = make();
                        if (p == null) continue;
                        p.Kind = kind; list.Add(p); k++;
                    }
                }
                // Ruins favour forest: a candidate elsewhere is dropped 70% of the time. They need
                // a 4.5-unit clear circle and a slope of at most 0.15.
                Add(Kind.Ruin, 9, () =>
                {
                    float x = R(100, n - 100), y = R(100, n - 100);
                    if (w.GroundAt(x, y) != Ground.Forest && rnd.NextDouble() < 0.7) return null;
                    if (!Free(x, y, 4.5f) || Slope(x, y, 4f) > 0.15f) return null;
                    return new Thing { X = x, Y = y, Angle = R(0f, Mathf.PI), HalfL = R(3, 4), HalfW = R(2.2f, 2.8f), Clear = 5.5f };
                });
                // Scans eight directions at 12 units, and the first that hits forest or sand
                // becomes the tower's Angle. If no direction hits, or that first direction fails
                // the room or slope test, the candidate is dropped without trying the rest.
                Add(Kind.Tower, 10, () =>
                {
                    float x = R(100, n - 100), y = R(100, n - 100);
                    var g = w.GroundAt(x, y);
                    if (g != Ground.Soil && g != Ground.Rock) return null;
                    for (int i = 0; i < 8; i++)
                    {
                        float a = i * Mathf.PI * 2 / 8;
                        var gr = w.GroundAt(x + Mathf.Cos(a) * 12, y + Mathf.Sin(a) * 12);
                        if (gr != Ground.Forest && gr != Ground.Sand) continue;
                        if (!Free(x, y, 1.5f) || Slope(x, y, 2f) > 0.3f) return null;
                        return new Thing { X = x, Y = y, Angle = a, HalfL = 1, HalfW = 1, Clear = 2.5f };
                    }
                    return null;
                });
                // 25-unit cells already in use, seeded from the ruins and towers placed so far.
                // Each accepted line adds its own cells, so later lines keep off it.
                var taken = new HashSet<(int, int)>();
                foreach (var t in list) taken.Add(((int)(t.X / 25), (int)(t.Y / 25)));
                // Whether a line may step onto (x, y). Paths are ignored here; the gaps there come
                // later through PathHere.
                bool TreadHere(float x, float y)
                {
                    if (x < 60 || y < 60 || x > n - 60 || y > n - 60) return false;
                    if (taken.Contains(((int)(x / 25), (int)(y / 25)))) return false;
                    var g = w.GroundAt(x, y);
                    if (g == Ground.Water || g == Ground.Sand) return false;
                    if (w.OnBareRock(x, y)) return false;
                    return w.StreamDistAt(x, y) >= w.StreamHalfWidthAt(x, y) + 1.5f; // ikke ute i vannet
                }
                // Hvor stor del av ringen rundt som er skog
                float LeafAround(float x, float y)
                {
                    // Sixteen samples over a full turn at alternating radii 3 and 7, so the result
                    // moves in steps of 1/16.
                    int n = 0;
                    for (int i = 0; i < 16; i++)
                    {
                        float a = i * Mathf.PI / 8, rh = i % 2 == 0 ? 3 : 7;
                        if (w.GroundAt(x + Mathf.Cos(a) * rh, y + Mathf.Sin(a) * rh) == Ground.Forest) n++;
                    }
                    return n / 16f;
                }
                // Grows a line in 2-unit steps, asking steer for a heading before each step. It
                // stops at length, when steer returns NaN, or when the next point fails TreadHere.
                // The start point is always kept, so a line can have a single point.
                List<PointF> LayLine(float x, float y, float heading, float length, Func<float, float, float, float> steer)
                {
                    var pts = new List<PointF> { new PointF(x, y) };
                    for (float left = 0; left < length; left += 2f)
                    {
                        heading = steer(x, y, heading);
                        if (float.IsNaN(heading)) break;
                        float nx = x + Mathf.Cos(heading) * 2f, ny = y + Mathf.Sin(heading) * 2f;
                        if (!TreadHere(nx, ny)) break;
                        x = nx; y = ny;
                        pts.Add(new PointF(x, y));
                    }
                    return pts;
                }
                // Returns null when there are fewer than min/2 points; min 40 asks for 20 points,
                // about 38 units. Only accepted lines mark their cells as taken. The phase folds a
                // hash of the start point into 0 to 49.99.
                Thing GateHere(List<PointF> pts, float min, float halfW)
                {
                    if (pts.Count * 2 < min) return null;
                    var a = pts[pts.Count / 2]; var b = pts[Mathf.Min(pts.Count - 1, pts.Count / 2 + 1)];
                    foreach (var q in pts) taken.Add(((int)(q.X / 25), (int)(q.Y / 25)));
                    float phase = (float)(unchecked((uint)((int)(pts[0].X * 7.3f) * 73856093
                                               ^ (int)(pts[0].Y * 5.1f) * 19349663)) % 5000) / 100f;
                    return new Thing { X = a.X, Y = a.Y, Angle = Mathf.Atan2(b.Y - a.Y, b.X - a.X), HalfW = halfW, Line = pts, Phase = phase };
                }

                // Fences are placed before stone walls, so walls cannot step into cells a fence
                // has taken.
                Add(Kind.Fence, 6, () => TryFence());
                Thing TryFence()
                {
                    float x0 = R(100, n - 100), y0 = R(100, n - 100);
                    float lf = LeafAround(x0, y0);
                    if (lf < 0.3f || lf > 0.7f || !TreadHere(x0, y0)) return null;
                    int lost = 0;
                    // Følger skogkanten
                    var pts = LayLine(x0, y0, R(0, 2 * Mathf.PI), R(80f, 300f), (px, py, h) =>
                    {
                        // (gx, gy) is the gradient of the forest share, by central differences 4
                        // units out, and its perpendicular runs along the edge. lost counts
                        // consecutive steps with almost all or almost no forest around; a fifth
                        // such step ends the line.
                        float gx = LeafAround(px + 4, py) - LeafAround(px - 4, py);
                        float gy = LeafAround(px, py + 4) - LeafAround(px, py - 4);
                        float len = Mathf.Sqrt(gx * gx + gy * gy);
                        float me = LeafAround(px, py);
                        lost = me < 0.06f || me > 0.94f ? lost + 1 : 0;
                        if (lost > 4) return float.NaN;
                        if (len < 0.001f) return h + R(-0.05f, 0.05f);
                        float tx = -gy / len, ty = gx / len;
                        // The tangent is flipped toward the current heading so the line does not
                        // turn back on itself.
                        if (tx * Mathf.Cos(h) + ty * Mathf.Sin(h) < 0) { tx = -tx; ty = -ty; }
                        // turn pulls the line back to the edge. A forest share of 0.2 gives 0.45
                        // toward the forest, and 0.8 gives -0.45, away from it. Each 2-unit step
                        // may change the heading by at most 0.3 radians.
                        float turn = (0.5f - me) * 1.5f;
                        float targ = Mathf.Atan2(ty + turn * gy / len, tx + turn * gx / len);
                        return h + Mathf.Clamp(Mathf.DeltaAngle(h * Mathf.Rad2Deg, targ * Mathf.Rad2Deg) * Mathf.Deg2Rad, -0.3f, 0.3f);
                    });
                    return GateHere(pts, 40f, 0.5f);
                }
                {
                    // Half of the wall candidates start within 80 units of a randomly chosen ruin,
                    // when there is one.
                    var ruins = list.FindAll(t => t.Kind == Kind.Ruin);
                    Thing Start()
                    {
                        float x, y;
                        if (ruins.Count > 0 && rnd.NextDouble() < 0.5)
                        {
                            var r = ruins[rnd.Next(ruins.Count)];
                            x = r.X + R(-80f, 80f); y = r.Y + R(-80f, 80f);
                        }
                        else { x = R(100, n - 100); y = R(100, n - 100); }
                        if (w.GroundAt(x, y) != Ground.Soil || !TreadHere(x, y)) return null;
                        // Near-straight random walk: up to 0.06 radians of jitter per step, plus a
                        // 4% chance of a turn of up to 0.6 radians.
                        var pts = LayLine(x, y, R(0, 2 * Mathf.PI), R(60f, 200f),
                            (px, py, h) => h + R(-0.06f, 0.06f) + (rnd.NextDouble() < 0.04 ? R(-0.6f, 0.6f) : 0));
                        return GateHere(pts, 40f, 0.6f);
                    }
                    Add(Kind.StoneWall, 6, Start);
                }
                // The centre must be at least 0.8 units above the mean of eight heights taken 12
                // units around. Free runs with rockOk set, since the bare-rock test would
                // otherwise reject every candidate here.
                Add(Kind.Cairn, 10, () =>
                {
                    float x = R(100, n - 100), y = R(100, n - 100);
                    if (!w.OnBareRock(x, y)) return null;
                    float hill = 0f; for (int i = 0; i < 8; i++)
                        hill += w.Height(x + 12 * Mathf.Cos(i * Mathf.PI / 4), y + 12 * Mathf.Sin(i * Mathf.PI / 4));
                    if (w.Height(x, y) - hill / 8 < 0.8f || !Free(x, y, 1.5f, true) || Slope(x, y, 1.5f) > 0.25f) return null;
                    return new Thing { X = x, Y = y, Angle = R(0f, Mathf.PI), HalfL = 0.75f, HalfW = 0.75f, Clear = 2, Solid = true };
                });
            }
            return list;
        }

        /// <summary>
        /// Makes one memory control per thing, with Norwegian and English names and descriptions.
        /// On a line the flag goes 1.5 units past the first point, away from the second point, and
        /// Where stays empty. For a point thing it goes HalfW + 1.5 units square to its facing.
        /// Where then names the compass side from the larger offset, with positive x as east and
        /// positive y as south.
        /// </summary>
        public static List<Feature> AsControls(List<Thing> things)
        {
            var list = new List<Feature>();
            foreach (var t in things)
            {
                float flagx, flagy;
                string where = "";
                if (t.Line != null && t.Line.Count >= 2)
                {
                    var a = t.Line[0]; var b = t.Line[1];
                    // The 0.01 floor avoids a division by zero when the first two points coincide.
                    float dx = a.X - b.X, dy = a.Y - b.Y, len = Mathf.Max(0.01f, Mathf.Sqrt(dx * dx + dy * dy));
                    flagx = a.X + dx / len * 1.5f;
                    flagy = a.Y + dy / len * 1.5f;
                }
                else
                {
                    float back = t.HalfW + 1.5f;
                    flagx = t.X - Mathf.Sin(t.Angle) * back;
                    flagy = t.Y + Mathf.Cos(t.Angle) * back;
                    float rx = flagx - t.X, ry = flagy - t.Y;
                    where = Mathf.Abs(rx) > Mathf.Abs(ry) ? (rx > 0 ? "østsiden" : "vestsiden")
                                                         : (ry > 0 ? "sørsiden" : "nordsiden");
                }
                (string tn, string te, string an, string ae) = t.Kind switch
                {
                    Kind.Ruin      => ("Ruin", "Ruin", "Ved ruinen", "By the ruin"),
                    Kind.Tower     => ("Jakttårn", "Hunting tower", "Ved foten av jakttårnet", "At the foot of the hunting tower"),
                    Kind.Fence     => ("Skigard, enden", "Rail fence, end", "Ved enden av skigarden", "At the end of the rail fence"),
                    Kind.StoneWall => ("Steingjerde, enden", "Stone wall, end", "Ved enden av steingjerdet", "At the end of the stone wall"),
                    _              => ("Varde", "Cairn", "Ved varden", "By the cairn"),
                };
                list.Add(new Feature
                {
                    Kind = FeatureKind.Memory, X = t.X, Y = t.Y,
                    FlagX = flagx, FlagY = flagy, Where = where,
                    ThingNo = tn, ThingEn = te, AtNo = an, AtEn = ae,
                });
            }
            return list;
        }

        /// <summary>
        /// Gives one piece from station i to i + 1 for each post pair at or above FenceLeaning
        /// whose two ends are both off paths. Other kinds get null rather than an empty list.
        /// </summary>
        static List<(PointF, PointF)> BarrierOf(World w, Thing t)
        {
            if (t.Kind != Kind.Fence || t.Line == null) return null;
            var stations = Stations(t.Line, FenceStep);
            var pieces = new List<(PointF, PointF)>();
            for (int i = 0; i + 1 < stations.Count; i++)
            {
                if (FenceState(t, i) < FenceLeaning) continue;
                var a = stations[i].at; var b = stations[i + 1].at;
                if (PathHere(w, a) || PathHere(w, b)) continue;
                pieces.Add((new PointF(a.x, a.y), new PointF(b.x, b.y)));
            }
            return pieces;
        }

        public static List<(PointF, PointF)> Barriers(World w, List<Thing> things)
        {
            var all = new List<(PointF, PointF)>();
            foreach (var t in things)
            { var p = BarrierOf(w, t); if (p != null) all.AddRange(p); }
            return all;
        }

        /// <summary>
        /// Lays out the things, then in order removes trees, stores barriers, rebuilds the grid and
        /// replaces Current. Covers and Blocks answer for a world only after this has run.
        /// </summary>
        public static List<Thing> Place(World w, int level = 2, int fences = 2)
        {
            var things = Layout(w, level, fences);

            var spots = new Dictionary<float, List<PointF>>();
            foreach (var t in things)
            {
                float buffer = t.Line == null ? t.Clear : t.Kind == Kind.Fence ? 1.3f : 1.6f;
                if (!spots.TryGetValue(buffer, out var lst)) spots[buffer] = lst = new List<PointF>();
                if (t.Line == null) lst.Add(new PointF(t.X, t.Y));
                else lst.AddRange(t.Line);
            }
            foreach (var kv in spots) w.RemoveTreesNear(kv.Value, kv.Key);

            foreach (var t in things) t.Barrier = BarrierOf(w, t);

            // A thing enters every cell touched by a square of half side max(HalfL, HalfW) + 3
            // around its centre or around each line point. Covers and Blocks look only at the
            // query point's own cell, and their margins of at most 0.4 stay inside that spare.
            // done keeps a thing from being listed twice in one cell.
            var cells = new Dictionary<(int, int), List<Thing>>();
            foreach (var t in things)
            {
                var done = new HashSet<(int, int)>();
                var marks = t.Line != null ? t.Line : new List<PointF> { new PointF(t.X, t.Y) };
                foreach (var p in marks)
                {
                    float m = Mathf.Max(t.HalfL, t.HalfW) + 3f;
                    for (int gy = (int)((p.Y - m) / Cell); gy <= (int)((p.Y + m) / Cell); gy++)
                        for (int gx = (int)((p.X - m) / Cell); gx <= (int)((p.X + m) / Cell); gx++)
                            done.Add((gx, gy));
                }
                foreach (var k in done) { if (!cells.TryGetValue(k, out var l)) cells[k] = l = new List<Thing>(); l.Add(t); }
            }
            grid = cells;
            return Current = things;
        }

        /// <summary>
        /// Whether (x, y) lies in the footprint grown by margin. On a line it is a distance test
        /// against each segment, with the projection clamped to 0..1, so the ends are rounded.
        /// Otherwise the point is turned into the thing's frame and checked against the rectangle.
        /// Example: with Angle 0, HalfL 3 and margin 0.3, a point 3.2 ahead of the centre is
        /// inside, since 3.2 &lt; 3.3.
        /// </summary>
        static bool Inside(Thing t, float x, float y, float margin)
        {
            if (t.Line != null)
            {
                for (int i = 1; i < t.Line.Count; i++)
                {
                    var a = t.Line[i - 1]; var b = t.Line[i];
                    float dx = b.X - a.X, dy = b.Y - a.Y;
                    // The 1e-6 floor keeps a zero-length segment from dividing by zero.
                    float s = Mathf.Clamp01(((x - a.X) * dx + (y - a.Y) * dy) / Mathf.Max(1e-6f, dx * dx + dy * dy));
                    float ex = x - a.X - dx * s, ey = y - a.Y - dy * s;
                    if (ex * ex + ey * ey < (t.HalfW + margin) * (t.HalfW + margin)) return true;
                }
                return false;
            }
            float lx = x - t.X, ly = y - t.Y;
            float c = Mathf.Cos(t.Angle), sn = Mathf.Sin(t.Angle);
            float along = lx * c + ly * sn, across = -lx * sn + ly * c;
            return Mathf.Abs(along) < t.HalfL + margin && Mathf.Abs(across) < t.HalfW + margin;
        }

        public static bool Covers(float x, float y, float margin = 0.3f)
        {
            if (!grid.TryGetValue(((int)(x / Cell), (int)(y / Cell)), out var here)) return false;
            foreach (var t in here) if (Inside(t, x, y, margin)) return true;
            return false;
        }

        /// <summary>
        /// Blocked within 0.25 of a solid footprint or within 0.4 of any standing fence segment,
        /// using the same clamped distance as Inside.
        /// </summary>
        public static bool Blocks(float x, float y)
        {
            if (!grid.TryGetValue(((int)(x / Cell), (int)(y / Cell)), out var here)) return false;
            foreach (var t in here)
            {
                if (t.Solid && Inside(t, x, y, 0.25f)) return true;
                if (t.Barrier != null)
                    foreach (var (a, b) in t.Barrier)
                    {
                        float dx = b.X - a.X, dy = b.Y - a.Y;
                        float s = Mathf.Clamp01(((x - a.X) * dx + (y - a.Y) * dy) / Mathf.Max(1e-6f, dx * dx + dy * dy));
                        float ex = x - a.X - dx * s, ey = y - a.Y - dy * s;
                        if (ex * ex + ey * ey < 0.4f * 0.4f) return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Builds mesh data only; the constructor makes the Unity meshes. Each thing's generator is
        /// seeded from its list index and each bridge's from its Seed.
        /// </summary>
        public static Plan Prepare(World w, List<Thing> things)
        {
            var plan = new Plan();
            for (int i = 0; i < things.Count; i++)
            {
                var rnd = new System.Random(4001 + 131 * i);
                var m = new Build(w, things[i], rnd);
                switch (things[i].Kind)
                {
                    case Kind.Ruin: m.Ruin(); break;
                    case Kind.Tower: m.Tower(); break;
                    case Kind.Fence: m.Fence(); break;
                    case Kind.StoneWall: m.StoneWall(); break;
                    case Kind.Cairn: m.Cairn(); break;
                }
                plan.Meshes.Add(m.Mesh);
            }
            foreach (var bridge in w.Bridges)
            {
                float dx = bridge.B.X - bridge.A.X, dy = bridge.B.Y - bridge.A.Y;
                // Describes the span as a Thing centred between A and B, facing from A to B, with
                // half the length and half the width, so Build's frame works as for other kinds.
                var thing = new Thing
                {
                    Kind = Kind.Bridge,
                    X = (bridge.A.X + bridge.B.X) / 2f, Y = (bridge.A.Y + bridge.B.Y) / 2f,
                    Angle = Mathf.Atan2(dy, dx), HalfL = Mathf.Sqrt(dx * dx + dy * dy) / 2f, HalfW = bridge.Width / 2f,
                };
                var m = new Build(w, thing, new System.Random(bridge.Seed));
                m.Bridge(bridge);
                plan.Bridges.Add(m.Mesh);
            }
            return plan;
        }

        /// <summary>
        /// Creates the two materials, the instance buffer and one Mesh per plan entry; Dispose
        /// frees the buffer and meshes.
        /// </summary>
        public Things(Plan p, Shader shader)
        {
            mat = Forest.Instanced(shader, Texture2D.whiteTexture, -1f, Color.black, "Objekter", 1f, 0f, 0f);
            woodMat = Forest.Instanced(shader, TreeTextures.BarkPhoto("bro_tre") ?? Texture2D.whiteTexture,
                -1f, Color.black, "Bro", 1f, 0f, 0f);
            // Two float4 entries of 16 bytes each. props is filled once here and shared by every
            // draw.
            inst = new ComputeBuffer(2, 16);
            inst.SetData(new[] { Vector4.zero, new Vector4(1, 1, 1, 1) });
            props.SetBuffer("_Inst", inst);
            props.SetBuffer("_Visible", Forest.None);
            props.SetFloat("_Indirect", 0f);
            foreach (var d in p.Meshes) { var m = d.ToMesh(); models.Add((m, m.bounds)); }
            foreach (var d in p.Bridges) { var m = d.ToMesh(); bridgeModels.Add((m, m.bounds)); }
        }

        /// <summary>
        /// Each mesh within reach of the eye, measured in 3D with height included, is drawn as one
        /// procedural instance of submesh 0, casting shadows.
        /// </summary>
        public void Draw(Vector3 eye)
        {
            foreach (var (mesh, box) in models)
            {
                if ((box.center - eye).sqrMagnitude >= Reach * Reach) continue;
                Graphics.DrawMeshInstancedProcedural(mesh, 0, mat, box, 1, props,
                    ShadowCastingMode.On, true, 0, null, LightProbeUsage.BlendProbes);
            }
            foreach (var (mesh, box) in bridgeModels)
            {
                if ((box.center - eye).sqrMagnitude >= BridgeReach * BridgeReach) continue;
                Graphics.DrawMeshInstancedProcedural(mesh, 0, woodMat, box, 1, props,
                    ShadowCastingMode.On, true, 0, null, LightProbeUsage.BlendProbes);
            }
        }

        public void Dispose()
        {
            inst?.Release();
            foreach (var (mesh, _) in models) UnityEngine.Object.Destroy(mesh);
            foreach (var (mesh, _) in bridgeModels) UnityEngine.Object.Destroy(mesh);
        }

        /// <summary>
        /// Collects the mesh for one thing. P, Ground and Box use the thing's frame: a along its
        /// facing, c across it and an absolute height. Fence, StoneWall and Cairn place pieces in
        /// map coordinates through U and Way. Every piece is a box from Hexa, and Finish closes the
        /// indices.
        /// </summary>
        sealed class Build
        {
            readonly World w;
            readonly Thing t;
            readonly System.Random rnd;
            /// <summary>
            /// With Z = -Y, along points in map direction (cos Angle, sin Angle).
            /// </summary>
            readonly Vector3 along, across;
            /// <summary>
            /// Only Tower uses this, so its platform sits level above the highest ground sample.
            /// </summary>
            readonly float floor;
            public readonly MeshData Mesh = new MeshData();
            /// <summary>
            /// Triangle indices for the whole thing; the vertices live in Mesh.
            /// </summary>
            readonly List<int> idx = new List<int>();

            public Build(World w, Thing t, System.Random rnd)
            {
                this.w = w; this.t = t; this.rnd = rnd;
                Mesh.Name = "Objekt " + t.Kind;
                along = new Vector3(Mathf.Cos(t.Angle), 0, -Mathf.Sin(t.Angle));
                across = new Vector3(Mathf.Sin(t.Angle), 0, Mathf.Cos(t.Angle));
                // Høyeste bakkepunkt under omrisset
                float top = float.MinValue;
                for (int a = -1; a <= 1; a++)
                    for (int c = -1; c <= 1; c++)
                        top = Mathf.Max(top, Ground(a * t.HalfL, c * t.HalfW));
                floor = top;
            }

            static readonly Color Wood = new Color(0.12f, 0.105f, 0.09f);
            static readonly Color Roof = new Color(0.03f, 0.03f, 0.03f);
            static readonly Color Stone = new Color(0.10f, 0.10f, 0.095f);
            static readonly Color Moss = new Color(0.05f, 0.09f, 0.02f);

            /// <summary>
            /// Each piece draws from this thing's generator in a fixed order, so the same seed
            /// gives the same shape.
            /// </summary>
            float R(float a, float b) => a + (float)rnd.NextDouble() * (b - a);

            /// <summary>
            /// Point a units along and c units across from the centre, at absolute height y.
            /// </summary>
            Vector3 P(float a, float c, float y) =>
                new Vector3(t.X, 0, -t.Y) + along * a + across * c + Vector3.up * y;

            /// <summary>
            /// Turns the 3D point back into map coordinates before sampling the height.
            /// </summary>
            float Ground(float a, float c)
            {
                var p = P(a, c, 0);
                return w.Height(p.x, -p.z);
            }

            /// <summary>
            /// Scales brightness by a random factor in 1 ± k and sets alpha to 1.
            /// </summary>
            Color Vary(Color c, float k = 0.15f)
            {
                float v = 1 + R(-k, k);
                return new Color(c.r * v, c.g * v, c.b * v, 1);
            }

            /// <summary>
            /// Half extents ha along, hy up and hc across, turned about the vertical by turn
            /// radians.
            /// </summary>
            void Box(Vector3 mid, float ha, float hy, float hc, Color col, float turn = 0f)
            {
                var a = Quaternion.AngleAxis(-turn * Mathf.Rad2Deg, Vector3.up) * along * ha;
                var c = Quaternion.AngleAxis(-turn * Mathf.Rad2Deg, Vector3.up) * across * hc;
                Hexa(mid, a, Vector3.up * hy, c, col);
            }

            /// <summary>
            /// w2 and h2 are full sizes. The width axis is horizontal and square to the beam.
            /// Within about 18 degrees of vertical (|cos| &gt; 0.95) that cross product
            /// degenerates, so along is used instead.
            /// </summary>
            void Beam(Vector3 p, Vector3 q, float w2, float h2, Color col)
            {
                var d = q - p;
                var dir = d.normalized;
                var side = Mathf.Abs(Vector3.Dot(dir, Vector3.up)) > 0.95f ? along : Vector3.Cross(Vector3.up, dir).normalized;
                var up = Vector3.Cross(dir, side).normalized;
                Hexa((p + q) / 2, d / 2, up * h2 / 2, side * w2 / 2, col);
            }

            /// <summary>
            /// Box from centre m and three half-axis vectors, written as six separate four-vertex
            /// faces so each face has one flat normal. Light is baked into vertex colour: top 1,
            /// bottom 0.6, sides 0.9. A strip of 0 to 7 picks a horizontal band of the texture; a
            /// negative strip leaves the UVs at zero.
            /// </summary>
            void Hexa(Vector3 m, Vector3 a, Vector3 u, Vector3 c, Color col, int strip = -1)
            {
                Vector3 lng = a, wid = c;
                // For textured pieces U runs along the longest axis and V across whichever of the
                // other two is closer to horizontal.
                if (strip >= 0)
                {
                    var dirs = new[] { a, u, c };
                    System.Array.Sort(dirs, (p, q) => q.sqrMagnitude.CompareTo(p.sqrMagnitude));
                    lng = dirs[0];
                    wid = Mathf.Abs(Vector3.Dot(dirs[1].normalized, Vector3.up)) <
                          Mathf.Abs(Vector3.Dot(dirs[2].normalized, Vector3.up))
                        ? dirs[1] : dirs[2];
                }
                float shift = strip * 0.37f;

                // U repeats every 1.6 units and is shifted by 0.37 per band. V stays inside the
                // band: for strip 3, s from -1 to 1 gives 3.08/8 = 0.385 up to 3.92/8 = 0.49.
                Vector2 Uv(Vector3 v)
                {
                    if (strip < 0) return default;
                    var d = v - m;
                    float u = Vector3.Dot(d, lng.normalized) / 1.6f + shift;
                    float s = Mathf.Clamp(Vector3.Dot(d, wid.normalized) / Mathf.Max(1e-4f, wid.magnitude), -1, 1f);
                    return new Vector2(u, (strip + 0.5f + 0.42f * s) / 8f);
                }

                void Face(Vector3 centre, Vector3 s1, Vector3 s2, float light)
                {
                    // The normal is flipped where needed to point away from the box centre, so it
                    // faces outward whatever the order of s1 and s2.
                    var n = Vector3.Cross(s1, s2).normalized;
                    if (Vector3.Dot(n, centre - m) < 0) n = -n;
                    int first = Mesh.Verts.Count;
                    var col2 = new Color(col.r * light, col.g * light, col.b * light, 1);
                    foreach (var (i, j) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                    {
                        Mesh.Verts.Add(centre + s1 * i + s2 * j);
                        Mesh.Normals.Add(n);
                        Mesh.Colors.Add(col2);
                        Mesh.Uvs.Add(Uv(centre + s1 * i + s2 * j));
                    }
                    // Two triangles per quad, sharing the first and third corners.
                    idx.Add(first); idx.Add(first + 1); idx.Add(first + 2);
                    idx.Add(first); idx.Add(first + 2); idx.Add(first + 3);
                }

                Face(m + u, a, c, 1f); Face(m - u, a, c, 0.6f);
                Face(m + a, u, c, 0.9f); Face(m - a, u, c, 0.9f);
                Face(m + c, a, u, 0.9f); Face(m - c, a, u, 0.9f);
            }

            public void Ruin()
            {
                float phase = R(0f, 10f);
                float h = t.HalfL, d = t.HalfW;

                void Wall(float a0, float c0, float a1, float c1)
                {
                    float len = Mathf.Sqrt((a1 - a0) * (a1 - a0) + (c1 - c0) * (c1 - c0));
                    // Stones sit every 0.38 to 0.55 units. Perlin noise over the position gives 0
                    // to 3 layers 0.36 apart, so the walls break into gaps and higher stretches.
                    for (float f = 0; f < len; f += R(0.38f, 0.55f))
                    {
                        float u = f / len;
                        float a = Mathf.Lerp(a0, a1, u), c = Mathf.Lerp(c0, c1, u);
                        float rot = Mathf.PerlinNoise(a * 0.45f + phase, c * 0.45f - phase);
                        int left = rot < 0.3f ? 0 : rot < 0.5f ? 1 : rot < 0.68f ? 2 : 3;
                        float ground = Ground(a, c);
                        for (int i = 0; i < left; i++)
                        {
                            float hh = R(0.18f, 0.28f);
                            var col = Vary(Stone, 0.25f);
                            // Only the top stone of a stack may get moss, with a 50% chance.
                            if (i == left - 1 && rnd.NextDouble() < 0.5) col = GameOrient.Draw.Lerp(col, Moss, 0.6f);
                            Box(P(a + R(-0.05f, 0.05f), c + R(-0.08f, 0.08f), ground - 0.1f + hh + i * 0.36f),
                                hh * R(1f, 1.4f), hh, hh * R(0.9f, 1.2f), col, R(-0.3f, 0.3f));
                        }
                    }
                }
                Wall(-h, -d, h, -d);
                Wall(h, -d, h, d);
                Wall(h, d, -h, d);
                Wall(-h, d, -h, -d);
                // Inner wall across the rectangle at 0.2 of the half length behind the centre. It
                // runs from one long side to 0.3 of the half width past the middle.
                Wall(-h * 0.2f, -d, -h * 0.2f, d * 0.3f);

                // Fourteen loose stones within 0.6 units of a point half way along and a fifth of
                // the half width across.
                float by = h * 0.5f, bt = d * 0.2f;
                for (int i = 0; i < 14; i++)
                {
                    float a = by + R(-0.6f, 0.6f), c = bt + R(-0.6f, 0.6f);
                    float hh = R(0.15f, 0.3f);
                    Box(P(a, c, Ground(a, c) + hh * R(0.2f, 1.6f)), hh * 1.2f, hh, hh, Vary(Stone, 0.3f), R(0f, 3f));
                }
                Finish();
            }

            /// <summary>
            /// Platform 3 units above the highest ground on four inward-leaning legs. The +a side,
            /// which Layout aimed at forest or sand, has a low wall and a rail with an opening
            /// between them; the ladder stands on the opposite side.
            /// </summary>
            public void Tower()
            {
                float ground = floor;
                float top = ground + 3f;
                foreach (var (a, c) in new[] { (-0.9f, -0.9f), (0.9f, -0.9f), (0.9f, 0.9f), (-0.9f, 0.9f) })
                {
                    // Legs start 0.3 below their own ground and lean in to 0.65 of their spread at
                    // the top.
                    float foot = Ground(a, c) - 0.3f;
                    Beam(P(a, c, foot), P(a * 0.65f, c * 0.65f, top + 1.5f), 0.12f, 0.12f, Vary(Wood, 0.15f));
                }

                // One brace on each of the four faces, from 0.4 above ground to just under the
                // platform.
                foreach (int side in new[] { -1, 1 })
                {
                    Beam(P(-0.85f, side * 0.85f, ground + 0.4f), P(0.65f, side * 0.68f, top - 0.2f), 0.04f, 0.10f, Vary(Wood, 0.15f));
                    Beam(P(side * 0.85f, -0.85f, ground + 0.4f), P(side * 0.68f, 0.65f, top - 0.2f), 0.04f, 0.10f, Vary(Wood, 0.15f));
                }

                Box(P(0, 0, top), 0.75f, 0.04f, 0.75f, Vary(Wood, 0.15f));
                Box(P(-0.7f, 0, top + 0.65f), 0.03f, 0.65f, 0.7f, Vary(Wood, 0.15f));
                foreach (int side in new[] { -1, 1 })
                    Box(P(0, side * 0.7f, top + 0.65f), 0.7f, 0.65f, 0.03f, Vary(Wood, 0.15f));
                // This front wall reaches 0.8 above the platform and the rail spans 1.17 to 1.33,
                // leaving the opening between them.
                Box(P(0.7f, 0, top + 0.4f), 0.03f, 0.40f, 0.7f, Vary(Wood, 0.15f));
                Box(P(0.7f, 0, top + 1.25f), 0.03f, 0.08f, 0.7f, Vary(Wood, 0.15f));

                // Roof slab 1.7 wide, sloping from 1.5 above the platform at the front down to
                // 1.25 at the back.
                Beam(P(0.85f, 0, top + 1.5f), P(-0.9f, 0, top + 1.25f), 1.7f, 0.04f, Roof);

                // Ladder rails run from ground 1.6 units behind the centre up to the platform
                // edge, with rungs at each 0.12 of the height below 1.
                foreach (int side in new[] { -1, 1 })
                {
                    float gx = Ground(-1.6f, side * 0.25f);
                    Beam(P(-1.6f, side * 0.25f, gx - 0.1f), P(-0.75f, side * 0.25f, top + 0.05f), 0.06f, 0.06f, Vary(Wood, 0.15f));
                }
                for (float fr = 0.12f; fr < 1f; fr += 0.12f)
                {
                    float a = Mathf.Lerp(-1.6f, -0.75f, fr), c = Mathf.Lerp(Ground(-1.6f, 0) - 0.1f, top, fr);
                    Beam(P(a, -0.25f, c), P(a, 0.25f, c), 0.04f, 0.04f, Vary(Wood, 0.15f));
                }
                Finish();
            }

            struct Track { public float a0, a1, c, bend, phase; }

            /// <summary>
            /// Stringers run past both ends onto the banks, an optional post sits under mid-span,
            /// and planks form the deck. All heights follow Surf.
            /// </summary>
            public void Bridge(World.Bridge br)
            {
                float half = t.HalfL;
                float W = br.Width;
                float sag = R(0.015f, 0.045f);
                float lean = R(-0.025f, 0.025f);
                // Linear from br.HA at a = -half to br.HB at +half, minus 4·sag·u·(1 - u), which
                // is deepest at mid-span, plus lean scaled by c over the half width. Example: with
                // HA 10, HB 11 and sag 0.03, the centre is 10.5 - 0.03 = 10.47.
                float Surf(float a, float c = 0) =>
                    Mathf.Lerp(br.HA, br.HB, (a + half) / (2 * half)) - sag * 4 * ((a + half) / (2 * half)) * (1 - (a + half) / (2 * half)) + lean * c / (W / 2);
                // Inside the span a stringer lies 0.116 below the deck. Past an end it blends down
                // toward 0.036 above the ground near its tip, so the logs rest on the banks.
                Vector3 Log(float u, Track f)
                {
                    float t = Mathf.Lerp(f.a0, f.a1, u);
                    float cc = f.c + f.bend * Mathf.Sin(u * Mathf.PI) + 0.012f * Mathf.Sin(u * 9 + f.phase);
                    float h = Mathf.Abs(t) <= half
                        ? Surf(Mathf.Clamp(t, -half, half), cc) - 0.056f - 0.06f
                        : Mathf.Lerp(Surf(Mathf.Sign(t) * half, cc) - 0.056f - 0.06f,
                                     Ground(t, cc) + 0.036f, (Mathf.Abs(t) - half) / (Mathf.Abs(f.a0 - f.a1) / 2 - half + 0.001f));
                    return P(t, cc, h);
                }

                // Three stringers for decks wider than 2 units, otherwise two, each 0.1 to 0.18 in
                // from the edge.
                foreach (int track in W > 2f ? new[] { -1, 0, 1 } : new[] { -1, 1 })
                {
                    var f = new Track
                    {
                        c = track * (W / 2 - R(0.1f, 0.18f)),
                        a0 = -half - R(0.5f, 0.9f), a1 = half + R(0.5f, 0.9f),
                        bend = R(-0.06f, 0.06f), phase = R(0, 6f),
                    };
                    var col = Vary(LogWood, 0.15f);
                    for (int i = 0; i < 8; i++)
                    {
                        var p = Log(i / 8f, f); var q = Log((i + 1) / 8f, f);
                        Color c;
                        switch (i) { case 0: case 7: c = GameOrient.Draw.Lerp(col, BridgeMoss, R(0.3f, 0.6f)); break; default: c = Vary(col, 0.05f); break; }
                        float dia = 0.06f * R(0.92f, 1.08f);
                        var dir = (q - p) / 2;
                        var side = Vector3.Cross(Vector3.up, dir.normalized).normalized;
                        var up = Vector3.Cross(dir.normalized, side).normalized;
                        // Two boxes turned 45 degrees against each other overlap into an
                        // eight-sided log section; only the end pieces get moss.
                        Hexa((p + q) / 2, dir * 1.04f, up * dia * 0.86f, side * dia * 0.86f, c, rnd.Next(8));
                        Hexa((p + q) / 2, dir * 1.04f, ((up + side).normalized) * dia * 0.86f, ((up - side).normalized) * dia * 0.86f,
                            Vary(c, 0.06f), rnd.Next(8));
                    }
                }

                // Half of the bridges get a post from 0.25 below the ground up to the underside of
                // the stringers.
                if (rnd.NextDouble() < 0.5)
                {
                    float track = R(-0.25f, 0.25f) * W;
                    float gr = Ground(R(-0.3f, 0.3f), track) - 0.25f;
                    float lo = Surf(0, track) - 0.056f - 0.06f;
                    var p = P(R(-0.1f, 0.1f), track, (gr + lo) / 2);
                    Hexa(p, along * 0.06f, Vector3.up * ((lo - gr) / 2), across * 0.055f, Vary(LogWood, 0.2f), rnd.Next(8));
                }

                {
                    // Planks have random widths and gaps, and 2.5% are skipped. In the outer 30%
                    // of the span half of them are mossy; elsewhere 15% get light moss.
                    float by = -half + R(0.01f, 0.05f);
                    while (by < half - 0.03f)
                    {
                        float w = R(0.04f, 0.075f), gap = R(0.008f, 0.03f);
                        float u = by + w / 2; by += w + gap;
                        if (rnd.NextDouble() < 0.025) continue;
                        float t0 = R(-0.04f, 0.08f), t1 = R(-0.04f, 0.08f), tilt = R(-0.05f, 0.05f);
                        float lift = R(-0.012f, 0.01f) + (rnd.NextDouble() < 0.08 ? R(0.01f, 0.025f) : 0);
                        float twist = R(-0.012f, 0.012f);
                        float th = 0.028f * R(0.85f, 1.15f);
                        float knot = Mathf.Abs(u) / half;
                        var col = Vary(PlankWood, 0.22f);
                        if (rnd.NextDouble() < 0.12) col *= R(0.6f, 0.75f);
                        if (knot > 0.7f && rnd.NextDouble() < 0.5) col = GameOrient.Draw.Lerp(col, BridgeMoss, R(0.25f, 0.6f));
                        else if (rnd.NextDouble() < 0.15) col = GameOrient.Draw.Lerp(col, BridgeMoss, R(0.1f, 0.25f));
                        col.a = 1;

                        // Here dir is the lateral shift of the plank centre and rad its half
                        // length, so the plank runs from -W/2 - t0 to W/2 + t1.
                        var dir = (t1 - t0) / 2;
                        var half2 = Quaternion.AngleAxis(-tilt * Mathf.Rad2Deg, Vector3.up);
                        // The cross axis is first yawed by tilt, then rolled by twist about the
                        // yawed span direction.
                        var across = Quaternion.AngleAxis(twist * Mathf.Rad2Deg, half2 * this.along) * (half2 * this.across);
                        float rad = W / 2 + (t0 + t1) / 2;
                        var cen = P(u, dir, Surf(u, dir) - th + lift);
                        // 5% of the planks are two narrow boards with a slight height step.
                        if (rnd.NextDouble() < 0.05)
                        {
                            Hexa(cen - half2 * this.along * w * 0.27f, half2 * this.along * (w * 0.22f), Vector3.up * th, across * rad, col, rnd.Next(8));
                            Hexa(cen + half2 * this.along * w * 0.27f + Vector3.up * R(-0.008f, 0.004f),
                                half2 * this.along * (w * 0.22f), Vector3.up * th, across * rad, Vary(col, 0.05f), rnd.Next(8));
                        }
                        else
                        {
                            Hexa(cen, half2 * this.along * (w / 2), Vector3.up * th, across * rad, col, rnd.Next(8));
                        }
                    }
                    Finish();
                }
            }

            /// <summary>
            /// Map point to 3D at height h, with Z = -Y; Way does the same for a direction.
            /// </summary>
            static Vector3 U(Vector2 m, float h) => new Vector3(m.x, h, -m.y);

            static Vector3 Way(Vector2 d) => new Vector3(d.x, 0, -d.y);

            /// <summary>
            /// Unlike Ground, this takes map coordinates rather than frame offsets.
            /// </summary>
            float GroundAt(Vector2 m) => w.Height(m.x, m.y);

            List<(Vector2 at, Vector2 dir)> Stations(float spacing) => Things.Stations(t.Line, spacing);

            bool PathHere(Vector2 m) => Things.PathHere(w, m);

            /// <summary>
            /// Post pairs stand at FenceStep stations with the same indices as BarrierOf. Each pair
            /// that has not fallen sends five slanted staves toward the next station, unless that
            /// station is on a path.
            /// </summary>
            public void Fence()
            {
                var stations = Stations(FenceStep);
                for (int i = 0; i < stations.Count; i++)
                {
                    var (at, dir) = stations[i];
                    var side = new Vector2(-dir.y, dir.x);
                    if (PathHere(at)) continue;
                    float state = FenceState(t, i);
                    bool fallen = state < FenceFallen;
                    bool leaning = state < FenceLeaning;
                    float ground = GroundAt(at);
                    // Leaning pairs tip 0.25 to 0.5 units to one side below 0.35 and to the other
                    // side up to FenceLeaning; upright pairs vary by up to 0.05.
                    float lean = leaning ? R(0.25f, 0.5f) * (state < 0.35f ? 1 : -1) : R(-0.05f, 0.05f);
                    if (!fallen)
                    {
                        // Stolpeparet
                        foreach (int s in new[] { -1, 1 })
                        {
                            // Posts stand 0.08 either side of the line, from 0.3 below ground to
                            // about 1.35 above it, with their tops splayed 0.03 apart.
                            var foot = at + side * s * 0.08f;
                            Beam(U(foot, GroundAt(foot) - 0.3f), U(foot + side * (lean + s * 0.03f), ground + 1.35f + R(-0.08f, 0.1f)),
                                0.07f, 0.07f, Vary(Wood, 0.2f));
                        }
                        // Skrå skigardsstaver mot neste stolpepar
                        if (i + 1 < stations.Count && !PathHere(stations[i + 1].at))
                        {
                            // Staves start 0.25 behind the station, 0.34 apart, and rise 2.2 units
                            // forward to about 1.15 high, reaching past the next pair 1.9 away.
                            for (int r = 0; r < 5; r++)
                            {
                                var a = at + dir * (r * 0.34f - 0.25f) + side * R(-0.04f, 0.04f);
                                var b = a + dir * 2.2f + side * lean * 0.8f;
                                Beam(U(a, GroundAt(a) + 0.04f), U(b, GroundAt(b) + 1.15f + R(-0.08f, 0.08f)), 0.06f, 0.05f, Vary(Wood, 0.2f));
                            }
                        }
                    }
                    else if (i + 1 < stations.Count && rnd.NextDouble() < 0.7)
                    {
                        // Nedfalne staver på bakken
                        for (int r = 0; r < 3; r++)
                        {
                            // 70% of fallen pairs leave three staves lying 0.03 above the ground,
                            // 1.6 to 2.4 units long.
                            var a = at + dir * R(-0.3f, 0.6f) + side * R(-0.6f, 0.6f);
                            var b = a + (dir * R(1.6f, 2.4f) + side * R(-0.8f, 0.8f));
                            Beam(U(a, GroundAt(a) + 0.03f), U(b, GroundAt(b) + 0.03f), 0.06f, 0.05f, Vary(Wood, 0.2f));
                        }
                    }
                }
                Finish();
            }

            /// <summary>
            /// Two rows of stones 0.22 to each side at stations 0.42 apart. Noise along the station
            /// index gives 0 to 3 layers 0.3 apart, so the height changes smoothly.
            /// </summary>
            public void StoneWall()
            {
                var stations = Stations(0.42f);
                float seed = R(0f, 50f);
                for (int i = 0; i < stations.Count; i++)
                {
                    var (at, dir) = stations[i];
                    if (PathHere(at)) continue;
                    var side = new Vector2(-dir.y, dir.x);
                    float h = Mathf.PerlinNoise(i * 0.05f + seed, seed * 0.7f);
                    int layers = h < 0.25f ? 0 : h < 0.42f ? 1 : h < 0.6f ? 2 : 3;
                    foreach (float off in new[] { -0.22f, 0.22f })
                    {
                        var m = at + side * (off + R(-0.06f, 0.06f));
                        float ground = GroundAt(m);
                        for (int k = 0; k < layers; k++)
                        {
                            float size = R(0.15f, 0.24f);
                            var col = Vary(Stone, 0.25f);
                            // Top stones get moss with a 55% chance.
                            if (k == layers - 1 && rnd.NextDouble() < 0.55) col = GameOrient.Draw.Lerp(col, Moss, 0.65f);
                            var way = Quaternion.AngleAxis(R(-20f, 20f), Vector3.up) * Way(dir);
                            Hexa(U(m, ground - 0.08f + size + k * 0.3f), way * size * R(1.1f, 1.5f), Vector3.up * size,
                                Vector3.Cross(Vector3.up, way) * size * R(0.9f, 1.2f), col);
                        }
                    }
                    // Løse steiner ved siden av der muren har rast
                    if (layers <= 1 && rnd.NextDouble() < 0.5)
                    {
                        // Half of the stations with at most one layer drop a loose stone 0.5 to
                        // 1.1 units to a random side.
                        var spot = at + side * R(0.5f, 1.1f) * (rnd.NextDouble() < 0.5 ? -1 : 1);
                        float size = R(0.14f, 0.22f);
                        var way = Quaternion.AngleAxis(R(0f, 180f), Vector3.up) * Way(dir);
                        Hexa(U(spot, GroundAt(spot) + size * 0.6f), way * size * 1.2f, Vector3.up * size,
                            Vector3.Cross(Vector3.up, way) * size, GameOrient.Draw.Lerp(Vary(Stone, 0.25f), Moss, 0.3f));
                    }
                }
                Finish();
            }

            /// <summary>
            /// Rings of stones every 0.2 units up to a height of 1.2 to 1.8, with the radius
            /// tapering from 0.72 to 0.1, then a cap stone.
            /// </summary>
            public void Cairn()
            {
                var at = new Vector2(t.X, t.Y);
                float ground = GroundAt(at);
                float height = R(1.2f, 1.8f);
                var lichen = new Color(0.2f, 0.22f, 0.19f);
                for (float y = 0f; y < height; y += 0.2f)
                {
                    float radius = 0.62f * (1f - y / height) + 0.1f;
                    // Each stone covers about 0.3 units of the ring: radius 0.72 gives 2π·0.72/0.3
                    // = 15.08, so 15 stones, and never fewer than one.
                    int count = Mathf.Max(1, (int)(2 * Mathf.PI * radius / 0.3f));
                    float start = R(0f, 2 * Mathf.PI);
                    for (int j = 0; j < count; j++)
                    {
                        float a = start + j * Mathf.PI * 2f / count;
                        var spot = at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
                        float size = R(0.11f, 0.17f) * (1f - 0.3f * y / height);
                        var way = Way(new Vector2(-Mathf.Sin(a), Mathf.Cos(a)));
                        var col = GameOrient.Draw.Lerp(Vary(Stone, 0.25f), lichen, R(0f, 0.5f));
                        // Stones never sit below the centre's ground, so a ring stays level on
                        // uneven rock.
                        Hexa(U(spot, Mathf.Max(ground, GroundAt(spot)) + y + size * 0.8f), way * size * R(1.2f, 1.6f),
                            Vector3.up * size * 0.8f, Vector3.Cross(Vector3.up, way) * size, col);
                    }
                }
                // Toppsteinen
                Hexa(U(at, ground + height + 0.12f), Way(new Vector2(1f, 0f)) * 0.16f, Vector3.up * 0.14f,
                    Way(new Vector2(0f, 1f)) * 0.14f, Vary(Stone, 0.2f));
                Finish();
            }

            /// <summary>
            /// Each build method calls this once at the end, so every mesh has the single submesh
            /// that Draw renders.
            /// </summary>
            void Finish() => Mesh.Subs.Add(idx.ToArray());

            static readonly Color BridgeMoss = new Color(0.16f, 0.26f, 0.06f);
            static readonly Color PlankWood = new Color(0.50f, 0.49f, 0.44f);

            static readonly Color LogWood = new Color(0.26f, 0.22f, 0.16f);
        }
    }
}
