using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Color = UnityEngine.Color;

namespace GameOrient;

/// <summary>
/// The world's water as it shows: the still ponds, the streams, and the ripple and wetting
/// textures the water shader reads.
/// </summary>
public static class Water
{
    const float Tile = 128f;

    /// <summary>Every material made for the water, ponds and streams alike.</summary>
    public static readonly List<Material> Materials = [];

    /// <summary>The shortest run over which a stream opens up from an open end — 3w when that is
    /// longer.</summary>
    const float SeepRun = 1.5f;

    /// <summary>The narrowest half a stream is drawn with.</summary>
    const float MinWide = 0.17f;

    /// <summary>How sharply the drawn channel narrows per metre as it leaves a wider stretch; also
    /// how far below the ground a bank may sit.</summary>
    const float NarrowRate = 0.15f;

    /// <summary>The heavy work — ripples, wetting, ponds and streams at once, each on its own
    /// core.</summary>
    public static Plan Prepare(World w, Func<float, float, float> groundMesh)
    {
        Plan p = new() { Size = w.Size };
        Parallel.Invoke(
            () => p.Ripples = Ripples(),
            () => p.Wet = WetBytes(w),
            () => AddPonds(p.Ponds, w),
            () => p.Streams = AddStreams(w, groundMesh));
        return p;
    }

    /// <summary>Hang a plan — the work Prepare did — under the world's water node; only the
    /// textures, materials and meshes are made here.</summary>
    public static void Add(Transform parent, Plan p, Shader shader)
    {
        Materials.Clear();
        Texture2D ripples = p.Ripples.ToTexture();
        Texture2D wet = WetTexture(p.Wet, p.Size);
        Material Mat(bool stream, string name)
        {
            Material m = new(shader) { name = name };
            m.SetTexture("_Ripples", ripples);
            m.SetTexture("_Wet", wet);
            m.SetFloat("_WorldSize", p.Size);
            m.SetFloat("_Stream", stream ? 1f : 0f);
            Materials.Add(m);
            return m;
        }
        Material open = Mat(false, "Tjern");
        foreach (MeshData d in p.Ponds)
        {
            Put(parent, d.ToMesh(), open, "Tjern");
        }
        if (p.Streams is not null)
        {
            Material flow = Mat(true, "Bekk");
            flow.renderQueue = 3001;
            Put(parent, p.Streams.ToMesh(), flow, "Bekker");
        }
    }

    /// The wetting of every texel, baked once so the shader need not sum it per pixel per frame.
    /// In parallel rows, no allocation inside the loop.
    static byte[] WetBytes(World w)
    {
        int n = w.Size;
        byte[] bytes = new byte[n * n];
        Parallel.For(0, n, y =>
        {
            for (int x = 0; x < n; x++)
            {
                bytes[y * n + x] = (byte)Mathf.Clamp((int)(w.WetAt(x + 0.5f, y + 0.5f) * 255 + 0.5f), 0, 255);
            }
        });
        return bytes;
    }

    /// The wetting as a single-channel texture for the water shader.
    static Texture2D WetTexture(byte[] bytes, int n)
    {
        Texture2D t = new(n, n, TextureFormat.R8, false, true)
        {
            name = "Vann",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
        };
        t.SetPixelData(bytes, 0);
        t.Apply(false, true);
        return t;
    }

    /// <summary>The ripple normal map: four octaves of seeded, wrapping value noise over a 512²
    /// space, each octave twice as fine and half as strong — then slope (the central difference
    /// over step 1) to a unit normal packed *0.5+0.5 into RGBA. Per row in parallel; no allocation
    /// inside the loop — the height field is one float[], the normal map one byte[].</summary>
    static Pixels Ripples()
    {
        const int n = 512, mask = n - 1;
        System.Random rng = new(41);
        float[][] grids = new float[4][];
        for (int o = 0, cells = 6; o < 4; o++, cells *= 2)
        {
            grids[o] = new float[cells * cells];
            for (int i = 0; i < grids[o].Length; i++)
            {
                grids[o][i] = (float)rng.NextDouble() * 2f - 1f;
            }
        }
        float[] height = new float[n * n];
        Parallel.For(0, n, y =>
        {
            for (int x = 0; x < n; x++)
            {
                float sum = 0f, amp = 1f;
                for (int o = 0, cells = 6; o < 4; o++, cells *= 2)
                {
                    float[] g = grids[o];
                    float fx = x * cells / (float)n, fy = y * cells / (float)n;
                    int x0 = (int)fx, y0 = (int)fy;
                    int x1 = (x0 + 1) % cells, y1 = (y0 + 1) % cells;
                    float tx = fx - x0, ty = fy - y0;
                    tx = tx * tx * (3f - 2f * tx);
                    ty = ty * ty * (3f - 2f * ty);
                    x0 %= cells;
                    y0 %= cells;
                    sum += amp * Mathf.Lerp(
                        Mathf.Lerp(g[y0 * cells + x0], g[y0 * cells + x1], tx),
                        Mathf.Lerp(g[y1 * cells + x0], g[y1 * cells + x1], tx),
                        ty);
                    amp *= 0.5f;
                }
                height[y * n + x] = sum;
            }
        });
        byte[] bytes = new byte[n * n * 4];
        Parallel.For(0, n, y =>
        {
            int d0 = ((y + n - 1) & mask) * n, d2 = ((y + 1) & mask) * n;
            for (int x = 0; x < n; x++)
            {
                int x0 = (x + n - 1) & mask, x2 = (x + 1) & mask;
                float gx = (height[y * n + x2] - height[y * n + x0]) * 0.5f;
                float gy = (height[d2 + x] - height[d0 + x]) * 0.5f;
                Vector3 nrm = new Vector3(-gx * 48, -gy * 48, 1).normalized;
                int i = 4 * (y * n + x);
                bytes[i] = (byte)((nrm.x * 0.5f + 0.5f) * 255);
                bytes[i + 1] = (byte)((nrm.y * 0.5f + 0.5f) * 255);
                bytes[i + 2] = (byte)((nrm.z * 0.5f + 0.5f) * 255);
                bytes[i + 3] = 255;
            }
        });
        return new Pixels { Rgba = bytes, W = n, H = n, Colour = false, Repeat = true, Name = "Krusninger" };
    }

    /// <summary>Flat pond surfaces, one mesh per 128² chunk that holds standing water.</summary>
    static void AddPonds(List<MeshData> ponds, World w)
    {
        int n = w.Size;
        // the pond cells at their own height, then spread up to four texels out at that height
        float[] depth = new float[n * n];
        Queue<int> open = new Queue<int>();
        for (int i = 0; i < depth.Length; i++)
        {
            depth[i] = float.NaN;
        }
        for (int i = 0; i < n * n; i++)
        {
            if (w.G[i] == Ground.TvannPone)
            {
                depth[i] = w.H[i];
                open.Enqueue(i);
            }
        }
        int ridden;
        for (ridden = 0; ridden < 4 && open.Count > 0; ridden++)
        {
            Queue<int> next = new Queue<int>();
            while (open.Count > 0)
            {
                int i = open.Dequeue();
                int x = i % n;
                foreach (int j in new[] { i - 1, i + 1, i - n, i + n })
                {
                    if (j >= 0 && j < n * n && Math.Abs(j % n - x) <= 1 && float.IsNaN(depth[j]))
                    {
                        depth[j] = depth[i];
                        next.Enqueue(j);
                    }
                }
            }
            open = next;
        }
        for (float cy = 0; cy < n; cy += Tile)
        {
            for (float cx = 0; cx < n; cx += Tile)
            {
                List<Vector3> verts = [];
                List<int> tris = [];
                for (int y = (int)cy; y < Math.Min(n - 1, cy + Tile); y++)
                {
                    for (int x = (int)cx; x < Math.Min(n - 1, cx + Tile); x++)
                    {
                        float d = depth[y * n + x];
                        if (float.IsNaN(d))
                        {
                            continue;
                        }
                        float height = d + 0.04f;
                        int v = verts.Count;
                        verts.Add(new Vector3(x, height, -y));
                        verts.Add(new Vector3(x + 1, height, -y));
                        verts.Add(new Vector3(x, height, -(y + 1)));
                        verts.Add(new Vector3(x + 1, height, -(y + 1)));
                        tris.Add(v);
                        tris.Add(v + 1);
                        tris.Add(v + 2);
                        tris.Add(v + 1);
                        tris.Add(v + 3);
                        tris.Add(v + 2);
                    }
                }
                if (tris.Count == 0)
                {
                    continue;               // a chunk with no standing water
                }
                MeshData m = new() { Name = "Tjern" };
                m.Verts.AddRange(verts);
                for (int i = 0; i < verts.Count; i++)
                {
                    m.Normals.Add(Vector3.up);
                    m.Tangents.Add(new Vector4(1, 0, 0, 1));
                }
                m.Subs.Add([.. tris]);
                ponds.Add(m);
            }
        }
    }

    /// <summary>Whether a stream's end is open, so the stream tapers there: not where it enters a
    /// pond, not where another channel lies within two texels, and not on a pond cell.</summary>
    static bool Open(World w, int l, PointF end, float pond)
    {
        if (pond > 0)
        {
            return false;
        }
        int n = w.Size;
        int cx = (int)end.X, cy = (int)end.Y;
        for (int y = Math.Max(0, cy - 2); y <= Math.Min(n - 1, cy + 2); y++)
        {
            for (int x = Math.Max(0, cx - 2); x <= Math.Min(n - 1, cx + 2); x++)
            {
                int texel = y * n + x;
                if (w.StreamD[texel] < 40 && w.StreamSeg[texel] >> 16 != l)
                {
                    return false;
                }
            }
        }
        return w.G[Math.Clamp(cy, 0, n - 1) * n + Math.Clamp(cx, 0, n - 1)] != Ground.TvannPone;
    }

    /// <summary>How far a point lies from any other stream nearby, in that stream's drawn halves
    /// (below 1 is inside it); float.MaxValue when none is near.</summary>
    static float InOther(World w, int l, Vector2 p)
    {
        int n = w.Size;
        int cx = (int)p.x, cy = (int)p.y;
        float hit = float.MaxValue;
        for (int y = Math.Max(0, cy - 4); y <= Math.Min(n - 1, cy + 4); y++)
        {
            for (int x = Math.Max(0, cx - 4); x <= Math.Min(n - 1, cx + 4); x++)
            {
                int i = y * n + x;
                if (w.StreamD[i] == 255)
                {
                    continue;
                }
                int q = w.StreamSeg[i] >> 16;
                int s = w.StreamSeg[i] & 0xFFFF;
                if (q == l)
                {
                    continue;               // its own channel: never cut it back against itself
                }
                PointF[] p3 = w.Flow[q];
                (float Half, float Speed, float Along, float Pond, float Level)[] f2 = w.FlowInfo[q];
                // the other stream's own samples in the few segments around where it was measured from
                for (int j = Math.Max(1, s - 2); j <= Math.Min(p3.Length - 1, s + 2); j++)
                {
                    if (j < 3 || j > p3.Length - 3)
                    {
                        continue;           // not near its ends
                    }
                    Vector2 a = new(p3[j - 1].X, p3[j - 1].Y);
                    Vector2 d = new Vector2(p3[j].X, p3[j].Y) - a;
                    float t = Mathf.Clamp01(Vector2.Dot(p - a, d) / Mathf.Max(1e-6f, d.sqrMagnitude));
                    float halfB = Mathf.Max(Mathf.Lerp(f2[j - 1].Half, f2[j].Half, t) * 1.15f + 0.08f, MinWide);
                    hit = Mathf.Min(hit, (a + d * t - p).magnitude / halfB);
                }
            }
        }
        return hit;
    }

    /// <summary>How much a sample spills: the fall of the water level across its two neighbours per
    /// metre, 0 below 0.225 m/m, 1 from 0.675 m/m.</summary>
    static float FoamAt(PointF[] p, (float Half, float Speed, float Along, float Pond, float Level)[] f, int k)
    {
        if (k <= 0 || k >= p.Length - 1)
        {
            return 0;
        }
        float run = Mathf.Max(0.5f, new Vector2(p[k + 1].X - p[k - 1].X, p[k + 1].Y - p[k - 1].Y).magnitude);
        return Mathf.Clamp01(((f[k - 1].Level - f[k + 1].Level) / run - 0.225f) / 0.45f);
    }

    /// <summary>Each sample's spill, carried on along the channel and fading over 3.5 m, both ways,
    /// so a spill reads as one run of foam.</summary>
    static float[] FoamBelow(PointF[] p, (float Half, float Speed, float Along, float Pond, float Level)[] f)
    {
        float[] wet = new float[p.Length];
        for (int i = 0; i < p.Length; i++)
        {
            wet[i] = FoamAt(p, f, i);
        }
        for (int i = 1; i < p.Length; i++)
        {
            if (f[i].Along >= f[i - 1].Along)
            {
                float step = new Vector2(p[i].X - p[i - 1].X, p[i].Y - p[i - 1].Y).magnitude;
                wet[i] = Mathf.Max(wet[i], wet[i - 1] * Mathf.Exp(-step / 3.5f));
            }
        }
        for (int i = p.Length - 2; i >= 0; i--)
        {
            if (f[i].Along >= f[i + 1].Along)
            {
                float step = new Vector2(p[i].X - p[i + 1].X, p[i].Y - p[i + 1].Y).magnitude;
                wet[i] = Mathf.Max(wet[i], wet[i + 1] * Mathf.Exp(-step / 3.5f));
            }
        }
        return wet;
    }

    /// <summary>The half actually drawn along the channel: never narrower than a wider neighbour
    /// shrunk by NarrowRate per metre, so a stream tapers rather than stepping.</summary>
    static float[] DrawnHalf(PointF[] p, (float Half, float Speed, float Along, float Pond, float Level)[] f)
    {
        float[] drawn = new float[p.Length];
        for (int i = 0; i < drawn.Length; i++)
        {
            drawn[i] = f[i].Half;
        }
        float Step(int q, int s) => new Vector2(p[q].X - p[s].X, p[q].Y - p[s].Y).magnitude;
        for (int i = 1; i < drawn.Length; i++)
        {
            drawn[i] = Mathf.Max(drawn[i], drawn[i - 1] / (1 + NarrowRate * Step(i, i - 1)));
        }
        for (int i = drawn.Length - 2; i >= 0; i--)
        {
            drawn[i] = Mathf.Max(drawn[i], drawn[i + 1] / (1 + NarrowRate * Step(i, i + 1)));
        }
        return drawn;
    }

    /// <summary>Every stretch of every stream as a ribbon of quads: cut back where it runs into
    /// another channel, narrowed towards an open end, its banks laid on the ground near the water's
    /// level. The colour carries foam, speed, side and thinness; UV2 the pond share and the foam
    /// carried down the channel. Cut streams come first, the rest after.</summary>
    static MeshData? AddStreams(World w, Func<float, float, float> groundMesh)
    {
        (List<Vector3>, List<Vector2>, List<Color>, List<Vector4>, List<Vector2>)[] parts = new (List<Vector3>, List<Vector2>, List<Color>, List<Vector4>, List<Vector2>)[w.Flow.Count];
        bool[] cut = new bool[w.Flow.Count];
        Parallel.For(0, w.Flow.Count, l =>
        {
            List<Vector3> quadVerts = new();
            List<Vector2> quadUvs = new();
            List<Color> quadColors = new();
            List<Vector4> quadTangents = new();
            List<Vector2> quadIntos = new();
            parts[l] = (quadVerts, quadUvs, quadColors, quadTangents, quadIntos);
            PointF[] p = w.Flow[l];
            (float Half, float Speed, float Along, float Pond, float Level)[] f = w.FlowInfo[l];
            if (p.Length < 2)
            {
                return;
            }
            float[] drawn = DrawnHalf(p, f);
            float[] foamBelow = FoamBelow(p, f);
            float along = 0;                // signed distance along the channel
            Vector3? a = null, b = null;    // the row before: its two bank vertices
            Vector4 pt = default;
            float pu = 0, pfm = 0, psp = 0, pnw = 0, run = 0, ppond = 1, ptr = 0, total = 0;
            for (int j = 1; j < p.Length; j++)
            {
                total += new Vector2(p[j].X - p[j - 1].X, p[j].Y - p[j - 1].Y).magnitude;
            }
            bool openStart = Open(w, l, p[0], f[0].Pond);
            bool openEnd = Open(w, l, p[^1], f[^1].Pond);
            float[] foam = new float[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                foam[i] = float.MaxValue;
            }
            int first = 0, last = p.Length - 1, end = last;
            while (end > 0 && (foam[end] = InOther(w, l, new Vector2(p[end].X, p[end].Y))) < 1)
            {
                end--;
            }
            if (end < last)
            {
                int into = end + 1;
                while (into < last && foam[into] >= 0.6f)
                {
                    into++;
                }
                last = into;
                cut[l] = true;
            }
            end = 0;
            while (end < last && (foam[end] = InOther(w, l, new Vector2(p[end].X, p[end].Y))) < 1)
            {
                end++;
            }
            if (end > 0)
            {
                int into = end - 1;
                while (into > 0 && foam[into] >= 0.6f)
                {
                    into--;
                }
                first = into;
                cut[l] = true;
            }
            for (int i = 0; i < p.Length; i++)
            {
                if (i < first || i > last)
                {
                    // cut back: nothing drawn, only the distances run on
                    if (i > 0)
                    {
                        Vector2 prior = new(p[i - 1].X, p[i - 1].Y);
                        along += Draw.DistanceTo(new Vector2(p[i].X, p[i].Y), prior) * (f[i].Along >= f[i - 1].Along ? 1 : -1);
                        run += Draw.DistanceTo(new Vector2(p[i].X, p[i].Y), prior);
                    }
                    continue;
                }
                // sunk a little where it lies inside another channel
                float bx = foam[i] < 1f ? 0.04f : 0f;
                float speed = f[i].Speed, pond = f[i].Pond, level = f[i].Level;
                float drawnHalf = drawn[i];
                Vector2 here = new(p[i].X, p[i].Y);
                Vector2 back = new(p[Math.Max(0, i - 1)].X, p[Math.Max(0, i - 1)].Y);
                Vector2 ahead = (new Vector2(p[Math.Min(p.Length - 1, i + 1)].X, p[Math.Min(p.Length - 1, i + 1)].Y) - back).normalized;
                Vector2 side = new(-ahead.y, ahead.x);
                if (i > 0)
                {
                    Vector2 prior = new(p[i - 1].X, p[i - 1].Y);
                    along += Draw.DistanceTo(here, prior) * (f[i].Along >= f[i - 1].Along ? 1 : -1);
                    run += Draw.DistanceTo(here, prior);
                }
                float pondShare = Mathf.Clamp01(pond - 1f);
                float nextPond = i + 1 < p.Length ? Mathf.Clamp01(f[i + 1].Pond - 1f) : 1f;
                if (pondShare >= 1f && ppond >= 1f && nextPond >= 1f)
                {
                    // wholly inside a pond: the pond draws it
                    a = null;
                    b = null;
                    ppond = pondShare;
                    continue;
                }
                float foamHere = FoamAt(p, f, i);
                float wide = Mathf.Max(drawnHalf * 1.15f + 0.08f, MinWide);
                float seep = Mathf.Max(SeepRun, 3f * wide);
                float left = total - run;
                float reach = Mathf.Min(openStart ? run / seep : 1f, openEnd ? left / seep : 1f);
                if (reach < 1f)
                {
                    wide *= 0.1f + 0.9f * Mathf.Sqrt(Mathf.Max(0f, reach * (2f - reach)));
                }
                float thin = 1f - Mathf.Clamp01((drawnHalf - 0.02f) / 0.2f);
                Vector2 bankA = here + side * wide;
                Vector2 bankB = here - side * wide;
                // a bank never steps back behind the row before it, so a bend does not fold over
                if (a.HasValue)
                {
                    Vector3 prev = a.Value;
                    if (Vector2.Dot(bankA - new Vector2(prev.x, -prev.z), ahead) < 0f)
                    {
                        bankA = new Vector2(prev.x, -prev.z);
                    }
                }
                if (b.HasValue)
                {
                    Vector3 prev = b.Value;
                    if (Vector2.Dot(bankB - new Vector2(prev.x, -prev.z), ahead) < 0f)
                    {
                        bankB = new Vector2(prev.x, -prev.z);
                    }
                }
                float floor = level + 0.03f;
                float heightA = Mathf.Max(floor, groundMesh(bankA.x, bankA.y) - NarrowRate);
                float heightB = Mathf.Max(floor, groundMesh(bankB.x, bankB.y) - NarrowRate);
                float heightMid = Mathf.Max(floor, groundMesh(here.x, here.y) + 0.04f);
                heightA = Mathf.Min(Mathf.Max(heightA, heightMid - 0.1f), heightMid + 0.05f) - bx;
                heightB = Mathf.Min(Mathf.Max(heightB, heightMid - 0.1f), heightMid + 0.05f) - bx;
                if (pondShare > 0f)
                {
                    float lift = level + 0.06f;
                    heightA = Mathf.Max(heightA, lift);
                    heightB = Mathf.Max(heightB, lift);
                }
                Vector3 nextA = new(bankA.x, heightA, -bankA.y);
                Vector3 nextB = new(bankB.x, heightB, -bankB.y);
                Vector4 nextT = new(side.x, 0f, -side.y, 1f);
                if (a.HasValue && b.HasValue)
                {
                    RibbonVertex(a.Value, 1f, pu, pfm, psp, pt, pnw, ppond, ptr);
                    RibbonVertex(b.Value, -1f, pu, pfm, psp, pt, pnw, ppond, ptr);
                    RibbonVertex(nextA, 1f, along, foamHere, speed, nextT, thin, pondShare, foamBelow[i]);
                    RibbonVertex(b.Value, -1f, pu, pfm, psp, pt, pnw, ppond, ptr);
                    RibbonVertex(nextB, -1f, along, foamHere, speed, nextT, thin, pondShare, foamBelow[i]);
                    RibbonVertex(nextA, 1f, along, foamHere, speed, nextT, thin, pondShare, foamBelow[i]);
                }
                a = nextA;
                b = nextB;
                pt = nextT;
                pu = along;
                pfm = foamHere;
                psp = speed;
                pnw = thin;
                ppond = pondShare;
                ptr = foamBelow[i];

                // one ribbon vertex; across is +1 on one bank, -1 on the other
                void RibbonVertex(Vector3 v, float across, float u, float fm, float sp, Vector4 t, float nw, float share, float tr)
                {
                    quadVerts.Add(v);
                    quadUvs.Add(new Vector2(across * wide, u));
                    quadColors.Add(new Color(fm, Math.Min(1f, sp * 1.4f / 3f), (across + 1f) / 2f, nw));
                    quadTangents.Add(t);
                    quadIntos.Add(new Vector2(share, tr));
                }
            }
        });
        List<Vector3> verts = new();
        List<Vector2> uvs = new();
        List<Color> colors = new();
        List<Vector4> tangents = new();
        List<Vector2> intos = new();
        // the cut streams first, then the rest
        foreach (bool closed in new[] { true, false })
        {
            for (int l = 0; l < parts.Length; l++)
            {
                if (cut[l] != closed)
                {
                    continue;
                }
                (List<Vector3>? v, List<Vector2>? u, List<Color>? c, List<Vector4>? h, List<Vector2>? d) = parts[l];
                verts.AddRange(v); uvs.AddRange(u); colors.AddRange(c); tangents.AddRange(h); intos.AddRange(d);
            }
        }
        if (verts.Count == 0)
        {
            return null;
        }
        MeshData m = new() { Name = "Bekker" };
        m.Verts.AddRange(verts);
        for (int i = 0; i < verts.Count; i++)
        {
            m.Normals.Add(Vector3.up);
        }
        m.Tangents.AddRange(tangents);
        m.Uvs.AddRange(uvs);
        m.Uvs2.AddRange(intos);
        m.Colors.AddRange(colors);
        int[] tris = new int[verts.Count];    // the quads are already in mesh winding
        for (int i = 0; i < tris.Length; i++)
        {
            tris[i] = i;
        }
        m.Subs.Add(tris);
        return m;
    }

    static void Put(Transform parent, Mesh mesh, Material mat, string name)
    {
        mesh.RecalculateBounds();
        GameObject g = new(name);
        g.transform.SetParent(parent, false);
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer r = g.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
    }

    /// <summary>What Prepare works out, ready for Add.</summary>
    public sealed class Plan
    {
        internal int Size;
        internal Pixels Ripples;
        internal byte[] Wet;
        internal MeshData Streams;
        internal readonly List<MeshData> Ponds = new();
    }
}
