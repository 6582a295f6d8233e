/*
 * Builds procedural textures for ground-layer plants: a grass carpet, grass and sedge tufts,
 * cotton grass, heather, blueberry, fern and a set of wild flowers. Each public-facing method
 * creates its own Canvas with a base colour, a size and an integer, then draws the plant from
 * tapered line segments and rotated ovals. It returns the result through ToPixels with a display
 * label. Positions throughout come from values of c.R together with fixed geometry. The private
 * helpers Stem and FootLeaves work only on the canvas passed in, and they serve the three 64-wide,
 * FlowerH-high flower textures.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GameOrient
{
    /// <summary>Byggmester for teksturer av gress, starr, bregne, lyng, blåbær og markblomster.</summary>
    public static class PlantTextures
    {
        /// <summary>Høyden på de smale blomsterteksturene.</summary>
        internal const int FlowerH = 500;

        /// <summary>Det lave grasteppet i overgrunnen.</summary>
        internal static Pixels GrassCarpet()
        {
            // Roots sit on row 254 of the 256-high canvas, and every blade grows toward smaller y
            // by subtracting cos terms, so up on the canvas is negative y.
            Canvas c = new Canvas(128, 256, new Color(0.30f, 0.44f, 0.18f), 36);
            for (int i = 0; i < 70; i++)
            {
                // Root x stays within 4..124 so blade bases lie inside the 128-wide canvas; length
                // spans 153.6 to 250.88, up to almost the full height.
                Vector2 r = new Vector2(c.R(4f, 124f), 254f);
                float lean = c.R(-0.25f, 0.25f);
                float len = c.R(153.6f, 250.88f);
                float curve = c.R(-0.30f, 0.30f);
                Color tip = Draw.Lerp(new Color(0.31f, 0.40f, 0.17f), new Color(0.47f, 0.52f, 0.26f), c.R(0, 1));
                // When this c.R value is below 0.20 the green tip is replaced by a dry straw
                // shade.
                if (c.R(0, 1) < 0.20f) tip = Draw.Lerp(new Color(0.6f, 0.55f, 0.36f), new Color(0.7f, 0.64f, 0.44f), c.R(0, 1));
                // The midpoint colour is either a fixed pale straw or the tip lightened by 15%,
                // chosen by another c.R value.
                Color mid = c.R(0, 1) < 0.5f ? new Color(0.68f, 0.63f, 0.42f) : Draw.Lightened(tip, 0.15f);
                Vector2 p = r;
                for (int k = 1; k <= 6; k++)
                {
                    float t = k / 6f;
                    // Bend angle grows linearly with lean plus quadratically with curve; with lean
                    // 0.2 and curve 0.3 the tip segment ends at 0.5 rad from vertical.
                    float a = lean * t + curve * t * t;
                    // Each joint is measured from the root, not from the previous joint, so the
                    // six points lie on a smooth curve of total length len.
                    Vector2 n = r + new Vector2(Mathf.Sin(a) * len * t, -Mathf.Cos(a) * len * t);
                    // Width tapers from 4.86 at t = 1/6 to 1.65 at the tip, and the colour uses t
                    // squared so the mid shade shows mostly near the top.
                    c.Line(p, n, 5.5f * (1f - t * 0.7f), Draw.Lerp(tip, mid, t * t));
                    p = n;
                }
            }
            return c.ToPixels("Gressteppe");
        }

        /// <summary>Myrull med kvite donsehår.</summary>
        internal static Pixels Cottongrass()
        {
            // A narrow 64x256 canvas centred on x 32, with a pale base colour for the tuft.
            Canvas c = new Canvas(64, 256, new Color(0.78f, 0.78f, 0.72f), 37);
            // Two short leaves come first, each 30.72 to 66.56 long, rooted within 3 px of the
            // centre.
            for (int i = 0; i < 2; i++)
            {
                Vector2 r = new Vector2(32f + c.R(-3f, 3f), 254f);
                float lean = c.R(-0.35f, 0.35f), len = c.R(30.72f, 66.56f);
                Color col = Draw.Lerp(new Color(0.36f, 0.44f, 0.2f), new Color(0.55f, 0.5f, 0.3f), c.R(0, 1));
                Vector2 p = r;
                for (int k = 1; k <= 5; k++)
                {
                    // The angle lean*t*(1+t) reaches twice lean at the tip, so the leaves curl
                    // more toward their ends.
                    float t = k / 5f, a = lean * t * (1f + t);
                    Vector2 n = r + new Vector2(Mathf.Sin(a) * len * t, -Mathf.Cos(a) * len * t);
                    c.Line(p, n, 4.5f * (1f - t * 0.6f), col);
                    p = n;
                }
            }
            // Collects the stem tip and tuft radius; the loop below runs once, so the list always
            // holds one entry when the tufts are drawn.
            var tops = new List<(Vector2 back, float r)>();
            for (int i = 0; i < 1; i++)
            {
                Vector2 r = new Vector2(32f, 254f);
                // Zero lean and a tiny cubic curve keep the single flowering stem almost straight,
                // 225.28 long from row 254.
                float lean = 0f, len = 225.28f, curve = 0.02f;
                Color stem = Draw.Lerp(new Color(0.40f, 0.47f, 0.24f), new Color(0.50f, 0.50f, 0.30f), c.R(0, 1));
                Vector2 p = r;
                for (int k = 1; k <= 6; k++)
                {
                    float t = k / 6f, a = lean * t + curve * t * t * t;
                    Vector2 n = r + new Vector2(Mathf.Sin(a) * len * t, -Mathf.Cos(a) * len * t);
                    c.Line(p, n, 2.4f, stem);
                    p = n;
                }
                // p now holds the last joint, the top of the stem, paired with a tuft radius from
                // c.R(9, 12).
                tops.Add((p, c.R(9f, 12f)));
            }
            foreach (var tp in tops)
            {
                // The tuft centre sits 0.35 radius below the stem tip, in positive y, so the stem
                // ends inside the fluff.
                Vector2 at = tp.back + new Vector2(0, tp.r * 0.35f);
                c.Oval(at, tp.r * 0.5f, tp.r * 0.6f, 0f, new Color(0.80f, 0.80f, 0.76f));
                for (int q = 0; q < 30; q++)
                {
                    float a = c.R(0, 2 * Mathf.PI);
                    // Hairs pointing downward (sin a > 0) get up to 35% extra length; with radius
                    // 10 and a = π/2, dist reaches 13.5, which gives the tuft a drooping shape.
                    float dist = tp.r * c.R(0.55f, 1f) * (1f + 0.35f * Mathf.Max(0f, Mathf.Sin(a)));
                    Vector2 e = at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * dist;
                    Color hair = Draw.Lerp(new Color(0.86f, 0.86f, 0.83f), new Color(1f, 1f, 0.98f), c.R(0, 1));
                    // Each hair starts 30% of the way out from the centre, leaving the core to the
                    // oval drawn above.
                    c.Line(Draw.Lerp(at, e, 0.3f), e, c.R(2.2f, 3.6f), hair);
                }
                // Six small near-white dots sit at 0.8 to 1.1 radius to roughen the tuft outline.
                for (int q = 0; q < 6; q++)
                {
                    float a = c.R(0, 2 * Mathf.PI);
                    c.Oval(at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * tp.r * c.R(0.8f, 1.1f), c.R(1.5f, 2.5f),
                        c.R(1.5f, 2.5f), 0f, new Color(0.97f, 0.97f, 0.95f));
                }
            }
            return c.ToPixels("Myrull");
        }

        /// <summary>Blomstens stamme; gir tilbake toppen.</summary>
        private static Vector2 Stem(Canvas c, float top, Color col, float width)
        {
            // Starts at the bottom centre (32, 498) of the 64-wide flower canvas; top is a
            // fraction of the height, e.g. 0.86 ends at y = 498 − 428.28 = 69.72.
            Vector2 p = new Vector2(32, 498f);
            Vector2 n;
            // Lean is the sideways sway amplitude in pixels, applied through a sine over 1.3
            // half-waves so the stem bends slightly back near the top.
            float lean = c.R(-3f, 3f);
            int parts = 8;
            for (int k = 1; k <= parts; k++)
            {
                float t = k / (float)parts;
                n = new Vector2(32f + lean * Mathf.Sin(t * Mathf.PI * 1.3f), 498f - 498f * top * t);
                // Width narrows to 70% at the top; callers pass 2.6 to 3.2.
                c.Line(p, n, width * (1f - 0.3f * t), col);
                p = n;
            }
            // Returns the final joint so the caller can anchor the flower head exactly on the stem
            // tip.
            return p;
        }

        /// <summary>Blader på blomstens fot, vekselvis til hver side.</summary>
        private static void FootLeaves(Canvas c, int count, bool cut, Color col)
        {
            for (int i = 0; i < count; i++)
            {
                // Even indices go left (−1) and odd ones right, so four leaves alternate left,
                // right, left, right.
                float side = i % 2 == 0 ? -1f : 1f;
                // Leaf bases lie between y 466 and 496, at the foot of the 500-high canvas, and
                // all start on the centre line x 32.
                float y = 496f - c.R(0f, 30f);
                Vector2 tip = new Vector2(32f, y);
                Vector2 end = tip + new Vector2(side * c.R(12f, 22f), -c.R(6f, 18f));
                c.Line(tip, end, 1.6f, col);
                // Cut leaves get three small ovals at 45%, 70% and 95% along the midrib; whole
                // leaves get one oval centred at 55%, half the midrib long and turned to the
                // midrib's atan2 angle.
                if (cut) // flikblad: flere hakk
                    for (int k = 0; k < 3; k++) c.Oval(Draw.Lerp(tip, end, 0.45f + 0.25f * k), c.R(3.5f, 5f), c.R(2f, 3f), c.R(0f, 3f), col);
                else
                    c.Oval(Draw.Lerp(tip, end, 0.55f), (end - tip).magnitude * 0.5f, 2.6f, Mathf.Atan2(end.y - tip.y, end.x - tip.x), col);
            }
        }

        /// <summary>Smørblomst.</summary>
        internal static Pixels Buttercup()
        {
            // All three stemmed flowers use this 64-wide, FlowerH-high layout, the layout that
            // Stem and FootLeaves assume.
            Canvas c = new Canvas(64, FlowerH, new Color(0.55f, 0.55f, 0.20f), 38);
            Color green = new Color(0.33f, 0.45f, 0.18f);
            // Foot leaves are drawn before the stem and the head after it, so the head lands over
            // the stem's end.
            FootLeaves(c, 4, true, Draw.Darkened(green, 0.10f));
            Vector2 top = Stem(c, 0.86f, green, 3f);
            // A side bud branches at 45% to 60% of the height from the bottom; at 0.5 it is y 250,
            // then it goes 12 px left or right and 18 to 28 px up.
            Vector2 at = new Vector2(32, 500f - 500f * c.R(0.45f, 0.6f));
            Vector2 cup = at + new Vector2(c.R(0f, 1f) < 0.5f ? -12f : 12f, -c.R(18f, 28f));
            c.Line(at, cup, 2.4f, green);
            c.Oval(cup, 3f, 3.5f, 0f, new Color(0.55f, 0.60f, 0.22f));
            Color gold = new Color(1f, 0.85f, 0.1f);
            int n = 5;
            for (int k = 0; k < n; k++)
            {
                // Five petals are spaced 72° apart from a 0.3 rad offset; for k = 0 the centre is
                // top + (6.21, −1.05), since the 3.2 vertical radius squashes the ring into a
                // tilted view.
                float a = k * Mathf.PI * 2f / n + 0.3f;
                Vector2 pos = top + new Vector2(Mathf.Cos(a) * 6.5f, Mathf.Sin(a) * 3.2f - 2f);
                // Petals in the lower half (sin a > 0, larger y) keep full gold, and upper ones
                // are darkened 12%.
                c.Oval(pos, 5f, 4f, a, Mathf.Sin(a) > 0 ? gold : Draw.Darkened(gold, 0.12f));
            }
            // An orange centre raised 2 px, then a small pale highlight up and to the left.
            c.Oval(top + new Vector2(0, -2), 3f, 2f, 0f, new Color(0.95f, 0.70f, 0.10f));
            c.Oval(top + new Vector2(-2.5f, -3.5f), 1.5f, 1f, 0f, new Color(1f, 1f, 0.75f));
            return c.ToPixels("Smørblomst");
        }

        /// <summary>Tusenfryd.</summary>
        internal static Pixels Daisy()
        {
            Canvas c = new Canvas(64, FlowerH, new Color(0.75f, 0.75f, 0.60f), 39);
            Color green = new Color(0.30f, 0.43f, 0.17f);
            // Five whole foot leaves, darkened 8%, under a slightly wider 3.2 stem.
            FootLeaves(c, 5, false, Draw.Darkened(green, 0.08f));
            Vector2 top = Stem(c, 0.86f, green, 3.2f);
            int petals = 22; // mange tynne strålekroner
            for (int k = 0; k < petals; k++)
            {
                // 22 petals spaced evenly, each nudged by up to ±0.08 rad.
                float a = k * Mathf.PI * 2f / petals + c.R(-0.08f, 0.08f);
                float len = c.R(10f, 12.5f);
                // The vertical scale 0.55 flattens the ray ring into an ellipse; the petal oval
                // sits at 55% of tip and points along the tip's angle.
                Vector2 tip = new Vector2(Mathf.Cos(a) * len, Mathf.Sin(a) * len * 0.55f);
                // Upward petals (sin a < 0) shade toward grey by −sin a times a c.R factor; a
                // petal at a = −π/2 gets the full factor of 0.4 to 1.
                Color petal = Draw.Lerp(new Color(0.97f, 0.97f, 0.94f), new Color(0.88f, 0.88f, 0.86f), Mathf.Max(0f, -Mathf.Sin(a)) * c.R(0.4f, 1f));
                c.Oval(top + tip * 0.55f, len * 0.48f, 2.2f, Mathf.Atan2(tip.y, tip.x), petal);
            }
            c.Oval(top, 4.2f, 3f, 0f, new Color(0.95f, 0.72f, 0.08f));
            c.Oval(top + new Vector2(-1, -1), 2f, 1.3f, 0f, new Color(1f, 0.85f, 0.25f));
            return c.ToPixels("Prestekrage");
        }

        /// <summary>Blåklokke.</summary>
        internal static Pixels Harebell()
        {
            Canvas c = new Canvas(64, FlowerH, new Color(0.45f, 0.50f, 0.6f), 40);
            Color green = new Color(0.34f, 0.46f, 0.20f);
            FootLeaves(c, 3, false, green);
            Vector2 top = Stem(c, 0.80f, green, 2.6f);
            // Truncating a value below 2.99 gives 1, 2 or 3 bells.
            int flowers = 1 + (int)c.R(0f, 2.99f);
            Color bell = new Color(0.42f, 0.48f, 0.88f);
            for (int k = 0; k < flowers; k++)
            {
                // Each extra bell hangs 18 px lower down the stem, alternating right for even k
                // and left for odd k.
                Vector2 at = top + new Vector2(0, k * 18);
                float side = k % 2 == 0 ? 1 : -1;
                Vector2 stalk = at + new Vector2(side * 8, -6);
                // The stalk goes out 8 and up 6, then out 3 and down 6. For k = 1 the end is top +
                // (−11, 18), and the bell centre sits 7 below that.
                Vector2 end = stalk + new Vector2(side * 3, 6);
                c.Line(at, stalk, 2, green);
                c.Line(stalk, end, 2, green);
                Vector2 b = end + new Vector2(0, 7);
                // A tall body oval, a lighter highlight offset up-left, and a darker flat rim oval
                // 6 px below form each bell, all tilted 0.15 rad toward its side.
                c.Oval(b, 4.2f, 7, side * 0.15f, bell);
                c.Oval(b + new Vector2(-1.2f, -1.5f), 1.6f, 4, side * 0.15f, Draw.Lightened(bell, 0.25f));
                c.Oval(b + new Vector2(0, 6), 5.2f, 1.8f, 0f, Draw.Darkened(bell, 0.15f));
            }
            return c.ToPixels("Blåklokke");
        }

        /// <summary>Skogstjerne: en krans av blad og en kvit stjerneblomst på toppen.</summary>
        internal static Pixels Wintergreen()
        {
            Canvas c = new Canvas(128, 256, new Color(0.60f, 0.65f, 0.45f), 41);
            Color green = new Color(0.30f, 0.45f, 0.18f);
            Vector2 bottom = new Vector2(64, 254f);
            // The leaf whorl sits at y 97.28 on the 256-high canvas, about 2 px off centre at
            // most.
            Vector2 whorl = new Vector2(64 + c.R(-2f, 2f), 97.28f);
            c.Line(bottom, whorl, 3f, Draw.Darkened(green, 0.10f));
            for (int k = 0; k < 6; k++) // bladkransen
            {
                float a = k * Mathf.PI * 2f / 6f + c.R(-0.2f, 0.2f);
                float len = c.R(30f, 40f);
                // The vertical scale 0.28 flattens the whorl into a ring seen from the side, and
                // −4 lifts it slightly above the stem joint.
                float dx = Mathf.Cos(a) * len, dy = Mathf.Sin(a) * len * 0.28f - 4f;
                Vector2 tip = whorl + new Vector2(dx, dy);
                // Leaves on the far side (sin a < 0) are darkened 15% to suggest depth.
                Color leaf = Draw.Darkened(Draw.Lerp(green, new Color(0.42f, 0.56f, 0.24f), c.R(0, 1)), Mathf.Sin(a) < 0f ? 0.15f : 0f);
                // Width scales by 0.6 + 0.4|sin a|, so a leaf pointing straight sideways (a = 0)
                // is 60% as wide as one pointing toward or away from the viewer.
                c.Oval(Draw.Lerp(whorl, tip, 0.55f), len * 0.5f, c.R(4.5f, 6f) * (0.6f + 0.4f * Mathf.Abs(Mathf.Sin(a))),
                    Mathf.Atan2(dy, dx), leaf);
            }
            Vector2 top = new Vector2(64 + c.R(-4f, 4f), 25.6f);
            // The stem above the whorl is two lines meeting near the halfway point, with the first
            // half's end shifted up to 2 px sideways.
            c.Line(whorl, Draw.Lerp(whorl, top, 0.5f) + new Vector2(c.R(-2f, 2f), 0), 3f, green);
            c.Line(Draw.Lerp(whorl, top, 0.5f), top, 2.8f, green);
            for (int k = 0; k < 7; k++) // sju kvite kronblad
            {
                // Seven petals are offset 0.2 rad, and petals in the upper half are shaded up to
                // 70% toward grey.
                float a = k * Mathf.PI * 2f / 7f + 0.2f;
                Vector2 tip = new Vector2(Mathf.Cos(a) * 12f, Mathf.Sin(a) * 12f * 0.6f);
                Color petal = Draw.Lerp(new Color(0.98f, 0.98f, 0.96f), new Color(0.88f, 0.88f, 0.86f), Mathf.Max(0f, -Mathf.Sin(a)) * 0.7f);
                c.Oval(top + tip * 0.55f, 6.5f, 3.4f, Mathf.Atan2(tip.y, tip.x), petal);
            }
            c.Oval(top, 2.5f, 1.8f, 0f, new Color(0.95f, 0.88f, 0.45f));
            return c.ToPixels("Skogstjerne");
        }

        /// <summary>Linnea med to nikkende rosa klokker på ett felles skaft.</summary>
        internal static Pixels Twinflower()
        {
            Canvas c = new Canvas(128, 256, new Color(0.60f, 0.50f, 0.50f), 42);
            Color green = new Color(0.32f, 0.44f, 0.18f);
            for (int k = 0; k < 6; k++)
            {
                // Six small leaves scatter within 34 px of the centre, 4 to 18 px above the bottom
                // edge.
                Vector2 at = new Vector2(64 + c.R(-34f, 34f), 256 - c.R(4f, 18f));
                c.Oval(at, c.R(5f, 7f), c.R(4f, 5.5f), c.R(-0.4f, 0.4f), Draw.Darkened(green, c.R(0f, 0.2f)));
            }
            // A brown stalk rises from the bottom to a fork at y 71.68, where two short pedicels
            // split left and right.
            Vector2 fork = new Vector2(64 + c.R(-3f, 3f), 71.68f);
            c.Line(new Vector2(64, 254), fork, 2.6f, new Color(0.45f, 0.38f, 0.28f));
            Color bell = new Color(0.97f, 0.72f, 0.82f);
            foreach (int side in new[] { -1, 1 })
            {
                Vector2 stalk = fork + new Vector2(side * c.R(10f, 13f), -c.R(10f, 14f));
                c.Line(fork, stalk, 2f, new Color(0.45f, 0.38f, 0.28f));
                // Each bell hangs 9 px below its pedicel end and leans 2 px outward, so both
                // flowers nod away from the centre.
                Vector2 b = stalk + new Vector2(side * 2f, 9f);
                c.Oval(b, 5f, 8, side * 0.25f, bell);
                // The highlight is offset toward the centre (−side) and the rim oval toward the
                // outside, mirroring each bell.
                c.Oval(b + new Vector2(-side * 1.5f, -2), 2, 4.5f, side * 0.25f,
                    Draw.Lightened(bell, 0.35f));
                c.Oval(b + new Vector2(side * 0.8f, 7.5f), 5.8f, 2, side * 0.12f,
                    new Color(0.88f, 0.50f, 0.62f));
            }
            return c.ToPixels("Linnea");
        }

        /// <summary>Hundekjeks med fjærblad og hvite skjermer.</summary>
        internal static Pixels CowParsley()
        {
            Canvas c = new Canvas(128, 384, new Color(0.70f, 0.72f, 0.60f), 43);
            Color green = new Color(0.36f, 0.48f, 0.20f);
            // The local function captures c and green, so every umbel draws on this texture's
            // canvas with the same stalk colour.
            void Umbel(Vector2 at, float r)
            {
                // Truncating a value below 2.99 gives 8 to 10 rays.
                int rays = 8 + (int)c.R(0f, 2.99f);
                for (int q = 0; q < rays; q++)
                {
                    // Ray angles run evenly from 0.08π to 0.92π across the rays, plus a small
                    // nudge; rays − 1 is at least 7, so the division is always defined.
                    float a = Mathf.PI * (0.08f + 0.84f * q / (rays - 1)) + c.R(-0.08f, 0.08f);
                    // The −cos term sends the first ray left and the last right; with r = 20 a
                    // middle ray (a ≈ π/2) ends at (0, −16), that is, −9 − 7.
                    Vector2 stalk = at + new Vector2(-Mathf.Cos(a) * r, -Mathf.Sin(a) * r * 0.45f - r * 0.35f);
                    c.Line(at, stalk, 1.6f, Draw.Lightened(green, 0.10f));
                    // Nine small cream florets cluster at each ray tip, biased upward by the
                    // −3.5..2 vertical range.
                    for (int p = 0; p < 9; p++)
                        c.Oval(stalk + new Vector2(c.R(-4.5f, 4.5f), c.R(-3.5f, 2f)), c.R(1.8f, 2.6f),
                            c.R(1.6f, 2.2f), 0f, Draw.Lerp(new Color(0.97f, 0.97f, 0.93f), new Color(0.86f, 0.87f, 0.80f), c.R(0, 0.6f)));
                }
            }
            Vector2 bottom = new Vector2(64, 382), top = new Vector2(64 + c.R(-4f, 4f), 38.4f);
            c.Line(bottom, top, 3.4f, green); // grov fotstamme
            for (int k = 0; k < 3; k++) // fjærbladene nede på den
            {
                float side = k % 2 == 0 ? -1 : 1;
                // Each frond attaches 8% to 40% up the main stem, on alternating sides, reaching
                // 28 to 44 out and 18 to 34 up.
                Vector2 h = Draw.Lerp(bottom, top, c.R(0.08f, 0.40f)), leaf = h + new Vector2(side * c.R(28f, 44f), -c.R(18f, 34f));
                c.Line(h, leaf, 2, green);
                // t takes 0.2, 0.33 … 0.98, giving seven leaflet pairs per frond.
                for (float t = 0.2f; t <= 1f; t += 0.13f)
                {
                    Vector2 p = Draw.Lerp(h, leaf, t);
                    // Leaflets shrink along the frond: seg is 8.1 at t = 0.2 and about 1.08 at t =
                    // 0.98. The upper leaflet is lightened and the lower darkened, and they are
                    // angled ±0.5 rad.
                    float seg = 9f * (1.1f - t);
                    c.Oval(p + new Vector2(0, -seg * 0.6f), seg * 0.5f, 2.2f, Mathf.PI / 2 - side * 0.5f, Draw.Lightened(green, 0.08f));
                    c.Oval(p + new Vector2(0, seg * 0.5f), seg * 0.5f, 2.2f, Mathf.PI / 2 + side * 0.5f, Draw.Darkened(green, 0.10f));
                }
            }
            // The main umbel, radius 20, sits on the stem top after the leaves are drawn.
            Umbel(top, 20f);
            // sideskudd med ny krans
            if (c.R(0f, 1f) < 0.8f)
            {
                // The side shoot starts 55% to 70% up the stem and gets a smaller umbel of radius
                // 12. It appears only when the c.R value above falls below 0.8.
                Vector2 at = Draw.Lerp(bottom, top, c.R(0.55f, 0.7f));
                float side = c.R(0f, 1f) < 0.5f ? -1 : 1;
                Vector2 end = at + new Vector2(side * c.R(16f, 24f), -c.R(40f, 60f));
                c.Line(at, end, 2.4f, green);
                Umbel(end, 12f);
            }
            return c.ToPixels("Hundekjeks");
        }

        /// <summary>Geitrams.</summary>
        internal static Pixels Fireweed()
        {
            Canvas c = new Canvas(128, 384, new Color(0.70f, 0.45f, 0.60f), 44);
            Color green = new Color(0.30f, 0.44f, 0.18f), stem = new Color(0.50f, 0.32f, 0.30f);
            // The reddish stem runs from the bottom to y 23.04. Its lower part carries leaves and
            // its upper part carries flowers.
            Vector2 bottom = new Vector2(64, 382), top = new Vector2(64 + c.R(-3f, 3f), 23.04f);
            c.Line(bottom, top, 3.4f, stem);
            // The step is a c.R value between 0.035 and 0.05, so the leaf count varies, while
            // leaves stay within t 0.08 to 0.62.
            for (float t = 0.08f; t < 0.62f; t += c.R(0.035f, 0.05f))
            {
                Vector2 at = Draw.Lerp(bottom, top, t);
                // Leaf length falls with height through (1.1 − t); a base length of 30 at t = 0.5
                // gives 18.
                float side = c.R(0f, 1f) < 0.5f ? -1 : 1, len = c.R(26f, 36f) * (1.1f - t);
                Vector2 tip = at + new Vector2(side * len * 0.75f, -len * 0.65f);
                c.Oval(Draw.Lerp(at, tip, 0.5f), len * 0.5f, 3.2f, Mathf.Atan2(tip.y - at.y, tip.x - at.x),
                    Draw.Lerp(green, new Color(0.38f, 0.50f, 0.22f), c.R(0, 1)));
            }
            Color pink = new Color(0.86f, 0.30f, 0.60f);
            // t steps 0.03 from 0.62, giving 13 positions up to 0.98. Positions through 0.86 carry
            // open flowers and 0.89 onward carry buds.
            for (float t = 0.62f; t < 1f; t += 0.03f)
            {
                Vector2 flower = Draw.Lerp(bottom, top, t) + new Vector2(c.R(-2f, 2f), 0);
                float side = c.R(0f, 1f) < 0.5f ? -1 : 1;
                // Below 88% of the height a flower sits on a short side stalk; higher positions
                // get only a dark bud oval 3 px to the side.
                if (t < 0.88f)
                {
                    Vector2 tip = flower + new Vector2(side * c.R(6f, 11f), c.R(-2f, 2f));
                    c.Line(flower, tip, 1.4f, stem);
                    for (int k = 0; k < 4; k++) // fire korsstilte kronblad
                    {
                        // Four petals sit a quarter turn apart from a 0.4 rad offset, alternating
                        // plain and 12%-darkened pink.
                        float a = k * Mathf.PI / 2f + c.R(-0.2f, 0.2f) + 0.4f;
                        c.Oval(tip + new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.8f) * 3.6f, 3.6f, 2.8f,
                            a, k % 2 == 0 ? pink : Draw.Darkened(pink, 0.12f));
                    }
                    c.Oval(tip, 1.6f, 1.6f, 0f, new Color(0.95f, 0.85f, 0.9f));
                }
                else
                    c.Oval(flower + new Vector2(side * 3, 0), 2.2f, 3.4f, side * 0.4f, new Color(0.6f, 0.25f, 0.4f));
            }
            return c.ToPixels("Geitrams");
        }

        /// <summary>Myrblom.</summary>
        internal static Pixels MarshMarigold()
        {
            Canvas c = new Canvas(128, 256, new Color(0.60f, 0.60f, 0.25f), 45);
            Color green = new Color(0.22f, 0.40f, 0.14f), stem = new Color(0.32f, 0.46f, 0.20f);
            for (int k = 0; k < 5; k++) // runde blanke blad under
            {
                // Five leaf stalks fan from the bottom centre to points up to 36 px sideways and
                // 30 to 90 px up, each ending in a rounded leaf.
                Vector2 at = new Vector2(64, 254), tip = new Vector2(64 + c.R(-36f, 36f), 256 - c.R(30f, 90f));
                c.Line(at, tip, 2.4f, stem);
                float r = c.R(13f, 18f);
                Color col = Draw.Lerp(green, new Color(0.30f, 0.48f, 0.18f), c.R(0, 1));
                c.Oval(tip, r, r * 0.75f, c.R(-0.3f, 0.3f), col);
                // A small lightened oval up-left of each leaf centre forms the gloss spot.
                c.Oval(tip + new Vector2(-r * 0.3f, -r * 0.25f), r * 0.35f, r * 0.15f, -0.3f, Draw.Lightened(col, 0.30f)); // glans
            }
            Vector2 fork = new Vector2(64 + c.R(-4f, 4f), 128f);
            c.Line(new Vector2(64, 254), fork, 4f, stem);
            // Truncating a value below 1.99 gives 2 or 3 flowers.
            int flowers = 2 + (int)c.R(0f, 1.99f);
            for (int k = 0; k < flowers; k++)
            {
                // With two flowers the sides are −1 and 1; with three, k − 1 gives −1, 0 and 1, so
                // the middle flower rises straight up from the fork.
                float side = flowers == 2 ? (k == 0 ? -1 : 1) : k - 1;
                Vector2 b = fork + new Vector2(side * c.R(16f, 26f), -c.R(70f, 100f));
                c.Line(fork, b, 3f, stem);
                Color gold = new Color(1f, 0.82f, 0.05f);
                for (int p = 0; p < 5; p++) // brede, butte kronblad
                {
                    // Each petal gets its own rotation nudge of up to 0.6 rad, so the five petals
                    // overlap unevenly.
                    float a = p * Mathf.PI * 2f / 5f + c.R(0f, 0.6f);
                    Vector2 q = b + new Vector2(Mathf.Cos(a) * 6.5f, Mathf.Sin(a) * 4.5f - 1f);
                    c.Oval(q, 6.5f, 5f, a, Mathf.Sin(a) > 0 ? gold : Draw.Darkened(gold, 0.10f));
                }
                c.Oval(b + new Vector2(0, -1.5f), 3f, 2.2f, 0f, new Color(0.95f, 0.65f, 0.05f));
                c.Oval(b + new Vector2(-3, -4), 2f, 1.2f, -0.3f, new Color(1f, 1f, 0.7f));
            }
            return c.ToPixels("Bekkeblom");
        }

        /// <summary>Mjødurt med topp av hvite tuer.</summary>
        internal static Pixels Meadowsweet()
        {
            Canvas c = new Canvas(128, 384, new Color(0.80f, 0.78f, 0.65f), 46);
            Color green = new Color(0.24f, 0.38f, 0.15f), stem = new Color(0.45f, 0.30f, 0.26f);
            // The stem top sits at y 53.76, leaving room above and around it for the flower
            // clusters.
            Vector2 bottom = new Vector2(64, 382), top = new Vector2(64 + c.R(-4f, 4f), 53.76f);
            c.Line(bottom, top, 3.4f, stem);
            for (int k = 0; k < 4; k++) // fjørete blad langs stammen
            {
                float side = k % 2 == 0 ? -1 : 1;
                // Leaves attach 10% to 60% up the stem, alternating sides, starting left.
                Vector2 h = Draw.Lerp(bottom, top, c.R(0.1f, 0.6f));
                Vector2 leaf = h + new Vector2(side * c.R(26f, 40f), -c.R(14f, 28f));
                c.Line(h, leaf, 1.8f, green);
                // Steps of 0.25 are exact in binary, so t reaches 1.0 and each leaf gets exactly
                // four leaflet pairs.
                for (float t = 0.25f; t <= 1f; t += 0.25f)
                {
                    Vector2 p = Draw.Lerp(h, leaf, t);
                    c.Oval(p + new Vector2(0, -4), 5.5f, 2.6f, Mathf.PI / 2 - side * 0.6f, Draw.Lightened(green, 0.06f));
                    c.Oval(p + new Vector2(0, 4), 5.5f, 2.6f, Mathf.PI / 2 + side * 0.6f, Draw.Darkened(green, 0.08f));
                }
            }
            // topp av små, tette tuer
            for (int k = 0; k < 18; k++)
            {
                // Eighteen cluster centres scatter up to 32 px sideways and from 24 above to 6
                // below the top.
                Vector2 at = top + new Vector2(c.R(-32f, 32f), c.R(-24f, 6f));
                // Every cluster hangs on a thin stalk from 8 px below the top, so the flower head
                // reads as one branched spray.
                c.Line(top + new Vector2(0, 8), at, 1.4f, stem);
                for (int p = 0; p < 12; p++)
                    c.Oval(at + new Vector2(c.R(-5f, 5f), c.R(-4f, 4f)), c.R(1.4f, 2.2f),
                        c.R(1.4f, 2.2f), 0f, Draw.Lerp(new Color(0.97f, 0.95f, 0.84f), new Color(0.88f, 0.86f, 0.74f), c.R(0, 0.7f)));
            }
            return c.ToPixels("Mjødurt");
        }

        /// <summary>Gresstue, eller starr når sedge er satt.</summary>
        internal static Pixels Grass(bool sedge)
        {
            // The sedge and grass variants differ in base colour and in the integer passed to
            // Canvas.
            Canvas c = new Canvas(256, 256,
                sedge ? new Color(0.62f, 0.42f, 0.2f) : new Color(0.35f, 0.42f, 0.2f), sedge ? 31 : 32);
            // Sedge draws 120 thin blades and grass 45 thicker ones.
            int n = sedge ? 120 : 45;
            for (int i = 0; i < n; i++)
            {
                // Sedge roots spread ±34 px around the centre and grass ±22.
                Vector2 root = new Vector2(128f + (sedge ? c.R(-34f, 34f) : c.R(-22f, 22f)), 254f);
                float spread = sedge ? 1.25f : 0.9f;
                float lean = c.R(-spread, spread);
                float len = c.R(115.2f, 243.2f);
                // Curve takes the sign of lean, so each blade bends further in the direction it
                // already leans.
                float curve = c.R(0.3f, 1.2f) * Mathf.Sign(lean);
                Color tip = sedge ? Draw.Lerp(new Color(0.92f, 0.66f, 0.32f), new Color(0.78f, 0.48f, 0.21f), c.R(0, 1))
                    : Draw.Lerp(new Color(0.32f, 0.46f, 0.18f), new Color(0.46f, 0.55f, 0.25f), c.R(0, 1));
                // Sedge tips may first switch to a dark rust shade. The check on the next line can
                // then override either variant with a pale shade, and that later check wins when
                // both apply.
                if (sedge && c.R(0, 1) < 0.15f) tip = new Color(0.66f, 0.38f, 0.18f);
                if (c.R(0, 1) < (sedge ? 0.1f : 0.15f)) tip = sedge ? new Color(0.58f, 0.58f, 0.34f) : new Color(0.66f, 0.6f, 0.42f);
                Color mid = Draw.Lightened(tip, 0.25f);
                Vector2 p = root;
                for (int k = 1; k <= 8; k++)
                {
                    float t = k / 8f;
                    // With lean 0.5 and curve 0.8 the tip angle is 0.5 + 0.8 × 0.6 = 0.98 rad.
                    float a = lean * t + curve * t * t * 0.6f;
                    // Horizontal reach is scaled by 0.9, which keeps strongly leaning blades
                    // narrower than their height.
                    Vector2 next = root + new Vector2(Mathf.Sin(a) * len * t * 0.9f, -Mathf.Cos(a) * len * t);
                    // Base width is 2 for sedge and 3.2 for grass, tapering to 25% at the tip,
                    // e.g. 0.8 px for a grass tip.
                    c.Line(p, next, (sedge ? 2f : 3.2f) * (1f - t * 0.75f), Draw.Lerp(tip, mid, t));
                    p = next;
                }
            }
            return c.ToPixels(sedge ? "Starr" : "Gress");
        }

        /// <summary>Blåbærlyng.</summary>
        internal static Pixels Blueberry()
        {
            Canvas c = new Canvas(256, 256, new Color(0.25f, 0.38f, 0.14f), 33);
            Color wood = new Color(0.30f, 0.44f, 0.18f);
            // Records leaf anchor points with a direction angle while the wood is drawn. Leaves
            // are drawn only after all branches are done.
            var tops = new List<(Vector2 at, float a)>();
            for (int k = 0; k < 7; k++)
            {
                Vector2 root = new Vector2(128f + c.R(-50f, 50f), 254f);
                float lean = c.R(-0.5f, 0.5f);
                float len = c.R(128f, 230.4f);
                // Each of the seven branches has six equal steps of len/6, and every step drifts
                // the lean by up to ±0.35 rad, so the twigs zigzag.
                for (int s = 0; s < 6; s++)
                {
                    lean += c.R(-0.35f, 0.35f);
                    Vector2 next = root + new Vector2(Mathf.Sin(lean), -Mathf.Cos(lean)) * len / 6f;
                    c.Line(root, next, 2.4f, wood);
                    // From step 2 onward each step adds three leaf anchors, so the list always
                    // holds at least 7 × 4 × 3 = 84 entries before berries are placed.
                    if (s > 1) for (int b = 0; b < 3; b++) tops.Add((Draw.Lerp(root, next, c.R(0, 1)), lean + c.R(-1.8f, 1.8f)));
                    // From step 2 onward, a c.R value below 0.5 adds a side twig 0.6 to 1.1 rad
                    // off the main direction and a quarter of len long, with three more anchors.
                    if (s > 1 && c.R(0, 1) < 0.5f)
                    {
                        float a = lean + c.R(0.6f, 1.1f) * (c.R(0, 1) < 0.5f ? -1 : 1);
                        Vector2 side = next + new Vector2(Mathf.Sin(a), -Mathf.Cos(a)) * len * 0.25f;
                        c.Line(next, side, 1.8f, wood);
                        for (int b = 0; b < 3; b++) tops.Add((Draw.Lerp(next, side, c.R(0.3f, 1f)), a + c.R(-1.5f, 1.5f)));
                    }
                    root = next;
                }
            }
            foreach (var t in tops)
            {
                Color leaf = Draw.Lerp(new Color(0.26f, 0.48f, 0.16f), new Color(0.40f, 0.58f, 0.22f), c.R(0, 1));
                // The vector (sin a, −cos a) points at angle a − π/2 in these y-down coordinates.
                // Passing that angle lays each leaf's long radius along its direction, 6 px out
                // from the anchor.
                c.Oval(t.at + new Vector2(Mathf.Sin(t.a), -Mathf.Cos(t.a)) * 6f, c.R(6f, 9f),
                    c.R(3.5f, 5f), t.a - Mathf.PI / 2, leaf);
            }
            for (int k = 0; k < 6; k++) // modne bær
            {
                // Berries reuse leaf anchor positions; the list is never empty here, so indexing
                // is always in range.
                Vector2 at = tops[(int)c.R(0f, tops.Count - 1)].at;
                c.Oval(at, 3.5f, 3.5f, 0f, new Color(0.12f, 0.14f, 0.28f));
            }
            return c.ToPixels("Blåbær");
        }

        /// <summary>Lyngkvister i blom.</summary>
        internal static Pixels Heather()
        {
            // A wide, low 256x128 canvas with twigs rooted on row 126.
            Canvas c = new Canvas(256, 128, new Color(0.30f, 0.30f, 0.22f), 34);
            for (int k = 0; k < 40; k++)
            {
                // Forty twigs start within 80 px of the centre, each leaning up to ±0.8 rad and
                // drifting ±0.3 per segment.
                Vector2 root = new Vector2(128f + c.R(-80f, 80f), 126f);
                float lean = c.R(-0.8f, 0.8f);
                for (int s = 0; s < 5; s++)
                {
                    lean += c.R(-0.3f, 0.3f);
                    Vector2 next = root + new Vector2(Mathf.Sin(lean), -Mathf.Cos(lean)) * c.R(14f, 24f);
                    // Segments that would pass above y 4 end the twig early, so no twig reaches
                    // the top edge.
                    if (next.y < 4f) break;
                    c.Line(root, next, 2, new Color(0.34f, 0.28f, 0.24f));
                    for (int q = 0; q < 8; q++) // små blad og høyere opp blomsterklaser
                    {
                        Vector2 at = Draw.Lerp(root, next, c.R(0, 1)) + new Vector2(c.R(-4f, 4f), c.R(-3f, 3f));
                        // Only from the third segment up (s ≥ 2), and when c.R falls below 0.2, is
                        // a dot drawn as a larger flower. Other dots are small leaves.
                        bool flower = s >= 2 && c.R(0, 1) < 0.2f;
                        c.Oval(at, flower ? 2.6f : 2.2f, flower ? 2.2f : 1.4f, c.R(0, 3),
                            flower ? Draw.Lerp(new Color(0.60f, 0.46f, 0.36f), new Color(0.52f, 0.40f, 0.33f), c.R(0, 1))
                            : Draw.Lerp(new Color(0.38f, 0.42f, 0.25f), new Color(0.48f, 0.43f, 0.27f), c.R(0, 1)));
                    }
                    root = next;
                }
            }
            return c.ToPixels("Lyngkvist");
        }

        /// <summary>Bregne: en rett stilk med mange smale blad i par.</summary>
        internal static Pixels FernFrond()
        {
            Canvas c = new Canvas(128, 512, new Color(0.30f, 0.45f, 0.18f), 35);
            // The straight rachis runs down the centre of the 128x512 canvas, from y 508 to y 6.
            float x = 64, y0 = 508f, y1 = 6f;
            c.Line(new Vector2(x, y0), new Vector2(x, y1), 3, new Color(0.36f, 0.42f, 0.20f));
            // Pinna pairs start 60 px above the base and repeat every 11 px while y > 12, giving
            // 40 pairs from y 448 to y 19.
            for (float y = y0 - 60f; y > y1 + 6f; y -= 11f)
            {
                // rel is 0 at the base and 1 at the top of the rachis.
                float rel = (y0 - y) / (y0 - y1);
                // The length follows a sine hump: the first pinna (rel ≈ 0.12) is about 36.6 long,
                // and the peak of 58.88 falls at rel ≈ 0.42. Once rel passes about 0.947 the clamp
                // gives sin π, so the top pinnae shrink to nothing.
                float len = 58.88f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, 0.1f + rel * 0.95f));
                foreach (int side in new[] { -1, 1 })
                {
                    // Pinnae slant upward by 0.35 of their length on both sides.
                    Vector2 at = new Vector2(x, y), tip = at + new Vector2(side * len, -len * 0.35f);
                    Color col = Draw.Lerp(new Color(0.30f, 0.50f, 0.18f), new Color(0.42f, 0.60f, 0.24f), c.R(0, 1));
                    c.Line(at, tip, 1.6f, col);
                    // t takes 0.1, 0.22 … 0.94, giving eight leaflet pairs per pinna. The leaflets
                    // shrink from 5.17 to 2.4 long, with the lower one darkened 12%.
                    for (float t = 0.1f; t < 1f; t += 0.12f) // smale småblad på begge sider av kvisten
                    {
                        Vector2 p = Draw.Lerp(at, tip, t);
                        float seg = 5.5f * (1f - t * 0.6f);
                        c.Oval(p + new Vector2(0, -seg * 0.5f), seg * 0.5f, 1.6f, Mathf.PI / 2 + side * 0.4f, col);
                        c.Oval(p + new Vector2(0, seg * 0.5f), seg * 0.5f, 1.6f, Mathf.PI / 2 - side * 0.4f, Draw.Darkened(col, 0.12f));
                    }
                }
            }
            return c.ToPixels("Bregne");
        }
    }
}
