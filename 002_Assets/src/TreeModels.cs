/*
 * Builds tree, bush and stone meshes procedurally from fixed seeds, so the same arguments give the
 * same geometry. Make, Boulder and ScreeStone each create a Builder seeded from their arguments
 * and call a species generator. That generator adds primitives (cones, tubes, leaf cards, roots,
 * blobs, rocks) to one buffer per Surface. ToData then merges the non-empty buffers into a
 * MeshData with one submesh per surface. Trunk centre lines come from separate curve functions
 * seeded by shape alone, so a trunk keeps its path across levels of detail, while branch
 * placement, whose seed includes lod, differs between levels.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameOrient
{
    public static class TreeModels
    {
        public const int Kinds = 5;
        public const int BoulderShapes = 5;

        /// <summary>
        /// Detail level: Near builds the most geometry, while Far cuts each species down to a cone,
        /// a blob, or a coarse trunk plus a blob.
        /// </summary>
        public enum Lod { Near, Mid, Far }

        /// <summary>
        /// Each value indexes one Builder buffer and becomes one submesh; ToData emits them in this
        /// declaration order, so the eight values must stay in step with the eight entries of
        /// Builder.parts.
        /// </summary>
        public enum Surface
        {
            SpruceNeedles, PineNeedles, Bark, Plain, Leaves, BirchBark, BirchLeaves, PineBark
        }

        /// <summary>
        /// Finished model: Parts[i] names the surface drawn by submesh i of Mesh.
        /// </summary>
        public readonly struct Model
        {
            public readonly Mesh Mesh;
            public readonly Surface[] Parts;
            public Model(Mesh mesh, Surface[] parts) { Mesh = mesh; Parts = parts; }
        }

        /// <summary>
        /// Keeps the geometry as MeshData; ToModel does the conversion to a Unity Mesh and passes
        /// the same Parts array along.
        /// </summary>
        public sealed class ModelData
        {
            internal readonly MeshData Mesh;
            public readonly Surface[] Parts;
            internal ModelData(MeshData mesh, Surface[] parts) { Mesh = mesh; Parts = parts; }
            public Model ToModel() { return new Model(Mesh.ToMesh(), Parts); }
        }

        /// <summary>
        /// Number of shape variants for a tree type at a detail level. Types 1 and 4 have 3 at
        /// every level, and type 3 has 6, 3 and 1 for Near, Mid and Far. Every other type has 1
        /// below Near, and at Near 4 for type 0 and 2 otherwise. Example: Shapes(0, Lod.Mid) falls
        /// to the default case and returns 1.
        /// </summary>
        public static int Shapes(byte type, Lod lod)
        {
            switch (type)
            {
            case 1:
            case 4:
                return 3;
            case 3:
                return lod == Lod.Near ? 6 : lod == Lod.Mid ? 3 : 1;
            default:
                return lod == Lod.Near ? (type == 0 ? 4 : 2) : 1;
            }
        }

        public static ModelData Make(byte type, Lod lod, int shape)
        {
            // The seed mixes type, shape and lod: type 4, shape 2, Far gives 1000 + 400 + 14 + 2 =
            // 1416. Because lod is in the seed, Near and Far versions of one shape draw different
            // branch layouts, and only the shape-seeded trunk curves match.
            var b = new Builder(1000 + type * 100 + shape * 7 + (int)lod);
            switch (type)
            {
            // Type 0 is the open spruce: crownBase 0.2, width 0.26 and open 0.42 turn on the
            // flared mossy foot, the bare lower zone and the worn lower branches; Near gets 15
            // whorls, the others 8.
            case 0: Spruce(b, lod, 0.2f, 0.26f, lod == Lod.Near ? 15 : 8, 0.42f, shape); break;
            case 1: Pine(b, lod, shape); break;
            // The bush takes no shape argument, so its variants differ only through the seed.
            case 3: Bush(b, lod); break;
            case 4: Birch(b, lod, shape); break;
            // Type 2 and any unlisted type become a dense spruce with its crown starting near the
            // ground (crownBase 0.03), open 0, and 12 or 6 whorls.
            default: Spruce(b, lod, 0.03f, 0.37f, lod == Lod.Near ? 12 : 6, 0f, shape); break;
            }
            return b.ToData($"Tre {type} {lod} {shape}");
        }

        public static ModelData Boulder(int shape)
        {
            // Boulder seeds are separate from tree seeds; each shape index gives one fixed stone.
            var b = new Builder(77 + 131 * shape);
            // Half of each random extent is passed as size, because Rock builds a body of radius
            // about 1 and then scales it per axis; z is drawn smaller, so boulders come out
            // flatter along z.
            var size = new Vector3(0.5f * b.R(1, 1.12f), 0.5f * b.R(1f, 1.2f), 0.5f * b.R(0.72f, 0.94f));
            // The 96 by 48 grid gives cracks and grooves room to show; blocky of 2.4 to 3.6 makes
            // the outline boxier than a sphere, and flatTop of 0.72 to 0.88 slices the top flat.
            b.Rock(Surface.Plain, size, 96, 48,
                new Color(0.055f, 0.05f, 0.047f), new Color(0.155f, 0.14f, 0.128f),
                b.R(2.4f, 3.6f), b.R(0.72f, 0.88f));
            return b.ToData("Steinblokk " + shape);
        }

        public static ModelData ScreeStone(int shape, bool simple)
        {
            var b = new Builder(911 + 173 * shape);
            var size = new Vector3(0.5f * b.R(0.85f, 1.05f), 0.5f * b.R(0.9f, 1.2f), 0.5f * b.R(0.6f, 0.85f));
            // simple selects a 7 by 4 grid instead of 18 by 9. blocky of 1.3 to 1.6 rounds the
            // corners, and the highest base radius at these exponents is about 1.45, which stays
            // under flatTop 2, so the top is never sliced.
            b.Rock(Surface.Plain, size, simple ? 7 : 18, simple ? 4 : 9,
                new Color(0.06f, 0.056f, 0.052f), new Color(0.17f, 0.16f, 0.148f), b.R(1.3f, 1.6f), 2f);
            return b.ToData($"Steinur {shape}" + (simple ? " enkel" : ""));
        }

        /// <summary>
        /// Builds a spruce in [0,1] height units: a trunk tube, a dark inner cone, optional dead
        /// twigs, then whorls of needle branches from crownBase to 0.97, and finally a short
        /// leader. When open is above 0, the tree gets a flared foot, and branches below height
        /// open are sparser, shorter, more drooping and tinted toward Worn.
        /// </summary>
        private static void Spruce(Builder b, Lod lod, float crownBase, float width, int whorls, float open, int shape)
        {
            // The trunk curve depends only on shape, so every level of one shape shares it, and
            // every branch base sampled through stem(y) sits on the trunk axis.
            var stem = SpruceStem(shape);
            // Far is a single 8-sided dark cone from crownBase to the top, with no trunk and no
            // random draws from b.
            if (lod == Lod.Far)
            {
                b.Cone(Surface.Plain, crownBase, 1f, width * 0.9f, 8, new Color(0.0154f, 0.0222f, 0.007f), new Color(0.0291f, 0.0375f, 0.011f));
                return;
            }
            bool near = lod == Lod.Near;
            // The open variant's trunk base uses the browner SpruceBark; the dense variant keeps
            // one bark colour throughout.
            var foot = open > 0f ? SpruceBark : Bark;

            if (open > 0f)
            {
                // Foot radius is width × 0.07 × 0.21 / 0.26; for type 0's width 0.26 this is
                // exactly 0.07 × 0.21 = 0.0147.
                var footShape = new SpruceFoot(shape, width * 0.07f * 0.21f / 0.26f);
                // The tube starts below y = 0 at SpruceFoot.Below. It packs 7 or 3 rings between
                // there and 0.04, where Bulge and Moss change fastest, and 8 or 4 rings from 0.04
                // to 0.97. Bark blends to SpruceTop between heights 0.4 and 0.8, and topShare 0.03
                // narrows the top almost to a point.
                b.CurvedStem(Surface.Bark, stem, SpruceFoot.Below, 0.97f, footShape.R, foot, SpruceTop,
                    near ? 14 : 8, near ? 8 : 4, 0.03f,
                    y => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.4f, 0.8f, y)), 0.6f, footShape.Bulge,
                    null, 0f, near ? 7 : 3, 0.04f, Moss, footShape.Moss);
            }
            else
            {
                // Dense variant: a plain tube from the ground with no flare and one bark colour,
                // narrowing to 2% of its radius at 0.97.
                b.CurvedStem(Surface.Bark, stem, 0f, 0.97f, width * 0.07f, foot, foot, near ? 6 : 4, near ? 8 : 4, 0.02f, null, 0.5f);
            }
            // The inner cone starts high and thin for the open variant. Example: topY 0.6 and
            // width 0.26 give topR = 0.26 × 0.16 × 0.37 / 0.37 ≈ 0.042.
            float topY = open > 0f ? b.R(0.6f, 0.88f) : crownBase + 0.02f;
            float topR = open > 0f ? width * 0.16f * (0.97f - topY) / 0.37f : width * 0.28f * (0.97f - topY) / (0.95f - crownBase);
            float tipY = open > 0f ? 0.97f : 0.67f;
            // For the dense variant the cone stops at 0.67, and topR is scaled to keep the slope
            // of a cone reaching 0.97. With crownBase 0.03 and width 0.37, topR is 0.104 × 0.62 /
            // 0.92 ≈ 0.070.
            if (open <= 0f) topR *= (tipY - topY) / (0.97f - topY);
            b.Cone(Surface.Plain, topY, tipY, topR, 6, Core, CoreTop);

            if (near)
            {
                // Twelve thin dead twigs stick out from the lower trunk between crownBase and
                // 0.35, each sloping down by 5–30% of its reach.
                for (int i = 0; i < 12; i++)
                {
                    float y = b.R(crownBase, 0.35f);
                    float a = b.R(0f, 2f * Mathf.PI);
                    float r = width * b.R(0.2f, 0.45f);
                    var from = stem(y);
                    b.Stem(Surface.Bark, from, from + new Vector3(Mathf.Cos(a) * r, -r * b.R(0.05f, 0.3f), Mathf.Sin(a) * r), 0.0025f, DeadTwig, DeadTwig, 3);
                }
            }

            float phase = b.R(0f, 2f * Mathf.PI);
            // step is the mean height gap between whorls, and it is used for jitter and for
            // placing the in-between branches; whorls must be at least 2, because it and t divide
            // by whorls − 1.
            float step = (0.97f - crownBase) / (whorls - 1);
            for (int i = 0; i < whorls; i++)
            {
                float t = i / (float)(whorls - 1);
                // Heights follow t^0.9, so the gaps shrink slightly toward the top. Inner whorls
                // are jittered by up to ±20% of step, while the first and last stay exactly at
                // crownBase and 0.97.
                float y = crownBase + (0.97f - crownBase) * Mathf.Pow(t, 0.9f)
                    + (i > 0 && i < whorls - 1 ? b.R(-0.2f, 0.2f) * step : 0f);
                // Length falls from the full width at the bottom whorl to 8% of width at the top.
                // Example: t = 0.5 gives width × (0.555 × 0.92 + 0.08) ≈ 0.59 width.
                float len = width * (Mathf.Pow(1f - t, 0.85f) * 0.92f + 0.08f);
                // reach is the fraction of the way from crownBase up to height open, capped at 1.
                // For type 0, y = 0.31 gives (0.31 − 0.2) / 0.22 = 0.5; the dense variant always
                // has 1.
                float reach = open > 0f ? Mathf.Clamp01((y - crownBase) / (open - crownBase)) : 1f;
                // Needle branches per whorl thin out toward the top: at Near, 7 below t 0.6, then
                // 5, then 4.
                int needles = near ? (t < 0.6f ? 7 : t < 0.8f ? 5 : 4) : (t < 0.7f ? 5 : 4);
                // Low whorls of the open variant get 5 or 6 branches at Near (4 or 5 at Mid),
                // replacing the count by t.
                if (open > 0f && reach < 1f) needles = near ? (reach < 0.5f ? 5 : 6) : (reach < 0.25f ? 4 : 5);
                bool above = open <= 0f && y > 0.67f;
                // On the dense variant, whorls above the inner cone's 0.67 tip get 1.6 times as
                // many branches, rounded: 7 becomes 11 and 4 becomes 6.
                if (above) needles = Mathf.RoundToInt(needles * 1.6f);

                // round narrows the cards of low branches to 78% of width; shade brightens from
                // 0.5 at the bottom whorl to 1 at the top.
                float round = 0.78f + 0.22f * reach;
                float shade = 0.5f + 0.5f * t;
                // The start angle advances by 0.4–1.2 radians per whorl, so branches do not stack
                // in vertical columns.
                phase += b.R(0.4f, 1.2f);
                for (int j = 0; j < needles; j++)
                {
                    // Branches are spread evenly around the trunk, each jittered by up to a
                    // quarter of the spacing.
                    float ang = phase + (j + b.R(-0.25f, 0.25f)) * 2f * Mathf.PI / needles;
                    // aboveFrac is zero where reach is 1 and grows toward the bottom of the open
                    // zone. It can exceed 1 by the random factor, which is why the later uses are
                    // clamped with Min(1, ...).
                    float aboveFrac = (1f - reach) * b.R(0.5f, 1.2f);
                    // Length gets ±15% noise, and a 12% chance of being 20% longer. Low branches
                    // lose up to a further 30%.
                    float branch = len * b.R(0.82f, 1.15f)
                        * (b.R(0f, 1f) < 0.12f ? 1.2f : 1f)
                        * (1f - 0.3f * Mathf.Min(1f, aboveFrac) * b.R(0f, 1f));
                    float rise = branch * b.R(-0.05f, 0.15f);
                    // Droop is 35–60% of length, weaker higher up, and stronger in the open zone
                    // and for the open variant (×1.3).
                    float droop = branch * b.R(0.35f, 0.6f) * (1f - 0.5f * t) * (1f + 0.4f * aboveFrac) * (open > 0f ? 1.3f : 1f);
                    float upturn = branch * b.R(0.12f, 0.28f) * (1f - 0.4f * t) * (1f - 0.5f * Mathf.Min(1f, aboveFrac));
                    // Low branches can be replaced by a bare dead twig. The && operators
                    // short-circuit, so the random test is drawn only when the first two
                    // conditions hold; reordering them would shift every later draw.
                    if (near && aboveFrac > 0.4f && b.R(0f, 1f) < 0.3f * aboveFrac)
                    {
                        var fot = stem(y);
                        var way = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                        // mid and tip sit on the same curve a live branch would follow, rise·u −
                        // droop·u² at u = 0.5 and 0.8, ignoring upturn, so the twig ends at 80% of
                        // the branch length.
                        var mid = fot + way * branch * 0.5f + Vector3.up * (rise * 0.5f - droop * 0.25f);
                        var tip = fot + way * branch * 0.8f + Vector3.up * (rise * 0.8f - droop * 0.64f);
                        b.Stem(Surface.Bark, fot, mid, 0.004f, DeadTwig, DeadTwig, 3);
                        b.Stem(Surface.Bark, mid, tip, 0.0027f, DeadTwig, DeadTwig, 3);
                        continue;
                    }
                    // Low branches are darkened by up to 30% and tinted toward Worn in proportion
                    // to aboveFrac.
                    float light = 1f - 0.3f * Mathf.Min(1f, aboveFrac) * b.R(0.3f, 1f);
                    var tone = Draw.Lerp(Color.white, Worn, Mathf.Min(1f, aboveFrac));
                    // The second, flat card (hanging) is added only at Near and only where reach
                    // exceeds 0.2; Near uses 5 pieces per card and the other levels 3.
                    b.Branch(Surface.SpruceNeedles, stem(y), ang, branch, branch * 0.62f * round * light,
                        rise, droop, shade * (1f - 0.15f * Mathf.Min(1f, aboveFrac)), near && reach > 0.2f, upturn,
                        near ? 5 : 3, tone);
                }

                // At Near, short filler branches go between this whorl and the next: 6 above the
                // dense cone tip, 2 in the partial open zone, 3 elsewhere. The top whorl gets
                // none.
                if (near && i < whorls - 1 && reach >= 0.5f)
                {
                    int extra = 0;
                    while (extra < (above ? 6 : reach < 1f ? 2 : 3))
                    {
                        float yy = y + step * b.R(0.3f, 0.7f);
                        // Length for the filler branches is taken half a whorl higher than the
                        // current whorl, then cut to 40–65%.
                        float tt = Mathf.Min(1f, t + 0.5f / (whorls - 1));
                        float bLen = width * (Mathf.Pow(1f - tt, 0.85f) * 0.92f + 0.08f) * b.R(0.4f, 0.65f);
                        b.Branch(Surface.SpruceNeedles, stem(yy), b.R(0f, 2f * Mathf.PI),
                            bLen, bLen * 0.6f, bLen * b.R(0f, 0.1f), bLen * b.R(0.3f, 0.5f), shade * 0.9f, false,
                            bLen * 0.15f, 4);
                        extra++;
                    }
                }
            }

            // The leader is two crossed cards at 0.92, a right angle apart. Their length is only
            // 0.004, but their rise is 0.085, so they stand nearly upright and reach about height
            // 1.
            float lean = b.R(0f, Mathf.PI);
            for (int j = 0; j < 2; j++)
                b.Branch(Surface.SpruceNeedles, stem(0.92f), lean + j * Mathf.PI / 2, 0.004f, 0.035f, 0.085f, 0f, 1f, false, 0f, 3);
        }

        /// <summary>
        /// Builds a shrub from several stems that fan out from the base, each crooked in a few
        /// segments and ending in a rosette of leaf cards, with extra sprigs along it. Far is one
        /// lumpy blob.
        /// </summary>
        private static void Bush(Builder b, Lod lod)
        {
            if (lod == Lod.Far)
            {
                b.Blob(Surface.Plain, new Vector3(0, 0.55f, 0), new Vector3(0.45f, 0.42f, 0.45f), 8, 5,
                    new Color(0.02f, 0.036f, 0.011f), new Color(0.05f, 0.08f, 0.022f));
                return;
            }
            bool near = lod == Lod.Near;
            var dark = new Color(0.32f, 0.28f, 0.25f);
            // The cast truncates, so R(3, 9.99) gives 3 to 9 stems at Near and R(3, 5.99) gives 3
            // to 5 at Mid.
            int n = near ? (int)b.R(3, 9.99f) : (int)b.R(3, 5.99f);
            float phase = b.R(0f, 2f * Mathf.PI);
            float da = b.R(0f, 2f * Mathf.PI);
            float dr = b.R(0.05f, 0.45f);
            // drift is one horizontal offset, up to 0.45, added to every stem direction, so the
            // whole bush leans one way.
            var drift = new Vector3(Mathf.Cos(da) * dr, 0f, Mathf.Sin(da) * dr);

            for (int i = 0; i < n; i++)
            {
                float a = phase + (i + b.R(-0.45f, 0.45f)) * 2f * Mathf.PI / n;
                // About a quarter of the stems are vase stems, which start more spread out and
                // bend further outward and downward with each segment.
                bool vase = b.R(0f, 1f) < 0.25f;
                float foot = vase ? b.R(0.55f, 0.95f) : b.R(0.1f, 0.65f);
                float r = b.R(0.45f, 1.05f);

                // foot is the horizontal spread per unit of height: foot 0.65 tilts the stem about
                // 33° from vertical before drift.
                var dir = new Vector3(Mathf.Cos(a) * foot, 1f, Mathf.Sin(a) * foot) + drift;
                dir = dir.normalized;
                // Stems start on a small ring of radius 0.02–0.09 around the origin, in their own
                // direction.
                var at = new Vector3(Mathf.Cos(a) * b.R(0.02f, 0.09f), 0f, Mathf.Sin(a) * b.R(0.02f, 0.09f));
                int kinks = near ? (b.R(0f, 1f) < 0.5f ? 2 : 3) : 2;

                var start = at;
                var heading = dir;
                for (int k = 0; k < kinks; k++)
                {
                    // Each segment turns randomly; vase stems also dip by up to 0.4 times k and
                    // are pushed outward by 0.3 times k.
                    var wobble = new Vector3(b.R(-0.35f, 0.35f), vase ? -b.R(0.15f, 0.4f) * k : b.R(-0.15f, 0.1f), b.R(-0.35f, 0.35f));
                    if (vase) wobble += new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.3f * k;
                    // The first segment takes only 40% of the wobble, so stems leave the ground
                    // close to their planned direction.
                    dir = heading + (k == 0 ? wobble * 0.4f : wobble);
                    dir = dir.normalized;
                    var to = start + dir * (r / kinks);
                    // Stem tubes are drawn only at Near; at Mid the path only places the leaves.
                    // Each segment is r / kinks long and loses a quarter of the base radius per
                    // step.
                    if (near) b.Stem(Surface.Bark, start, to, 0.011f * (1f - 0.25f * k), dark, dark, 4);
                    start = to;
                    heading = dir;
                }

                var twig = start;
                dir = heading;
                float gone = b.R(0.13f, 0.3f);
                // The rosette's base sits 40% of the leaf length back down the stem, so the leaves
                // surround the tip instead of starting at it.
                var foot2 = twig - dir * gone * 0.4f;
                int leafs = near ? (int)b.R(6, 11.99f) : 5;
                float around = b.R(0f, 2f * Mathf.PI);
                for (int j = 0; j < leafs; j++)
                {
                    float na = around + (j + b.R(-0.45f, 0.45f)) * 2f * Mathf.PI / leafs;
                    // A third of the leaves point well upward (rise 0.4–1 of length); the rest
                    // range from drooping to slightly raised.
                    float bRise = b.R(0f, 1f) < 0.33f ? b.R(0.4f, 1f) : b.R(-0.5f, 0.35f);
                    float bLen = gone * b.R(0.7f, 1.3f);
                    b.Branch(Surface.Leaves, foot2, na, bLen, bLen * 0.85f, bLen * bRise, bLen * b.R(0.05f, 0.35f),
                        b.R(0.7f, 1f), false, 0f, 2);
                }

                // At Near, 1 to 3 side sprigs come off between 30% and 75% of the way from the
                // base to the tip, aimed within ±1.5 radians of the stem's direction.
                for (int s = 0; s < (near ? (int)b.R(1, 3.99f) : 1); s++)
                {
                    var at3 = Vector3.Lerp(at, twig, b.R(0.3f, 0.75f));
                    float len = b.R(0.12f, 0.25f);
                    b.Branch(Surface.Leaves, at3, a + b.R(-1.5f, 1.5f), len, len * 0.85f, len * b.R(-0.1f, 0.4f), len * 0.2f, b.R(0.5f, 0.75f), false, 0f, 2);
                }
            }
        }

        /// <summary>
        /// Builds a pine: a tall tube with a lichen-streaked flared foot, bare stubs below the
        /// crown, then whorls of three-segment branches spiralling up. Each branch carries pairs of
        /// needle tufts, and a cluster of tufts sits at the top. Far keeps a coarse trunk and a
        /// single blob crown.
        /// </summary>
        private static void Pine(Builder b, Lod lod, int shape)
        {
            var stem = PineStem(shape);
            // The crown starts between 0.42 and 0.52 by the fractional part of shape × 0.618:
            // shape 0 gives 0.42, and shape 2 gives 0.42 + 0.1 × 0.236 ≈ 0.444.
            float start = 0.42f + 0.1f * (shape * 0.618f % 1f);
            float turn = start - 0.08f;
            // Bark blends from PineBarkLow to PinePlated just below the crown; for shape 0, turn
            // is 0.34, so the blend runs from 0.26 to 0.44.
            System.Func<float, float> lift = y => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(turn - 0.08f, turn + 0.1f, y));
            // Far has no flared foot, so the tube starts at 0 with no foot rings, no bulge and no
            // lichen.
            var fot = lod == Lod.Far ? null : new PineFoot(shape);
            // The radius is 0.018 with topShare 0.25 and taper 1.4, so the trunk stays thick
            // longer before thinning. The foot rings reach 0.035, where PineFoot's flare ends.
            // PineTwist spirals the bark texture.
            b.CurvedStem(Surface.PineBark, stem,
                fot != null ? PineFoot.Below : 0f, 0.9f, 0.018f, PineBarkLow, PinePlated,
                lod == Lod.Far ? 4 : lod == Lod.Mid ? 7 : 10,
                lod == Lod.Far ? 4 : lod == Lod.Mid ? 8 : 14, 0.25f, lift, 1.4f,
                fot != null ? (System.Func<float, float, float>)fot.Bulge : null, null,
                PineTwist(shape), fot == null ? 0 : lod == Lod.Near ? 6 : 3, 0.035f, PineLichen,
                fot != null ? (System.Func<float, float, float>)fot.Lichen : null);
            if (lod == Lod.Far)
            {
                // The Far crown is a 7 by 4 blob of radius 0.22 centred on the trunk at 0.74.
                b.Blob(Surface.Plain, stem(0.74f), new Vector3(0.22f, 0.22f, 0.22f), 7, 4,
                    new Color(0.0152f, 0.0273f, 0.0175f), new Color(0.0595f, 0.1004f, 0.0685f));
                return;
            }

            if (lod == Lod.Near)
            {
                // Nine dead stubs, 1.5–4 cm long, slope slightly down from the trunk between 0.2
                // and the crown start.
                for (int i = 0; i < 9; i++)
                {
                    float y = b.R(0.2f, start);
                    float a = b.R(0f, 2f * Mathf.PI);
                    var at = stem(y);
                    b.Stem(Surface.PineBark, at, at + new Vector3(Mathf.Cos(a), -0.25f, Mathf.Sin(a)) * b.R(0.015f, 0.04f), 0.0035f, PineBarkLow, PineBarkLow, 3);
                }
            }

            int whorls = lod == Lod.Near ? 24 : 11;
            float phase = b.R(0f, 2f * Mathf.PI);
            for (int i = 0; i < whorls; i++)
            {
                // p runs from 0 toward 1 over the whorls, jittered by ±0.3 of a whorl and clamped
                // to [0,1].
                float p = Mathf.Clamp01((i + b.R(-0.3f, 0.3f)) / whorls);
                float y = start + (0.93f - start) * p;
                // Successive branches turn by 2.4 radians, about 137.5°, so no two nearby branches
                // line up.
                float az = phase + i * 2.4f + b.R(-0.4f, 0.4f);
                var dir = new Vector3(Mathf.Cos(az), 0f, Mathf.Sin(az));
                var side = new Vector3(-dir.z, 0f, dir.x);

                // Length falls from 0.21 at the crown base to 0.06 at the top, ±20%. Rise goes
                // from slightly downward (−0.12) low in the crown to 0.55 near the top.
                float len = (0.21f - 0.15f * p) * b.R(0.75f, 1.2f);
                float rise = Mathf.Lerp(-0.12f, 0.55f, p) + b.R(-0.1f, 0.1f);
                // Branches up to 0.93 attach at the trunk's top, 0.9, because the curve is only
                // sampled up to there.
                var line = stem(Mathf.Min(y, 0.9f));
                // The branch is a polyline with the elbow at 50%, the arch at 80% and the top at
                // 100% of its horizontal length. The final piece is tipped upward by 0.12 of the
                // length, and low branches sag a little at the arch.
                var elbow = line + dir * len * 0.5f + Vector3.up * len * 0.5f * rise;
                var arch = elbow + dir * len * 0.3f + Vector3.up * len * (0.3f * rise - 0.05f * (1f - p));
                var top = arch + dir * len * 0.2f + Vector3.up * len * 0.12f;
                // Base thickness falls from 0.0065 at the bottom to 0.0035 at the top; the three
                // pieces step down to 70% and then 50%.
                float thick = 0.0065f - 0.003f * p;
                b.Stem(Surface.PineBark, line, elbow, thick, PinePlated, PinePlated, 3);
                b.Stem(Surface.PineBark, elbow, arch, thick * 0.7f, PinePlated, PinePlated, 3);
                b.Stem(Surface.PineBark, arch, top, thick * 0.5f, PinePlated, PinePlated, 3);

                // mirror brightens the tufts from 0.55 in the lower crown to 1 at the top.
                float mirror = 0.55f + 0.45f * p;

                // Longer branches get one more tuft pair; Mid has one pair fewer than Near.
                int tufts = lod == Lod.Near ? (len > 0.12f ? 3 : 2) : len > 0.12f ? 2 : 1;
                for (int t = 0; t < tufts; t++)
                {
                    // k places tufts from 45% to the tip: three tufts give k = 0.45, 0.725 and
                    // 1.0, and a single tuft sits at 0.8.
                    float k = tufts == 1 ? 0.8f : 0.45f + 0.55f * t / (tufts - 1);
                    // k is mapped onto the polyline piece it falls in: 0.45 lies in the first
                    // piece at Lerp(line, elbow, 0.9), and 0.725 lies in the second at (0.725 −
                    // 0.5) / 0.3 = 0.75.
                    var node = k < 0.5f ? Vector3.Lerp(line, elbow, k / 0.5f) : k < 0.8f
                        ? Vector3.Lerp(elbow, arch, (k - 0.5f) / 0.3f) : Vector3.Lerp(arch, top, (k - 0.8f) / 0.2f);
                    // Mid tufts are 25% larger, to make up for fewer of them.
                    float size = len * b.R(0.32f, 0.42f) * (lod == Lod.Near ? 1f : 1.25f);
                    var at = node + side * b.R(-0.4f, 0.4f) * size * 0.3f;
                    var way = dir + side * b.R(-0.6f, 0.6f);
                    var pointed = way.normalized;
                    // Each node gets two tufts: one pointed along the branch and lowered by 37% of
                    // size, and one shifted inward, slightly raised in direction, and lowered by
                    // 31%.
                    b.Tufts(Surface.PineNeedles, at - Vector3.up * size * 0.37f, pointed, size * 1.25f,
                        lod == Lod.Near ? 3 : 2, b.R(0f, 3f), mirror * b.R(0.88f, 1.05f));
                    way = dir + side * b.R(-0.8f, 0.8f) + Vector3.up * b.R(0f, 0.3f);
                    var norm = way.normalized;
                    var inward = at + side * b.R(-0.35f, 0.35f) * size * 0.35f + dir * b.R(-0.2f, 0.2f) * size;
                    b.Tufts(Surface.PineNeedles, inward - Vector3.up * size * 0.31f, norm, size * 1.05f,
                        lod == Lod.Near ? 3 : 2, b.R(0f, 3f), mirror * b.R(0.92f, 1.08f));
                }
            }

            // Three or four tufts ring the trunk top at 0.9, jittered up to 2.5 cm out and 4 cm
            // down.
            var spire = stem(0.9f);
            for (int j = 0; j < (lod == Lod.Near ? 4 : 3); j++)
            {
                float a = b.R(0f, 2f * Mathf.PI);
                float len = b.R(0.07f, 0.1f);
                var way = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                var at = spire + way * b.R(0f, 0.025f) - Vector3.up * b.R(0f, 0.04f);
                b.Tufts(Surface.PineNeedles, at, way, len * 1.5f, 3, b.R(0f, 3f), 1f);
            }
        }

        /// <summary>
        /// Returns the pine's centre line as a function of height y. It is a linear lean, plus
        /// three waves whose size grows with height, plus a quick sideways sweep near the base,
        /// plus, for about 20% of shapes, a smooth crook in the upper trunk. It uses its own Random
        /// seeded by shape, so the curve is the same at every lod.
        /// </summary>
        private static System.Func<float, Vector3> PineStem(int shape)
        {
            var rnd = new System.Random(500 + 37 * shape);
            float R(float lo, float hi) => lo + (float)rnd.NextDouble() * (hi - lo);
            float leanA = R(0f, 2f * Mathf.PI);
            float lean = R(0.0056f, 0.028f);
            // Each wave holds amplitude, frequency, phase, and the horizontal direction it bends
            // toward.
            var waves = new (float, float, float, float)[3];
            for (int i = 0; i < waves.Length; i++)
                waves[i] = (R(0.009f, 0.022f), R(3.5f, 9f), R(0f, 2f * Mathf.PI), R(0f, 2f * Mathf.PI));
            float sweepA = R(0f, 2f * Mathf.PI);
            float sweep = R(0.004f, 0.012f);
            // crookY and crookA are drawn even when there is no crook, so the draw sequence is the
            // same for every shape.
            bool bentInTop = R(0f, 1f) < 0.2f;
            float crookY = R(0.55f, 0.8f);
            float crookA = R(0f, 2f * Mathf.PI);
            float crook = bentInTop ? R(0.012f, 0.028f) : 0f;

            return y =>
            {
                float lx = Mathf.Cos(leanA) * lean * y;
                float lz = Mathf.Sin(leanA) * lean * y;
                foreach (var w in waves)
                {
                    // Subtracting sin(phase) makes each wave zero at y = 0. Every other term is
                    // zero there too, so stem(0) is always the origin.
                    float amp = w.Item1 * (0.4f + y) * (Mathf.Sin(w.Item2 * y + w.Item3) - Mathf.Sin(w.Item3));
                    lx += Mathf.Cos(w.Item4) * amp;
                    lz += Mathf.Sin(w.Item4) * amp;
                }
                // The sweep reaches 95% of its 4–12 mm offset by y = 0.12 (1 − e^−3), so the trunk
                // steps aside just above the foot.
                float sw = sweep * (1f - Mathf.Exp(-y / 0.04f));
                lx += Mathf.Cos(sweepA) * sw;
                lz += Mathf.Sin(sweepA) * sw;
                if (crook > 0f)
                {
                    // The crook adds its full offset over a band 0.08 high, centred on crookY, and
                    // stays at that offset above it.
                    float c = crook * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(crookY - 0.04f, crookY + 0.04f, y));
                    lx += Mathf.Cos(crookA) * c;
                    lz += Mathf.Sin(crookA) * c;
                }
                return new Vector3(lx, y, lz);
            };
        }

        /// <summary>
        /// Angle of a birch shape's single root, or the mean of its two root angles. It is NaN when
        /// the shape has no roots.
        /// </summary>
        public static float BirchRootMiddle(int shape) => new BirchBase(shape).RootMiddle;

        /// <summary>
        /// Spruce centre line: a slight linear lean plus one wave that is zero at y = 0 and grows
        /// with 0.3 + y. It is seeded by shape only.
        /// </summary>
        private static System.Func<float, Vector3> SpruceStem(int shape)
        {
            var rnd = new System.Random(700 + 41 * shape);
            float R(float lo, float hi) => lo + (float)rnd.NextDouble() * (hi - lo);
            float leanA = R(0f, 2f * Mathf.PI);
            float lean = R(0.002f, 0.008f);
            float amp = R(0.003f, 0.006f);
            float freq = R(4f, 8f);
            float phase = R(0f, 2f * Mathf.PI);
            float dir = R(0f, 2f * Mathf.PI);
            return y => new Vector3(
                Mathf.Cos(leanA) * lean * y + Mathf.Cos(dir) * amp * (0.3f + y) * (Mathf.Sin(freq * y + phase) - Mathf.Sin(phase)),
                y,
                Mathf.Sin(leanA) * lean * y + Mathf.Sin(dir) * amp * (0.3f + y) * (Mathf.Sin(freq * y + phase) - Mathf.Sin(phase)));
        }

        /// <summary>
        /// Bark twist for a pine shape. turn is drawn before the zero test, so the result is 0
        /// about a third of the time, and otherwise ±0.3 to ±1.0. CurvedStem adds twist × t to U,
        /// so 1 shifts the texture one full width around the trunk by the top.
        /// </summary>
        private static float PineTwist(int shape)
        {
            var rnd = new System.Random(900 + 53 * shape);
            float turn = 0.3f + 0.7f * (float)rnd.NextDouble();
            if (rnd.NextDouble() < 0.33) return 0f;
            return rnd.NextDouble() < 0.5 ? turn : -turn;
        }

        /// <summary>
        /// Builds a birch: a streaked white trunk with a dark, flared, lobed base and 0–2 surface
        /// roots, then arching branches. The branches carry leaf cards and hanging strands, with
        /// more leaves on the upper trunk and in the top. Far keeps the trunk, without flare or
        /// roots, under a tall blob crown.
        /// </summary>
        private static void Birch(Builder b, Lod lod, int shape)
        {
            var stem = BirchStem(shape);
            bool near = lod == Lod.Near;
            // The crown starts between 0.26 and 0.38: shape 0 gives 0.26 + 0.12 × 0.3 = 0.296.
            float start = 0.26f + 0.12f * ((shape * 0.618f + 0.3f) % 1f);
            // Bark turns from the dark BirchFoot to BirchWhite between heights 0.03 and 0.2.
            System.Func<float, float> lift = y => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.03f, 0.2f, y));

            // The phases come from shape alone and use no random draws, so bulge and tone are the
            // same at every lod.
            float phaseA = shape * 2.71f + 1.3f;
            float phaseB = shape * 1.93f + 4.1f;
            var footShape = new BirchBase(shape);
            // Adds ripples to the base flare, up to ±12% around the trunk and ±10% along it.
            System.Func<float, float, float> bulge = (y, a) => footShape.Bulge(y, a)
                * (1f + 0.07f * Mathf.Sin(2 * a + phaseA + y * 23f) + 0.05f * Mathf.Sin(3 * a + phaseB - y * 41f))
                * (1f + 0.06f * Mathf.Sin(y * 61f + phaseB) + 0.04f * Mathf.Sin(y * 137f + phaseA));
            // tone lowers the colour blend to make dark streaks and patches. The last term darkens
            // one side of the base by up to 0.5, fading out between 0.1 and 0.32.
            System.Func<float, float, float> tone = (y, a) => -0.35f * Mathf.Max(0f, Mathf.Sin(y * 47f + phaseA) * Mathf.Sin(a + phaseB) - 0.3f)
                - 0.12f * Mathf.Max(0f, Mathf.Sin(y * 113f + phaseB + 2 * a))
                - 0.5f * (0.5f + 0.5f * Mathf.Sin(a + phaseA)) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.1f, 0.32f, y)));
            if (lod == Lod.Far)
            {
                // Far trunk: 4 sides and 4 rings from y = 0, with the same streak tone but no
                // flare.
                b.CurvedStem(Surface.BirchBark, stem, 0f, 0.9f, 0.013f, BirchFoot, BirchWhite, 4, 4, 0.3f, lift, 1f,
                    null, tone);
            }
            else
            {
                // Near and Mid start below ground at BirchBase.Below and pack 6 or 3 rings into
                // the flare up to 0.035. Near uses 26 rings, because tone varies quickly with
                // height.
                b.CurvedStem(Surface.BirchBark, stem, BirchBase.Below, 0.9f, 0.013f, BirchFoot, BirchWhite, near ? 12 : 8, near ? 26 : 10, 0.3f, lift, 1f,
                    bulge, tone, 0f, near ? 6 : 3, 0.035f);
                // Roots start at stem(0), which BirchStem puts at the origin, using each root's
                // angle, length, bend and wave from BirchBase.
                foreach (var (angle, len, bend, wave) in footShape.Roots)
                    b.Root(Surface.BirchBark, stem(0f), angle, 0.013f, len, bend, wave,
                        near ? 8 : 5, near ? 10 : 5, BirchFoot, BirchRoot);
            }

            if (lod == Lod.Far)
            {
                // The Far blob is centred 55% of the way up the crown, and its half-height is 55%
                // of the crown's height.
                float midY = start + (0.9f - start) * 0.55f;
                b.Blob(Surface.Plain, stem(midY), new Vector3(0.21f, (0.9f - start) * 0.55f, 0.21f),
                    7, 5, new Color(0.025f, 0.045f, 0.013f), new Color(0.07f, 0.11f, 0.03f));
                return;
            }

            int count = near ? 18 : 9;
            float phase = b.R(0f, 2f * Mathf.PI);
            for (int i = 0; i < count; i++)
            {
                float p = Mathf.Clamp01((i + b.R(-0.3f, 0.3f)) / count);
                float y = start + (0.86f - start) * p;
                float az = phase + i * 2.4f + b.R(-0.4f, 0.4f);
                var dir = new Vector3(Mathf.Cos(az), 0f, Mathf.Sin(az));
                // Length peaks in the middle of the crown: p = 0 gives 0.08 + 0.19 × sin(0.15π) ≈
                // 0.166, about p = 0.41 gives 0.27, and p = 1 gives 0.08, each ±15%.
                float len = (0.08f + 0.19f * Mathf.Sin(Mathf.PI * Mathf.Lerp(0.15f, 1f, p))) * b.R(0.8f, 1.15f);
                float rise = Mathf.Lerp(1.3f, 1.9f, p) + b.R(-0.2f, 0.2f);
                // over is 55–80% of rise, so Arch(1) stays above the foot by len × (rise − over),
                // and the arch peaks at x = rise / (2·over), between 0.63 and 0.91.
                float over = rise * b.R(0.55f, 0.8f);

                var foot = stem(Mathf.Min(y, 0.9f));
                // Arch(x) is the branch's parabolic path, from the trunk at x = 0 to its end at x
                // = 1.
                Vector3 Arch(float x) => foot + dir * len * x + Vector3.up * len * (rise * x - over * x * x);

                if (near)
                {
                    // At Near the branch is drawn as four tube pieces along the arch, each 20%
                    // thinner than the last.
                    float thick = 0.004f - 0.0015f * p;
                    for (int j = 0; j < 4; j++)
                        b.Stem(Surface.BirchBark, Arch(j / 4f), Arch((j + 1) / 4f), thick * (1f - 0.2f * j), BirchTwig, BirchTwig, 3);
                }

                // Leaf shade rises from 0.86 on the lowest branches to 1.32 on the highest.
                float leafy = 1.2f * (0.72f + 0.38f * p);
                int leafs = near ? 7 : 3;
                for (int j = 0; j < leafs; j++)
                {
                    // Leaves are spread along 10–90% of the arch, one per equal slot with jitter;
                    // every second one at Near gets a crossing flat card.
                    float x = 0.1f + 0.8f * (j + b.R(0.2f, 0.8f)) / leafs;
                    float size = b.R(0.06f, 0.08f) * (near ? 1f : 1.35f);
                    b.Branch(Surface.BirchLeaves, Arch(x), az + b.R(-1f, 1f), size, size * 0.8f, size * b.R(0.3f, 0.9f), size * 0.3f,
                        leafy * b.R(0.85f, 1f), near && j % 2 == 1, upturn: 0f, pieces: 2);
                }
                int tips = near ? 6 : 4;
                for (int j = 0; j < tips; j++)
                {
                    float x = 0.4f + 0.6f * (j + b.R(0.2f, 0.8f)) / tips;
                    var top = Arch(x);
                    // Strands fall farther from outer points, but never lower than 0.14 above the
                    // ground. Those with less than 0.03 to fall are skipped.
                    float fall = Mathf.Min(len * b.R(0.5f, 1.2f) * (0.6f + 0.6f * x), top.y - 0.14f);
                    if (fall < 0.03f) continue;
                    var outward = (dir + new Vector3(-dir.z, 0f, dir.x) * b.R(-0.5f, 0.5f)).normalized;
                    float width = b.R(0.06f, 0.08f) * (near ? 1f : 1.35f);
                    b.Hang(Surface.BirchLeaves, top, outward, fall, width, leafy * b.R(0.85f, 1.05f), near);
                }
            }

            // Extra leaf cards sit on the trunk itself, from just above the crown start up to
            // 0.74, offset by 1.2 radians from the branch spiral.
            int crownLeafs = near ? 14 : 6;
            for (int j = 0; j < crownLeafs; j++)
            {
                float t = (j + b.R(0.2f, 0.8f)) / crownLeafs;
                float y = Mathf.Lerp(start + 0.04f, 0.74f, t);
                float az = phase + 1.2f + j * 2.4f + b.R(-0.5f, 0.5f);
                float width = b.R(0.045f, 0.065f) * (near ? 1f : 1.35f);
                b.Branch(Surface.BirchLeaves, stem(y), az, width, width * 0.85f, width * b.R(0.3f, 0.9f), width * 0.3f,
                    1.2f * (0.72f + 0.38f * t) * b.R(0.85f, 1f), near && j % 2 == 0, upturn: 0f, pieces: 2);
            }

            // The top cluster runs from 0.74 to 0.89; its cards shrink and rise more steeply
            // toward the tip. Every second card also gets a short strand hanging just outside it.
            int topLeafs = near ? 12 : 5;
            for (int j = 0; j < topLeafs; j++)
            {
                float t = (j + b.R(0.2f, 0.8f)) / topLeafs;
                float y = Mathf.Lerp(0.74f, 0.89f, t);
                float width = b.R(0.05f, 0.075f) * (near ? 1f : 1.35f) * (1.1f - 0.4f * t);
                float az = phase + j * 2.4f + b.R(-0.4f, 0.4f);
                var at = stem(y);
                b.Branch(Surface.BirchLeaves, at, az, width, width * 0.85f, width * Mathf.Lerp(0.8f, 1.8f, t), width * 0.25f,
                    1.2f * b.R(1f, 1.15f), near && j % 3 == 0, upturn: 0f, pieces: 2);
                if (j % 2 == 0)
                {
                    var way = new Vector3(Mathf.Cos(az), 0f, Mathf.Sin(az));
                    b.Hang(Surface.BirchLeaves, at + way * width * 0.7f + Vector3.up * width * 0.6f, way,
                        width * b.R(1f, 1.8f), width * 0.8f, 1.2f * b.R(0.95f, 1.1f), false);
                }
            }
        }
        /// <summary>
        /// Birch centre line: a stronger lean than the spruce, plus two waves that are zero at y =
        /// 0. It is seeded by shape only.
        /// </summary>
        private static System.Func<float, Vector3> BirchStem(int shape)
        {
            var rnd = new System.Random(700 + 41 * shape);
            float R(float lo, float hi) => lo + (float)rnd.NextDouble() * (hi - lo);
            float leanA = R(0f, 2f * Mathf.PI);
            float lean = R(0.015f, 0.05f);
            var waves = new (float, float, float, float)[2];
            for (int i = 0; i < waves.Length; i++)
                waves[i] = (R(0.005f, 0.012f), R(2.5f, 6f), R(0f, 2f * Mathf.PI), R(0f, 2f * Mathf.PI));
            return y =>
            {
                float x = Mathf.Cos(leanA) * lean * y;
                float z = Mathf.Sin(leanA) * lean * y;
                foreach (var w in waves)
                {
                    float amp = w.Item1 * (0.4f + y) * (Mathf.Sin(w.Item2 * y + w.Item3) - Mathf.Sin(w.Item3));
                    x += Mathf.Cos(w.Item4) * amp;
                    z += Mathf.Sin(w.Item4) * amp;
                }
                return new Vector3(x, y, z);
            };
        }

        /// <summary>
        /// Vertex colours and tints. SpruceLight is multiplied into every spruce needle tint in
        /// BranchCards, and several entries exceed 1 in some channel.
        /// </summary>
        private static readonly Color SpruceTop = new Color(0.95f, 0.6f, 0.38f);
        private static readonly Color SpruceLight = new Color(1.3f, 1.42f, 1.22f);
        private static readonly Color Bark = new Color(0.62f, 0.58f, 0.55f);
        private static readonly Color SpruceBark = new Color(0.6f, 0.44f, 0.32f);
        private static readonly Color PineBarkLow = new Color(0.5f, 0.43f, 0.38f);
        private static readonly Color PinePlated = new Color(1.15f, 0.72f, 0.45f);
        private static readonly Color DeadTwig = new Color(0.42f, 0.4f, 0.38f);
        private static readonly Color Worn = new Color(0.9f, 0.72f, 0.5f);
        private static readonly Color Core = new Color(0.015f, 0.019f, 0.009f);
        private static readonly Color CoreTop = new Color(0.03f, 0.033f, 0.015f);
        private static readonly Color Moss = new Color(0.50f, 0.75f, 0.14f);
        private static readonly Color PineLichen = new Color(0.6f, 0.74f, 0.36f);
        private static readonly Color BirchRoot = new Color(0.40f, 0.26f, 0.19f);
        private static readonly Color BirchWhite = new Color(0.78f, 0.78f, 0.75f);
        private static readonly Color BirchFoot = new Color(0.30f, 0.28f, 0.26f);
        private static readonly Color BirchTwig = new Color(0.36f, 0.3f, 0.27f);

        /// <summary>
        /// Radius and moss functions for the spruce foot. A few angular lobes (buttresses) swell
        /// the trunk below height Top, and moss follows the lobes and one preferred side.
        /// </summary>
        private sealed class SpruceFoot
        {
            public const float Top = 0.04f;
            /// <summary>
            /// Below is where the trunk tube starts, just under y = 0.
            /// </summary>
            public const float Below = -0.012f;
            /// <summary>
            /// R is the trunk radius passed in; Spruce uses it as the tube radius.
            /// </summary>
            public readonly float R;
            private readonly float[] angle;
            private readonly float[] weight;
            private readonly float mossAngle;
            private readonly float p1, p2;

            public SpruceFoot(int shape, float r)
            {
                R = r;
                var rnd = new System.Random(1300 + 37 * shape);
                float Rand(float lo, float hi) => lo + (float)rnd.NextDouble() * (hi - lo);
                // 3 to 5 lobes, evenly spaced after a random rotation, each jittered by up to a
                // quarter of the spacing.
                int lobes = 3 + rnd.Next(3);
                angle = new float[lobes];
                weight = new float[lobes];
                float skew = Rand(0f, 2f * Mathf.PI);
                for (int i = 0; i < lobes; i++)
                {
                    angle[i] = skew + (i + Rand(-0.25f, 0.25f)) * 2f * Mathf.PI / lobes;
                    weight[i] = Rand(0.55f, 1f);
                }
                mossAngle = Rand(0f, 2f * Mathf.PI);
                p1 = Rand(0f, 2f * Mathf.PI);
                p2 = Rand(0f, 2f * Mathf.PI);
            }

            /// <summary>
            /// Sum of sharp cos^8 peaks, one per lobe, weighted and capped at 1; between lobes it
            /// falls close to 0.
            /// </summary>
            private float Lobe(float a)
            {
                float sum = 0f;
                for (int i = 0; i < angle.Length; i++)
                    sum += weight[i] * Mathf.Pow(Mathf.Max(0f, Mathf.Cos(a - angle[i])), 8f);
                return Mathf.Min(1f, sum);
            }

            /// <summary>
            /// Up is 0 at or below ground and reaches 1 at Top.
            /// </summary>
            private static float Up(float y) => Mathf.Clamp01(y / Top);

            /// <summary>
            /// Radius factor: at y = 0 on a full lobe it is about 1 + 0.3 + 0.95 = 2.25. At y =
            /// 0.02, (1 − 0.5)^2.5 ≈ 0.18 shrinks the extra to about 1.22, and from Top upward it
            /// is exactly 1.
            /// </summary>
            public float Bulge(float y, float a) =>
                1f + Mathf.Pow(1f - Up(y), 2.5f) * (0.3f + 0.95f * Lobe(a) + 0.05f * Mathf.Sin(3f * a + p1));

            public float Moss(float y, float a)
            {
                float score = 0.15f + 0.4f * Lobe(a) + 0.3f * Mathf.Max(0f, Mathf.Cos(a - mossAngle))
                    + 0.08f * Mathf.Sin(5f * a + p2) + 0.05f * Mathf.Sin(y * 400f + 3f * a);
                // Moss appears where the score beats the height fraction. Example: score 0.85 at y
                // = 0.02 gives (0.85 − 0.5) × 8 ≥ 1, so moss is at its cap of 0.85; score 0.3
                // there gives none.
                return 0.85f * Mathf.Clamp01((score - Up(y)) * 8f);
            }
        }

        /// <summary>
        /// Radius and lichen functions for the pine foot: fewer, broader lobes than the spruce,
        /// scaled by a per-shape strength, with lichen reaching higher on one side.
        /// </summary>
        private sealed class PineFoot
        {
            public const float Top = 0.035f;
            public const float Below = -0.01f;
            private readonly float[] angle;
            private readonly float[] weight;
            private readonly float strength;
            private readonly float lichenAngle;
            private readonly float lichenHigh;
            private readonly float p1, p2, p3;

            public PineFoot(int shape)
            {
                var rnd = new System.Random(1500 + 37 * shape);
                float Rand(float lo, float hi) => lo + (float)rnd.NextDouble() * (hi - lo);
                // 2 to 4 lobes with cos^5 peaks, broader than the spruce's cos^8.
                int lobes = 2 + rnd.Next(3);
                angle = new float[lobes];
                weight = new float[lobes];
                float skew = Rand(0f, 2f * Mathf.PI);
                for (int i = 0; i < lobes; i++)
                {
                    angle[i] = skew + (i + Rand(-0.3f, 0.3f)) * 2f * Mathf.PI / lobes;
                    weight[i] = Rand(0.4f, 1f);
                }
                // The first lobe always has full weight, so every pine foot has at least one
                // strong buttress.
                weight[0] = 1f;
                strength = Rand(0.45f, 1.05f);
                lichenAngle = Rand(0f, 2f * Mathf.PI);
                lichenHigh = Rand(0.6f, 1.6f);
                p1 = Rand(0f, 2f * Mathf.PI);
                p2 = Rand(0f, 2f * Mathf.PI);
                p3 = Rand(0f, 2f * Mathf.PI);
            }

            private float Lobe(float a)
            {
                float sum = 0f;
                for (int i = 0; i < angle.Length; i++)
                    sum += weight[i] * Mathf.Pow(Mathf.Max(0f, Mathf.Cos(a - angle[i])), 5f);
                return Mathf.Min(1f, sum);
            }

            private static float Up(float y) => Mathf.Clamp01(y / Top);

            /// <summary>
            /// Flare: at y = 0 on a full lobe it is 1 + strength × 0.93 (about 1.4 to 2), and it is
            /// 1 from Top upward.
            /// </summary>
            public float Bulge(float y, float a) =>
                1f + strength * Mathf.Pow(1f - Up(y), 2.2f) * (0.18f + 0.75f * Lobe(a) + 0.06f * Mathf.Sin(3f * a + p1));

            public float Lichen(float y, float a)
            {
                // height is not clamped, so lichen keeps fading above Top. Scores above 1 on the
                // lichen side, which lichenHigh up to 1.6 allows, push lichen past the foot.
                float height = Mathf.Max(0f, y) / Top;
                float score = 0.2f + 0.35f * Lobe(a) + lichenHigh * Mathf.Max(0f, Mathf.Cos(a - lichenAngle))
                    + 0.12f * Mathf.Sin(5f * a + p2);
                // patch breaks the lichen into blotches; where patch is 0.625 or more, the full
                // amount passes through.
                float patch = 0.55f + 0.45f * Mathf.Sin(y * 350f + 4f * a + p3) * Mathf.Sin(y * 130f - 3f * a);
                // Example: score 1.2 at height 0.9 gives (0.3 × 4) clamped to 1, then × 0.8 and
                // the patch factor.
                return 0.8f * Mathf.Clamp01((score - height) * 4f) * Mathf.Clamp01(patch * 1.6f);
            }
        }

        /// <summary>
        /// Base shape for a birch. It has 0–2 root lobes on one side and 1–2 weaker lobes opposite
        /// them; the root lobes also become Roots entries, and all lobes swell the trunk below Top.
        /// </summary>
        private sealed class BirchBase
        {
            public const float Top = 0.035f;
            public const float Below = -0.01f;
            private readonly float[] angle;
            private readonly float[] weight;
            private readonly float strength;
            private readonly float p1;
            /// <summary>
            /// One entry per surface root: angle in radians, length factor, angle bend along the
            /// root, and phase of its vertical wave.
            /// </summary>
            public readonly (float angle, float len, float bend, float wave)[] Roots;
            /// <summary>
            /// It stays NaN when the shape has no roots.
            /// </summary>
            public readonly float RootMiddle = float.NaN;

            public BirchBase(int shape)
            {
                var rnd = new System.Random(1700 + 37 * shape);
                float Rand(float lo, float hi) => lo + (float)rnd.NextDouble() * (hi - lo);
                float root = Rand(0f, 2f * Mathf.PI);
                // 25% of shapes have no roots, 0.75 × 0.65 ≈ 49% have one, and the rest (about
                // 26%) have two.
                int roots = rnd.NextDouble() < 0.25 ? 0 : rnd.NextDouble() < 0.65 ? 1 : 2;
                // The root direction is always lobe 0, even with no roots, so every birch has a
                // full-weight lobe there.
                var lobes = new List<float> { root };
                var weights = new List<float> { 1f };
                if (roots == 2)
                {
                    // A second root lies 0.5–0.85 radians to either side of the first.
                    lobes.Add(root + (rnd.Next(2) == 0 ? -1 : 1) * Rand(0.5f, 0.85f));
                    weights.Add(Rand(0.7f, 0.9f));
                }
                int lees = 1 + rnd.Next(2);
                for (int i = 0; i < lees; i++)
                {
                    // Lee lobes sit opposite the roots: with two, they are offset −0.8 and +0.8
                    // radians from root + π, each jittered by ±0.35.
                    lobes.Add(root + Mathf.PI + (i - (lees - 1) * 0.5f) * 1.6f + Rand(-0.35f, 0.35f));
                    weights.Add(Rand(0.4f, 0.8f));
                }
                angle = lobes.ToArray();
                weight = weights.ToArray();
                strength = Rand(0.5f, 0.85f);
                p1 = Rand(0f, 2f * Mathf.PI);
                Roots = new (float, float, float, float)[roots];
                // Root entries take angle[0] and angle[1]; they match the roots only because the
                // root lobes were added before the lee lobes.
                for (int i = 0; i < roots; i++)
                    Roots[i] = (angle[i], Rand(4.5f, 6.5f), Rand(-0.25f, 0.25f), Rand(0f, 2f * Mathf.PI));
                if (roots > 0)
                    RootMiddle = roots == 1 ? angle[0] : (angle[0] + angle[1]) / 2f;
            }

            private float Lobe(float a)
            {
                float sum = 0f;
                for (int i = 0; i < angle.Length; i++)
                    sum += weight[i] * Mathf.Pow(Mathf.Max(0f, Mathf.Cos(a - angle[i])), 6f);
                return Mathf.Min(1f, sum);
            }

            private static float Up(float y) => Mathf.Clamp01(y / Top);

            /// <summary>
            /// Flare: at y = 0 on the main lobe it is about 1 + strength × 1.02, so 1.5 to 1.9, and
            /// exactly 1 from Top upward.
            /// </summary>
            public float Bulge(float y, float a) =>
                1f + Mathf.Pow(1f - Up(y), 2.2f) * strength * (0.22f + 0.8f * Lobe(a) + 0.05f * Mathf.Sin(3f * a + p1));
        }

        /// <summary>
        /// Collects geometry for one model. Every primitive adds vertices and triangles to the
        /// buffer of the Surface it is given, and all randomness comes from one seeded Random
        /// shared by the generator and the primitives.
        /// </summary>
        private sealed class Builder
        {
            private readonly System.Random rnd;
            /// <summary>
            /// One buffer per Surface value, indexed by (int)Surface, so its length must equal the
            /// enum's count.
            /// </summary>
            private readonly Part[] parts =
            {
                new Part(), new Part(), new Part(), new Part(), new Part(), new Part(), new Part(), new Part()
            };

            public Builder(int seed)
            {
                rnd = new System.Random(seed);
            }

            /// <summary>
            /// Uniform float in [a, b). Each call advances the shared sequence.
            /// </summary>
            public float R(float a, float b) => a + (float)rnd.NextDouble() * (b - a);

            /// <summary>
            /// Appends one vertex with its normal normalized and returns its index within that
            /// surface's buffer; indices are local until ToData offsets them.
            /// </summary>
            private int Add(Surface s, Vector3 p, Vector3 n, Vector2 uv, Color c)
            {
                var part = parts[(int)s];
                part.Verts.Add(p);
                part.Normals.Add(n.normalized);
                part.Uvs.Add(uv);
                part.Colors.Add(c);
                // Low defaults to x = −1; Branch overwrites it for its own vertices, so every
                // other primitive ends up with −1 in UV2.
                part.Low.Add(new Vector2(-1f, 0f));
                return part.Verts.Count - 1;
            }

            private void Tri(Surface s, int a, int b, int c)
            {
                var idx = parts[(int)s].Idx;
                idx.Add(a);
                idx.Add(b);
                idx.Add(c);
            }

            /// <summary>
            /// Expects a and b on one edge and c and d on the opposite edge in the same order, and
            /// splits the quad into (a,b,c) and (b,d,c).
            /// </summary>
            private void Quad(Surface s, int a, int b, int c, int d)
            {
                Tri(s, a, b, c);
                Tri(s, b, d, c);
            }

            private int Count(Surface s) => parts[(int)s].Verts.Count;

            /// <summary>
            /// Scales the colour's RGB and resets alpha to 1.
            /// </summary>
            private static Color Times(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, 1f);

            /// <summary>
            /// The normal points horizontally away from the vertical axis through the origin, plus
            /// an upward part; on the axis itself the horizontal part normalizes to zero, leaving
            /// only the upward part.
            /// </summary>
            private static Vector3 Out(Vector3 p, float up) =>
                new Vector3(p.x, 0f, p.z).normalized * 0.8f + Vector3.up * up;

            /// <summary>
            /// Adds one branch's cards, then stores the lowest y of all of them in UV2.x of each of
            /// their vertices.
            /// </summary>
            public void Branch(Surface s, Vector3 foot, float angle, float len, float width, float rise, float droop,
                float shade, bool hanging, float upturn = 0f, int pieces = 3, Color? tint = null)
            {
                int first = Count(s);
                BranchCards(s, foot, angle, len, width, rise, droop, shade, hanging, upturn, pieces, tint);
                var part = parts[(int)s];
                float low = float.MaxValue;
                for (int i = first; i < part.Verts.Count; i++)
                    low = Mathf.Min(low, part.Verts[i].y);
                for (int i = first; i < part.Verts.Count; i++)
                    part.Low[i] = new Vector2(low, 0f);
            }

            /// <summary>
            /// Builds one or two cards along a curved path. Spruce needles get a brighter tint and
            /// normals tilted by a value hashed from position, so those normals need no extra
            /// random draws.
            /// </summary>
            private void BranchCards(Surface s, Vector3 foot, float angle, float len, float width, float rise, float droop,
                float shade, bool hanging, float upturn, int pieces, Color? tint)
            {
                var color = tint ?? Color.white;
                var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // The path height is rise·u − droop·u² + upturn·u³; at the tip (u = 1) it is rise
                // − droop + upturn above the foot.
                Vector3 At(float u) => foot + dir * len * u + Vector3.up * (rise * u - droop * u * u + upturn * u * u * u);
                // The card's width axis is horizontal and sideways to the branch, passed to
                // Draw.Rotated with a random ±0.35 around the branch direction; this is the only
                // random draw in BranchCards.
                var side = Draw.Rotated(Vector3.Cross(Vector3.up, dir).normalized, dir, R(-0.35f, 0.35f));
                // The second card lies mostly flat: 0.8 up and 0.3 sideways, normalized, at 48% of
                // width.
                var flat = (Vector3.up * 0.8f + side * 0.3f).normalized * width * 0.48f;
                if (s != Surface.SpruceNeedles)
                {
                    Card(s, At, side * width * 0.5f, shade, pieces, color);
                    if (hanging) Card(s, At, flat, shade * 0.85f, pieces, color);
                    return;
                }
                // Spruce needle tints are multiplied channel by channel by SpruceLight, whose
                // values exceed 1.
                color = new Color(color.r * SpruceLight.r, color.g * SpruceLight.g, color.b * SpruceLight.b, color.a);
                float h1 = Hash(foot.y * 91.7f + angle * 13.1f);
                float h2 = Hash(foot.y * 57.3f + angle * 29.9f);
                float h3 = Hash(angle * 7.7f - foot.y * 41.3f);
                var lean = dir * 0.6f + new Vector3(h1 - 0.5f, h2 * 0.5f - 0.2f, h3 - 0.5f) * 0.7f;
                Card(s, At, side * width * 0.5f, shade, pieces, color, lean, 0.3f, 0.45f);
                if (hanging) Card(s, At, flat, shade * 0.85f, pieces, color, lean * 0.7f, 0.15f, 0.1f);
            }

            /// <summary>
            /// Returns the fractional part of a scaled sine, in [0, 1); it is used in place of b.R,
            /// so it does not change the draw order.
            /// </summary>
            private static float Hash(float x)
            {
                float v = Mathf.Sin(x) * 43758.547f;
                return v - Mathf.Floor(v);
            }

            /// <summary>
            /// Plain cards: base normal tilt 0.45, no extra tilt toward the tip, and no lean.
            /// </summary>
            private void Card(Surface s, Func<float, Vector3> at, Vector3 half, float shade, int pieces, Color tint)
            {
                Card(s, at, half, shade, pieces, tint, Vector3.zero, 0.45f, 0f);
            }

            /// <summary>
            /// Builds a strip of pieces + 1 vertex pairs along at(u), with one quad per piece.
            /// Vertex pairs are spread ±half × w around the path, and V runs from 1 at the base to
            /// 0 at the tip.
            /// </summary>
            private void Card(Surface s, Func<float, Vector3> at, Vector3 half, float shade, int pieces, Color tint,
                Vector3 lean, float up, float upTip)
            {
                int first = Count(s);
                for (int i = 0; i <= pieces; i++)
                {
                    float u = i / (float)pieces;
                    var p = at(u);
                    // Brightness rises from 45% of shade at the base to 100% at the tip.
                    var c = Times(tint, shade * (0.45f + 0.55f * u));
                    // Alpha runs from 0 at the base to 0.5 at the tip.
                    c.a = 0.5f * u;
                    // The width profile is 0.815 at u = 0, peaks at 1.0 at u = 0.3, and narrows to
                    // 0.55 from u = 0.8 to the tip.
                    float w = 0.55f + 0.45f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, 0.2f + u));
                    // lean is added before Add normalizes the normal, so it tilts the normal
                    // rather than replacing it.
                    var n = Out(p, up + upTip * u) + lean;
                    Add(s, p - half * w, n, new Vector2(0.5f - 0.5f * w, 1f - u), c);
                    Add(s, p + half * w, n, new Vector2(0.5f + 0.5f * w, 1f - u), c);
                }
                for (int i = 0; i < pieces; i++)
                    Quad(s, first + 2 * i, first + 2 * i + 1, first + 2 * i + 2, first + 2 * i + 3);
            }

            /// <summary>
            /// Builds a hanging strand: a column of quads falling from top, kicked outward at
            /// first, then wandering slightly. Its width tapers to 65% and its alpha rises from 0.2
            /// to 1 going down. crossed adds a second strip turned toward outward.
            /// </summary>
            public void Hang(Surface s, Vector3 top, Vector3 outward, float drop, float width, float shade, bool crossed)
            {
                var across = Vector3.Cross(Vector3.up, outward).normalized;
                // Each step is about 1.2 widths: drop 0.12 and width 0.05 give round(2) = 2 steps
                // of 0.06; at least one step is always made.
                int steps = Mathf.Max(1, Mathf.RoundToInt(drop / (width * 1.2f)));
                float step = drop / steps;
                for (int k = 0; k < (crossed ? 2 : 1); k++)
                {
                    var u = k == 0 ? across : (across * 0.35f + outward).normalized;
                    var half = Draw.Rotated(u, Vector3.up, R(-0.3f, 0.3f)) * width * 0.5f;
                    var p = top;
                    for (int i = 0; i < steps; i++)
                    {
                        // The first segment leans outward by 0.6 to clear the branch; later
                        // segments wander −0.08 to 0.15 outward and ±0.1 sideways.
                        var down = (Vector3.down + outward * (i == 0 ? 0.6f : R(-0.08f, 0.15f)) + across * R(-0.1f, 0.1f)).normalized;
                        // Each quad reaches 12% past where the next one starts, so consecutive
                        // quads overlap and leave no gaps.
                        var next = p + down * step * 1.12f;
                        float w0 = 1f - 0.35f * i / steps;
                        float w1 = 1f - 0.35f * (i + 1) / steps;
                        // Brightness falls from 0.95 to 0.7 of shade down the strand, with ±5–10%
                        // noise per quad.
                        var c0 = Times(Color.white, shade * (0.95f - 0.25f * i / steps) * R(0.9f, 1.05f));
                        var c1 = c0;
                        c0.a = 0.2f + 0.8f * i / steps;
                        c1.a = 0.2f + 0.8f * (i + 1) / steps;
                        int a = Add(s, p - half * w0, Out(p, 0.3f), new Vector2(0f, 1f), c0);
                        int b = Add(s, p + half * w0, Out(p, 0.3f), new Vector2(1f, 1f), c0);
                        int c = Add(s, next - half * w1, Out(next, 0.3f), new Vector2(0f, 0f), c1);
                        int d = Add(s, next + half * w1, Out(next, 0.3f), new Vector2(1f, 0f), c1);
                        Quad(s, a, b, c, d);
                        p += down * step;
                    }
                }
            }

            /// <summary>
            /// Builds a needle tuft: cards vertical cards fanned over half a turn from angle turn,
            /// their tops leaning toward dir, plus one card sticking out along dir. Three cards
            /// give angles turn, turn + π/3 and turn + 2π/3.
            /// </summary>
            public void Tufts(Surface s, Vector3 foot, Vector3 dir, float size, int cards, float turn, float shade)
            {
                dir = new Vector3(dir.x, 0f, dir.z);
                // Only the horizontal part of dir is used; a vertical dir falls back to +x.
                dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.right;
                float height = size * 0.85f;
                var lean = dir * height * 0.3f;
                for (int i = 0; i < cards; i++)
                {
                    float a = turn + i * Mathf.PI / cards;
                    var half = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * size * 0.5f;
                    var up = foot + Vector3.up * height + lean;
                    AddCard(s, foot - half, foot + half, up - half, up + half, shade);
                }
                var side = Vector3.Cross(Vector3.up, dir) * size * 0.5f;
                // The outward card's far edge lies 0.85 × size out along dir and slightly raised.
                var tip = foot + dir * size * 0.85f + Vector3.up * height * 0.3f;
                AddCard(s, foot - side, foot + side, tip - side, tip + side, shade);
            }

            /// <summary>
            /// Base vertices are at 60% of shade with flatter normals (0.4 up); the top vertices
            /// are at full shade with normals 0.7 up.
            /// </summary>
            private void AddCard(Surface s, Vector3 bl, Vector3 br, Vector3 tl, Vector3 tr, float shade)
            {
                var low = Times(Color.white, shade * 0.6f);
                var high = Times(Color.white, shade);
                int a = Add(s, bl, Out(bl, 0.4f), new Vector2(0f, 1f), low);
                int b = Add(s, br, Out(br, 0.4f), new Vector2(1f, 1f), low);
                int c = Add(s, tl, Out(tl, 0.7f), new Vector2(0f, 0f), high);
                int d = Add(s, tr, Out(tr, 0.7f), new Vector2(1f, 0f), high);
                Quad(s, a, b, c, d);
            }

            /// <summary>
            /// Builds a closed cone: a ring of sides vertices at y0, a tip vertex above the axis at
            /// y1, and a darker centre vertex closing the floor.
            /// </summary>
            public void Cone(Surface s, float y0, float y1, float r, int sides, Color bottom, Color top)
            {
                int tip = Add(s, new Vector3(0f, y1, 0f), Vector3.up, Vector2.zero, top);
                int floor = Add(s, new Vector3(0f, y0, 0f), Vector3.down, Vector2.zero, Times(bottom, 0.6f));
                int first = Count(s);
                for (int i = 0; i < sides; i++)
                {
                    float a = i * 2f * Mathf.PI / sides;
                    var p = new Vector3(Mathf.Cos(a) * r, y0, Mathf.Sin(a) * r);
                    Add(s, p, Out(p, 0.45f), Vector2.zero, bottom);
                }
                for (int i = 0; i < sides; i++)
                {
                    int a = first + i;
                    int b = first + (i + 1) % sides;
                    Tri(s, tip, a, b);
                    Tri(s, floor, b, a);
                }
            }

            /// <summary>
            /// Builds a frustum tube from a to b; the top radius is 66% of r. Each ring holds sides
            /// + 1 vertices, so the seam is duplicated and U can run from 0 to 1.
            /// </summary>
            public void Stem(Surface s, Vector3 a, Vector3 b, float r, Color bottom, Color top, int sides)
            {
                var axis = (b - a).normalized;
                // Near-vertical axes use +x as the side vector, because the cross product with up
                // would be close to zero there.
                var u = Mathf.Abs(axis.y) > 0.9f ? Vector3.right : Vector3.Cross(Vector3.up, axis).normalized;
                var w = Vector3.Cross(axis, u);
                // V spans the tube length measured in units of 12 radii, so texture scale follows
                // thickness.
                float v = Vector3.Distance(a, b) / (r * 12f);
                int first = Count(s);
                for (int j = 0; j <= sides; j++)
                {
                    float ang = j * 2f * Mathf.PI / sides;
                    var n = u * Mathf.Cos(ang) + w * Mathf.Sin(ang);
                    Add(s, a + n * r, n, new Vector2(j / (float)sides, v), bottom);
                    Add(s, b + n * r * 0.66f, n, new Vector2(j / (float)sides, 0f), top);
                }
                for (int j = 0; j < sides; j++)
                {
                    int i0 = first + 2 * j;
                    // Vertices alternate bottom then top, so column j is first + 2j; each side
                    // face uses the pairs of columns j and j + 1.
                    Tri(s, i0, i0 + 2, i0 + 1);
                    Tri(s, i0 + 1, i0 + 2, i0 + 3);
                }
            }

            /// <summary>
            /// Builds a tube along the centre curve at(y) from y0 to y1, one ring per sampled
            /// height. Rings are oriented to the local direction, with radius tapering to topShare
            /// × r. Per-angle bulge, tone and overlay hooks let the species functions shape the
            /// foot and colour the bark.
            /// </summary>
            public void CurvedStem(Surface s, Func<float, Vector3> at, float y0, float y1, float r, Color bottom, Color top,
                int sides, int rings, float topShare = 0.66f, Func<float, float> mix = null, float taper = 1f,
                Func<float, float, float> bulge = null, Func<float, float, float> tone = null, float twist = 0f,
                int footRings = 0, float footTo = 0f, Color over = default, Func<float, float, float> overAmount = null)
            {
                int first = Count(s);
                int total = rings + footRings;
                for (int i = 0; i <= total; i++)
                {
                    // With foot rings, they split y0..footTo evenly and the other rings split
                    // footTo..y1. Example: spruce Near goes from −0.012 to 0.04 in 7 steps of
                    // about 0.0074, then to 0.97 in 8 steps of about 0.116.
                    float y = footRings > 0
                        ? (i <= footRings ? y0 + (footTo - y0) * i / footRings : footTo + (y1 - footTo) * (i - footRings) / rings)
                        : y0 + (y1 - y0) * i / rings;
                    float t = (y - y0) / (y1 - y0);
                    var c = at(y);
                    // The direction comes from a central difference clamped to [y0, y1], so the
                    // end rings use one-sided differences.
                    var heading = (at(Mathf.Min(y1, y + 0.01f)) - at(Mathf.Max(y0, y - 0.01f))).normalized;
                    // The ring's side axis is world +x with its component along the direction
                    // removed, which keeps neighbouring rings aligned with no twisting.
                    var u = (Vector3.right - heading * Vector3.Dot(heading, Vector3.right)).normalized;
                    var w = Vector3.Cross(heading, u);
                    // The radius is r at t = 0 and r × topShare at t = 1; taper above 1 keeps the
                    // trunk thick longer (pine, 1.4), and below 1 thins it sooner (spruce, 0.5 or
                    // 0.6).
                    float radius = r * (1f - (1f - topShare) * Mathf.Pow(t, taper));
                    // V is measured down from the top in units of 12 base radii.
                    float v = (y1 - y) / (r * 12f);
                    float m = mix != null ? mix(y) : t;
                    for (int j = 0; j <= sides; j++)
                    {
                        float a = j * 2f * Mathf.PI / sides;
                        var n = u * Mathf.Cos(a) + w * Mathf.Sin(a);
                        // The colour blend is mix(y), or t when mix is null, shifted by tone and
                        // clamped to [0,1]; the overlay colour is then blended in by overAmount.
                        var color = Draw.Lerp(bottom, top, tone != null ? Mathf.Clamp01(m + tone(y, a)) : m);
                        if (overAmount != null)
                            color = Draw.Lerp(color, over, Mathf.Clamp01(overAmount(y, a)));
                        // bulge scales only the position; the normal stays the unbulged ring
                        // direction.
                        Add(s, c + n * (radius * (bulge != null ? bulge(y, a) : 1f)), n,
                            new Vector2(j / (float)sides + twist * t, v), color);
                    }
                }
                // Rings are sides + 1 vertices apart; each cell joins column j and j + 1 of ring i
                // to ring i + 1.
                for (int i = 0; i < total; i++)
                    for (int j = 0; j < sides; j++)
                    {
                        int a = first + i * (sides + 1) + j;
                        int b = a + sides + 1;
                        Tri(s, a, b, a + 1);
                        Tri(s, a + 1, b, b + 1);
                    }
            }

            /// <summary>
            /// Builds a surface root curling out from foot along angle: it starts 0.75 r above foot
            /// and ends 0.55 r below it. Its cross-section is flattened to 65% height and narrows
            /// from 0.5 r to 0.14 r.
            /// </summary>
            public void Root(Surface s, Vector3 foot, float angle, float r, float len, float bend, float wave,
                int sides, int rings, Color atStem, Color along)
            {
                // The horizontal reach grows from 0.6 r to (0.6 + len) r, for example 5.6 × 0.013
                // ≈ 0.073 for len 5 and r 0.013, while the angle drifts by bend.
                Vector3 At(float y)
                {
                    float a = angle + bend * y;
                    float reach = r * (0.6f + len * y);
                    float drop = r * (0.75f * (1f - y) * (1f - y) - 0.55f * y + 0.06f * Mathf.Sin(y * 9f + wave) * y);
                    return foot + new Vector3(Mathf.Cos(a) * reach, drop, -Mathf.Sin(a) * reach);
                }
                int at = Count(s);
                float v = 0f;
                var before = At(0f);
                for (int i = 0; i <= rings; i++)
                {
                    float y = i / (float)rings;
                    var p = At(y);
                    // V accumulates arc length in units of 12 r.
                    v += Vector3.Distance(p, before) / (r * 12f);
                    before = p;
                    var heading = (At(Mathf.Min(1f, y + 0.02f)) - At(Mathf.Max(0f, y - 0.02f))).normalized;
                    // w is horizontal across the root and u lies in the vertical plane of its
                    // path.
                    var w = Vector3.Cross(Vector3.up, heading).normalized;
                    var u = Vector3.Cross(heading, w);
                    float radius = r * (0.5f - 0.36f * y);
                    var tone = Draw.Lerp(atStem, along, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.05f, 0.4f, y)));
                    for (int j = 0; j <= sides; j++)
                    {
                        float a = j * 2f * Mathf.PI / sides;
                        // The normal swaps the 0.65 factor onto the other axis, which is the
                        // correct normal for the flattened ellipse.
                        Add(s, p + (w * Mathf.Cos(a) + u * (Mathf.Sin(a) * 0.65f)) * radius,
                            w * (Mathf.Cos(a) * 0.65f) + u * Mathf.Sin(a), new Vector2(j / (float)sides, v), tone);
                    }
                }
                for (int i = 0; i < rings; i++)
                    for (int j = 0; j < sides; j++)
                    {
                        int a = at + i * (sides + 1) + j;
                        int b = a + sides + 1;
                        Tri(s, a, b, a + 1);
                        Tri(s, a + 1, b, b + 1);
                    }
            }

            /// <summary>
            /// Builds a lumpy closed ellipsoid: rings from top (i = 0) to bottom, segs vertices
            /// each, with no seam duplicate and UV zero. Brightness falls from the light colour at
            /// the top to 15% of the way from dark at the bottom.
            /// </summary>
            public void Blob(Surface s, Vector3 c, Vector3 size, int segs, int rings, Color dark, Color light)
            {
                int at = Count(s);
                for (int i = 0; i <= rings; i++)
                {
                    float v = i / (float)rings;
                    float phi = v * Mathf.PI;
                    for (int j = 0; j < segs; j++)
                    {
                        float theta = j * 2f * Mathf.PI / segs;
                        var dir = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta));
                        // The pole rings keep radius 1, so each pole collapses to one point; the
                        // middle vertices vary between 82% and 112%.
                        float r = i == 0 || i == rings ? 1f : R(0.82f, 1.12f);
                        Add(s, c + Vector3.Scale(dir, size) * r, dir + Vector3.up * 0.3f, Vector2.zero,
                            Draw.Lerp(dark, light, 1f - v * 0.85f));
                    }
                }
                for (int i = 0; i < rings; i++)
                    for (int j = 0; j < segs; j++)
                    {
                        // The modulo wraps the last column back to the first, since rings have no
                        // duplicated seam vertex.
                        int a = at + i * segs + j, b = at + i * segs + (j + 1) % segs;
                        Tri(s, a, b, a + segs);
                        Tri(s, b, b + segs, a + segs);
                    }
            }

            /// <summary>
            /// Builds a stone. A superellipsoid radius per grid direction is sliced flat on top and
            /// by random planes, rippled, and cut by cracks, partial grooves and round dents, then
            /// roughened with noise. Normals are averaged from faces, and colours mix darkening in
            /// the cuts with moss on steep sides and algae on upward faces.
            /// </summary>
            public void Rock(Surface s, Vector3 size, int segs, int rings, Color dark, Color light, float blocky = 2f, float flatTop = 2f)
            {
                Vector3 RandomDir()
                {
                    var v = new Vector3(R(-1f, 1f), R(-1f, 1f), R(-1f, 1f));
                    // Very short random vectors fall back to up, since normalizing them would be
                    // unstable.
                    return v.sqrMagnitude < 1e-4f ? Vector3.up : v.normalized;
                }

                var cuts = new (Vector3 dir, float freq, float shift, float amp)[4];
                for (int i = 0; i < cuts.Length; i++)
                    cuts[i] = (RandomDir(), R(2f, 4f), R(0f, 2f * Mathf.PI), R(0.03f, 0.06f));
                var planes = new (Vector3 dir, float drop)[5];
                for (int i = 0; i < planes.Length; i++)
                {
                    var d = RandomDir();
                    // Capping y at 0.6 before normalizing limits how steeply upward a cut plane
                    // can face.
                    d.y = Mathf.Min(d.y, 0.6f);
                    planes[i] = (d.normalized, R(0.78f, 0.9f));
                }
                var cracks = new (Vector3 dir, float width, float carve)[5];
                for (int i = 0; i < cracks.Length; i++)
                    cracks[i] = (RandomDir(), R(0.07f, 0.1f), R(0.06f, 0.11f));
                var runs = new (Vector3 pole, Vector3 pull, float span, float band, float carve)[10];
                // Grooves are crack-like bands limited to within span radians of a second
                // direction, pull.
                for (int i = 0; i < runs.Length; i++)
                    runs[i] = (RandomDir(), RandomDir(), R(0.35f, 0.8f), R(0.07f, 0.1f), R(0.02f, 0.035f));
                var shells = new (Vector3 pole, float span, float carve)[7];
                // Shells are round dents centred on pole.
                for (int i = 0; i < shells.Length; i++)
                    shells[i] = (RandomDir(), R(0.12f, 0.22f), R(0.04f, 0.08f));

                // A random offset into noise space, so each stone samples different noise.
                var chill = new Vector3(R(0f, 100f), R(0f, 100f), R(0f, 100f));
                int count = (rings + 1) * segs;
                var pos = new Vector3[count];
                var lay = new Vector3[count];
                var dark1 = new float[count];
                var cut = new float[count];
                for (int i = 0; i <= rings; i++)
                {
                    float phi = (float)i / rings * Mathf.PI;
                    for (int j = 0; j < segs; j++)
                    {
                        float theta = (float)j * 2f * Mathf.PI / segs;
                        var dir = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta));
                        // Dividing by 3^(0.5 − 1/blocky) puts every diagonal direction at 1.08.
                        // Axis directions get 1.08 / 3^(0.5 − 1/blocky): 1.08 at blocky 2, about
                        // 0.9 at blocky 3, and about 1.45 at blocky 1.3.
                        float r = Mathf.Pow(
                            Mathf.Pow(Mathf.Abs(dir.x), blocky) + Mathf.Pow(Mathf.Abs(dir.y), blocky) + Mathf.Pow(Mathf.Abs(dir.z), blocky),
                            -1f / blocky) / Mathf.Pow(3f, 0.5f - 1f / blocky) * 1.08f;
                        float darkness = 0f;
                        // This is a horizontal cap at height flatTop in unscaled units.
                        if (dir.y > 0.05f) r = Mathf.Min(r, flatTop / dir.y);
                        foreach (var d in cuts)
                            r += d.amp * Mathf.Sin(d.freq * Vector3.Dot(dir, d.dir) + d.shift);
                        foreach (var cap in planes)
                        {
                            float dot = Vector3.Dot(dir, cap.dir);
                            // It clips against a plane at distance drop along cap.dir; directions
                            // facing away from the plane are left alone.
                            if (dot > 0.05f) r = Mathf.Min(r, cap.drop / dot);
                        }
                        foreach (var cr in cracks)
                        {
                            float near = Mathf.Abs(Vector3.Dot(dir, cr.dir));
                            if (near < cr.width)
                            {
                                // Depth falls off quadratically across the band: width 0.08 with
                                // near 0.04 gives g = 0.5, so a quarter of carve is removed.
                                float g = 1f - near / cr.width;
                                r -= cr.carve * g * g;
                                darkness = Mathf.Max(darkness, g);
                            }
                        }
                        foreach (var run in runs)
                        {
                            float near = Mathf.Abs(Vector3.Dot(dir, run.pole));
                            float side = Vector3.Angle(dir, run.pull) * Mathf.Deg2Rad;
                            if (near < run.band && side < run.span)
                            {
                                // The last 40% of span fades the groove out toward its end.
                                float g = (1f - near / run.band) * Mathf.Clamp01((run.span - side) / (run.span * 0.4f));
                                r -= run.carve * g * g;
                                darkness = Mathf.Max(darkness, g * 0.7f);
                            }
                        }
                        foreach (var sh in shells)
                        {
                            float side = Vector3.Angle(dir, sh.pole) * Mathf.Deg2Rad;
                            if (side < sh.span)
                            {
                                float g = 1f - side / sh.span;
                                r -= sh.carve * g * g;
                                darkness = Mathf.Max(darkness, g * 0.8f);
                            }
                        }
                        // Three noise octaves, each centred on 0, add at most ±0.03 of radius.
                        r += 0.035f * (Noise3(dir * 3f + chill) - 0.5f)
                           + 0.018f * (Noise3(dir * 9f + chill) - 0.5f)
                           + 0.008f * (Noise3(dir * 22f + chill) - 0.5f);
                        int k = i * segs + j;
                        lay[k] = dir;
                        pos[k] = Vector3.Scale(dir * r, size);
                        // bottom runs from 1 on the top ring to 0.15 on the bottom ring, and cuts
                        // darken it by up to a further 55%.
                        float bottom = 1f - (float)i / rings * 0.85f;
                        dark1[k] = bottom * (1f - 0.55f * darkness);
                        cut[k] = darkness;
                    }
                }
                var normals = new Vector3[count];

                // Adds the face's area-weighted normal to its three vertices, facing it away from
                // the origin by checking it against the sum of the corners; this works because
                // every vertex lies along its own direction from the origin.
                void Face(int a, int b, int c)
                {
                    var n = Vector3.Cross(pos[b] - pos[a], pos[c] - pos[a]);
                    if (Vector3.Dot(n, pos[a] + pos[b] + pos[c]) < 0f) n = -n;
                    normals[a] += n;
                    normals[b] += n;
                    normals[c] += n;
                }

                for (int i = 0; i < rings; i++)
                    for (int j = 0; j < segs; j++)
                    {
                        int k = i * segs + j, k2 = i * segs + (j + 1) % segs;
                        Face(k, k2, k + segs);
                        Face(k2, k2 + segs, k + segs);
                    }

                var moss = new Color(0.30f, 0.36f, 0.31f);
                var algaeCol = new Color(0.05f, 0.095f, 0.02f);
                var warm = new Vector3(R(-1f, 1f), 0f, R(-1f, 1f)).normalized;
                int at = Count(s);
                for (int k = 0; k < count; k++)
                {
                    // Vertices touching only zero-area faces fall back to their position
                    // direction.
                    var nrm = normals[k].sqrMagnitude > 1e-12f ? normals[k].normalized : pos[k].normalized;
                    var dir = lay[k];
                    // Brightness noise ranges from 0.82 to 1.54.
                    float noise = 0.82f + 0.36f * Noise3(dir * 40f + chill) * Noise3(dir * 13f + chill * 1.3f) * 2f;
                    var c = Draw.Lerp(dark, light, Mathf.Clamp01(dark1[k])) * noise;
                    // Moss needs high low-frequency noise (full at 0.67 and above) and a steep
                    // face; it is zero once |normal.y| reaches 0.83.
                    float mosses = Mathf.Clamp01((Noise3(dir * 4f + chill * 0.7f) - 0.5f) * 6f) * Mathf.Clamp01(1f - Mathf.Abs(nrm.y) * 1.2f);
                    c = Draw.Lerp(c, moss * (0.85f + 0.3f * Noise3(dir * 30f + chill)), mosses * 0.8f);
                    // Algae needs upward-facing surface, helped by facing the random warm side,
                    // plus noise above 0.35, and it is suppressed inside cracks, grooves and
                    // dents.
                    float algae = Mathf.Clamp01((nrm.y - 0.25f + 0.5f * Mathf.Max(0f, Vector3.Dot(dir, warm))) * 4f)
                        * Mathf.Clamp01((Noise3(dir * 2.5f + chill * 0.4f) - 0.35f) * 5f) * (1f - cut[k]);
                    c = Draw.Lerp(c, algaeCol * (0.8f + 0.4f * Noise3(dir * 18f + chill)), algae * 0.9f);
                    c.a = 1f;
                    Add(s, pos[k], nrm, Vector2.zero, c);
                }
                for (int i = 0; i < rings; i++)
                    for (int j = 0; j < segs; j++)
                    {
                        int a = at + i * segs + j, b = at + i * segs + (j + 1) % segs;
                        Tri(s, a, b, a + segs);
                        Tri(s, b, b + segs, a + segs);
                    }
            }

            /// <summary>
            /// Value noise in [0,1]: pseudo-random values at the eight surrounding integer corners,
            /// blended with smoothstep weights.
            /// </summary>
            private static float Noise3(Vector3 p)
            {
                static float V(int x, int y, int z)
                {
                    // unchecked lets the integer products wrap instead of throwing in a checked
                    // context.
                    int h = unchecked(x * 73856093 ^ y * 19349663 ^ z * 83492791);
                    unchecked { h = (h ^ (int)((uint)h >> 13)) * 1540483477; h ^= (int)((uint)h >> 15); }
                    return (h & 0xffff) / 65535f;
                }
                static float L(float a, float b, float t) { return a + (b - a) * t; }
                int px = Mathf.FloorToInt(p.x), py = Mathf.FloorToInt(p.y), pz = Mathf.FloorToInt(p.z);
                float fx = p.x - px, fy = p.y - py, fz = p.z - pz;
                // Smoothstep weights 3f² − 2f³ make the blend's slope zero at cell borders.
                fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy); fz = fz * fz * (3 - 2 * fz);
                return L(L(L(V(px, py, pz), V(px + 1, py, pz), fx), L(V(px, py + 1, pz), V(px + 1, py + 1, pz), fx), fy),
                         L(L(V(px, py, pz + 1), V(px + 1, py, pz + 1), fx), L(V(px, py + 1, pz + 1), V(px + 1, py + 1, pz + 1), fx), fy), fz);
            }

            /// <summary>
            /// Merges the buffers in Surface order into one MeshData named name. Each non-empty
            /// surface becomes one submesh, its indices shifted past the vertices already copied,
            /// and the returned Parts lists the surface of each submesh in the same order.
            /// </summary>
            public ModelData ToData(string name)
            {
                var types = new List<Surface>();
                var mesh = new MeshData { Name = name };
                for (int t = 0; t < parts.Length; t++)
                {
                    var part = parts[t];
                    // Surfaces with no triangles are dropped, so submesh numbers count only the
                    // surfaces used.
                    if (part.Idx.Count == 0) continue;
                    int offset = mesh.Verts.Count;
                    mesh.Verts.AddRange(part.Verts);
                    mesh.Normals.AddRange(part.Normals);
                    mesh.Uvs.AddRange(part.Uvs);
                    mesh.Colors.AddRange(part.Colors);
                    // UV2 receives each vertex's Low value: −1, or the lowest y of its branch.
                    mesh.Uvs2.AddRange(part.Low);
                    var idx = new int[part.Idx.Count];
                    for (int i = 0; i < idx.Length; i++) idx[i] = part.Idx[i] + offset;
                    mesh.Subs.Add(idx);
                    types.Add((Surface)t);
                }
                return new ModelData(mesh, types.ToArray());
            }

            /// <summary>
            /// Parallel per-vertex lists, plus the triangle index list for one surface.
            /// </summary>
            private sealed class Part
            {
                public readonly List<Vector3> Verts = new List<Vector3>();
                public readonly List<Vector3> Normals = new List<Vector3>();
                public readonly List<Vector2> Uvs = new List<Vector2>();
                public readonly List<Vector2> Low = new List<Vector2>();
                public readonly List<Color> Colors = new List<Color>();
                public readonly List<int> Idx = new List<int>();
            }
        }
    }
}
