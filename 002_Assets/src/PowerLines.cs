using System;
using System.Collections.Generic;
using System.Drawing;
using UnityEngine;
using Color = UnityEngine.Color;
using UnityEngine.Rendering;

namespace GameOrient
{
    // Kraftlinjene på et eget kart: rette linjer tvers over kartet mellom tingene, med en stolpe
    // omtrent hver 45. meter på tørr mark, og en ryddet gate under der trærne er tatt bort.
    public sealed class PowerLines : IDisposable
    {
        public struct Pole { public float X, Y; }

        public static List<List<Pole>> Current = new List<List<Pole>>();

        private static Dictionary<(int, int), List<(Pole a, Pole b)>> grid = new Dictionary<(int, int), List<(Pole, Pole)>>();

        const float Span = 45f;        // meter mellom stolpene
        const float Gate = 4f;         // halve bredden av gata under linja
        const float PoleReach = 0.35f; // nærmere enn dette kommer ikke løperen stolpen
        const float Edge = 30f;        // linja slutter så langt fra kanten av kartet
        const float Cell = 32f;
        const float Height = 9f;       // stolpehøyden over bakken
        const float Reach = 600f;

        public sealed class Plan
        {
            internal List<MeshData> Meshes = new List<MeshData>();
        }

        readonly List<(Mesh mesh, Bounds box)> models = new List<(Mesh, Bounds)>();
        readonly MaterialPropertyBlock props = new MaterialPropertyBlock();
        readonly Material mat;
        readonly ComputeBuffer inst;

        public static void Clear() => Place(null, null, 0);

        // Legger linjene, rydder gata under dem for trær og husker dem for Covers og Blocks.
        public static void Place(World w, List<Things.Thing> things, int count)
        {
            var lines = w == null ? new List<List<Pole>>() : Layout(w, things, count);
            var cells = new Dictionary<(int, int), List<(Pole, Pole)>>();
            foreach (var line in lines)
            {
                var cleared = new List<PointF>();
                for (int i = 0; i < line.Count; i++)
                {
                    var a = line[i]; var b = line[Math.Min(line.Count - 1, i + 1)];
                    float len = Mathf.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                    for (float s = 0; s <= len; s += 3f)
                        cleared.Add(new PointF(a.X + (b.X - a.X) * s / Math.Max(len, 1e-4f), a.Y + (b.Y - a.Y) * s / Math.Max(len, 1e-4f)));
                    // Gata og en margin på tre meter i hver rute den er innom.
                    float m = Gate + 3f;
                    for (int gy = (int)((Math.Min(a.Y, b.Y) - m) / Cell); gy <= (int)((Math.Max(a.Y, b.Y) + m) / Cell); gy++)
                        for (int gx = (int)((Math.Min(a.X, b.X) - m) / Cell); gx <= (int)((Math.Max(a.X, b.X) + m) / Cell); gx++)
                        {
                            if (!cells.TryGetValue((gx, gy), out var l)) cells[(gx, gy)] = l = new List<(Pole, Pole)>();
                            l.Add((a, b));
                        }
                }
                w.RemoveTreesNear(cleared, Gate);
            }
            grid = cells;
            Current = lines;
        }

        public static List<List<Pole>> Layout(World w, List<Things.Thing> things, int count)
        {
            var lines = new List<List<Pole>>();
            if (count <= 0) return lines;
            var rnd = new System.Random((int)(w.Start.X * 41 + w.Start.Y * 23) + w.Size * 11);
            float n = w.Size;
            float first = (float)rnd.NextDouble() * Mathf.PI;
            for (int k = 0; k < count; k++)
            {
                for (int tries = 0; tries < 80; tries++)
                {
                    // Den andre linja går mest på tvers av den første.
                    float angle = first + k * Mathf.PI / 2 + ((float)rnd.NextDouble() - 0.5f) * (k == 0 ? 0f : 0.8f);
                    if (tries > 0 && k == 0) angle = first = (float)rnd.NextDouble() * Mathf.PI;
                    float mx = n * (0.25f + 0.5f * (float)rnd.NextDouble()), my = n * (0.25f + 0.5f * (float)rnd.NextDouble());
                    var line = Lay(w, things, mx, my, Mathf.Cos(angle), Mathf.Sin(angle));
                    if (line == null) continue;
                    lines.Add(line);
                    break;
                }
            }
            return lines;
        }

        // Linja gjennom (mx, my) langs (dx, dy) fra kant til kant, eller null når den går over en ting,
        // eller vannet står så bredt at to stolper på rad mangler.
        static List<Pole> Lay(World w, List<Things.Thing> things, float mx, float my, float dx, float dy)
        {
            float lo = float.MinValue, hi = float.MaxValue;
            void Clip(float p, float d)
            {
                if (Math.Abs(d) < 1e-5f) return;
                float a = (Edge - p) / d, b = (w.Size - Edge - p) / d;
                lo = Math.Max(lo, Math.Min(a, b)); hi = Math.Min(hi, Math.Max(a, b));
            }
            Clip(mx, dx); Clip(my, dy);
            if (hi - lo < Span * 4) return null;
            if (things != null)
                foreach (var t in things)
                {
                    var marks = t.Line ?? new List<PointF> { new PointF(t.X, t.Y) };
                    foreach (var p in marks)
                    {
                        float along = Mathf.Clamp((p.X - mx) * dx + (p.Y - my) * dy, lo, hi);
                        float ex = p.X - mx - dx * along, ey = p.Y - my - dy * along;
                        if (ex * ex + ey * ey < (Gate + Math.Max(t.HalfL, t.HalfW) + 4f) * (Gate + Math.Max(t.HalfL, t.HalfW) + 4f)) return null;
                    }
                }
            var poles = new List<Pole>();
            int steps = (int)((hi - lo) / Span);
            float step = (hi - lo) / steps, last = lo;
            for (int i = 0; i <= steps; i++)
            {
                float at = lo + i * step;
                bool found = false;
                // Stolpen flyttes opptil tolv meter langs linja for å stå tørt og fritt.
                for (int j = 0; j <= 12 && !found; j++)
                {
                    float s = at + (j % 2 == 0 ? j : -j - 1);
                    if (s < lo || s > hi) continue;
                    float x = mx + dx * s, y = my + dy * s;
                    if (!Stands(w, x, y)) continue;
                    poles.Add(new Pole { X = x, Y = y });
                    found = true;
                    if (s - last > 2.5f * Span) return null;
                    last = s;
                }
            }
            return hi - last > 2.5f * Span || poles.Count < 2 ? null : poles;
        }

        // Tørr, fast mark: ikke vann, bekk, sti, stup eller steinblokk.
        static bool Stands(World w, float x, float y)
        {
            if (w.GroundAt(x, y) == Ground.Water) return false;
            var (d, half, _, _, _, _) = w.StreamAt(x, y);
            if (d < half + 2f) return false;
            var k = w.PathKindAt(x, y);
            if (k != PathKind.None && w.PathDistAt(x, y) < World.HalfWidth(k) + 1.5f) return false;
            if (Cliffs.InWall(w, x, y)) return false;
            foreach (var b in w.Boulders)
                if ((b.X - x) * (b.X - x) + (b.Y - y) * (b.Y - y) < (b.Size + 1f) * (b.Size + 1f)) return false;
            return true;
        }

        // Om et punkt er i gata under en linje, med margin.
        public static bool Covers(float x, float y, float margin)
        {
            if (!grid.TryGetValue(((int)(x / Cell), (int)(y / Cell)), out var here)) return false;
            foreach (var (a, b) in here)
                if (Distance(a, b, x, y) < Gate + margin) return true;
            return false;
        }

        // Om en stolpe står i veien.
        public static bool Blocks(float x, float y)
        {
            if (!grid.TryGetValue(((int)(x / Cell), (int)(y / Cell)), out var here)) return false;
            foreach (var (a, b) in here)
                if ((a.X - x) * (a.X - x) + (a.Y - y) * (a.Y - y) < PoleReach * PoleReach
                    || (b.X - x) * (b.X - x) + (b.Y - y) * (b.Y - y) < PoleReach * PoleReach) return true;
            return false;
        }

        static float Distance(Pole a, Pole b, float x, float y)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            float s = Mathf.Clamp01(((x - a.X) * dx + (y - a.Y) * dy) / Mathf.Max(1e-6f, dx * dx + dy * dy));
            float ex = x - a.X - dx * s, ey = y - a.Y - dy * s;
            return Mathf.Sqrt(ex * ex + ey * ey);
        }

        // Stolper med travers og isolatorer og tre hengende ledninger, et mesh for hver åttende stolpe.
        public static Plan Prepare(World w, List<List<Pole>> lines)
        {
            if (lines == null || lines.Count == 0) return null;
            var plan = new Plan();
            foreach (var line in lines)
                for (int start = 0; start < line.Count; start += 8)
                {
                    var m = new Build(w, "Kraftlinje " + plan.Meshes.Count);
                    for (int i = start; i < Math.Min(line.Count, start + 8); i++)
                    {
                        var before = line[Math.Max(0, i - 1)]; var after = line[Math.Min(line.Count - 1, i + 1)];
                        m.Pole(line[i], after.X - before.X, after.Y - before.Y);
                        if (i + 1 < line.Count)
                            m.Wires(line[i], line[i + 1],
                                line[Math.Min(line.Count - 1, i + 2)].X - line[i].X, line[Math.Min(line.Count - 1, i + 2)].Y - line[i].Y,
                                after.X - before.X, after.Y - before.Y);
                    }
                    plan.Meshes.Add(m.Finish());
                }
            return plan;
        }

        public PowerLines(Plan p, Shader shader)
        {
            mat = Forest.Instanced(shader, Texture2D.whiteTexture, -1f, Color.black, "Kraftlinje", 1f, 0f, 0f);
            inst = new ComputeBuffer(2, 16);
            inst.SetData(new[] { Vector4.zero, new Vector4(1, 1, 1, 1) });
            props.SetBuffer("_Inst", inst);
            props.SetBuffer("_Visible", Forest.None);
            props.SetFloat("_Indirect", 0f);
            foreach (var d in p.Meshes) { var m = d.ToMesh(); models.Add((m, m.bounds)); }
        }

        public void Draw(Vector3 eye)
        {
            foreach (var (mesh, box) in models)
            {
                if ((box.center - eye).sqrMagnitude >= Reach * Reach) continue;
                Graphics.DrawMeshInstancedProcedural(mesh, 0, mat, box, 1, props,
                    ShadowCastingMode.On, true, 0, null, LightProbeUsage.BlendProbes);
            }
        }

        public void Dispose()
        {
            inst?.Release();
            foreach (var (mesh, _) in models) UnityEngine.Object.Destroy(mesh);
        }

        sealed class Build
        {
            readonly World w;
            readonly MeshData mesh = new MeshData();
            readonly List<int> idx = new List<int>();

            static readonly Color Wood = new Color(0.13f, 0.10f, 0.07f);
            static readonly Color Insulator = new Color(0.55f, 0.55f, 0.52f);
            static readonly Color Wire = new Color(0.05f, 0.05f, 0.05f);
            static readonly float[] Arms = { -0.95f, 0f, 0.95f };

            public Build(World w, string name) { this.w = w; mesh.Name = name; }

            static Vector3 U(float x, float y, float h) => new Vector3(x, h, -y);

            // Traversen står på tvers av linja, midt mellom retningene inn og ut av stolpen.
            static Vector3 Across(float dx, float dy)
            {
                float l = Mathf.Max(1e-4f, Mathf.Sqrt(dx * dx + dy * dy));
                return new Vector3(-dy / l, 0, -dx / l);
            }

            float Top(Pole p) => w.Height(p.X, p.Y) + Height;

            public void Pole(Pole p, float dx, float dy)
            {
                float ground = w.Height(p.X, p.Y), top = ground + Height;
                var side = Across(dx, dy);
                Beam(U(p.X, p.Y, ground - 0.5f), U(p.X, p.Y, top + 0.3f), 0.24f, 0.24f, Wood);
                var mid = U(p.X, p.Y, top - 0.1f);
                Beam(mid - side * 1.15f, mid + side * 1.15f, 0.1f, 0.12f, Wood);
                foreach (float a in Arms)
                {
                    var at = mid + side * a + Vector3.up * (a == 0f ? 0.4f : 0.06f);
                    Beam(at, at + Vector3.up * 0.18f, 0.08f, 0.08f, Insulator);
                }
            }

            // De tre ledningene fra a til b, med et heng på to prosent av spennet.
            public void Wires(Pole a, Pole b, float bdx, float bdy, float adx, float ady)
            {
                var sa = Across(adx, ady); var sb = Across(bdx, bdy);
                float len = Mathf.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)), sag = 0.02f * len;
                foreach (float arm in Arms)
                {
                    float lift = (arm == 0f ? 0.4f : 0.06f) + 0.18f - 0.1f;
                    var from = U(a.X, a.Y, Top(a) + lift) + sa * arm;
                    var to = U(b.X, b.Y, Top(b) + lift) + sb * arm;
                    var prev = from;
                    for (int i = 1; i <= 10; i++)
                    {
                        float t = i / 10f;
                        var next = Vector3.Lerp(from, to, t) + Vector3.down * (sag * 4 * t * (1 - t));
                        Beam(prev, next, 0.025f, 0.025f, Wire);
                        prev = next;
                    }
                }
            }

            void Beam(Vector3 p, Vector3 q, float w2, float h2, Color col)
            {
                var d = q - p;
                var dir = d.normalized;
                var side = Mathf.Abs(Vector3.Dot(dir, Vector3.up)) > 0.95f ? Vector3.right : Vector3.Cross(Vector3.up, dir).normalized;
                var up = Vector3.Cross(dir, side).normalized;
                var m = (p + q) / 2; var a = d / 2; var u = up * h2 / 2; var c = side * w2 / 2;
                Face(m, m + u, a, c, col, 1f); Face(m, m - u, a, c, col, 0.6f);
                Face(m, m + c, a, u, col, 0.9f); Face(m, m - c, a, u, col, 0.9f);
                Face(m, m + a, u, c, col, 0.9f); Face(m, m - a, u, c, col, 0.9f);
            }

            void Face(Vector3 m, Vector3 centre, Vector3 s1, Vector3 s2, Color col, float light)
            {
                var n = Vector3.Cross(s1, s2).normalized;
                if (Vector3.Dot(n, centre - m) < 0) n = -n;
                int first = mesh.Verts.Count;
                var lit = new Color(col.r * light, col.g * light, col.b * light, 1);
                foreach (var (i, j) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                {
                    mesh.Verts.Add(centre + s1 * i + s2 * j);
                    mesh.Normals.Add(n);
                    mesh.Colors.Add(lit);
                    mesh.Uvs.Add(default);
                }
                idx.Add(first); idx.Add(first + 1); idx.Add(first + 2);
                idx.Add(first); idx.Add(first + 2); idx.Add(first + 3);
            }

            public MeshData Finish() { mesh.Subs.Add(idx.ToArray()); return mesh; }
        }
    }
}
