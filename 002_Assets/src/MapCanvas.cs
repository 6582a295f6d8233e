using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using UnityEngine;

namespace GameOrient
{
    // CPU rasteriser for lines, dashes, discs, arcs and digits into an RGBA buffer.
    // Anti-aliasing is analytic (coverage is the signed distance clamped to a pixel).
    // Every shape carries the rectangle it can touch, and the work runs in horizontal
    // bands with their own shape lists, so the bands share nothing but disjoint byte
    // ranges; results do not depend on the thread count.
    internal sealed class MapCanvas
    {
        public readonly int W, H;
        public readonly byte[] Px; // w*h*4, RGBA

        public MapCanvas(int w, int h)
        {
            W = w; H = h;
            Px = new byte[w * h * 4];
        }

        public void Line(PointF a, PointF b, float width, Color32 col, bool round = true)
            => Line(a.X, a.Y, b.X, b.Y, width, col, round);
        public void Line(float ax, float ay, float bx, float by, float width, Color32 col, bool round = true)
            => shapes.Add(new Shape { Kind = round ? Kind.Round : Kind.Flat, Ax = ax, Ay = ay, Bx = bx, By = by, Half = width / 2, Col = col });

        // A path. With round caps off the corners are filled by a disc each, because a flat
        // cap is only a flush end; with the caps on, every join is the cap's own rounding.
        public void Lines(List<PointF> pts, float width, Color32 col, bool round = true)
        {
            for (int i = 1; i < pts.Count; i++)
            {
                Line(pts[i - 1], pts[i], width, col, round);
                if (!round && i < pts.Count - 1)
                    Disc(pts[i].X, pts[i].Y, width / 2, col);
            }
        }

        // Dashes by arc length across the whole line, so a turn does not put a gap in it.
        public void Dashed(List<PointF> pts, float width, Color32 col, float dash, float gap)
        {
            float on_ = dash * width, off_ = gap * width, phase = 0;
            bool ink = true;
            for (int i = 1; i < pts.Count; i++)
            {
                float dx = pts[i].X - pts[i - 1].X, dy = pts[i].Y - pts[i - 1].Y, len = MathF.Sqrt(dx * dx + dy * dy), pos = 0;
                if (len < 1e-4f) continue;
                while (pos < len)
                {
                    float run = (ink ? on_ : off_) - phase, stop = MathF.Min(len, pos + run);
                    if (ink) Line(pts[i - 1].X + dx * pos / len, pts[i - 1].Y + dy * pos / len, pts[i - 1].X + dx * stop / len, pts[i - 1].Y + dy * stop / len, width, col, round: false);
                    phase += stop - pos;
                    pos = stop;
                    if (phase >= (ink ? on_ : off_) - 1e-4f) { ink = !ink; phase = 0; }
                }
                // A bend inside a dash gets a disc, so the flat-ended pieces join.
                if (ink && phase > 0 && i < pts.Count - 1) Disc(pts[i].X, pts[i].Y, width / 2, col);
            }
        }

        public void Disc(float x, float y, float r, Color32 col)
            => shapes.Add(new Shape { Kind = Kind.Disc, Ax = x, Ay = y, R = r, Col = col });

        // An arc of a ring; from and sweep are in degrees.
        public void Ring(float x, float y, float r, float width, Color32 col, float from = 0, float sweep = 360)
            => shapes.Add(new Shape { Kind = Kind.Ring, Ax = x, Ay = y, R = r, Half = width / 2, From = from, Sweep = sweep, Col = col });

        // Digits as stroke outlines in em-space.
        static readonly float[][][] Digits = MakeDigits();
        static float[][][] MakeDigits()
        {
            float[] Oval(float cx, float cy, float rx, float ry)
            {
                float[] p = new float[2 * 25];
                for (int k = 0; k <= 24; k++)
                {
                    float a = k * 2 * MathF.PI / 24;
                    p[2 * k] = cx + MathF.Sin(a) * rx;
                    p[2 * k + 1] = cy - MathF.Cos(a) * ry;
                }
                return p;
            }
            float[] six = { 0.48f, .08f, .3f, 0, .12f, .08f, .03f, .35f, .03f, .7f, .12f, .93f, .28f, 1, .45f, .93f, .53f, .72f, .45f, .52f, .28f, .45f, .1f, .52f, .03f, .7f };
            float[] nine = new float[six.Length];
            for (int i = 0; i < six.Length; i += 2) { nine[i] = .55f - six[i]; nine[i + 1] = 1 - six[i + 1]; }
            return new[]
            {
                new[] { Oval(0.275f, 0.5f, 0.235f, 0.48f) }, // 0
                new[] { new[] { .1f, .22f, .33f, .02f, .33f, 1 } }, // 1
                new[] { new[] { .03f, .25f, .1f, .06f, .27f, .01f, .45f, .06f, .52f, .23f, .44f, .42f, .03f, .98f, .54f, .98f } }, // 2
                new[] { new[] { .03f, .09f, .2f, .01f, .4f, .03f, .5f, .2f, .42f, .38f, .22f, .46f, .45f, .55f, .53f, .75f, .45f, .93f, .25f, 1, .02f, .92f } }, // 3
                new[] { new[] { .4f, 1, .4f, .02f, .02f, .7f, .55f, .7f } }, // 4
                new[] { new[] { .5f, .02f, .1f, .02f, .05f, .44f, .25f, .38f, .45f, .45f, .53f, .67f, .45f, .9f, .25f, 1, .02f, .92f } }, // 5
                new[] { six }, // 6
                new[] { new[] { .02f, .02f, .54f, .02f, .2f, 1 } }, // 7
                new[] { Oval(0.275f, 0.25f, .2f, .23f), Oval(0.275f, 0.73f, .25f, .27f) }, // 8
                new[] { nine }, // 9
            };
        }

        public void Text(string digits, float x, float y, float height, float stroke, Color32 col)
        {
            float adv = 0.68f * height;
            float start = x - (digits.Length * adv - 0.13f * height) / 2, top = y - height / 2;
            for (int d = 0; d < digits.Length; d++)
            {
                if (digits[d] < '0' || digits[d] > '9') continue;
                float ox = start + d * adv;
                foreach (float[] glyph in Digits[digits[d] - '0'])
                    for (int k = 2; k < glyph.Length; k += 2)
                        Line(ox + glyph[k - 2] * height, top + glyph[k - 1] * height, ox + glyph[k] * height, top + glyph[k + 1] * height, stroke, col);
            }
        }

        // Shapes in submission order, each band taking the ones that reach it, so one pixel is
        // composited by the same sequence no matter how the image is cut.
        public void Draw()
        {
            const int Band = 32;
            int bands = (H + Band - 1) / Band;
            var inBand = new List<int>[bands];
            for (int b = 0; b < bands; b++) inBand[b] = new List<int>();
            for (int s = 0; s < shapes.Count; s++)
            {
                var (top, bottom) = Rows(shapes[s]);
                for (int b = Math.Max(0, top / Band); b <= Math.Min(bands - 1, bottom / Band); b++) inBand[b].Add(s);
            }
            Parallel.For(0, bands, b =>
            {
                int t = b * Band, e = Math.Min(H, t + Band) - 1;
                foreach (int s in inBand[b]) Fill(shapes[s], t, e);
            });
            shapes.Clear();
        }

        // How far a shape can ink outside its own bounds, in pixels.
        static float Reach(in Shape s) => s.Kind switch { Kind.Disc => s.R + 1, Kind.Ring => s.R + s.Half + 1, _ => s.Half + 1 };

        static (int, int) Rows(in Shape s)
        {
            float reach = Reach(s);
            bool seg = s.Kind == Kind.Round || s.Kind == Kind.Flat;
            float a = seg ? MathF.Min(s.Ay, s.By) : s.Ay, b = seg ? MathF.Max(s.Ay, s.By) : s.Ay;
            return ((int)MathF.Floor(a - reach), (int)MathF.Ceiling(b + reach));
        }

        void Fill(in Shape s, int top, int bottom)
        {
            float reach = Reach(s);
            bool seg = s.Kind == Kind.Round || s.Kind == Kind.Flat;
            int l = Math.Max(0, (int)MathF.Floor((seg ? MathF.Min(s.Ax, s.Bx) : s.Ax) - reach));
            int r = Math.Min(W - 1, (int)MathF.Ceiling((seg ? MathF.Max(s.Ax, s.Bx) : s.Ax) + reach));
            var (t, b) = Rows(s);
            int t0 = Math.Max(top, t), b0 = Math.Min(bottom, b);
            float dx = s.Bx - s.Ax, dy = s.By - s.Ay, len2 = dx * dx + dy * dy, len = MathF.Sqrt(len2), alpha = s.Col.a / 255f;
            for (int y = t0; y <= b0; y++)
            {
                float py = y + 0.5f;
                for (int x = l; x <= r; x++)
                {
                    float px = x + 0.5f, signed;
                    switch (s.Kind)
                    {
                        case Kind.Round: { float u = len2 > 0 ? Math.Clamp(((px - s.Ax) * dx + (py - s.Ay) * dy) / len2, 0, 1) : 0, ex = px - s.Ax - dx * u, ey = py - s.Ay - dy * u; signed = s.Half + 0.5f - MathF.Sqrt(ex * ex + ey * ey); break; }
                        case Kind.Flat:
                            // The segment measured along its own axis as well, so a dash end is
                            // flat without the round join's run-on.
                            if (len < 1e-4f) { signed = 0; break; }
                            float along = ((px - s.Ax) * dx + (py - s.Ay) * dy) / len, across = MathF.Abs((px - s.Ax) * dy - (py - s.Ay) * dx) / len;
                            signed = MathF.Min(s.Half + 0.5f - across, 0.5f - MathF.Max(-along, along - len)); break;
                        case Kind.Disc: { float ex = px - s.Ax, ey = py - s.Ay; signed = s.R + 0.5f - MathF.Sqrt(ex * ex + ey * ey); break; }
                        default: { float ex = px - s.Ax, ey = py - s.Ay; signed = s.Half + 0.5f - MathF.Abs(MathF.Sqrt(ex * ex + ey * ey) - s.R); if (signed > 0 && s.Sweep < 360 && (MathF.Atan2(ey, ex) * 180 / MathF.PI - s.From + 720) % 360 > s.Sweep) signed = 0; break; }
                    }
                    if (signed <= 0) continue;
                    float cov = MathF.Min(signed, 1) * alpha;
                    int i = 4 * (y * W + x);
                    // Non-premultiplied source-over into straight RGBA.
                    Px[i] = (byte)(Px[i] + (s.Col.r - Px[i]) * cov + .5f);
                    Px[i + 1] = (byte)(Px[i + 1] + (s.Col.g - Px[i + 1]) * cov + .5f);
                    Px[i + 2] = (byte)(Px[i + 2] + (s.Col.b - Px[i + 2]) * cov + .5f);
                    Px[i + 3] = (byte)(Px[i + 3] + (255 - Px[i + 3]) * cov + .5f);
                }
            }
        }

        enum Kind : byte { Round, Flat, Disc, Ring }

        struct Shape
        {
            public Kind Kind;
            public float Ax, Ay, Bx, By, R, Half, From, Sweep;
            public Color32 Col;
        }
        readonly List<Shape> shapes = new();
    }
}
