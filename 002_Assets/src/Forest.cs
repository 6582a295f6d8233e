/*
 * Builds and draws the trees and bushes of a World. Prepare makes the textures and works out every
 * plant's place, size, shape group and clearance in parallel, and collects the result in a Plan.
 * The constructor turns that Plan into GPU buffers, materials and one indirect draw record per
 * submesh of each group that is in use. Each frame, Draw sends the camera frustum and quality
 * distances to three compute kernels, run in a fixed order: Clear, then Cull, then Args. It then
 * issues the indirect draws, whose instance counts the GPU has just filled in. Dispose releases
 * the buffers that belong to the instance.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Rendering = UnityEngine.Rendering;
using PointF = System.Drawing.PointF;

namespace GameOrient
{
    // Alle trærne og buskene ligger i én stor buffer. En liten compute-pass
    // tar bort det som er utenfor synsfeltet, teller hvor mange som er synlige
    // i hver gruppe og skriver tallene for kallene. Så tegnes ett indirekte
    // kall per del av hver modell, like mange enten vi ser 12 eller 12 000 trær.
    public sealed class Forest : IDisposable
    {
        const float Margin = 40; // meter forbi syn-pyramiden før et tre tas bort
        readonly ComputeShader cull;
        readonly int kClear, kCull, kArgs;
        readonly ComputeBuffer inst, clear, groupOf, offsets, counts, visible, args, drawGroup;
        readonly List<DrawCall> draws = new List<DrawCall>();
        readonly int treeCount, groupCount;
        readonly Plane[] planes = new Plane[6];
        readonly Vector4[] planeVecs = new Vector4[6];
        readonly Bounds bounds;
        static ComputeBuffer none, noClear;

        /// <summary>
        /// One indirect draw: a submesh of one group's mesh, its material and per-draw buffers, and
        /// Index, the slot of its five argument values in the args buffer.
        /// </summary>
        sealed class DrawCall { public Mesh Mesh; public int Sub, Index; public Material Mat; public MaterialPropertyBlock Props; public ShadowCastingMode Shadows; public bool Bush; }

        // Alt som regnes ut før bufferne settes opp.
        public sealed class Plan
        {
            /// <summary>
            /// Bounds are given to every indirect draw, so they have to enclose the whole world
            /// rather than any single tree.
            /// </summary>
            internal Bounds Bounds;
            internal Pixels Spruce, Pine, Bark, Leaves, BirchBark;
            /// <summary>
            /// Each entry is (type, LOD, shape). Its position in this list is the group number used
            /// in GroupOf, Offsets, Size and Models.
            /// </summary>
            internal List<(byte, TreeModels.Lod, int)> Groups;
            internal Vector4[] Data, Clear;
            /// <summary>
            /// GroupOf holds one packed word per plant. Offsets holds each group's start in the
            /// shared visible-index buffer.
            /// </summary>
            internal uint[] GroupOf, Offsets;
            internal int[] Size;
            internal uint Total;
            internal int TreeCount;
            internal TreeModels.ModelData[] Models;
            internal Vector4[] Shade;
        }

        public int Trees => treeCount;
        public int Draws => draws.Count;

        /// <summary>
        /// The keepClear points are copied to a list before the parallel work starts, so the
        /// placement task reads only its own copy.
        /// </summary>
        public static Plan Prepare(World w, IEnumerable<PointF> keepClear)
        {
            var keep = new List<PointF>(keepClear);
            var p = new Plan { Bounds = Everywhere(w) };
            // Teksturene og plasseringen lages samtidig.
            Parallel.Invoke(
                () => p.Spruce = TreeTextures.SpruceBranch(),
                () => p.Pine = TreeTextures.PineTuft(),
                () => p.Bark = TreeTextures.Bark(),
                () => p.Leaves = TreeTextures.LeafSpray(),
                () => p.BirchBark = TreeTextures.BirchBark(),
                () => PlaceTrees(w, p, keep));
            return p;
        }

        /// <summary>
        /// Fills in every Plan field except Bounds and the textures. It runs on a worker thread
        /// inside Parallel.Invoke.
        /// </summary>
        static void PlaceTrees(World w, Plan p, List<PointF> keep)
        {
                // Én gruppe for hver type, hvert nivå og hver form.
                var groups = new List<(byte, TreeModels.Lod, int)>();
                // Maps (type, LOD, shape) back to a group number, so each plant can look up its
                // three groups.
                var index = new Dictionary<(byte, TreeModels.Lod, int), int>();
                // Types 0 to 4 give a group for every LOD and every shape that TreeModels reports
                // for that type and LOD.
                for (byte t = 0; t < 5; t++)
                    foreach (TreeModels.Lod lod in Enum.GetValues(typeof(TreeModels.Lod)))
                        for (int sh = 0; sh < TreeModels.Shapes(t, lod); sh++)
                        {
                            index[(t, lod, sh)] = groups.Count;
                            groups.Add((t, lod, sh));
                        }

                // Copies of the world's trees, adjusted per type. Generated bushes and growth
                // spots are appended after them.
                var placed = new List<Tree>();
                foreach (var plot in w.Trees) foreach (var s in plot)
                {
                    var tr = s;
                    // Type 2 is made 40% shorter. Trees chosen as birch become type 4 and are made
                    // 15% shorter.
                    if (tr.Type == 2)
                        tr.H *= 0.6f;
                    if (Birch(w, tr)) { tr.Type = 4; tr.H *= 0.85f; }
                    // De store trærne får litt høydevariasjon: en bred bølge over
                    // landskapet og litt tilfeldig for hvert tre.
                    if ((tr.Type <= 1 || tr.Type == 4)
                        && tr.H > 8f)
                    {
                        // Low-frequency Perlin noise over about 80 m, mapped from 0..1 to -1..1.
                        // It is scaled by 1.5 and clamped, so the height factor ranges from 0.88
                        // to 1.12.
                        float broad = Mathf.PerlinNoise(tr.X / 80f + 311.7f, tr.Y / 80f + 57.3f) * 2f - 1f;
                        uint hq = Hash(tr.X * 1.7f + 13f, tr.Y * 2.3f);
                        // Sixteen hash bits give a value from -1 to 1, which becomes a further
                        // ±10% on height. Example: broad 0.5 becomes 0.75, giving a factor of
                        // 1.09; with jitter 1 the height is multiplied by 1.09 × 1.10 ≈ 1.2.
                        float jitter = (hq >> 4 & 0xffff) / 65535f * 2f - 1f;
                        tr.H *= (1 + 0.12f * Mathf.Clamp(broad * 1.5f, -1f, 1f))
                              * (1 + 0.10f * jitter);
                    }
                    placed.Add(tr);
                }
                // Kronene som kaster skygge på terrenget.
                var shade = new List<Vector4>(placed.Count);
                // Only the world trees taller than 1.5 m enter the shade list. It is built before
                // any bushes are appended, and w holds each tree's type.
                foreach (var tr in placed)
                    if (tr.H > 1.5f)
                        shade.Add(new Vector4(tr.X, tr.Y, tr.H, tr.Type));
                p.Shade = shade.ToArray();
                placed.AddRange(Bushes(w, keep));
                placed.AddRange(CliffBushes(w, keep));
                // Bushes and cliff bushes have been appended, so every index from here on is a
                // cliff growth spot, in the same order as the growth list.
                int bushStart = placed.Count;
                var growth = Cliffs.GrowthSpots(w);
                // Growth spots become type 3 plants with a hashed height between 0.30 and 0.80 m.
                foreach (var (sx, sy, sa) in growth)
                    placed.Add(new Tree
                    {
                        X = sx, Y = sy, Type = 3,
                        H = 0.30f + 0.50f * (Hash(sx * 5.3f + 1f, sy * 3.7f) >> 8 & 0xffff) / 65535f,
                    });
                int total = placed.Count;
                int gc = groups.Count;
                // Each plant takes two Vector4s, so plant i uses data[2i] and data[2i+1]. The
                // Math.Max(1, ...) keeps these arrays non-empty, because Unity refuses to create a
                // ComputeBuffer with a count of zero.
                var data = new Vector4[Math.Max(1, total) * 2];
                var groupOf = new uint[Math.Max(1, total)];
                var clear = new Vector4[Math.Max(1, total)];
                var size = new int[gc];

                for (int i = 0; i < total; i++)
                {
                    var t = placed[i];
                    // The hash depends only on position, so a plant gets the same rotation, scale
                    // and shape every time the same world is built.
                    uint h = Hash(t.X, t.Y);
                    // Variert rotasjon og variert størrelse, så trærne ikke blir helt like.
                    float rot = (h >> 16 & 0xff) / 255f * 6.2831855f;
                    // Bits 24–31 give a scale from 0.90 to 1.10. Bits 16–23 above give an angle of
                    // 0 to 2π, so a byte of 128 is about 3.15 rad.
                    float sScale = 0.90f + 0.20f * (h >> 24 & 0xff) / 255f;
                    // Birches replace the random angle with a slope-based lean whenever BirchTurn
                    // finds one.
                    if (t.Type == 4) rot = BirchTurn(w, t, h, rot);
                    // The low byte gives a factor from 0.85 to 1.15, which goes into the z of the
                    // second vector.
                    float stand = 0.85f + 0.3f * (h & 0xff) / 255f;
                    // Planter på fjellhyllene står på sin egen høyde, ikke på terrenget under.
                    float baseY = i >= bushStart && i - bushStart < growth.Count
                        ? growth[i - bushStart].Item3 : w.Height(t.X, t.Y);
                    // World Y becomes negative Z, matching the bounds that Everywhere centres at
                    // -Size/2.
                    data[2 * i]     = new Vector4(t.X, baseY, -t.Y, rot);
                    // x is the scaled height, y the unscaled height, z the stand factor, and w a
                    // factor of 0.97 to 1.03 taken from bits 8–15.
                    data[2 * i + 1] = new Vector4(t.H * sScale, t.H, stand, 0.97f + 0.06f * ((h >> 8) & 0xff) / 255f);
                    float clr = t.Clear;
                    // A clearance already set on the tree is kept. Otherwise one is worked out
                    // from how far the crown reaches over a nearby path.
                    if (clr <= 0f)
                    {
                        // Trær nær stien, der kronen når inn over den.
                        var pk = w.PathKindAt(t.X, t.Y);
                        // Crown reach as a fraction of scaled height for each type. Types 0 and 4
                        // are the outliers: 0 uses the fallback 0.44, and 4 uses 0.28.
                        float crown = t.H * sScale * (t.Type == 1 ? 0.24f : t.Type == 2 ? 0.45f : t.Type == 3 ? 0.7f : t.Type == 4 ? 0.28f : 0.44f);
                        // Example: a type 0 tree 10 m tall with scale 1 has a crown of 4.4 m. If
                        // the path edge, plus 0.3 m, is closer than that, the clearance becomes
                        // min(2.1, 6) = 2.1.
                        if (pk != PathKind.None && w.PathDistAt(t.X, t.Y) - World.HalfWidth(pk) - 0.3f < crown)
                            clr = Math.Min(2.1f, 0.6f * t.H);
                    }
                    // The path direction is stored next to the clearance, in y and z.
                    clear[i].x = clr; clear[i].y = t.PathDx; clear[i].z = t.PathDy;
                    // The shape is chosen among the Near shapes. Mid and Far wrap it with a
                    // modulo, so near shape 3 with 2 mid shapes uses mid shape 1.
                    int sh = (int)((h >> 8) % TreeModels.Shapes(t.Type, TreeModels.Lod.Near));
                    int nearG = index[(t.Type, TreeModels.Lod.Near, sh)];
                    int midG = index[(t.Type, TreeModels.Lod.Mid, sh % TreeModels.Shapes(t.Type, TreeModels.Lod.Mid))];
                    int farG = index[(t.Type, TreeModels.Lod.Far, sh % TreeModels.Shapes(t.Type, TreeModels.Lod.Far))];
                    // Gruppene for de tre nivåene i hver sin byte, og et flagg for busker.
                    groupOf[i] = (uint)(nearG | midG << 8 | farG << 16 | (t.Type == 3 ? 1 << 24 : 0));
                    // Every plant counts once in each of its three LOD groups, so the sum of Size
                    // is three times the plant count.
                    size[nearG]++;
                    size[midG]++;
                    size[farG]++;
                }
                var offsets = new uint[gc];
                uint acc = 0;
                // An exclusive prefix sum. Sizes [3, 0, 2] give offsets [0, 3, 3] and a total of
                // 5, so each group has its own slice of the visible buffer.
                for (int g = 0; g < gc; g++) { offsets[g] = acc; acc += (uint)size[g]; }
                // Modellene lages bare for gruppene som er i bruk.
                var models = new TreeModels.ModelData[gc];
                // Groups that no plant uses get no model data and, later, no draw calls.
                for (int g = 0; g < gc; g++)
                    if (size[g] > 0)
                        models[g] = TreeModels.Make(groups[g].Item1, groups[g].Item2, groups[g].Item3);
                // The plan is filled in only at the end, once all arrays are complete.
                p.Groups = groups; p.Data = data; p.Clear = clear; p.GroupOf = groupOf;
                p.Offsets = offsets; p.Size = size; p.Total = acc;
                p.TreeCount = total; p.Models = models;
        }

        // Bjørka lener seg til siden av fallinjen, med litt tilfeldig vinkel.
        static float BirchTurn(World w, Tree t, uint h, float turn)
        {
            // The bend comes from the birch's near shape, picked with the same hash bits that
            // PlaceTrees uses. NaN means that shape has no bend, and the random angle is kept.
            float bend = TreeModels.BirchRootMiddle((int)((h >> 8) % TreeModels.Shapes(4, TreeModels.Lod.Near)));
            if (float.IsNaN(bend)) return turn;

            // Central differences over 2 m give the terrain gradient along X and Y.
            float fx = w.Height(t.X + 1f, t.Y) - w.Height(t.X - 1f, t.Y);
            float fy = w.Height(t.X, t.Y + 1f) - w.Height(t.X, t.Y - 1f);
            // 0.0049 is 0.07 squared, so gradient lengths below 0.07 count as flat.
            if (fx * fx + fy * fy < 0.0049f) return turn; // flatt: ingen retning å følge
            // This is a different hash from the one in PlaceTrees. Its low bit picks the side, and
            // the next byte gives a jitter of ±0.2 rad.
            uint s = Hash(t.X * 3.1f + 7f, t.Y * 1.3f + 11f);
            float side = (s & 1) == 0 ? 1 : -1;             // tilfeldig side
            float jitter = ((s >> 1 & 0xff) / 255f - 0.5f) * 0.4f;
            // The result is the gradient direction turned 0.87 rad to either side, plus jitter,
            // minus the shape's own bend.
            return Mathf.Atan2(fy, fx) + side * 0.87f + jitter - bend;
        }

        /// <summary>
        /// Only types 0 and 1 at least 8 m tall, and not on bare rock, can become birch.
        /// </summary>
        static bool Birch(World w, Tree t)
        {
            if (t.Type > 1 || t.H < 8f || w.OnBareRock(t.X, t.Y)) return false;
            // The base chance is 45% in a glade and 4% elsewhere.
            float p = w.GroundAt(t.X, t.Y) == Ground.Glade ? 0.45f : 0.04f;
            // Flekker med mye bjørk.
            float core = Mathf.PerlinNoise(t.X / 60f + 91.3f, t.Y / 60f + 17.9f);
            if (core > 0.62f)
            {
                // Where the 60 m noise is above 0.62, the chance rises with it, capped at 75%.
                // Example: core 0.70 gives (0.08 × 6) = 0.48.
                p = Mathf.Max(p, Mathf.Min(0.75f, (core - 0.62f) * 6f));
            }
            // A 16-bit hash fraction below the chance makes the tree a birch.
            return (Hash(t.X * 3.1f + 7f, t.Y * 1.3f + 3f) >> 8 & 0xffff) / 65535f < p;
        }

        /// <summary>
        /// Bush density in yards for each green level. Level 3 gives 1, level 1 gives 0.45, and
        /// every other level gives 0.9.
        /// </summary>
        static float GreenBushes(byte level)
        {
            switch (level)
            {
                case 3: return 1f;
                case 1: return 0.45f;
                default: return 0.9f;
            }
        }

        /// <summary>
        /// Scatters bushes on a jittered grid with cells of about 1.67 m, seeded from the start
        /// point and size of the world.
        /// </summary>
        static List<Tree> Bushes(World w, List<PointF> keep)
        {
            var result = new List<Tree>();
            // The same world settings give the same seed, and so the same bushes.
            var rng = new System.Random((int)(w.Start.X * 31 + w.Start.Y * 17) + w.Size);
            int size = w.Size;
            var cliffs = w.Features.FindAll(f => f.Kind == FeatureKind.Cliff);
            for (float y = 2; y < size - 3; y += 1.67f)
                for (float x = 2; x < size - 3; x += 1.67f)
                {
                    // All four random values are drawn before any test can skip the cell, so each
                    // cell uses exactly four values and later cells do not move when an earlier
                    // test changes.
                    float px = x + (float)rng.NextDouble() * 1.67f;
                    float py = y + (float)rng.NextDouble() * 1.67f;
                    double roll = rng.NextDouble();
                    double spot = rng.NextDouble();
                    Ground g = w.GroundAt(px, py);
                    // Points in the last metre at the far edges are dropped.
                    if (px >= size - 1 || py >= size - 1) continue;
                    bool rock = w.OnBareRock(px, py);
                    // Bare rock has bushes only in crevices, at 12%. Yards use GreenBushes, forest
                    // uses 1.7%, and other ground has none.
                    float density = rock     // på bart fjell bare i sprekkene
                        ? (w.InRockCrevice(px, py) ? 0.12f : 0f)
                        : g == Ground.Yard ? GreenBushes(w.GreenAt(px, py))
                        : g == Ground.Forest ? 0.017f
                        : 0f;
                    // Scree above 0.3 overrides every other density with 7%.
                    if (w.ScreeAt(px, py) > 0.3f) density = 0.07f;
                    if (roll >= density) continue;
                    var pk = w.PathKindAt(px, py);
                    // Bushes stay at least 1 m outside a path's half width, and 0.8 m outside a
                    // stream's.
                    if (pk != PathKind.None && w.PathDistAt(px, py) < World.HalfWidth(pk) + 1f) continue;
                    if (w.StreamDistAt(px, py) < w.StreamHalfWidthAt(px, py) + 0.8f || ByBridge(w, px, py)) continue;
                    bool keepFree = true;
                    // 12.25 is 3.5 squared, so no bush lands within 3.5 m of a keep-clear point.
                    foreach (var k in keep)
                        if ((k.X - px) * (k.X - px) + (k.Y - py) * (k.Y - py) < 12.25f) { keepFree = false; break; }
                    if (!keepFree || Things.Covers(px, py, 1.5f) || PowerLines.Covers(px, py, 0.6f)) continue;
                    // A bush must also stay 0.6 m clear of each boulder's size.
                    foreach (var rb in w.Boulders)
                        if ((rb.X - px) * (rb.X - px) + (rb.Y - py) * (rb.Y - py) < (rb.Size + 0.6f) * (rb.Size + 0.6f))
                            { keepFree = false; break; }
                    if (!keepFree) continue;
                    // Bushes on rock are 0.5 to 1.4 m tall. Other bushes are 1.4 to 3.64 m, skewed
                    // towards short by the power of 1.5.
                    float height = rock
                        ? 0.5f + 0.9f * (float)spot
                        : 1.4f * (1f + 1.6f * (float)Math.Pow(spot, 1.5));
                    // The height may shrink or drop to zero under an overhang. The clearance is
                    // then stored as the bush's height.
                    float clear = ByCliff(cliffs, px, py, height);
                    if (clear > 0f)
                        result.Add(new Tree { X = px, Y = py, H = clear, Type = 3 });
                }
            return result;
        }

        // Høyden en busk får under et overheng: full høyde om det er plass,
        // ellers det som er plass, og ingen busk om det er for trangt.
        static float ByCliff(List<Feature> cliffs, float x, float y, float h)
        {
            // The free space at the cliff face is converted into an allowed height. Example:
            // FaceRoom 1.0 gives (1.0 − 0.15) / 0.55 ≈ 1.55.
            float room = (Cliffs.FaceRoom(cliffs, x, y) - 0.15f) / 0.55f;
            if (room >= h) return h;
            // With 1.55 of room, a 2 m bush becomes 1.55. Any room under 0.45 removes the bush.
            return room >= 0.45f ? room : 0f;
        }

        /// <summary>
        /// Scatters bushes along each cliff, either on its top edge or past its foot.
        /// </summary>
        static List<Tree> CliffBushes(World w, List<PointF> keep)
        {
            var result = new List<Tree>();
            var cliffs = w.Features.FindAll(f => f.Kind == FeatureKind.Cliff);
            // Each cliff gets its own fixed seed, so adding one cliff leaves the bushes of earlier
            // cliffs unchanged.
            int salt = 0;
            foreach (Feature f in w.Features)
            {
                if (f.Kind != FeatureKind.Cliff) continue;
                var rng = new System.Random(7717 + 104729 * salt++);
                float cos = (float)Math.Cos(f.Angle), sin = (float)Math.Sin(f.Angle);
                float nx = -sin, ny = cos;
                float half = f.Length / 2f;
                // Attempts are rounded to a multiple of three. A 10 m cliff gives round(3.33) × 3
                // = 9 tries.
                int count = Mathf.RoundToInt(f.Length / 3f) * 3;
                for (int i = 0; i < count; i++)
                {
                    // Positions along the cliff extend 2 m past each end.
                    float along = -half - 2f + (float)rng.NextDouble() * (f.Length + 4f);
                    double roll = rng.NextDouble(), placed = rng.NextDouble();
                    // How far the foot sticks out at this point along the cliff.
                    float back = World.CliffLean(f, along) + Cliffs.Back;
                    // Enten oppe på kanten eller nede ved foten av stupet.
                    float s = roll < 0.55 ? 0.4f + (float)rng.NextDouble() * 1.8f
                                           : -back - 0.6f - (float)rng.NextDouble() * 1.6f;
                    // The position along the cliff is offset by s along its normal, which is
                    // positive on top and negative below the foot.
                    float px = f.X + cos * along + nx * s, py = f.Y + sin * along + ny * s;
                    // Points within 2–3 m of the map edge are dropped.
                    if (px < 2 || py < 2 || px > w.Size - 3 || py > w.Size - 3) continue;
                    float lean, height;
                    // Spots where the softening is low are skipped. Of the rest, only about a
                    // third are kept.
                    if (Cliffs.Softening(f, px, py, out lean, out height) < 0.3f || rng.NextDouble() > 0.34) continue;
                    if (w.GroundAt(px, py) == Ground.Water) continue;
                    if (w.OnBareRock(px, py)) continue;
                    PathKind pk = w.PathKindAt(px, py);
                    if (pk != PathKind.None && w.PathDistAt(px, py) < World.HalfWidth(pk) + 1f) continue;
                    if (w.StreamDistAt(px, py) < w.StreamHalfWidthAt(px, py) + 0.8f) continue;
                    bool keepFree = true;
                    foreach (var k in keep)
                        if ((k.X - px) * (k.X - px) + (k.Y - py) * (k.Y - py) < 12.25f) { keepFree = false; break; }
                    if (!keepFree || Things.Covers(px, py, 1.5f) || PowerLines.Covers(px, py, 0.6f)) continue;
                    foreach (var rb in w.Boulders)
                        if ((rb.X - px) * (rb.X - px) + (rb.Y - py) * (rb.Y - py) < (rb.Size + 0.6f) * (rb.Size + 0.6f))
                            { keepFree = false; break; }
                    if (!keepFree) continue;
                    // Ikke inne i et annet stup.
                    foreach (Feature o in w.Features)
                        if (o.Kind == FeatureKind.Cliff &&
                            (object)o != (object)f && Cliffs.Softening(o, px, py, out height, out lean) < 0f)
                            { keepFree = false; break; }
                    // Rejects spots where any other cliff's softening is negative.
                    if (!keepFree) continue;
                    // The height before the overhang check is 0.6 to 1.6 m.
                    float height2 = ByCliff(cliffs, px, py,
                        0.6f + 1.0f * (float)Math.Pow(placed, 1.3f));
                    if (height2 > 0f)
                        result.Add(new Tree { X = px, Y = py, H = height2, Type = 3 });
                }
            }
            return result;
        }

        // Ingen busker ved endene av en bro.
        static bool ByBridge(World w, float x, float y)
        {
            // Bridges cross streams, so points more than 12 m from a stream skip the bridge loop.
            if (w.StreamDistAt(x, y) > 12f) return false;
            foreach (World.Bridge b in w.Bridges)
            {
                float dx = b.B.X - b.A.X, dy = b.B.Y - b.A.Y;
                // The length is kept above zero so that a bridge whose ends meet does not divide
                // by zero.
                float len = Mathf.Max(0.001f, Mathf.Sqrt(dx * dx + dy * dy));
                dx /= len; dy /= len;
                // Projects the point onto the bridge axis. It counts as near if it lies within 2.5
                // m past either end, and within half the width plus 1.2 m of the axis.
                float along = (x - b.A.X) * dx + (y - b.A.Y) * dy;
                if (along < -2.5f || along > len + 2.5f) continue;
                if (Mathf.Abs((x - b.A.X) * dy - (y - b.A.Y) * dx) < b.Width / 2f + 1.2f) return true;
            }
            return false;
        }

        /// <summary>
        /// Uploads the plan's arrays and builds materials and draw records. Because it creates GPU
        /// objects, it has to run on Unity's main thread.
        /// </summary>
        public Forest(Plan p, Shader shader, ComputeShader cullShader)
        {
            cull = cullShader;
            bounds = p.Bounds;
            Texture2D leaves = p.Leaves.ToTextureKeepingCover(0.4f);
            var needleLight = new UnityEngine.Color(0.12f, 0.16f, 0.06f);
            var leafLight = new UnityEngine.Color(0.16f, 0.2f, 0.05f);
            // The order of this array must match the part values in TreeModels, since each submesh
            // picks mats[(int)part].
            var mats = new[]
            {
                Instanced(shader, TreeTextures.SprucePhoto(false) ?? p.Spruce.ToTextureKeepingCover(0.35f), 0.35f, needleLight, "Grannåler"),
                Instanced(shader, p.Pine.ToTextureKeepingCover(0.35f), 0.35f, needleLight, "Furunåler"),
                Instanced(shader, TreeTextures.BarkPhoto("bark_gran") ?? p.Bark.ToTexture(), -1f, UnityEngine.Color.black, "Bark"),
                Instanced(shader, Texture2D.whiteTexture, -1f, UnityEngine.Color.black, "Ensfarget"),
                Instanced(shader, leaves, 0.4f, leafLight, "Lauv"),
                Instanced(shader, TreeTextures.BarkPhoto("bark_bjork") ?? p.BirchBark.ToTexture(), -1f, UnityEngine.Color.black, "Bjørkebark"),
                Instanced(shader, leaves, 0.4f, leafLight, "Bjørkelauv"),
                Instanced(shader, TreeTextures.BarkPhoto("bark_furu") ?? p.Bark.ToTexture(), -1f, UnityEngine.Color.black, "Furubark"),
            };
            // Barken er rund.
            foreach (int m in new[] { 2, 5, 7 })
                mats[m].SetFloat("_Round", 0.55f);
            mats[0].SetFloat("_SkyLift", 0.8f);
            mats[0].SetFloat("_AoShare", 0.4f);
            mats[6].SetFloat("_Through", 1f);
            mats[6].SetColor("_ThroughTint", new UnityEngine.Color(1.6f, 1.9f, 0.6f));
            mats[6].SetFloat("_Wind", 1f);
            // The back-side texture is loaded only when the spruce material's main texture carries
            // this name.
            Texture2D back = mats[0].mainTexture.name == "Grangren (foto)" ? TreeTextures.SprucePhoto(true) : null;
            if (back != null)
            {
                mats[0].SetTexture("_BackTex", back);
                mats[0].SetFloat("_UseBack", 1f);
            }
            mats[0].SetFloat("_Through", 1f);
            mats[0].SetColor("_ThroughTint", new UnityEngine.Color(1.3f, 1.5f, 0.5f));
            // Only these materials read the clearance buffer.
            foreach (int m in new[] { 0, 1, 3, 4, 6 })
                mats[m].SetFloat("_UseClear", 1f);

            var groups = p.Groups;
            Vector4[] data = p.Data;
            uint[] groupOfData = p.GroupOf, offsetData = p.Offsets;
            int[] size = p.Size;
            uint total = p.Total;
            groupCount = groups.Count;
            treeCount = p.TreeCount;

            // Every buffer is sized from the plan, using strides of 16 bytes for Vector4 and 4
            // bytes for uint.
            inst = new ComputeBuffer(data.Length, 16);
            inst.SetData(data);
            clear = new ComputeBuffer(p.Clear.Length, 16);
            clear.SetData(p.Clear);
            // The global _Clear points at the shared zero buffer. Each draw here sets its own
            // _Clear in its property block.
            Shader.SetGlobalBuffer("_Clear", NoClear);
            groupOf = new ComputeBuffer(groupOfData.Length, 4);
            groupOf.SetData(groupOfData);
            offsets = new ComputeBuffer(groupCount, 4);
            offsets.SetData(offsetData);
            counts = new ComputeBuffer(groupCount, 4);
            // Holds, for each group slice, the indices of the plants Cull found visible.
            visible = new ComputeBuffer((int)Math.Max(1u, total), 4);

            // Ett kall per del av hver modell som er i bruk.
            var argList = new List<uint>();
            // Records which group each draw belongs to, so Args can copy that group's count into
            // the draw's arguments.
            var drawGroups = new List<uint>();
            for (int g = 0; g < groupCount; g++)
            {
                // Groups with no plants have no ModelData, so they must be skipped here.
                if (size[g] == 0) continue;
                byte type = groups[g].Item1;
                TreeModels.Lod lod = groups[g].Item2;
                TreeModels.Model model = p.Models[g].ToModel();
                for (int sub = 0; sub < model.Parts.Length; sub++)
                {
                    // Unity's five indirect arguments are index count, instance count, start
                    // index, base vertex and start instance. The instance count stays 0 until the
                    // Args kernel writes it.
                    argList.AddRange(new uint[]
                    {
                        model.Mesh.GetIndexCount(sub), 0, model.Mesh.GetIndexStart(sub), model.Mesh.GetBaseVertex(sub), 0,
                    });
                    drawGroups.Add((uint)g);
                    // Each draw gets its own property block, because _Offset differs per group.
                    var props = new MaterialPropertyBlock();
                    props.SetBuffer("_Inst", inst);
                    props.SetBuffer("_Clear", clear);
                    props.SetBuffer("_Visible", visible);
                    props.SetFloat("_Offset", offsetData[g]);
                    props.SetFloat("_Indirect", 1f);
                    draws.Add(new DrawCall
                    {
                        Mesh = model.Mesh, Sub = sub, Index = draws.Count, Mat = mats[(int)model.Parts[sub]], Props = props,
                        Shadows = lod == TreeModels.Lod.Far ? ShadowCastingMode.Off : ShadowCastingMode.On,
                        Bush = type == 3,
                    });
                }
            }
            // At least five values are kept, so the buffer exists even with no draws. Each draw
            // reads 20 bytes at Index × 20.
            args = new ComputeBuffer(Math.Max(5, argList.Count), 4, ComputeBufferType.IndirectArguments);
            args.SetData(argList);
            drawGroup = new ComputeBuffer(Math.Max(1, drawGroups.Count), 4);
            drawGroup.SetData(drawGroups);

            // Buffer bindings are set once here. Draw sets only the values that change per frame.
            kClear = cull.FindKernel("Clear");
            kCull = cull.FindKernel("Cull");
            kArgs = cull.FindKernel("Args");
            cull.SetBuffer(kClear, "_Counts", counts);
            cull.SetBuffer(kCull, "_Inst", inst);
            cull.SetBuffer(kCull, "_GroupOf", groupOf);
            cull.SetBuffer(kCull, "_Offsets", offsets);
            cull.SetBuffer(kCull, "_Counts", counts);
            cull.SetBuffer(kCull, "_Visible", visible);
            cull.SetBuffer(kArgs, "_Counts", counts);
            cull.SetBuffer(kArgs, "_Args", args);
            cull.SetBuffer(kArgs, "_DrawGroup", drawGroup);
            // These counts fix the thread ranges that the kernels must cover.
            cull.SetInt("_TreeCount", treeCount);
            cull.SetInt("_GroupCount", groupCount);
            cull.SetInt("_DrawCount", draws.Count);
            cull.SetFloat("_Margin", Margin);
        }

        /// <summary>
        /// Call once per camera per frame, before the draws it issues are rendered.
        /// </summary>
        public void Draw(Camera cam)
        {
            // With no plants, every dispatch and draw is skipped.
            if (treeCount == 0) return;
            Plane[] fp = planes;
            // Each plane is packed as a normal with a distance, for the Cull kernel.
            GeometryUtility.CalculateFrustumPlanes(cam, fp);
            for (int i = 0; i < 6; i++)
                planeVecs[i] = new Vector4(fp[i].normal.x, fp[i].normal.y, fp[i].normal.z, fp[i].distance);
            cull.SetVectorArray("_Planes", planeVecs);
            cull.SetVector("_Eye", cam.transform.position);

            // The LOD distances are the quality settings plus Stillness extras.
            Quality.Set q = Quality.Current;
            cull.SetFloat("_NearEnd", q.TreeNear + Stillness.Extra);
            cull.SetFloat("_MidEnd", q.TreeMid + Stillness.Extra + Stillness.ViewExtra);
            cull.SetFloat("_Bushes", q.Bushes);

            // The order matters: Clear resets the counts, Cull fills them and the visible indices,
            // and Args copies them into the draw arguments. Groups are rounded up to 64, so 130
            // plants give 3 groups.
            cull.Dispatch(kClear, (groupCount + 63) / 64, 1, 1);
            cull.Dispatch(kCull, (treeCount + 63) / 64, 1, 1);
            cull.Dispatch(kArgs, (draws.Count + 63) / 64, 1, 1);

            // Bush shadows are switched off unless the quality setting allows them. Far groups
            // never cast shadows.
            foreach (DrawCall dc in draws)
                Graphics.DrawMeshInstancedIndirect(dc.Mesh, dc.Sub, dc.Mat, bounds, args,
                    dc.Index * 20, dc.Props, dc.Bush && !q.BushShadows ? ShadowCastingMode.Off : dc.Shadows, true);
        }

        public void Dispose()
        {
            // The shared None and NoClear buffers are not released here. ReleaseShared handles
            // them.
            foreach (ComputeBuffer b in new[] { inst, clear, groupOf, offsets, counts, visible, args, drawGroup })
                b?.Release();
        }

        internal static Bounds Everywhere(World w)
        {
            // Centred on the world, with Y flipped to -Z. It is 200 m wider than the map and 2000
            // m tall, so Unity's own culling never rejects the indirect draws.
            return new Bounds(new Vector3(w.Size / 2f, 0, -w.Size / 2f),
                new Vector3(w.Size + 200, 2000, w.Size + 200));
        }

        internal static Material Instanced(Shader shader, Texture tex, float cutoff, UnityEngine.Color backlight,
                                            string name, float blueTint = 1f, float fadeFrom = 0f, float fadeTo = 0f)
        {
            // Instancing is enabled. Blue tint defaults to 1, and both fade values default to 0.
            var m = new Material(shader) { name = name, enableInstancing = true };
            m.SetTexture("_MainTex", tex);
            m.SetFloat("_Cutoff", cutoff);
            m.SetColor("_Backlight", backlight);
            m.SetFloat("_BlueTint", blueTint);
            m.SetFloat("_FadeFrom", fadeFrom);
            m.SetFloat("_FadeTo", fadeTo);
            return m;
        }

        // Delte reservebuffere, frigjort når programmet avsluttes.
        internal static ComputeBuffer None { get { if (none == null) { none = new ComputeBuffer(1, 4); Application.quitting += ReleaseShared; } return none; } }
        /// <summary>
        /// Created lazily, and filled with one zero vector so that shaders reading _Clear see no
        /// clearance.
        /// </summary>
        internal static ComputeBuffer NoClear
        {
            get
            {
                if (noClear == null) { noClear = new ComputeBuffer(1, 16); noClear.SetData(new[] { Vector4.zero }); Application.quitting += ReleaseShared; }
                return noClear;
            }
        }
        /// <summary>
        /// Unhooks itself from quitting, then releases both shared buffers and nulls them, so a
        /// later getter would create them again.
        /// </summary>
        static void ReleaseShared()
        {
            Application.quitting -= ReleaseShared;
            none?.Release(); none = null;
            noClear?.Release(); noClear = null;
        }

        internal static uint Hash(float x, float y)
        {
            // The coordinates are scaled by 13 and 7 and then truncated, so points inside the same
            // 1/13 m by 1/7 m cell hash alike.
            return Px.Hash((int)(x * 13), (int)(y * 7));
        }
    }
}
