using System;
using System.Collections.Generic;
using System.Drawing;
using UnityEngine;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;

namespace GameOrient
{
    /// <summary>The stone walls where the ground drops to the sea. Each cliff feature gets one mesh, built
    /// from columns every <see cref="Step"/> metres along it. Each column falls from the crest to the foot
    /// with a noisy bulge and a rounded brow, and ends in a short lip back over the grass. Both ends of the
    /// wall are closed. <see cref="RockOn"/> switches the whole business off, and the features that say
    /// where stone goes stay in the world.</summary>
    public sealed class Cliffs : IDisposable
    {
        /// <summary>How far in from each end the wall is tapered out: at most six metres.</summary>
        static float TaperIn(Feature f) => Math.Min(6f, f.Length * 0.2f);

        /// <summary>How far the foot is undercut beneath the cliff, or 0 when the rock is off.</summary>
        internal static float Back => RockOn ? 0.7f : 0f;

        /// <summary>How far the wall bulges back out at its foot, or 0 when the rock is off.</summary>
        internal static float BlockOut => RockOn ? 1.0f : 0f;

        /// <summary>Removes the trees that stand on a cliff: from behind the wall's foot out to a metre past
        /// its edge, along its whole length.</summary>
        public static void RemoveTreesIn(World w)
        {
            foreach (var f in w.Features)
            {
                if (f.Kind != FeatureKind.Cliff) continue;
                float cx = Mathf.Cos(f.Angle), cy = Mathf.Sin(f.Angle), nx = -Mathf.Sin(f.Angle), ny = Mathf.Cos(f.Angle);
                float half = f.Length / 2 + 0.5f;
                int x0 = Math.Max(0, (int)((f.X - half - 4) / 32f)), x1 = Math.Min(w.Buckets - 1, (int)((f.X + half + 4) / 32f));
                int y0 = Math.Max(0, (int)((f.Y - half - 4) / 32f)), y1 = Math.Min(w.Buckets - 1, (int)((f.Y + half + 4) / 32f));
                for (int cy0 = y0; cy0 <= y1; cy0++)
                for (int cx0 = x0; cx0 <= x1; cx0++)
                {
                    int c = cy0 * w.Buckets + cx0;
                    var b = w.Trees[c];
                    if (Array.Exists(b, t =>
                    {
                        float dx = t.X - f.X, dy = t.Y - f.Y;
                        float along = dx * cx + dy * cy, s = dx * nx + dy * ny;
                        if (Math.Abs(along) > half) return false;
                        float back = -(World.CliffLean(f, along) + Back + BlockOut + 0.8f);
                        return s >= back && s <= 1;
                    }))
                        w.Trees[c] = Array.FindAll(b, t =>
                        {
                            float dx = t.X - f.X, dy = t.Y - f.Y;
                            float along = dx * cx + dy * cy, s = dx * nx + dy * ny;
                            if (Math.Abs(along) > half) return true;
                            float back = -(World.CliffLean(f, along) + Back + BlockOut + 0.8f);
                            return s < back || s > 1;
                        });
                }
            }
        }

        /// <summary>Is a point on one of the stone walls: between the brow and half a metre past the undercut
        /// foot, and more than three metres in from either end.</summary>
        public static bool InWall(World w, float x, float y)
        {
            foreach (var f in w.Features)
            {
                if (f.Kind != FeatureKind.Cliff) continue;
                float cx = MathF.Cos(f.Angle), cy = MathF.Sin(f.Angle), nx = -cy, ny = cx, dx = x - f.X, dy = y - f.Y;
                float along = dx * cx + dy * cy, s = dx * nx + dy * ny;
                if (Math.Abs(along) < f.Length / 2 - 3 && s > -World.CliffLean(f, along) - Back - 0.5f && s < 0) return true;
            }
            return false;
        }

        /// <summary>Two lines along each wall longer than six metres, three metres short of either end: one
        /// just inside the brow and one halfway back to the foot.</summary>
        public static List<(PointF A, PointF B)> WallLines(World w)
        {
            var lines = new List<(PointF, PointF)>();
            foreach (var f in w.Features)
            {
                if (f.Kind != FeatureKind.Cliff || f.Length <= 6) continue;
                float cx = MathF.Cos(f.Angle), cy = MathF.Sin(f.Angle), nx = -cy, ny = cx, half = f.Length / 2 - 3;
                foreach (float s in new[] { -0.2f, -(World.CliffLean(f, 0) + Back) / 2 })
                    lines.Add((new PointF(f.X - cx * half + nx * s, f.Y - cy * half + ny * s),
                               new PointF(f.X + cx * half + nx * s, f.Y + cy * half + ny * s)));
            }
            return lines;
        }

        /// <summary>How much a point is softened by a wall: 1 right beside it, above the brow, beyond the foot
        /// or around its ends, fading to 0 a few metres off. Returns <b>-1</b> when the point lies on the wall
        /// itself, between the brow and the foot.</summary>
        internal static float Softening(Feature f, float x, float y, out float along, out float s)
        {
            float cx = MathF.Cos(f.Angle), cy = MathF.Sin(f.Angle), nx = -cy, ny = cx, dx = x - f.X, dy = y - f.Y;
            along = dx * cx + dy * cy; s = dx * nx + dy * ny;
            float half = f.Length / 2;
            if (Math.Abs(along) > half + 3 || s < -12 || s > 4) return 0;
            float back = World.CliffLean(f, along) + Back;
            if (Math.Abs(along) < half - 1 && s > -back - 0.3f && s < 0.15f) return -1;
            float above = s >= 0.15f ? 1 - (s - 0.15f) / 2.5f : 0;
            float along_ = s <= -back - 0.3f ? 1 - (-back - 0.3f - s) / 2.5f : 0;
            float ends = Math.Abs(along) <= half - 3 ? 0 : Mathf.Clamp01(1 - (Math.Abs(along) - half) / 3)
                         * (s > -back - 3 && s < 3 ? 1 : 0);
            return Mathf.Clamp01(Math.Max(Math.Max(above, along_), ends));
        }

        /// <summary>How far a point is from the ground behind the nearest of these walls, counting both past
        /// its ends and beyond its undercut foot; 99 when no wall is near.</summary>
        internal static float FaceRoom(List<Feature> cliffs, float x, float y)
        {
            float best = 99;
            foreach (var f in cliffs)
            {
                float cx = MathF.Cos(f.Angle), cy = MathF.Sin(f.Angle), nx = -cy, ny = cx;
                float dx = x - f.X, dy = y - f.Y;
                float along = dx * cx + dy * cy, s = dx * nx + dy * ny;
                float half = Math.Max(0, f.Length / 2 - 1);
                if (s > 0.15f || s < -16 || Math.Abs(along) > half + 8) continue;
                float back = -(World.CliffLean(f, Mathf.Clamp(along, -half, half)) + Back + 0.5f);
                float alongOver = Math.Max(0, Math.Abs(along) - half), inOver = Math.Max(0, s < back ? back - s : 0);
                best = Math.Min(best, MathF.Sqrt(alongOver * alongOver + inOver * inOver));
            }
            return best;
        }

        /// <summary>Builds the mesh of every cliff in the world, and notes which of them stand in bare rock.</summary>
        public static Plan Prepare(World w)
        {
            var p = new Plan();
            if (!RockOn) return p;
            int index = 0;
            foreach (var f in w.Features)
            {
                if (f.Kind != FeatureKind.Cliff) continue;
                bool rocky = InBareRock(w, f);
                var mesh = WallMesh(w, f, index++, rocky);
                if (mesh == null) continue;
                p.Meshes.Add(mesh);
                p.Rocky.Add(rocky);
            }
            return p;
        }

        /// <summary>Does the wall stand in bare rock: the rock sampled every metre along it, on the top and
        /// beyond the foot, averages more than 0.45.</summary>
        static bool InBareRock(World w, Feature f)
        {
            float cx = MathF.Cos(f.Angle), cy = MathF.Sin(f.Angle), nx = -cy, ny = cx;
            float sum = 0;
            int n = 0;
            for (float along = -f.Length / 2; along <= f.Length / 2; along++)
                foreach (float s in new[] { 1.5f, -World.CliffLean(f, along) - 1.5f })
                {
                    sum += w.RockAt(f.X + cx * along + nx * s, f.Y + cy * along + ny * s);
                    n++;
                }
            return n > 0 && sum / n > 0.45f;
        }

        /// <summary>The mesh of one wall: a grid of columns along it and rows up it, four more rows curling back
        /// over the grass at the top, and a closing strip at either end. Null when the wall is nowhere a metre tall.
        /// The vertex colour carries how much grass shows (red, inverted) and how much moss (green).</summary>
        static MeshData WallMesh(World w, Feature f, int index, bool rocky)
        {
            var rnd = new System.Random(9001 + 7919 * index);
            float Range(float lo, float hi) => lo + (float)rnd.NextDouble() * (hi - lo);
            float cx = MathF.Cos(f.Angle), cy = MathF.Sin(f.Angle), nx = -cy, ny = cx;
            float half = f.Length / 2;
            int cols = (int)(f.Length / Step) + 1;
            var foot = new float[cols];
            var crest = new float[cols];
            float tallest = 0;
            for (int i = 0; i < cols; i++)
            {
                var (yFoot, yCrest, _, _) = Column(w, f, -half + i * Step);
                foot[i] = yFoot;
                crest[i] = yCrest;
                tallest = Math.Max(tallest, crest[i] - foot[i]);
            }
            if (tallest < 1) return null;

            int rows = (int)Math.Ceiling((tallest + 0.5f) / Step) + 1;
            int all = rows + 4;
            var mesh = new MeshData { Name = "Stup " + index };
            var pos = new Vector3[cols, all];
            var uv = new Vector2[cols, all];
            var rounded = new float[cols, all];
            var belowCrest = new float[cols, all];
            var aboveFoot = new float[cols, all];
            for (int i = 0; i < cols; i++)
            {
                float along = -half + i * Step, tall = crest[i] - foot[i];
                var (_, _, back, rockiness) = Column(w, f, along);
                float bottom = foot[i] - 0.4f, top = crest[i] + 0.06f;
                for (int r = 0; r < rows; r++)
                {
                    float y = bottom + (top - bottom) * r / (rows - 1);
                    float up = y - foot[i];
                    var (outside, _, _) = Bulge(f, along, up, tall);
                    float t = Mathf.Clamp01(up / Math.Max(0.3f, tall));
                    float s = Mathf.Lerp(-back * (1 - t) - 0.05f, -back * (1 - t) - Back - outside, rockiness);
                    float round = Rounding(tall) * rockiness;
                    float rise = round > 0.01f ? Mathf.Clamp01((up - (tall - round)) / round) : 0;
                    s += round * (1 - Mathf.Sqrt(1 - rise * rise)) + EndBack(f, along);
                    rounded[i, r] = rise;
                    belowCrest[i, r] = Math.Max(0, crest[i] - y);
                    aboveFoot[i, r] = up;
                    pos[i, r] = Map(f, along, s, y);
                    uv[i, r] = Above(pos[i, r], rocky);
                }
                // The lip over the top, curling back down onto the grass.
                for (int k = 0; k < 4; k++)
                {
                    float q = (k + 1f) / 4;
                    float brow = Mathf.Lerp(-0.05f, -Back + Rounding(tall), rockiness) + EndBack(f, along);
                    float s = Mathf.Lerp(brow + 0.05f, Math.Max(0.9f, brow + 1.3f), q);
                    float y = Mathf.Lerp(top, crest[i] - 0.3f, q * q);
                    rounded[i, rows + k] = 1;
                    aboveFoot[i, rows + k] = 99;
                    pos[i, rows + k] = Map(f, along, s, y);
                    uv[i, rows + k] = Above(pos[i, rows + k], rocky);
                }
            }

            var normals = new Vector3[cols, all];
            for (int i = 0; i < cols - 1; i++)
            for (int r = 0; r < all - 1; r++)
            {
                Vector3 a = pos[i, r], b = pos[i + 1, r], c = pos[i, r + 1], d = pos[i + 1, r + 1];
                Vector3 n1 = Vector3.Cross(c - a, b - a), n2 = Vector3.Cross(c - b, d - b);
                normals[i, r] += n1;
                normals[i + 1, r] += n1 + n2;
                normals[i, r + 1] += n1 + n2;
                normals[i + 1, r + 1] += n2;
            }

            var outward = new Vector3(-nx, 0, ny);
            var seed = new Vector3(Range(0, 100), Range(0, 100), Range(0, 100));
            for (int r = 0; r < all; r++)
            for (int i = 0; i < cols; i++)
            {
                var normal = normals[i, r];
                if (Vector3.Dot(normal, outward) + normal.y < 0) normal = -normal;
                normal = normal.sqrMagnitude > 1e-12f ? normal.normalized : outward;
                var p = pos[i, r];
                float rock = w.RockAt(p.x, -p.z);
                for (int k = 0; k < 6; k++)
                    rock = Mathf.Max(rock, w.RockAt(p.x + 3 * Mathf.Cos(k * 1.047f), -p.z + 3 * Mathf.Sin(k * 1.047f)));
                float bare = rocky ? 1 : Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.25f, 0.55f, rock));
                float jitter = (Noise.At(p * 0.9f + seed * 1.3f) - 0.5f) * 1.2f;
                float nearTop = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.3f, 2.2f, belowCrest[i, r] + jitter));
                float fromMiddle = Math.Abs(-half + i * Step);
                float atEnd = Mathf.SmoothStep(0, 1, Mathf.Clamp01((fromMiddle - (half - TaperIn(f)) + jitter) / TaperIn(f)));
                float nearFoot = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.1f, 0.7f, aboveFoot[i, r] + jitter * 0.4f));
                float grass = Math.Max(Math.Max(nearTop, atEnd), nearFoot);
                float moss = Mathf.Clamp01((normal.y - 0.35f) * 3) * Mathf.Clamp01((Noise.At(p * 0.7f + seed * 0.3f) - 0.3f) * 4) * 0.5f;
                float onBrow = Mathf.SmoothStep(0, 1, rounded[i, r]);
                if (onBrow > 0)
                    moss = Math.Max(moss, onBrow * Mathf.Clamp01((Noise.At(p * 0.8f + seed) - 0.18f) * 2.5f) * 0.8f);
                moss *= (1 - 0.95f * bare) * (1 - atEnd);
                mesh.Verts.Add(p);
                mesh.Normals.Add(normal);
                mesh.Colors.Add(new Color(1 - grass, moss, 0, 1));
                mesh.Uvs.Add(uv[i, r]);
            }

            var tris = new List<int>((cols - 1) * (all - 1) * 6);
            for (int r = 0; r < all - 1; r++)
            for (int i = 0; i < cols - 1; i++)
            {
                int a = r * cols + i, b = a + 1, c = a + cols, d = c + 1;
                tris.Add(a); tris.Add(c); tris.Add(b);
                tris.Add(b); tris.Add(c); tris.Add(d);
            }

            // Close both ends with a strip running a metre and a half back into the ground.
            foreach (int end in new[] { 0, cols - 1 })
            {
                float sign = end == 0 ? -1 : 1;
                var capNormal = new Vector3(cx * sign, 0, -cy * sign);
                int start = mesh.Verts.Count;
                for (int r = 0; r < all; r++)
                {
                    var p = pos[end, r];
                    var colour = mesh.Colors[r * cols + end];
                    mesh.Verts.Add(p);
                    mesh.Normals.Add(capNormal);
                    mesh.Colors.Add(colour);
                    mesh.Uvs.Add(uv[end, r]);
                    var behind = p + new Vector3(nx, 0, -ny) * 1.5f;
                    mesh.Verts.Add(behind);
                    mesh.Normals.Add(capNormal);
                    mesh.Colors.Add(colour);
                    mesh.Uvs.Add(Above(behind, rocky));
                }
                for (int r = 0; r < all - 1; r++)
                {
                    int a = start + 2 * r, b = a + 1, c = a + 2, d = a + 3;
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    tris.Add(b); tris.Add(c); tris.Add(d);
                }
            }
            mesh.Subs.Add(tris.ToArray());
            return mesh;
        }

        internal static readonly bool RockOn = true;
        readonly List<Wall> walls = new List<Wall>();

        public sealed class Plan
        {
            internal byte[] Rock;
            internal List<MeshData> Meshes = new List<MeshData>();
            internal List<bool> Rocky = new List<bool>();
        }

        public Cliffs(Plan p, Material ground)
        {
            if (!RockOn || ground == null) return;
            this.ground = ground;
            var m = new Material(ground) { name = "Stup" };
            mat = m;
            mat.SetFloat("_IsCliff", 1);
            for (int i = 0; i < p.Meshes.Count; i++)
            {
                var mesh = p.Meshes[i].ToMesh();
                walls.Add(new Wall { Mesh = mesh, Bounds = mesh.bounds, Middle = mesh.bounds.center,
                                     Rocky = i < p.Rocky.Count && p.Rocky[i] });
            }
        }

        readonly Material mat, ground;
        const float Step = 0.2f, Reach = 600;

        public void Draw(Vector3 eye)
        {
            if (mat == null) return;
            mat.CopyPropertiesFromMaterial(ground);
            mat.SetFloat("_IsCliff", 1);
            foreach (var w in walls)
                if ((w.Middle - eye).sqrMagnitude < Reach * Reach)
                    Graphics.DrawMesh(w.Mesh, Matrix4x4.identity, mat, 0);
        }

        public void Dispose()
        {
            if (mat != null) Object.Destroy(mat);
            foreach (var w in walls) Object.Destroy(w.Mesh);
        }

        sealed class Wall { public Mesh Mesh; public Bounds Bounds; public Vector3 Middle; public bool Rocky; }

        /// <summary>How far the wall is set back towards its ends, rounding each end off over the last
        /// two and a half metres at most.</summary>
        static float EndBack(Feature f, float along)
        {
            float half = f.Length / 2, reach = Mathf.Min(2.5f, half * 0.45f);
            float t = Mathf.Clamp01((Math.Abs(along) - (half - reach)) / reach);
            return 1.3f * reach * (1 - Mathf.Sqrt(1 - t * t));
        }

        /// <summary>The ground colour the world keeps at a point, darkened a little and blended towards the
        /// granite by how much of it is on rock.</summary>
        static Color LandColour(World w, Vector3 p, Color granite, float onRock)
        {
            int gx = Mathf.Clamp((int)p.x, 0, w.Size - 1), gy = Mathf.Clamp((int)(-p.z), 0, w.Size - 1);
            int col = w.Tex.Length > 0 ? w.Tex[gy * w.Size + gx] : 0x707068;
            return GameOrient.Draw.Lerp(new Color((col >> 16 & 255) / 255f, (col >> 8 & 255) / 255f, (col & 255) / 255f) * 0.85f, granite, onRock);
        }

        /// <summary>Where the wall stands at a point along it: the height of its foot and of its crest, how far
        /// back the foot lies from the brow, and how much of the wall there is bare rock (0 to 1), which falls
        /// off where the ground slopes gently and towards the ends.</summary>
        static (float yFoot, float yCrest, float lean, float rocky) Column(World w, Feature f, float along)
        {
            float dx = MathF.Cos(f.Angle), dy = MathF.Sin(f.Angle), nx = -dy, ny = dx;
            float h(float s) => w.Height(f.X + dx * along + nx * s, f.Y + dy * along + ny * s);
            float back = World.CliffLean(f, along) + 1.5f * Math.Max(0, Math.Abs(along) - (f.Length / 2 - TaperIn(f)));
            float yFoot = Math.Min(h(-back - 1.8f), h(-back - 1)), yCrest = Math.Max(yFoot, Math.Max(h(0.4f), h(0.9f)));
            float shelf = (h(3) - h(0.9f)) / 2.1f, sheer = (h(-back - 1.8f) - h(-back - 4.8f)) / 3;
            float rocky = Mathf.Clamp01((yCrest - yFoot - Math.Max(0, 0.5f * (shelf + sheer)) * (back + 1.8f + 0.65f) - 0.3f) / 1.5f) * Mathf.Clamp01((f.Length / 2 - Math.Abs(along)) / 2);
            return (yFoot, yCrest, back, rocky);
        }

        /// <summary>How far the face bulges out at a point (along, up) of a wall <paramref name="tall"/> high:
        /// seeded noise that fades towards the brow, how much of an overhang the point sits in, and a roll
        /// factor near 1.</summary>
        internal static (float outside, float over, float theRoll) Bulge(Feature f, float along, float up, float tall)
        {
            float ax = (f.Seed & 255) * 0.37f, az = ((f.Seed >> 8) & 255) * 0.29f;
            float n = Noise.At(new Vector3(along / 3.2f + ax, up / 2.6f + az, 0.5f));
            float m = Noise.At(new Vector3(along / 1.2f + az, up / 1.0f + ax, 7.3f));
            float tri = 1 - Math.Abs(2 * Noise.At(new Vector3((along + 0.15f * up) / 2.2f + ax, up / 7 + az, 3.1f)) - 1);
            float over = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.62f, 0.97f, tri));
            float near = Mathf.Clamp(tall / 3.5f, 0.35f, 1);
            float lip = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(tall - 0.7f, tall + 0.05f, up));
            float outside = (((n - 0.3f) * 1.3f + (m - 0.5f) * 0.35f) - 0.3f * over) * near * lip;
            return (Math.Max(-0.12f, outside), over * lip, 0.92f + 0.16f * m);
        }

        static float Rounding(float tall) => Mathf.Clamp(tall * 0.3f, 0.3f, 1);

        /// <summary>Spots where plants may grow on the walls: points on the rocky faces, with those under an
        /// overhang mostly passed over, and points on the top just back from the brow.</summary>
        internal static List<(float x, float y, float h)> GrowthSpots(World w)
        {
            var spots = new List<(float x, float y, float h)>();
            if (!RockOn) return spots;
            int n = 0;
            foreach (var f in w.Features)
            {
                if (f.Kind != FeatureKind.Cliff) continue;
                var rnd = new System.Random(5303 + n * 104729); n++;
                float cx = MathF.Cos(f.Angle), cy = MathF.Sin(f.Angle), nx = -cy, ny = cx, half = f.Length / 2;
                int tries = Mathf.RoundToInt(f.Length * 3), wanted = Math.Max(1, Mathf.RoundToInt(f.Length / 2.5f));
                for (int t = 0, got = 0; t < tries && got < wanted; t++)
                {
                    float along = -half + 1.5f + (float)rnd.NextDouble() * Math.Max(0, f.Length - 3);
                    var (yFoot, yCrest, back, rocky) = Column(w, f, along);
                    float tall = yCrest - yFoot;
                    if (rocky < 0.6f || tall < 1.8f) continue;
                    float height = 0.5f + (float)rnd.NextDouble() * (tall - 1);
                    var (outside, over, theRoll) = Bulge(f, along, height, tall);
                    if (over < 0.5f && rnd.NextDouble() > 0.06) continue;
                    float up = Mathf.Clamp01(height / tall);
                    float s = Mathf.Lerp(-back * (1 - up) - 0.05f, -back * (1 - up) - Back - outside, rocky) + 0.05f;
                    float round = Rounding(tall) * rocky;
                    float rise = round > 0.01f ? Mathf.Clamp01((height - (tall - round)) / round) : 0;
                    s += round * (1 - Mathf.Sqrt(1 - rise * rise)) + EndBack(f, along);
                    spots.Add((f.X + cx * along + nx * s, f.Y + cy * along + ny * s, yFoot + height));
                    got++;
                }
                // A few more on the top, just back from the brow.
                int onTop = Mathf.RoundToInt(f.Length / 1.5f);
                for (int t = 0; t < onTop; t++)
                {
                    float along = -half + 1 + (float)rnd.NextDouble() * Math.Max(0, f.Length - 2);
                    var (yFoot, yCrest, _, rocky) = Column(w, f, along);
                    if (rocky < 0.3f || yCrest - yFoot < 1) continue;
                    float out_ = Mathf.Lerp(-0.05f, -Back + Rounding(yCrest - yFoot), rocky) + EndBack(f, along) + 0.1f + 0.5f * (float)rnd.NextDouble();
                    spots.Add((f.X + cx * along + nx * out_, f.Y + cy * along + ny * out_, yCrest + 0.02f));
                }
            }
            return spots;
        }
        
        static Vector2 Above(Vector3 p, bool rocky)
        {
            float k = rocky ? 2 : 1.5f;
            float jx = (Noise.At(new Vector3(p.y * 0.8f, p.x * 0.35f, p.z * 0.35f)) - 0.5f) * 0.7f;
            float jz = (Noise.At(new Vector3(p.z * 0.35f + 17, p.y * 0.8f, p.x * 0.35f)) - 0.5f) * 0.7f;
            return new Vector2(p.x + jx + 0.12f * p.y, p.z + jz + 0.07f * p.y) / k;
        }

        static Vector3 Map(Feature f, float along, float s, float y)
        {
            float dx = MathF.Cos(f.Angle), dy = MathF.Sin(f.Angle), nx = -dy, ny = dx;
            float x = f.X + dx * along + nx * s, z = f.Y + dy * along + ny * s;
            return new Vector3(x, y, -z);
        }

        static class Noise
        {
            /// <summary>A hashed value in 0..1 for one point of the integer lattice.</summary>
            static float Value(int x, int y, int z)
            {
                int h = x * 73856093 ^ y * 19349663 ^ z * 83492791;
                int m = (h ^ (int)((uint)h >> 13)) * 1540483477;
                return (float)((uint)((m ^ (int)((uint)m >> 15)) & 0xffff)) / 0xffff;
            }

            /// <summary>Smoothly interpolated value noise in 0..1.</summary>
            public static float At(Vector3 p)
            {
                int x = Mathf.FloorToInt(p.x), y = Mathf.FloorToInt(p.y), z = Mathf.FloorToInt(p.z);
                float fx = p.x - x, fy = p.y - y, fz = p.z - z;
                fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy); fz = fz * fz * (3 - 2 * fz);
                float L(float a, float b, float t) => a + (b - a) * t;
                float v(int a, int b, int c, float d, float e, float g) => L(L(L(Value(a, b, c), Value(a + 1, b, c), d), L(Value(a, b + 1, c), Value(a + 1, b + 1, c), d), e), L(L(Value(a, b, c + 1), Value(a + 1, b, c + 1), d), L(Value(a, b + 1, c + 1), Value(a + 1, b + 1, c + 1), d), e), g);
                return v(x, y, z, fx, fy, fz);
            }
        }
    }
}
