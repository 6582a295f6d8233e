using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace GameOrient;

// The ground plants around the runner: crossed cards with PlantTextures' pictures, laid per 16 m
// square from the ground they grow on, the same in a square every time. Those within reach of the
// runner are handed to the GPU, two Vector4 per plant, again each time the runner has gone 8 m or
// jumped.

public sealed class Plants : IDisposable
{   const float Cell = 16f, Step = 8f, Spacing = 0.6f;

    // Each kind: its texture, its height range in metres, and its width as a share of the height.
    internal enum Kind { Grass, Sedge, Carpet, Blueberry, Heather, Fern, Cottongrass, Buttercup, Daisy, Harebell,
                Wintergreen, Twinflower, CowParsley, Fireweed, Marigold, Meadowsweet }
    static readonly (Func<Pixels> make, float lo, float hi, float wide)[] Kinds =
    {   (() => PlantTextures.Grass(false), 0.35f, 0.6f, 1f),
        (() => PlantTextures.Grass(true), 0.3f, 0.5f, 1f),
        (PlantTextures.GrassCarpet, 0.15f, 0.25f, 3f),
        (PlantTextures.Blueberry, 0.25f, 0.4f, 1f),
        (PlantTextures.Heather, 0.15f, 0.3f, 1f),
        (PlantTextures.FernFrond, 0.5f, 0.9f, 1.6f),
        (PlantTextures.Cottongrass, 0.3f, 0.45f, 1f),
        (PlantTextures.Buttercup, 0.35f, 0.6f, 1f),
        (PlantTextures.Daisy, 0.3f, 0.5f, 1f),
        (PlantTextures.Harebell, 0.2f, 0.35f, 1f),
        (PlantTextures.Wintergreen, 0.1f, 0.18f, 1f),
        (PlantTextures.Twinflower, 0.06f, 0.1f, 1f),
        (PlantTextures.CowParsley, 0.7f, 1.1f, 1f),
        (PlantTextures.Fireweed, 0.8f, 1.3f, 1f),
        (PlantTextures.MarshMarigold, 0.2f, 0.35f, 1f),
        (PlantTextures.Meadowsweet, 0.7f, 1.1f, 1f),
    };

    // How many plants a square metre of each ground holds, and in what mix.
    static readonly (Kind kind, float share)[] ForestMix =
        { (Kind.Blueberry, 0.45f), (Kind.Fern, 0.15f), (Kind.Grass, 0.12f), (Kind.Carpet, 0.1f), (Kind.Wintergreen, 0.1f), (Kind.Twinflower, 0.08f) };
    static readonly (Kind kind, float share)[] OpenMix =
        { (Kind.Grass, 0.35f), (Kind.Carpet, 0.25f), (Kind.Buttercup, 0.08f), (Kind.Daisy, 0.07f), (Kind.Harebell, 0.07f),
          (Kind.Meadowsweet, 0.05f), (Kind.CowParsley, 0.05f), (Kind.Fireweed, 0.05f), (Kind.Heather, 0.03f) };
    static readonly (Kind kind, float share)[] MarshMix =
        { (Kind.Sedge, 0.5f), (Kind.Cottongrass, 0.25f), (Kind.Carpet, 0.1f), (Kind.Marigold, 0.1f), (Kind.Meadowsweet, 0.05f) };
    static readonly (Kind kind, float share)[] ThicketMix =
        { (Kind.Fern, 0.3f), (Kind.Blueberry, 0.3f), (Kind.Grass, 0.2f), (Kind.CowParsley, 0.1f), (Kind.Fireweed, 0.1f) };
    static readonly (Kind kind, float share)[] RockMix = { (Kind.Heather, 0.7f), (Kind.Grass, 0.3f) };
    static readonly (Kind kind, float share)[] BankMix = { (Kind.Marigold, 0.4f), (Kind.Meadowsweet, 0.3f), (Kind.Sedge, 0.3f) };

    /// <summary>One plant: its kind, the two Vector4 the shader reads, and its rank, which decides
    /// whether it stands at the quality's share of the plants.</summary>
    internal readonly struct Plant
    {   public readonly Kind What; public readonly Vector4 At, Size; public readonly float Rank;
        public Plant(Kind what, Vector4 at, Vector4 size, float rank) { What = what; At = at; Size = size; Rank = rank; }
    }

    public sealed class Plan
    {   internal Pixels[] Textures;
        internal MeshData[] Cards;
        internal Dictionary<(int, int), List<Plant>> Squares;
        internal float Reach;
    }

    /// <summary>The textures and cards, and the squares within reach of where the runner starts.</summary>
    public static Plan Prepare(World w, Vector2 at, float reach)
    {   Plan p = new() { Textures = new Pixels[Kinds.Length], Cards = new MeshData[Kinds.Length], Reach = reach, Squares = new() };
        Parallel.For(0, Kinds.Length, k => p.Textures[k] = Kinds[k].make());
        for (int k = 0; k < Kinds.Length; k++) p.Cards[k] = Card(p.Textures[k], (Kind)k);
        foreach (var key in Within(at, reach)) p.Squares[key] = Lay(w, key.Item1, key.Item2);
        return p;
    }

    readonly World w;
    readonly float reach;
    readonly Dictionary<(int, int), List<Plant>> squares;
    readonly Mesh[] cards;
    readonly Material[] mats;
    readonly ComputeBuffer[] buffers;
    readonly int[] counts, room;
    readonly MaterialPropertyBlock[] props;
    readonly List<Vector4>[] gathered;
    Vector2 centre;
    bool laid;

    public Plants(World w, Plan p, Shader shader)
    {   this.w = w; reach = p.Reach; squares = p.Squares;
        int n = Kinds.Length;
        cards = new Mesh[n]; mats = new Material[n]; buffers = new ComputeBuffer[n];
        counts = new int[n]; room = new int[n]; props = new MaterialPropertyBlock[n]; gathered = new List<Vector4>[n];
        var light = new Color(0.16f, 0.2f, 0.05f);
        for (int k = 0; k < n; k++)
        {   cards[k] = p.Cards[k].ToMesh();
            mats[k] = Forest.Instanced(shader, p.Textures[k].ToTextureKeepingCover(0.4f), 0.4f, light, p.Textures[k].Name, 1f, reach * 0.75f, reach);
            mats[k].SetFloat("_Wind", 1f);
            props[k] = new MaterialPropertyBlock();
            props[k].SetBuffer("_Visible", Forest.None);
            props[k].SetFloat("_Indirect", 0f);
            gathered[k] = new List<Vector4>();
        }
    }

    /// <summary>Lays the plants anew around pos when the runner has gone a step from where they were
    /// last laid, or at once when they jumped there; squares left far behind are forgotten.</summary>
    public void Update(Vector2 pos, bool jumped)
    {   if (laid && !jumped && (pos - centre).sqrMagnitude < Step * Step) return;
        laid = true; centre = pos;
        var near = new HashSet<(int, int)>(Within(pos, reach));
        var keep = new HashSet<(int, int)>(Within(pos, reach + 2 * Cell));
        var gone = new List<(int, int)>();
        foreach (var key in squares.Keys)
            if (!keep.Contains(key)) gone.Add(key);
        foreach (var key in gone) squares.Remove(key);
        foreach (var l in gathered) l.Clear();
        float share = Quality.Current.Plants;
        // The squares not yet laid are laid side by side.
        var missing = new List<(int, int)>();
        foreach (var key in near) if (!squares.ContainsKey(key)) missing.Add(key);
        var made = new List<Plant>[missing.Count];
        Parallel.For(0, missing.Count, i => made[i] = Lay(w, missing[i].Item1, missing[i].Item2));
        for (int i = 0; i < missing.Count; i++) squares[missing[i]] = made[i];
        foreach (var key in near)
        {   foreach (var pl in squares[key])
            {   if (pl.Rank >= share) continue;
                float dx = pl.At.x - pos.x, dy = -pl.At.z - pos.y;
                if (dx * dx + dy * dy > reach * reach) continue;
                gathered[(int)pl.What].Add(pl.At);
                gathered[(int)pl.What].Add(pl.Size);
            }
        }
        for (int k = 0; k < Kinds.Length; k++)
        {   var l = gathered[k];
            counts[k] = l.Count / 2;
            if (l.Count == 0) continue;
            // A buffer grows by half again when it is too small; a zero-sized one is never made.
            if (room[k] < l.Count)
            {   buffers[k]?.Release();
                room[k] = l.Count * 3 / 2 + 2;
                buffers[k] = new ComputeBuffer(room[k], 16);
                props[k].SetBuffer("_Inst", buffers[k]);
            }
            buffers[k].SetData(l.ToArray(), 0, 0, l.Count);
        }
    }

    public void Draw()
    {   var bounds = new Bounds(new Vector3(centre.x, 0f, -centre.y), new Vector3(2 * reach + 2 * Step, 4000f, 2 * reach + 2 * Step));
        for (int k = 0; k < Kinds.Length; k++)
        {   if (counts[k] == 0) continue;
            Graphics.DrawMeshInstancedProcedural(cards[k], 0, mats[k], bounds, counts[k], props[k],
                ShadowCastingMode.Off, true, 0, null, LightProbeUsage.BlendProbes);
        }
    }

    public void Dispose()
    {   foreach (var b in buffers) b?.Release();
        for (int k = 0; k < Kinds.Length; k++)
        {   UnityEngine.Object.Destroy(cards[k]);
            UnityEngine.Object.Destroy(mats[k].mainTexture);
            UnityEngine.Object.Destroy(mats[k]);
        }
    }

    /// <summary>The squares that reach within r of a point.</summary>
    static List<(int, int)> Within(Vector2 at, float r)
    {   var list = new List<(int, int)>();
        for (int y = Mathf.FloorToInt((at.y - r) / Cell); y <= Mathf.FloorToInt((at.y + r) / Cell); y++)
            for (int x = Mathf.FloorToInt((at.x - r) / Cell); x <= Mathf.FloorToInt((at.x + r) / Cell); x++)
            {   float nx = Mathf.Clamp(at.x, x * Cell, (x + 1) * Cell) - at.x, ny = Mathf.Clamp(at.y, y * Cell, (y + 1) * Cell) - at.y;
                if (nx * nx + ny * ny <= r * r) list.Add((x, y));
            }
        return list;
    }

    /// <summary>The plants of one square, from a jittered grid about 0.6 m apart seeded by the square: each
    /// spot holds a plant as often as its ground's density says, of a kind drawn from its ground's mix.
    /// Nothing grows in water, in a stream, on a path's tread, in scree or under a thing; on bare rock
    /// only heather and grass in the crevices; by a stream the bank flowers.</summary>
    static List<Plant> Lay(World w, int cx, int cy)
    {   var list = new List<Plant>();
        int per = (int)(Cell / Spacing);
        float sp = Cell / per;
        for (int j = 0; j < per; j++)
            for (int i = 0; i < per; i++)
            {   uint h = Px.Hash(cx * per + i, cy * per + j), g = Px.Hash((int)h, 7919), r = Px.Hash((int)g, 104729);
                float x = cx * Cell + (i + (h & 255) / 256f) * sp, y = cy * Cell + (j + (h >> 8 & 255) / 256f) * sp;
                if (x < 1 || y < 1 || x > w.Size - 2 || y > w.Size - 2) continue;
                var ground = w.GroundAt(x, y);
                float density; (Kind, float)[] mix;
                bool rock = w.OnBareRock(x, y);
                if (rock && ground != Ground.Marsh) { density = w.InRockCrevice(x, y) ? 0.8f : 0.1f; mix = RockMix; }
                else switch (ground)
                {   case Ground.Forest: density = 0.9f; mix = ForestMix; break;
                    case Ground.Open: density = 1.6f; mix = OpenMix; break;
                    case Ground.Marsh: density = 1.4f; mix = MarshMix; break;
                    case Ground.Green: density = 0.6f; mix = ThicketMix; break;
                    default: continue;
                }
                if ((h >> 16 & 0xffff) / 65536f >= density * sp * sp) continue;
                var (d, half, _, _, _, _) = w.StreamAt(x, y);
                if (d < half + 0.1f) continue;
                if (d < half + 1.5f) mix = BankMix;
                if (w.OnPath(x, y, 0.05f) != PathKind.None || w.InScree(x, y) || Things.Covers(x, y, 0f)) continue;
                float roll = (g & 0xffff) / 65536f;
                Kind kind = mix[mix.Length - 1].Item1;
                foreach (var (k, s) in mix) { if (roll < s) { kind = k; break; } roll -= s; }
                var (_, lo, hi, wide) = Kinds[(int)kind];
                float size = lo + (hi - lo) * (g >> 16 & 255) / 255f;
                // The shade of a hollow, for _PlantOcclusion: full half a metre down.
                float shade = Mathf.Clamp01(-w.Hollow(x, y) / 0.5f);
                list.Add(new Plant(kind, new Vector4(x, w.Height(x, y), -y, (g >> 24) / 255f * 6.2831855f),
                    new Vector4(size * wide, size, shade, 1f), (r & 0xffff) / 65536f));
            }
        return list;
    }

    /// <summary>Two upright cards crossing at the foot, a metre high and as wide as the picture is
    /// for its height; the picture's foot at the ground, darker below.</summary>
    static MeshData Card(Pixels tex, Kind kind)
    {   var m = new MeshData { Name = "Plante " + kind };
        float half = 0.5f * tex.W / tex.H;
        var idx = new List<int>();
        foreach (float a in new[] { 0.4f, 0.4f + Mathf.PI / 2 })
        {   var side = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * half;
            int first = m.Verts.Count;
            m.Verts.Add(-side); m.Verts.Add(side); m.Verts.Add(-side + Vector3.up); m.Verts.Add(side + Vector3.up);
            m.Uvs.Add(new Vector2(0f, 1f)); m.Uvs.Add(new Vector2(1f, 1f)); m.Uvs.Add(new Vector2(0f, 0f)); m.Uvs.Add(new Vector2(1f, 0f));
            for (int v = 0; v < 4; v++)
            {   m.Normals.Add(Vector3.up);
                float c = v < 2 ? 0.6f : 1f;
                m.Colors.Add(new Color(c, c, c, 1f));
            }
            idx.AddRange(new[] { first, first + 1, first + 2, first + 1, first + 3, first + 2 });
        }
        m.Subs.Add(idx.ToArray());
        return m;
    }
}
