/*
 * Renders a square world into an RGBA orienteering map at two pixels per cell, drawing in a fixed
 * order: ground colours, contours with slope ticks and knoll form lines, point features, scree,
 * made things, power lines, streams with springs, paths, bridges, a grid and finally the purple
 * course. Paint runs every layer on one MapCanvas. When given a course and an under callback, it
 * also hands back a tile-aligned crop of the map taken before the course. UpTo later copies that
 * crop and overprints only the first controls. Positions are world cells until P multiplies them
 * by Scale, so a size is in cells when scaled and in pixels when added after P.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using UnityEngine;

namespace GameOrient
{
    static class MapPicture
    {
        /// <summary>
        /// Pixels per world cell; every cell coordinate passes through P and grows by this factor,
        /// so a 1000-cell world gives a 2000-pixel map.
        /// </summary>
        public const int Scale = 2;
        /// <summary>
        /// Contour interval in height units: levels are multiples of 5, and every fifth one (a
        /// multiple of 25) is drawn as a thicker index contour.
        /// </summary>
        const float Equidistance = 5f;
        /// <summary>
        /// Control circle radius in cells; multiplied by Scale it gives the 37.5-pixel ring radius
        /// used by Overprint.
        /// </summary>
        public const float CircleR = 18.75f;
        /// <summary>
        /// Used unscaled, in pixels, by Overprint to size the start triangle.
        /// </summary>
        const float TriangleSide = 52f;
        /// <summary>
        /// TickLength and TickWidth are in pixels, added after P; SpringR is in cells and is scaled
        /// in Spring.
        /// </summary>
        const float TickLength = 12f, TickWidth = 1.7f, SpringR = 3.4f;
        /// <summary>
        /// Both in cells: OverRock samples a path every RockStep and ignores bare-rock stretches
        /// shorter than RockLeast.
        /// </summary>
        const float RockStep = 1f, RockLeast = 4f;

        static readonly Color32 Brown = new(206, 116, 36, 255);
        internal static readonly Color32 Black = new(25, 25, 25, 255);
        internal static readonly Color32 Blue = new(0, 128, 200, 255);
        internal static readonly Color32 BareRock = new(190, 190, 190, 255);
        internal static readonly Color32 OpenLand = new(255, 141, 20, 255);
        internal static readonly Color32 Thicket = new(170, 225, 145, 255);
        internal static readonly Color32 ThicketLight = new(208, 240, 194, 255);
        internal static readonly Color32 ThicketDark = new(112, 196, 88, 255);
        internal static readonly Color32 MarshHatch = new(0, 140, 210, 255);
        public static readonly Color32 Purple = new(185, 40, 175, 255);

        /// <summary>
        /// Render the map at twice the world's cell scale, with the course overprinted
        /// when one is given. <paramref name="under"/>, if given, receives the map
        /// without the course, cropped around it, for <see cref="UpTo"/>.
        /// <paramref name="powerLines"/> picks the power line layout for other things.
        /// </summary>
        public static Pixels Paint(World w, Course course,
                                   System.Collections.Generic.List<Things.Thing> things = null,
                                   Action<Under> under = null, int powerLines = -1)
        {
            int px = w.Size * Scale;
            var c = new MapCanvas(px, px);

            // PaintGround fills c.Px directly, and everything after it is stroked on top of that
            // ground.
            PaintGround(c, w);
            Contours(c, w);
            Features(c, w);

            // Scree marks.
            foreach (var m in w.ScreeMarks())
            {
                var c2 = P(m.X, m.Y);
                c.Disc(c2.X, c2.Y, 1.4f, Black);
            }

            // With no list given, the made things of Things.Current are drawn. When things is null
            // or is Things.Current, the stored PowerLines.Current is used; any other list gets a
            // fresh layout from PowerLines.Layout with the powerLines choice.
            MadeThings(c, things ?? Things.Current);

            // Power lines.
            Power(c, things == null || things == Things.Current ? PowerLines.Current : PowerLines.Layout(w, things, powerLines));

            Streams(c, w);
            Paths(c, w);
            Bridges(c, w);

            // A grid line every 400 pixels.
            for (int g = 400; g < px; g += 400)
            {
                // Only vertical lines are drawn, at x = 400, 800 and so on below px, in a
                // translucent blue with alpha 150.
                c.Line(g, 0, g, px, 1.6f, new Color32(0, 90, 200, 150));
            }

            if (course != null)
            {
                // The crop is only made when there is both a course to crop around and a callback
                // to receive it.
                if (under != null)
                {
                    // Keep reads c.Px as it stands, so this Draw comes before the copy and
                    // Overprint after it, leaving the course out of the crop.
                    c.Draw();            // the map up to here, the course to come
                    under(Keep(c, course));
                }
                Overprint(c, course);
            }

            c.Draw();
            return new Pixels { Rgba = c.Px, W = px, H = px,
                Colour = true, Repeat = false, Name = "Kart" };
        }

        /// <summary>The map without the course lines, cropped to the course plus a
        /// margin and snapped outwards to whole 64-pixel tiles.</summary>
        static Under Keep(MapCanvas c, Course course)
        {
            // Bounding box of all course points in cells; starting from inverted extremes lets the
            // first point set every edge.
            float x0 = float.MaxValue, y0 = x0, x1 = float.MinValue, y1 = x1;
            foreach (var p in course.Points())
            {
                x0 = MathF.Min(x0, p.X); y0 = MathF.Min(y0, p.Y);
                x1 = MathF.Max(x1, p.X); y1 = MathF.Max(y1, p.Y);
            }
            float margin = 132.5f;
            const int tile = 64;
            // Each edge moves out by a 132.5-pixel margin, then out to a 64-pixel tile boundary,
            // then is clamped to the canvas. For example, x0 = 100 cells gives 200 − 132.5 = 67.5,
            // floor(67.5 / 64) = 1, so left = 64; x1 = 500 gives 1132.5, ceil(17.7) = 18, so right
            // = 1152.
            int left = Math.Max(0, (int)MathF.Floor((x0 * Scale - margin) / tile) * tile);
            int top = Math.Max(0, (int)MathF.Floor((y0 * Scale - margin) / tile) * tile);
            int right = Math.Min(c.W, (int)MathF.Ceiling((x1 * Scale + margin) / tile) * tile);
            int bottom = Math.Min(c.H, (int)MathF.Ceiling((y1 * Scale + margin) / tile) * tile);
            // X and Y are the crop's top-left pixel in the full map, which UpTo subtracts from
            // course positions; Size keeps the full map width.
            var u = new Under { X = left, Y = top, W = right - left,
                H = bottom - top, Size = c.W };
            u.Px = new byte[u.W * u.H * 4];
            // Copies one row of W pixels, four RGBA bytes each, at a time from the full-width
            // canvas into the packed crop.
            for (int y = 0; y < u.H; y++)
                Buffer.BlockCopy(c.Px, ((top + y) * c.W + left) * 4, u.Px, y * u.W * 4, u.W * 4);
            return u;
        }

        /// <summary>The board with the course drawn up to and including control <paramref name="controls"/>.</summary>
        public static Pixels UpTo(Under u, Course course, int controls)
        {
            // Works on a copy of the crop, so the same Under can serve every control count.
            var c = new MapCanvas(u.W, u.H);
            Buffer.BlockCopy(u.Px, 0, c.Px, 0, u.Px.Length);
            // Offsetting by the crop corner moves full-map pixel positions into the crop's own
            // coordinates.
            Overprint(c, course, upTo: controls, ox: u.X, oy: u.Y);
            c.Draw();
            return new Pixels { Rgba = c.Px, W = u.W, H = u.H,
                Colour = false, Repeat = false, Name = "Kart til post " + controls };
        }

        /// <summary>
        /// Crop of the course-free map made by Keep: X, Y, W and H in map pixels, Size the full map
        /// width, Px packed RGBA rows of W pixels.
        /// </summary>
        public sealed class Under
        {
            public int X, Y, W, H, Size;
            public byte[] Px;
        }

        /// <summary>
        /// Converts world cells to map pixels; Overprint has its own version that also subtracts a
        /// crop offset.
        /// </summary>
        static PointF P(float x, float y) => new(x * Scale, y * Scale);

        /// <summary>
        /// Colours each cell from its ground type, woodland thickness and rock value, writing its 2
        /// by 2 pixel block (Scale being 2) straight into c.Px.
        /// </summary>
        static void PaintGround(MapCanvas c, World w)
        {
            int n = w.Size, m = n * Scale;
            var white = new Color32(255, 255, 255, 255);
            var yellow = OpenLand;
            var green = Thicket;
            var rock = BareRock;
            var water = new Color32(96, 192, 236, 255);
            var shore = new Color32(0, 110, 180, 255);
            var hatch = MarshHatch;

            var px = c.Px;
            var thick = w.Thick();
            // Rows run in parallel; row y writes only pixel rows 2y and 2y + 1, so no two
            // iterations touch the same bytes.
            System.Threading.Tasks.Parallel.For(0, n, y =>
            {
                for (int x = 0; x < n; x++)
                {
                    Ground g = w.G[y * n + x];
                    // Bare rock overprints the cell and ignores woodland.
                    bool cliff = g != Ground.Water && g != Ground.Marsh
                              && w.Rock[y * n + x] > 115;
                    // A water cell takes the darker shore colour when any of its four neighbours
                    // is not water, giving lakes an outline one cell wide.
                    bool shoreCell = g == Ground.Water && (
                        w.GroundAt(x - 1, y) != Ground.Water
                        || w.GroundAt(x + 1, y) != Ground.Water
                        || w.GroundAt(x, y - 1) != Ground.Water
                        || w.GroundAt(x, y + 1) != Ground.Water);

                    for (int qy = 0; qy < 2; qy++)
                    {
                        int py = y * Scale + qy;
                        for (int qx = 0; qx < 2; qx++)
                        {
                            // Woodland thickness 1 takes the light green, 3 the dark green and any
                            // other value the middle green. Marsh pixels on every sixth pixel row
                            // (py % 6 == 0) take the hatch colour, giving horizontal lines over
                            // white.
                            Color32 col = g switch
                            {
                                Ground.Open => yellow,
                                Ground.Woodland => thick[y * n + x] switch
                                {
                                    1 => ThicketLight,
                                    3 => ThicketDark,
                                    _ => green,
                                },
                                Ground.Water => shoreCell ? shore : water,
                                Ground.Marsh => (py % 6 < 1) ? hatch : white,
                                _ => white,
                            };
                            // Bare rock (rock value above 115, outside water and marsh) replaces
                            // whatever colour the ground chose.
                            if (cliff) col = rock;
                            // Byte offset of pixel (x * Scale + qx, py) in rows of m pixels, four
                            // bytes each.
                            int i = 4 * (py * m + x * Scale + qx);
                            px[i] = col.r; px[i + 1] = col.g; px[i + 2] = col.b; px[i + 3] = col.a;
                        }
                    }
                }
            });
        }

        /// <summary>Symbols for the made things.</summary>
        static void MadeThings(MapCanvas c, List<Things.Thing> things)
        {
            // Things of a kind not listed below draw nothing.
            foreach (var t in things)
            {
                float ca = MathF.Cos(t.Angle), sa = MathF.Sin(t.Angle);
                // Maps a point in the thing's own frame (u along its angle, v across) to map
                // pixels by rotating by t.Angle about the thing's position.
                PointF At(float u, float v) => P(t.X + ca * u - sa * v, t.Y + sa * u + ca * v);
                switch (t.Kind)
                {
                    case Things.Kind.Ruin:
                    {
                        // The building footprint, dashed.
                        c.Dashed(new List<PointF> {
                                 At(-t.HalfL, -t.HalfW), At(t.HalfL, -t.HalfW),
                                 At(t.HalfL, t.HalfW), At(-t.HalfL, t.HalfW),
                                 At(-t.HalfL, -t.HalfW) }, 1.4f, Black, dash: 4f, gap: 2f);
                        break;
                    }
                    case Things.Kind.Fence:
                    {
                        // A black line with a crossbar every 7 cells.
                        var pts = t.Line.ConvertAll(q => P(q.X, q.Y));
                        c.Lines(pts, 0.9f, Black);
                        // bar is the distance along the whole fence to the next crossbar, starting
                        // at 3 cells; placed is the length of the segments already passed, so the
                        // spacing carries over corners. With segments of 5 and 10 cells, bars fall
                        // at 3 cells (0.6 along the first) and 10 cells (0.5 along the second),
                        // and 17 is past the end.
                        float bar = 3f, placed = 0f;
                        for (int i = 1; i < t.Line.Count; i++)
                        {
                            float dx0 = t.Line[i - 1].X, dy0 = t.Line[i - 1].Y;
                            float dx = t.Line[i].X - dx0, dy = t.Line[i].Y - dy0;
                            float len = MathF.Sqrt(dx * dx + dy * dy);
                            // Zero-length segments are skipped so the division below is never by
                            // zero.
                            if (len < 1e-4f) continue;
                            for (; bar <= placed + len; bar += 7f)
                            {
                                float at = (bar - placed) / len;
                                float px = dx0 + dx * at, py = dy0 + dy * at;
                                PointF a = P(px, py);
                                // The crossbar runs 1.6 cells along the normal (−dy, dx) of the
                                // segment direction.
                                c.Line(a.X, a.Y,
                                       a.X - dy / len * 1.6f * Scale,
                                       a.Y + dx / len * 1.6f * Scale,
                                       0.9f, Black);
                            }
                            placed += len;
                        }
                        break;
                    }
                    case Things.Kind.StoneWall:
                    {
                        var pts = t.Line.ConvertAll(q => P(q.X, q.Y));
                        c.Dashed(pts, 1.8f, Black, dash: 3f, gap: 1.5f);
                        break;
                    }
                    case Things.Kind.Cairn:
                    {
                        var q = At(0, 0);
                        c.Ring(q.X, q.Y, 4.4f, 1.4f, Black);
                        break;
                    }
                    case Things.Kind.Tower:
                    {
                        var q = At(0, 0);
                        c.Ring(q.X, q.Y, 4.8f, 1.2f, Black);
                        c.Disc(q.X, q.Y, 1.6f, Black);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Each inner list is one line of poles. The wire joins them, and every pole gets a
        /// crossbar across the direction from its previous to its next pole; the end poles use
        /// their one neighbour.
        /// </summary>
        static void Power(MapCanvas c, List<List<PowerLines.Pole>> lines)
        {
            const float halfCross = 2.2f;
            foreach (var seg in lines)
            {
                var pts = seg.ConvertAll(p => P(p.X, p.Y));
                c.Lines(pts, 0.8f, Black);
                for (int i = 0; i < seg.Count; i++)
                {
                    var before = seg[System.Math.Max(0, i - 1)];
                    var after = seg[System.Math.Min(seg.Count - 1, i + 1)];
                    float dx = after.X - before.X, dy = after.Y - before.Y;
                    // The 0.01 floor keeps a one-pole line from dividing by zero; its crossbar
                    // then has zero length.
                    float l = MathF.Max(0.01f, MathF.Sqrt(dx * dx + dy * dy));
                    PointF o = P(seg[i].X, seg[i].Y);
                    // Half-crossbar vector of 2.2 cells along the normal, so each bar is 4.4
                    // cells, or 8.8 pixels, long.
                    float px = -dy / l * halfCross * Scale, py = dx / l * halfCross * Scale;
                    c.Line(o.X - px, o.Y - py, o.X + px, o.Y + py, 0.8f, Black);
                }
            }
        }

        /// <summary>
        /// Traces contours over squares two cells wide from their four corner heights and adds form
        /// lines near gullies. It keeps at most one slope tick per 75-cell square, then adds ticks
        /// around depressions.
        /// </summary>
        static void Contours(MapCanvas c, World w)
        {
            // Near gullies a form line is added at the half-interval.
            var gullies = w.Features.FindAll(f => f.Kind == FeatureKind.Gully);
            // Tests a point against each gully in the gully's own frame: within 0.7 of its length
            // along the axis and within 28 cells (5 × 5.6) across.
            bool NearGully(float u, float v)
            {
                foreach (var g in gullies)
                {
                    float du = u - g.X, dv = v - g.Y;
                    float a = du * MathF.Cos(g.Angle) + dv * MathF.Sin(g.Angle);
                    float b = -du * MathF.Sin(g.Angle) + dv * MathF.Cos(g.Angle);
                    if (MathF.Abs(a) < g.Length * 0.7f && MathF.Abs(b) < Equidistance * 5.6f) return true;
                }
                return false;
            }

            int n = w.Size;
            // For even n the far corner x1 reaches at most 2 × (n/2 − 2) + 2 = n − 2, so corner
            // indices stay inside the grid.
            int cells = n / 2 - 1;          // work on cells two wide
            var hits = new PointF[4];
            // slope tick candidate per 75-cell square: point, down-hill, squared distance.
            int res = n / 75 + 1;
            var marks = new (PointF P, PointF Down, float H)?[res * res];
            for (int y = 0; y < cells; y++)
            {
                for (int x = 0; x < cells; x++)
                {
                    float x0 = x * 2, y0 = y * 2, x1 = x0 + 2, y1 = y0 + 2;
                    float h00 = w.MapHeight((int)y0 * n + (int)x0);
                    float h10 = w.MapHeight((int)y0 * n + (int)x1);
                    float h11 = w.MapHeight((int)y1 * n + (int)x1);
                    float h01 = w.MapHeight((int)y1 * n + (int)x0);
                    float minH = MathF.Min(MathF.Min(h00, h10), MathF.Min(h11, h01));
                    float maxH = MathF.Max(MathF.Max(h00, h10), MathF.Max(h11, h01));

                    // Visits every multiple of Equidistance from the first at or above the lowest
                    // corner up to the highest corner.
                    for (int v = (int)MathF.Ceiling(minH / Equidistance);
                         v * Equidistance <= maxH;
                         v++)
                    {
                        float level = v * Equidistance;
                        // A level equal to the lowest corner has no corner below it and so cannot
                        // cross the square.
                        if (level <= minH) continue;

                        // Two hits make one segment; four mean a saddle, joined top–right and
                        // bottom–left by the order Crossings returns them in.
                        int hitCount = Crossings(level, h00, h10, h11, h01, x0, y0, x1, y1, 2, hits);
                        // Every fifth level, a multiple of 25, is an index contour at double
                        // width.
                        float width = v % 5 == 0 ? 2.6f : 1.3f;
                        if (hitCount >= 2) c.Line(hits[0], hits[1], width, Brown, true);
                        if (hitCount == 4) c.Line(hits[2], hits[3], width, Brown, true);

                        // Saddle squares never supply a slope tick.
                        if (hitCount == 2)
                        {
                            // Keep the contour midpoint nearest a hashed spot
                            // in this square as its slope tick.
                            int gx = (int)x0 / 75, gy = (int)y0 / 75, gi = gy * res + gx;
                            // The hashed spot lies in the middle half of the 75-cell square: each
                            // coordinate sits 0.25 to 0.75 of the way across, taken from one of
                            // the hash's low two bytes.
                            uint hh = Px.Hash(gx * 31 + 7, gy * 17 + 3);
                            var at = new PointF(gx * 75 + 75 * (0.25f + 0.5f * (hh & 255) / 255),
                                                gy * 75 + 75 * (0.25f + 0.5f * ((hh >> 8) & 255) / 255));
                            var m = new PointF((hits[0].X + hits[1].X) / 2, (hits[0].Y + hits[1].Y) / 2);
                            // The segment midpoint is in pixels, so it is halved back to cells
                            // before its squared distance to the spot is taken.
                            float d = (m.X / 2 - at.X) * (m.X / 2 - at.X)
                                    + (m.Y / 2 - at.Y) * (m.Y / 2 - at.Y);
                            float gx2 = (h10 + h11 - h00 - h01) / 2;  // heights rise to the right
                            float gy2 = (h01 + h11 - h00 - h10) / 2;  // heights rise downwards
                            float mag = MathF.Sqrt(gx2 * gx2 + gy2 * gy2);
                            // The tick points against the height gradient; flat squares with a
                            // gradient below 1e-4 are skipped, and a nearer midpoint replaces the
                            // square's current candidate.
                            if (mag > 1e-4f && (marks[gi] == null || d < marks[gi].Value.H))
                                marks[gi] = (m, new PointF(-gx2 / mag, -gy2 / mag), d);
                        }
                    }

                    // A form line at the half-interval near gullies.
                    float half = (MathF.Floor(minH / Equidistance + 0.5f) + 0.5f) * Equidistance;
                    // half is the first half-interval level above minH: minH = 12 gives 12.5 and
                    // minH = 13 gives 17.5. Only that one level is drawn, and squares where x + y
                    // is divisible by 4 are skipped to break the line.
                    if (half > minH && half <= maxH && ((x + y) & 3) != 0
                        && NearGully(x0 + 1, y0 + 1))
                    {
                        int m = Crossings(half, h00, h10, h11, h01, x0, y0, x1, y1, 2, hits);
                        if (m >= 2) c.Line(hits[0], hits[1], 1f, Brown, true);
                        if (m == 4) c.Line(hits[2], hits[3], 1f, Brown, true);
                    }
                }
            }
            // Candidates more than 30 cells from their square's spot are dropped.
            foreach (var m in marks)
                if (m != null && m.Value.H < 30 * 30)
                    SlopeLine(c, m.Value.P, m.Value.Down);

            DepressionTicks(c, w);
        }

        /// <summary>A tick at <paramref name="p"/>, pointing down the slope
        /// <paramref name="down"/>.</summary>
        static void SlopeLine(MapCanvas c, PointF p, PointF down)
        {
            // down is a unit vector, so the tick is TickLength pixels long from p.
            c.Line(p, new PointF(p.X + down.X * TickLength, p.Y + down.Y * TickLength),
                   TickWidth, Brown, false);
        }

        /// <summary>Slope ticks around depressions: from a spot whose surroundings are
        /// nowhere lower, ticks on four headings where the ground first reaches the
        /// next contour level, pointing back down into the hollow.</summary>
        static void DepressionTicks(MapCanvas c, World w)
        {
            // Tests a spot every 4 cells, 24 cells in from each edge, skipping water.
            int n = w.Size;
            // Heights are read with coordinates truncated and clamped into the grid.
            float H(float x, float y) =>
                w.MapHeight(Math.Clamp((int)y, 0, n - 1) * n + Math.Clamp((int)x, 0, n - 1));
            var placed = new List<PointF>();
            const int margin = 24, step = 4;
            const float close = 8f, reach = 20f;
            for (int y = margin; y < n - margin; y += step)
            {
                for (int x = margin; x < n - margin; x += step)
                {
                    if (w.GroundAt(x, y) == Ground.Water) continue;
                    float h = H(x, y);
                    // cMax is the next contour level strictly above h: h = 12 gives 15, and h = 15
                    // gives 20.
                    float cMax = (MathF.Floor(h / Equidistance) + 1) * Equidistance;
                    // Ground all round, near and far, must be no lower, and the far
                    // ring must reach the next contour level.
                    bool rim = true;
                    float maxR = float.MaxValue;
                    // Sixteen headings 22.5° apart. A point 8 cells out that is below h rejects
                    // the spot at once, and so does a point 20 cells out below h. maxR keeps the
                    // lowest far height for the comparison with cMax.
                    for (int i = 0; i < 16 && rim; i++)
                    {
                        float a = i * MathF.PI / 8;
                        float dx = MathF.Cos(a), dy = MathF.Sin(a);
                        if (H(x + dx * close, y + dy * close) < h) { rim = false; break; }
                        float far = H(x + dx * reach, y + dy * reach);
                        if (far < h) rim = false;
                        maxR = MathF.Min(maxR, far);
                    }
                    if (!rim || maxR < cMax) continue;
                    // Spots within 15 cells of an accepted one are dropped, so one hollow gets one
                    // set of ticks.
                    bool near = false;
                    foreach (var q in placed)
                        if ((q.X - x) * (q.X - x) + (q.Y - y) * (q.Y - y) < 15 * 15)
                        { near = true; break; }
                    if (near) continue;
                    placed.Add(new PointF(x, y));
                    // Headings d = 0 to 3 are up, right, down and left on the map.
                    for (int d = 0; d < 4; d++)
                    {
                        int dx = d == 1 ? 1 : d == 3 ? -1 : 0;
                        int dy = d == 2 ? 1 : d == 0 ? -1 : 0;
                        // Walks out in half-cell steps, up to 20 cells, to the first height at or
                        // above cMax and puts a tick there pointing back towards the spot.
                        for (float s = 0.5f; s <= 20f; s += 0.5f)
                        {
                            if (H(x + dx * s, y + dy * s) < cMax) continue;
                            SlopeLine(c, P(x + dx * s, y + dy * s), new PointF(-dx, -dy));
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>Intersections of level <paramref name="v"/> with the cell's
        /// four edges; returns the count, corners ordered for a consistent split.</summary>
        static int Crossings(float v, float a, float b, float c, float d,
                             float x0, float y0, float x1, float y1, int step, PointF[] hits)
        {
            // Corners a, b, c and d are top-left, top-right, bottom-right and bottom-left, and
            // edges are tested top, right, bottom, left. An edge counts when exactly one end is
            // below v, and the crossing is placed by linear interpolation: a = 3, b = 7 and v = 5
            // give x0 + 0.5 × step on the top edge. Around the closed square the count is always
            // 0, 2 or 4, returned in pixels through the class-level P.
            int n = 0;
            if (a < v != b < v) hits[n++] = P(x0 + (v - a) / (b - a) * step, y0);
            if (b < v != c < v) hits[n++] = P(x1, y0 + (v - b) / (c - b) * step);
            if (c < v != d < v) hits[n++] = P(x1 - (v - c) / (d - c) * step, y1);
            if (d < v != a < v) hits[n++] = P(x0, y1 - (v - d) / (a - d) * step);
            return n;
        }

        /// <summary>Form lines for a knoll. When the contour level just under the summit
        /// already closes round it within reach, nothing more is drawn. Otherwise the
        /// lowest level, down to the knoll's size below the summit, whose ground still
        /// closes round the summit is drawn over the closed area. Returns false when the
        /// knoll is too near the edge or no such level is found.</summary>
        static bool KnollForm(MapCanvas c, World w, Feature f)
        {
            int n = w.Size;
            float reach = f.Radius * 1.4f;                // how far a closed level may spread
            int r = (int)MathF.Ceiling(reach) + 2;        // scratch half-side
            int cx = (int)f.X, cy = (int)f.Y;
            // Knolls too near an edge give up here, so that flood and drawing reads stay in the
            // grid.
            if (cx - r < 1 || cy - r < 1 || cx + r >= n - 2 || cy + r >= n - 2) return false;
            int tx = cx, ty = cy;
            float H(int x, int y) => w.MapHeight(y * n + x);

            // Flood from the summit over ground at or above a level; the level closes
            // if the flood stays within reach.
            var inside = new bool[(2 * r + 1) * (2 * r + 1)];
            int side = 2 * r + 1;
            // Depth-first flood over 4-neighbours from the summit (tx, ty) onto cells at or above
            // v; a cell beyond reach fails the level when it is popped. Only cells within reach
            // push neighbours, so every marked cell lies within reach + 1 of the centre and inside
            // the scratch grid of half-side r.
            bool Closes(float v)
            {
                Array.Clear(inside, 0, inside.Length);
                var q = new Stack<(int, int)>();
                q.Push((tx, ty)); inside[(ty - cy + r) * side + tx - cx + r] = true;
                while (q.Count > 0)
                {
                    var (x, y) = q.Pop();
                    if ((x - cx) * (x - cx) + (y - cy) * (y - cy) > reach * reach) return false;
                    foreach (var (a, b) in new[] { (x - 1, y), (x + 1, y), (x, y - 1), (x, y + 1) })
                    {
                        int k = (b - cy + r) * side + a - cx + r;
                        if (inside[k] || H(a, b) < v) continue;
                        inside[k] = true; q.Push((a, b));
                    }
                }
                return true;
            }
            // Whether a cell was reached by the last Closes call; cells off the scratch grid count
            // as outside.
            bool In(int x, int y)
            {
                int i = x - cx + r, j = y - cy + r;
                return i >= 0 && j >= 0 && i < side && j < side && inside[j * side + i];
            }

            // The summit: highest point inside the knoll's radius.
            for (int y = cy - (int)f.Radius; y <= cy + (int)f.Radius; y++)
                for (int x = cx - (int)f.Radius; x <= cx + (int)f.Radius; x++)
                    if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= f.Radius * f.Radius
                        && H(x, y) > H(tx, ty)) { tx = x; ty = y; }
            // crest is the height of the summit found above: the highest cell within Radius,
            // starting from the centre, with ties keeping the earlier cell.
            float crest = H(tx, ty);

            // The contour just under the summit may already ring the knoll; otherwise
            // step down in quarter cells to the lowest level that still closes.
            float ownSeat = MathF.Floor(crest / Equidistance) * Equidistance;
            // The contour just below the crest, for example 20 for a crest of 23.4, counts when it
            // lies at least 1 and less than Size below the summit and still closes. That level is
            // a multiple of Equidistance, which the contour pass draws, so nothing is added here.
            if (crest - ownSeat >= 1f && crest - ownSeat < f.Size && Closes(ownSeat))
                return true;
            // Steps down by 0.25 from 1 below the crest towards Size below it and keeps the last
            // level that still closes; a crest of 23.4 tries 22.4, 22.15, 21.9 and so on.
            float lowest = float.NaN;
            for (float v = crest - 1f; v >= crest - f.Size; v -= 0.25f)
            {
                if (!Closes(v)) break;
                lowest = v;
            }
            // No level is found when the level 1 below the crest already leaks out, or when Size
            // is under 1. Closes runs again for lowest because the last failing call left inside
            // filled with its own leaked flood.
            if (float.IsNaN(lowest) || !Closes(lowest)) return false;

            // Draw the level over the cells the flood reached, leaving gaps.
            var hits = new PointF[4];
            const int step = 2;
            // Squares two cells wide on even coordinates are traced wherever any corner was
            // flooded, and one in four by (x + y) / 2 is skipped to leave gaps.
            for (int y = (cy - r) / step * step; y <= cy + r; y += step)
            {
                for (int x = (cx - r) / step * step; x <= cx + r; x += step)
                {
                    if (!(In(x, y) || In(x + step, y) || In(x + step, y + step) || In(x, y + step)))
                        continue;
                    if (((x / step + y / step) & 3) == 0) continue;
                    int m = Crossings(lowest, H(x, y), H(x + step, y), H(x + step, y + step), H(x, y + step),
                                      x, y, x + step, y + step, step, hits);
                    if (m >= 2) c.Line(hits[0], hits[1], 1f, Brown, true);
                    if (m == 4) c.Line(hits[2], hits[3], 1f, Brown, true);
                }
            }
            return true;
        }

        /// <summary>
        /// Features of kinds not listed draw nothing; knolls under size 4, or whose form lines
        /// fail, become a brown dot 4 pixels in radius.
        /// </summary>
        static void Features(MapCanvas c, World w)
        {
            foreach (var f in w.Features)
            {
                var p = P(f.X, f.Y);
                switch (f.Kind)
                {
                    case FeatureKind.Knoll:
                        // Form lines where they can be found; otherwise a brown dot.
                        if (f.Size < 4f || !KnollForm(c, w, f))
                            c.Disc(p.X, p.Y, 4f, Brown);
                        break;
                    case FeatureKind.Crag:
                        // A brown arc.
                        c.Ring(p.X, p.Y, 5.2f, 3.2f, Brown, 20, 140);
                        break;
                    case FeatureKind.Tree:
                        // The tree dot radius grows with size: 1.2 + 0.45 × Size cells, so Size 2
                        // gives 2.1 cells, or 4.2 pixels.
                        c.Disc(p.X, p.Y, (1.2f + f.Size * 0.45f) * Scale, Black);
                        break;
                    case FeatureKind.Cliff:
                        // A black line with ticks along one side.
                        {
                            float cx = MathF.Cos(f.Angle), cy = MathF.Sin(f.Angle);
                            float nx = -cy, ny = cx;
                            // h is the half-length in cells: 1.5 short of half the feature length,
                            // but at least 4.
                            float h = MathF.Max(f.Length / 2 - 1.5f, 4f);
                            c.Line(P(f.X - cx * h, f.Y - cy * h), P(f.X + cx * h, f.Y + cy * h), 2.8f, Black, false);
                            // About one tick per 4 cells, at least two, each at the centre of one
                            // of n equal parts: Length 20 gives h = 8.5, n = 4 and ticks at
                            // −6.375, −2.125, 2.125 and 6.375 cells along.
                            int n = Math.Max(2, (int)(2 * h / 4));
                            for (int i = 0; i < n; i++)
                            {
                                float t = -h + 2 * h * (i + 0.5f) / n;
                                PointF a = P(f.X + cx * t, f.Y + cy * t);
                                // Each tick runs 2.6 cells towards −(nx, ny), always the same side
                                // of the line.
                                c.Line(a.X, a.Y,
                                       a.X - nx * 2.6f * Scale, a.Y - ny * 2.6f * Scale,
                                       1.4f, Black);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Streams with a single point draw no line but still reach Spring, which drops them for
        /// having under four points.
        /// </summary>
        static void Streams(MapCanvas c, World w)
        {
            foreach (var s in w.Streams)
                if (s.Count > 1)
                    c.Lines(Scaled(s), 2.7f, Blue);
            foreach (var s in w.Streams)
                Spring(c, w, s);
        }

        /// <summary>A half ring at the head of a stream, opened towards its flow, unless
        /// the head is near the edge or within 3 cells of water.</summary>
        static void Spring(MapCanvas c, World w, List<PointF> s)
        {
            // Streams of under four points get no spring, nor do heads within 6 cells of an edge.
            if (s.Count < 4) return;
            int n = w.Size;
            var src = s[0];
            if (src.X < 6 || src.Y < 6 || src.X > n - 7 || src.Y > n - 7) return;
            // Scans the 7 by 7 cell block centred on the head, skipping cells off the grid.
            for (int y = (int)src.Y - 3; y <= src.Y + 3; y++)
                for (int x = (int)src.X - 3; x <= src.X + 3; x++)
                    if (x >= 0 && y >= 0 && x < n && y < n && w.G[y * n + x] == Ground.Water)
                        return;                    // an existing stream, not a spring
            // The flow direction runs from the head to the ninth point, or the last for short
            // streams, converted to degrees; Ring receives it as bearing + 90 with 180.
            var o = s[Math.Min(s.Count - 1, 8)];
            float bearing = MathF.Atan2(o.Y - src.Y, o.X - src.X) * 180 / MathF.PI;
            var p = P(src.X, src.Y);
            c.Ring(p.X, p.Y, SpringR * Scale, 2.7f, Blue, bearing + 90, 180);
        }

        static void Paths(MapCanvas c, World w)
        {
            // Narrowest kinds first.
            var order = new[] { PathKind.Footpath, PathKind.Track, PathKind.Forest };
            // For each kind in turn, every path of that kind with at least two points is split by
            // OverRock and drawn run by run, so footpaths come before tracks and tracks before
            // forest paths.
            foreach (var kind in order)
                for (int i = 0; i < w.Paths.Count; i++)
                    if (w.PathKinds[i] == kind && w.Paths[i].Count >= 2)
                        foreach (var seg in OverRock(w, w.Paths[i]))
                        {
                            // Over bare rock a path is drawn as a footpath.
                            var pts = Scaled(seg.Pts);
                            var k = seg.Bare ? PathKind.Footpath : kind;
                            // Wider kinds get wider lines with their own dash pattern: forest 5.2
                            // pixels with 0.7-pixel gaps, track 3.8 with 1, footpath 2.7 with 1.4.
                            if (k == PathKind.Forest)
                                c.Dashed(pts, 5.2f, Black, dash: 5.7f, gap: 0.7f);
                            else if (k == PathKind.Track)
                                c.Dashed(pts, 3.8f, Black, dash: 8f, gap: 1f);
                            else
                                c.Dashed(pts, 2.7f, Black, dash: 5.5f, gap: 1.4f);
                        }
        }

        /// <summary>Bridges: a line on each side of the crossing, each with its ends
        /// splayed outwards.</summary>
        static void Bridges(MapCanvas c, World w)
        {
            foreach (var b in w.Bridges)
            {
                // Unit vector along the crossing, with the length floored at 0.001 so a
                // zero-length bridge does not divide by zero.
                float dx = b.B.X - b.A.X, dy = b.B.Y - b.A.Y;
                float len = MathF.Max(1e-3f, MathF.Sqrt(dx * dx + dy * dy));
                dx /= len; dy /= len;    // along
                // Each side line is at least 7.5 cells long: a 4-cell crossing still gets half =
                // 3.75.
                float half = MathF.Max(len, 7.5f) / 2;
                float mx = (b.A.X + b.B.X) / 2, my = (b.A.Y + b.B.Y) / 2;
                float nx = -dy, ny = dx; // across
                foreach (int side in new[] { -1, 1 })
                {
                    // The two lines run 2.6 cells to either side of the crossing's midpoint.
                    float ox = mx + nx * side * 2.6f, oy = my + ny * side * 2.6f;
                    var p = P(ox - dx * half, oy - dy * half);
                    var q = P(ox + dx * half, oy + dy * half);
                    c.Line(p.X, p.Y, q.X, q.Y, 2.7f, Black);
                    // A splayed end at each end of the line.
                    foreach (int end in new[] { -1, 1 })
                    {
                        var t = end < 0 ? p : q;
                        // Each splayed end reaches 1.26 cells further along and 1.26 cells (1.8 ×
                        // 0.7) further outward than its line's end.
                        var u = P(ox + dx * end * (half + 1.26f) + nx * side * 1.8f * 0.7f,
                                  oy + dy * end * (half + 1.26f) + ny * side * 1.8f * 0.7f);
                        c.Line(t.X, t.Y, u.X, u.Y, 2.7f, Black);
                    }
                }
            }
        }

        /// <summary>Split a path into runs, each flagged by whether it lies on bare rock;
        /// bare stretches shorter than <see cref="RockLeast"/> do not count.</summary>
        static List<(List<PointF> Pts, bool Bare)> OverRock(World w, List<PointF> path)
        {
            const float step = RockStep;            // sampling along the line
            const float leastBare = RockLeast;      // shorter bare stretches are ignored
            // Samples start at the first vertex and add points at most RockStep apart along each
            // segment, ending on each vertex, each with its own bare-rock flag.
            var samples = new List<PointF> { path[0] };
            var bare = new List<bool> { w.OnBareRock(path[0].X, path[0].Y) };
            for (int i = 1; i < path.Count; i++)
            {
                var a = path[i - 1]; var b = path[i];
                float n = MathF.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                // A 2.5-cell segment gets k = 3 samples; a zero-length one still adds its end
                // point once.
                int k = Math.Max(1, (int)MathF.Ceiling(n / step));
                for (int j = 1; j <= k; j++)
                {
                    var p = new PointF(a.X + (b.X - a.X) * j / k, a.Y + (b.Y - a.Y) * j / k);
                    samples.Add(p); bare.Add(w.OnBareRock(p.X, p.Y));
                }
            }
            // Merge runs of bare samples shorter than leastBare into not-bare.
            for (int i = 0; i < bare.Count; i++)
                if (bare[i])
                {
                    // l sums the distances within a run of bare samples, so a lone bare sample has
                    // l = 0 and is always cleared. With samples one cell apart, three in a row (l
                    // = 2) are cleared and five (l = 4) are kept.
                    int j = i; float l = 0;
                    while (j + 1 < bare.Count && bare[j + 1]) { l += Dist(samples[j], samples[j + 1]); j++; }
                    if (l < leastBare) for (int k = i; k <= j; k++) bare[k] = false;
                    i = j;
                }
            var segs = new List<(List<PointF>, bool)>();
            var cur = new List<PointF> { samples[0] };
            bool curBare = bare[0];
            for (int i = 1; i < samples.Count; i++)
            {
                cur.Add(samples[i]);
                // A flag change closes the current run at the changing sample, which also starts
                // the next run, so neighbouring runs share a point; the last sample closes the
                // final run.
                if (bare[i] != curBare || i == samples.Count - 1)
                {
                    if (cur.Count >= 2) segs.Add((cur, curBare));
                    cur = new List<PointF> { samples[i] }; curBare = bare[i];
                    // carry the last point so the runs stay contiguous
                }
            }
            // Only samples that give no run of two points, as from a single-point path, end up
            // here, and the path is returned whole as not bare.
            if (segs.Count == 0) segs.Add((new List<PointF>(path), false));
            return segs;
        }

        static float Dist(PointF a, PointF b) { float dx = b.X - a.X, dy = b.Y - a.Y; return MathF.Sqrt(dx * dx + dy * dy); }

        static List<PointF> Scaled(List<PointF> pts) => pts.ConvertAll(p => P(p.X, p.Y));

        /// <summary>The course: purple start triangle pointing at the first control,
        /// legs, control circles with their numbers and a double finish circle. With
        /// <paramref name="upTo"/> the course is drawn up to and including that control;
        /// otherwise in full. Points arrive in map cells and are shifted by
        /// <paramref name="ox"/>, <paramref name="oy"/> after scaling.</summary>
        static void Overprint(MapCanvas c, Course course, int upTo = int.MaxValue, float ox = 0, float oy = 0)
        {
            // Shadows the class-level P so the crop offset is subtracted after scaling.
            PointF P(float x, float y) => new(x * Scale - ox, y * Scale - oy);
            var all = new List<PointF>(course.Points());
            // The finish is drawn when upTo reaches the last point; with the default int.MaxValue
            // the full list is used, and upTo + 1 is never computed.
            bool drawFinish = upTo >= all.Count - 1;
            // list holds the start and controls 1 to upTo, so upTo = 3 gives four points.
            var list = drawFinish ? all : all.GetRange(0, upTo + 1);

            var start = P(list[0].X, list[0].Y);
            // The triangle points at the first control of the full list whatever upTo is, so a
            // course needs at least two points.
            var first = P(all[1].X, all[1].Y);
            float ang = MathF.Atan2(first.Y - start.Y, first.X - start.X);

            // Distance from the start to each triangle vertex: 52 / √3 × 2 ≈ 60 pixels.
            float circum = TriangleSide / MathF.Sqrt(3) * 2;
            var tri = new List<PointF>();
            // Four vertices, the last repeating the first to close the outline; vertex 0 faces the
            // first control and gets a disc.
            for (int i = 0; i <= 3; i++)
                tri.Add(new PointF(
                    start.X + MathF.Cos(ang + i * MathF.PI * 2 / 3) * circum,
                    start.Y + MathF.Sin(ang + i * MathF.PI * 2 / 3) * circum));
            c.Lines(tri, 4.8f, Purple, false);
            c.Disc(tri[0].X, tri[0].Y, 2.4f, Purple);

            float r = CircleR * Scale;
            for (int i = 1; i < list.Count; i++)
            {
                var p0 = P(list[i - 1].X, list[i - 1].Y);
                var p1 = P(list[i].X, list[i].Y);
                float segX = p1.X - p0.X, segY = p1.Y - p0.Y;
                float segLen = MathF.Sqrt(segX * segX + segY * segY);
                // Each leg is cut back at its start by 0.6 × circum (about 36 pixels) on the first
                // leg, or otherwise by the 37.5-pixel circle radius. At its end it is cut by the
                // radius, or by 1.4 times it at the finish.
                float a = i == 1 ? circum * 0.6f : r;
                float b = i == list.Count - 1 && drawFinish ? r * 1.4f : r;
                // Legs whose end circles overlap get no line.
                if (segLen > a + b)
                    c.Line(p0.X + segX / segLen * a, p0.Y + segY / segLen * a,
                           p1.X - segX / segLen * b, p1.Y - segY / segLen * b, 4.8f, Purple);
            }

            // Control rings skip the start and, when the finish is drawn, the finish point.
            for (int i = 1; i < (drawFinish ? list.Count - 1 : list.Count); i++)
            {
                var p = P(list[i].X, list[i].Y);
                c.Ring(p.X, p.Y, r, 4.8f, Purple);
                var prev = P(list[i - 1].X, list[i - 1].Y);
                var next = i + 1 < list.Count ? P(list[i + 1].X, list[i + 1].Y)
                                              : p;  // for the last control, code opposite its approach
                // The number goes on the side pointing away from both legs, the sum of the vectors
                // from the neighbours to the control; a sum shorter than 1 pixel falls back to up
                // and right.
                float dx = p.X - prev.X + (p.X - next.X), dy = p.Y - prev.Y + (p.Y - next.Y);
                float l = MathF.Sqrt(dx * dx + dy * dy);
                if (l < 1f) { dx = 1; dy = -1; l = 1.41f; }
                string code = i.ToString();
                // The x offset grows with the digit count: "12" gives adv = 64 and an offset of r
                // + 38.4 = 75.9 pixels along dx, while y always uses r + 33.
                float adv = code.Length * 27 + 10;
                c.Text(code, p.X + dx / l * (r + adv * .6f), p.Y + dy / l * (r + 33), 34, 7, Purple);
            }

            if (drawFinish)
            {
                var fin = P(list[^1].X, list[^1].Y);
                // The finish gets two rings, at the circle radius and at 1.4 times it, matching
                // the 1.4 × r cut-back of the last leg.
                c.Ring(fin.X, fin.Y, r, 4.8f, Purple);
                c.Ring(fin.X, fin.Y, r * 1.4f, 4.8f, Purple);
            }
        }
    }
}
