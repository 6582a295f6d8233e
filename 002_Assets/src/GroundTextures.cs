/*
 * Builds the island's ground textures and the per-cell maps that go with them. The nested Tile
 * class paints seamless 512-pixel detail tiles from fixed seeds, and PhotoPixels loads a PNG from
 * a Bakke folder as an alternative. The other builders read the World's per-cell arrays. They run
 * Parallel.For over rows or 4096-cell chunks, and each writes four bytes per cell into its own
 * array. Kinds and MacroWithoutPaths then pass their arrays through EdgeZone and SoftEdges to blur
 * values near borders between ground kinds. The texture helpers upload finished arrays and drop
 * the CPU copy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameOrient
{
    public static class GroundTextures
    {
        /// <summary>
        /// Side length in pixels of every procedural tile; Detail assumes its input has this size.
        /// </summary>
        private const int S = 512;

        /// <summary>
        /// Hvor stort et skogsbunnfoto skal gjenta seg til, så granene på det stemmer med underlaget under dem. Det er et stort motiv, og kameraet
        /// står ikke ovenfor det med stativ: en liten foto-flekk ser ut som en murstein, særlig under spillerens egne føtter.
        /// </summary>
        public const float ForestPhotoMetres = 1.5f;

        /// <summary>Det samme for gras, med flere og mindre vokste strå - det tåler litt mindre flekk.</summary>
        public const float GrassPhotoMetres = 1.3f;

        /// <summary>For stien: bredden på merkene må være noenlunde den en tur faktisk støter på, ikke summen av en hel flekk.</summary>
        public const float TrailPhotoMetres = 0.7f;

        /// <summary>For bergrygger: hvert foto trappes opp til en høyde og en innsnittsdybde som faktisk finnes på øya.</summary>
        public const float RockPhotoMetres = 2f;

        /// <summary>Høyden et fotografert snitt i fjell trappes opp til.</summary>
        public const float CliffRockMetres = 1.6f;

        /// <summary>
        /// Radius in cells over which EdgeZone spreads a border mark, fading linearly: a cell 6
        /// cells from a border keeps 1 - 6/13 ≈ 0.54 of the mark before the 1.4 boost.
        /// </summary>
        private const int EdgeReach = 12;

        /// <summary>
        /// Both dimensions are fixed to S, so px must be laid out as an S×S image, such as the
        /// output of Tile.Pixels.
        /// </summary>
        public static Texture2D Detail(byte[] px, string name)
        {
            return Draw.Texture(px, S, S, false, true, name);
        }

        /// <summary>Fjellgrunnen som eget kart.</summary>
        public static Texture2D RockMask(World w)
        {
            // One linear byte per cell with mipmaps; Clamp wrapping stops filtering at the map
            // edge from mixing in the opposite side.
            var t = new Texture2D(w.Size, w.Size, TextureFormat.R8, true, true)
            {
                name = "Fjellgrunn",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
            };
            // w.Rock is copied as the raw top mip level, one byte per cell in row order.
            t.SetPixelData(w.Rock, 0, 0);
            // Mip levels are built from level 0 first, then the CPU copy is released, so the
            // texture cannot be read or changed from script afterwards.
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return t;
        }

        /// <summary>Et bakkefoto lastet som tekstur, eller <c>null</c> hvis filen med det navnet ikke er der.</summary>
        public static Texture2D Photo(string name)
        {
            // A missing file is already logged by PhotoPixels, so this only passes the null on.
            var p = PhotoPixels(name);
            return p == null ? null : Draw.Texture(p.Value.bytes, p.Value.width, p.Value.height, false, true, name);
        }

        /// <summary>Rådataene til samme foto, med bredde og høyde, eller <c>null</c> hvis filen ikke er der.</summary>
        public static (byte[] bytes, int width, int height)? PhotoPixels(string name)
        {
            // The StreamingAssets copy wins over the one beside the project when both exist.
            string file = PhotoFile(name);
            if (file == null)
            {
                UnityEngine.Debug.LogWarning("GameOrient: fant ikke Bakke/" + name + ".png; bruker den tegnede.");
                return null;
            }
            // The 2×2 size is only a placeholder; LoadImage resizes the texture to the decoded
            // image.
            var raw = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            UnityEngine.ImageConversion.LoadImage(raw, System.IO.File.ReadAllBytes(file));
            // GetPixels32 returns rows bottom-up, and that order is kept in px.
            var c = raw.GetPixels32();
            int width = raw.width;
            int height = raw.height;
            // The temporary texture is only needed to decode the image, so it is destroyed once
            // its colours are copied out.
            UnityEngine.Object.Destroy(raw);
            var px = new byte[width * height * 4];
            for (int i = 0; i < c.Length; i++)
            {
                px[4 * i] = c[i].r;
                px[4 * i + 1] = c[i].g;
                px[4 * i + 2] = c[i].b;
                // Alpha is forced opaque, so any transparency in the PNG is discarded.
                px[4 * i + 3] = 255;
            }
            return (px, width, height);
        }

        /// <summary>Der spillet leter etter et underlagsfoto, eller <c>null</c> hvis det ikke finnes.</summary>
        internal static string PhotoFile(string name)
        {
            // Looks in StreamingAssets/Bakke first, then in a Bakke folder two levels above the
            // data folder, and returns the first name+".png" that exists.
            foreach (string folder in new[] {
                System.IO.Path.Combine(UnityEngine.Application.streamingAssetsPath, "Bakke"),
                System.IO.Path.Combine(UnityEngine.Application.dataPath, "..", "..", "Bakke") })
                if (System.IO.File.Exists(System.IO.Path.Combine(folder, name + ".png")))
                    return System.IO.Path.Combine(folder, name + ".png");
            return null;
        }

        public static byte[] CliffRock()
        {
            // A fixed seed gives the same rock tile on every run. The crack helpers below share
            // this Tile and its random stream.
            var t = new Tile(S, 31);
            // Draws a crooked crack of `bits` segments. Each segment has a 35% chance to turn by
            // up to ±0.9 rad, and its length is len × 0.5–1.4. A pale stroke shifted -0.9·width in
            // y is drawn first at half opacity, then the dark stroke on top, so only the pale rim
            // that the dark stroke misses stays visible.
            void Crack(Vector2 p, float a, int bits, float len, float width, float dark)
            {
                for (int s = 0; s < bits; s++)
                {
                    if (t.R(0, 1) < 0.35f) a += t.R(-0.9f, 0.9f);
                    var q = p + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * len * t.R(0.5f, 1.4f);
                    t.Line(p + new Vector2(0, -width * 0.9f), q + new Vector2(0, -width * 0.9f), width * 0.7f,
                        new Color(1, 1, 0.98f), 0.5f);
                    t.Line(p, q, width, new Color(dark, dark, dark * 0.95f), 0.95f);
                    p = q;
                    // Each segment has a 12% chance to branch. A branch turns 0.8–1.6 rad to
                    // either side, gets a third of the segments (at least 1), 70% of the length
                    // and 60% of the width, and is 0.12 lighter, capped at 0.5.
                    if (t.R(0, 1) < 0.12f) Crack(p, a + (t.R(0, 1) < 0.5f ? 1 : -1) * t.R(0.8f, 1.6f), Math.Max(1, bits / 3),
                        len * 0.7f, width * 0.6f, Math.Min(0.5f, dark + 0.12f));
                }
            }
            // 55% of cracks start near horizontal, the rest near vertical, jittered ±0.25 rad and
            // reversed half the time, so cracks mostly follow the two tile axes.
            float Way() { return (t.R(0, 1) < 0.55f ? 0f : Mathf.PI / 2) + t.R(-0.25f, 0.25f) + (t.R(0, 1) < 0.5f ? 0 : Mathf.PI); }
            t.Clouds(new Color(0.84f, 0.84f, 0.82f), 0.16f, 4);
            // flat > 1 stretches vertical distances, so the facets come out wider than tall. A
            // coarse layer of 60 cells is followed by a finer layer of 260.
            t.Facets(60, 0.16f, 0.38f, 2.2f);
            t.Facets(260, 0.07f, 0.28f, 1.6f);
            // 7000 specks, 60% dark grey and the rest near white, for grain.
            for (int i = 0; i < 7000; i++)
            {
                var dark = t.R(0, 1) < 0.6f;
                t.Blob(t.P(), t.R(0.6f, 1.4f), dark ? new Color(0.42f, 0.42f, 0.40f) : new Color(1, 1, 0.97f), t.R(0.25f, 0.6f));
            }
            // 22 long, wide, dark cracks, then 160 short, thin, lighter ones angled up to ±0.5 rad
            // more freely.
            for (int i = 0; i < 22; i++) Crack(t.P(), Way(), (int)t.R(4, 10), t.R(14, 30), t.R(2.2f, 3.6f), t.R(0.10f, 0.22f));
            for (int i = 0; i < 160; i++) Crack(t.P(), Way() + t.R(-0.5f, 0.5f), (int)t.R(2, 5), t.R(6, 16), t.R(0.8f, 1.3f), t.R(0.30f, 0.45f));
            return t.Pixels();
        }

        public static byte[] ForestFloor()
        {
            // A separate seed from the other tiles keeps each pattern independent.
            var t = new Tile(S, 21);
            t.Clouds(new Color(0.5f, 0.5f, 0.5f), 0.12f, 6);
            // 70 large soft greenish patches over the grey base.
            for (int i = 0; i < 70; i++)
                t.Blob(t.P(), t.R(14, 40), new Color(0.44f, 0.58f, 0.40f), 0.55f);
            // 5000 short 1.2-pixel strokes, 5–11 px long in random directions, each coloured
            // between two browns.
            for (int i = 0; i < 5000; i++)
            {
                var q = t.P();
                var a = t.R(0, Mathf.PI * 2);
                var len = t.R(5, 11);
                t.Line(q, q + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * len, 1.2f,
                    Draw.Lerp(new Color(0.66f, 0.50f, 0.36f), new Color(0.52f, 0.40f, 0.30f), t.R(0, 1)), 0.9f);
            }
            // 40 longer, thicker, darker strokes of 20–60 px.
            for (int i = 0; i < 40; i++)
            {
                var q = t.P();
                var a = t.R(0, Mathf.PI * 2);
                t.Line(q, q + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * t.R(20, 60), t.R(1.5f, 3), new Color(0.32f, 0.27f, 0.22f), 1f);
            }
            // 300 small dark dots drawn last so they sit on top.
            for (int i = 0; i < 300; i++)
                t.Blob(t.P(), t.R(1.5f, 4), new Color(0.30f, 0.30f, 0.28f), 0.7f);
            return t.Pixels();
        }

        public static byte[] Heather()
        {
            var t = new Tile(S, 22);
            t.Clouds(new Color(0.48f, 0.48f, 0.46f), 0.14f, 5);
            // 900 tufts. 45% are warm, with 6 thicker strokes up to 12 px; the rest get 9 thinner
            // strokes up to 16 px. All strokes radiate from one point.
            for (int i = 0; i < 900; i++)
            {
                var q = t.P();
                bool warm = t.R(0, 1) < 0.45f;
                var c = warm ? Draw.Lerp(new Color(0.46f, 0.36f, 0.42f), new Color(0.40f, 0.42f, 0.34f), t.R(0, 1))
                             : Draw.Lerp(new Color(0.62f, 0.62f, 0.44f), new Color(0.50f, 0.56f, 0.38f), t.R(0, 1));
                int bits = warm ? 6 : 9;
                for (int k = 0; k < bits; k++)
                {
                    var a = t.R(0, Mathf.PI * 2);
                    var len = t.R(6, warm ? 12 : 16);
                    t.Line(q, q + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * len, warm ? 2f : 1.2f, c, 0.9f);
                }
                // A darkened dot at the tuft centre, drawn after the strokes so it covers where
                // they meet.
                t.Blob(q, 2f, Draw.Darkened(c, 0.35f), 0.8f);
            }
            return t.Pixels();
        }

        public static byte[] Marsh()
        {
            var t = new Tile(S, 23);
            // Low contrast (0.08) gives a flatter base than the other tiles.
            t.Clouds(new Color(0.48f, 0.47f, 0.46f), 0.08f, 5);
            for (int i = 0; i < 25; i++)
                t.Blob(t.P(), t.R(6, 16), new Color(0.40f, 0.39f, 0.38f), 0.4f);
            // 700 clumps of 16 long strokes (16–38 px). Each stroke starts within ±6 px of the
            // clump centre and leans within ±0.6 rad of a shared angle. r < 0.08 picks greenish,
            // 0.08–0.25 darker grey, and the rest a pale blend.
            for (int i = 0; i < 700; i++)
            {
                var q = t.P();
                var a = t.R(0, Mathf.PI * 2);
                for (int k = 0; k < 16; k++)
                {
                    var p = q + new Vector2(t.R(-6, 6), t.R(-6, 6));
                    var ang = a + t.R(-0.6f, 0.6f);
                    var len = t.R(16, 38);
                    var r = t.R(0, 1);
                    var c = r < 0.08f ? new Color(0.50f, 0.52f, 0.44f)
                          : r < 0.25f ? new Color(0.45f, 0.43f, 0.41f)
                          : Draw.Lerp(new Color(0.60f, 0.57f, 0.50f), new Color(0.53f, 0.51f, 0.47f), t.R(0, 1));
                    t.Line(p, p + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * len, 1.6f, c, 0.55f);
                }
            }
            return t.Pixels();
        }

        public static byte[] BareEarth()
        {
            var t = new Tile(S, 24);
            t.Clouds(new Color(0.50f, 0.49f, 0.48f), 0.15f, 7);
            // 900 pebbles. Each is a dark blob shifted by (0.8, 1.2), then the stone at full
            // opacity over it, so the dark blob shows only on one side.
            for (int i = 0; i < 900; i++)
            {
                var q = t.P();
                var r = t.R(1.5f, 6);
                var v = t.R(0.55f, 0.72f);
                t.Blob(q + new Vector2(0.8f, 1.2f), r, new Color(0.30f, 0.29f, 0.28f), 0.6f);
                t.Blob(q, r, new Color(v, v * 0.98f, v * 0.94f), 1f);
            }
            // 8 cracks, each 6 joined segments of 15–30 px that turn up to ±0.4 rad per step.
            for (int i = 0; i < 8; i++)
            {
                var q = t.P();
                var a = t.R(0, Mathf.PI * 2);
                for (int k = 0; k < 6; k++)
                {
                    a += t.R(-0.4f, 0.4f);
                    var p = q + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * t.R(15, 30);
                    t.Line(q, p, t.R(3, 5), new Color(0.38f, 0.32f, 0.26f), 1f);
                    q = p;
                }
            }
            return t.Pixels();
        }

        /// <summary>
        /// Returns four weights per cell: road, grass, heath and flow. The first three are scaled
        /// down by flow. Rock cells store all zeros and skip the flow step. Any ground kind other
        /// than Grass, Marsh or Rock counts as road.
        /// </summary>
        public static byte[] Kinds(World w)
        {
            int n = w.Size;
            var bytes = new byte[n * n * 4];
            System.Threading.Tasks.Parallel.For(0, n, y =>
            {
                for (int x = 0; x < n; x++)
                {
                    int j = y * n + x;
                    float road = 0, grass = 0, heath = 0;
                    switch (w.G[j])
                    {
                        case Ground.Grass: grass = 1; break;
                        // Marsh splits between heath and grass by Tussock: Tussock 51 gives heath
                        // 0.8 and grass 0.2.
                        case Ground.Marsh: heath = 1 - w.Tussock[j] / 255f; grass = 1 - heath; break;
                        case Ground.Rock: break;
                        default: road = 1; break;
                    }

                    float flow = 0;
                    if (w.G[j] != Ground.Rock)
                    {
                        // Flow is 1 where Damp is 255, otherwise the bank steepness from Bank.
                        flow = Math.Max(w.Damp[j] == 255 ? 1f : 0f, Bank(w, x, y));
                        flow = Mathf.Clamp01(flow);
                        road *= 1 - flow; grass *= 1 - flow; heath *= 1 - flow;
                    }

                    // Byte casts truncate, so a weight of 0.8 is stored as 204.
                    bytes[4 * j] = (byte)(road * 255); bytes[4 * j + 1] = (byte)(grass * 255); bytes[4 * j + 2] = (byte)(heath * 255);
                    bytes[4 * j + 3] = (byte)(flow * 255);
                }
            });

            // Rock cells are kept out of the blur, so their zeros neither spread nor change. All
            // four channels, flow included, are softened.
            var rock = new bool[n * n];
            for (int j = 0; j < n * n; j++) rock[j] = w.G[j] == Ground.Rock;
            SoftEdges(bytes, 4, EdgeZone(w), rock, n);
            return bytes;
        }

        /// <summary>
        /// Gives 0 off paths and beyond half-width + 8.5 from the path line; PathD/20 is compared
        /// with World.HalfWidth, so both must share a unit. Otherwise it takes central height
        /// differences half a cell either side of the centre and maps the slope so that 0.5 or less
        /// gives 0 and about 0.83 gives 1. Example: d1 = 0.6, d2 = 0 gives (0.6 - 0.5) × 3 = 0.3.
        /// </summary>
        private static float Bank(World w, int x, int y)
        {
            int j = y * w.Size + x;
            if (w.PathK[j] == 0 || w.PathD[j] / 20f >= World.HalfWidth((PathKind)w.PathK[j]) + 8.5f)
                return 0;
            float h(float X, float Y) { return w.Height(X, Y); }
            float px = x + 0.5f, py = y + 0.5f;
            float d1 = h(px + 0.5f, py) - h(px - 0.5f, py);
            float d2 = h(px, py + 0.5f) - h(px, py - 0.5f);
            return Mathf.Clamp01((Mathf.Sqrt(d1 * d1 + d2 * d2) - 0.5f) * 3f);
        }

        public static byte[] Paths(World w)
        {
            int n = w.Size;
            var bytes = new byte[n * n * 4];
            System.Threading.Tasks.Parallel.For(0, n, y =>
            {
                // Offsets are capped at 3.9 cells, so 128 ± 3.9×32 stays within 4–253 in a byte.
                const float Far = 3.9f;
                for (int x = 0; x < n; x++)
                {
                    int j = y * n + x;
                    float dx = Far, dy = Far;
                    // Cells off any path keep (Far, Far), which encodes as 253 in both channels.
                    if (w.PathK[j] != 0)
                    {
                        // The offset points from the cell centre to the nearest path point. Longer
                        // offsets are scaled back to length Far, keeping their direction.
                        var p = w.NearestOnPath(x + 0.5f, y + 0.5f);
                        dx = p.X - (x + 0.5f); dy = p.Y - (y + 0.5f);
                        float l = Mathf.Sqrt(dx * dx + dy * dy);
                        if (l > Far) { dx *= Far / l; dy *= Far / l; }
                    }
                    bytes[4 * j] = (byte)Mathf.Clamp(Mathf.RoundToInt(128 + dx * 32), 0, 255);
                    bytes[4 * j + 1] = (byte)Mathf.Clamp(Mathf.RoundToInt(128 + dy * 32), 0, 255);
                    bytes[4 * j + 2] = w.JunctionD[j];
                    // Alpha holds the path kind × 60, so kinds 1 to 4 give 60 to 240.
                    bytes[4 * j + 3] = (byte)(w.PathK[j] * 60);
                }
            });
            return bytes;
        }

        public static byte[] Streams(World w)
        {
            int n = w.Size;
            var bytes = new byte[n * n * 4];
            System.Threading.Tasks.Parallel.For(0, n, y =>
            {
                const float Far = 3.9f;
                for (int x = 0; x < n; x++)
                {
                    int j = y * n + x;
                    float sx = x + 0.5f, sy = y + 0.5f;
                    float dx = Far, dy = Far, level = 0, depth = 0;
                    // Rock cells and cells with StreamD 255 get no stream data, only the default
                    // Far offset and zero level and depth.
                    if (w.G[j] != Ground.Rock && w.StreamD[j] != 255)
                    {
                        var s = w.StreamAt(sx, sy);
                        // Only cells within Far of the stream's edge (dist < Far + half) get a
                        // direction.
                        if (s.dist < Far + s.half)
                        {
                            // Central differences of the stream distance with a 0.05-cell step.
                            // The negated, normalised gradient points toward the stream, and it is
                            // scaled to min(dist, Far). A near-zero gradient gives a zero offset.
                            float gx = w.StreamAt(sx + 0.05f, sy).dist - w.StreamAt(sx - 0.05f, sy).dist;
                            float gy = w.StreamAt(sx, sy + 0.05f).dist - w.StreamAt(sx, sy - 0.05f).dist;
                            float mag = Mathf.Sqrt(gx * gx + gy * gy), reach = Mathf.Min(s.dist, Far);
                            if (mag > 1e-6f) { dx = -gx / mag * reach; dy = -gy / mag * reach; }
                            else dx = dy = 0;
                            // B stores half × 64, so half-widths up to about 3.98 fit. A stores
                            // depth × 60.
                            level = s.half; depth = s.Item3;
                        }
                    }
                    bytes[4 * j] = (byte)Mathf.Clamp(Mathf.RoundToInt(128 + dx * 32), 0, 255);
                    bytes[4 * j + 1] = (byte)Mathf.Clamp(Mathf.RoundToInt(128 + dy * 32), 0, 255);
                    bytes[4 * j + 2] = (byte)Mathf.Clamp(Mathf.RoundToInt(level * 64), 0, 255);
                    bytes[4 * j + 3] = (byte)Mathf.Clamp(Mathf.RoundToInt(depth * 60), 0, 255);
                }
            });
            return bytes;
        }

        public static byte[] Slopes(World w)
        {
            int n = w.Size;
            var bytes = new byte[n * n * 4];
            var h = w.H;
            System.Threading.Tasks.Parallel.For(0, n, y =>
            {
                // Neighbour rows and columns are clamped at the edges. Interior gradients span two
                // cells, but border ones span one (h[1] - h[0] at x = 0). The result is not
                // divided by the spacing.
                int up = Math.Max(0, y - 1) * n, down = Math.Min(n - 1, y + 1) * n;
                for (int x = 0; x < n; x++)
                {
                    int j = y * n + x;
                    float gx = h[y * n + Math.Min(n - 1, x + 1)] - h[y * n + Math.Max(0, x - 1)];
                    float gy = h[down + x] - h[up + x];
                    // Each gradient component is packed as a half float, low byte first, in the RG
                    // layout SlopeTexture expects.
                    var hx = Mathf.FloatToHalf(gx);
                    var hy = Mathf.FloatToHalf(gy);
                    bytes[4 * j] = (byte)hx; bytes[4 * j + 1] = (byte)(hx >> 8);
                    bytes[4 * j + 2] = (byte)hy; bytes[4 * j + 3] = (byte)(hy >> 8);
                }
            });
            return bytes;
        }

        public static Texture2D SlopeTexture(byte[] bytes, int n)
        {
            // RGHalf takes four bytes per texel, matching the bytes from Slopes for the same n.
            var t = new Texture2D(n, n, TextureFormat.RGHalf, true, true)
            {
                name = "Helling",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
            };
            t.SetPixelData(bytes, 0, 0);
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return t;
        }

        public static Texture2D PathTexture(byte[] bytes, int n, string name = "Stier")
        {
            // Four bytes per cell with no mipmaps. Bilinear filtering interpolates the biased
            // offsets between cells. The default name fits Paths, and the name parameter lets
            // other four-byte maps such as Streams reuse this.
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false, true)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            t.SetPixelData(bytes, 0, 0);
            t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return t;
        }

        /// <summary>
        /// Builds a colour map where path cells take the colour of the ground around them. Steps:
        /// base colour, grass tone and bank tint; flag path cells; fill the flagged cells inward
        /// from their neighbours; overlay thicket and marsh colour; soften borders; then add
        /// boulder rims last so they stay sharp.
        /// </summary>
        public static byte[] MacroWithoutPaths(World w)
        {
            int n = w.Size;
            var bytes = new byte[n * n * 4];
            var path = new bool[n * n];
            void Far(int chunk)
            {
                for (int j = chunk * 4096; j < Math.Min(n * n, (chunk + 1) * 4096); j++)
                {
                    // w.Tex packs colour as 0xRRGGBB.
                    int c = w.Tex[j];
                    bytes[4 * j] = (byte)(c >> 16);
                    bytes[4 * j + 1] = (byte)(c >> 8);
                    bytes[4 * j + 2] = (byte)c;
                    bytes[4 * j + 3] = 255;
                    // Grass cells get their colour from OpenTone instead of w.Tex.
                    if (w.G[j] == Ground.Grass) OpenTone(bytes, 4 * j, j % n, j / n);

                    if (w.G[j] != Ground.Rock)
                    {
                        float b = Bank(w, j % n, j / n);
                        if (b > 0)
                        {
                            // The top byte of a per-cell hash picks v between 0.85 and 1.15, so
                            // the brown bank tint varies from cell to cell. The blend amount is
                            // the bank steepness.
                            uint h = (uint)(j * unchecked((int)0x9E3779B1u));
                            float v = 0.85f + 0.30f * (h >> 24) / 255f;
                            bytes[4 * j] = (byte)Mathf.Lerp(bytes[4 * j], 104f * v, b);
                            bytes[4 * j + 1] = (byte)Mathf.Lerp(bytes[4 * j + 1], 82f * v, b);
                            bytes[4 * j + 2] = (byte)Mathf.Lerp(bytes[4 * j + 2], 58f * v, b);
                        }
                    }

                    // Cells are flagged as path unless they are rock, have Damp 255 or are near a
                    // stream. A cell is flagged if JunctionD is under 18, or if it lies within the
                    // path half-width + 0.3 plus up to 0.4 more near junctions. Example: JunctionD
                    // 75 gives skogfree 0.5 and a margin of 0.5.
                    if (w.G[j] != Ground.Rock && w.Damp[j] != 255 && w.StreamD[j] >= 80)
                    {
                        float skogfree = Mathf.Clamp01(1 - w.JunctionD[j] / 150f);
                        path[j] = w.JunctionD[j] < 18 ||
                                  (w.PathK[j] != 0 && w.PathD[j] / 20f < World.HalfWidth((PathKind)w.PathK[j]) + 0.3f + 0.4f * skogfree);
                    }
                }
            }
            // Chunk count rounds up; the Min in Far keeps the last chunk inside the array.
            System.Threading.Tasks.Parallel.For(0, (n * n + 4095) / 4096, Far);
            var filled = new bool[n * n];
            // Each pass gives every flagged cell with an unflagged 4-neighbour the average colour
            // of those neighbours. The filled cells are unflagged only after the pass. Cells
            // written in a pass are still flagged and never read, so the row order of the parallel
            // pass does not matter. At most 6 cells deep are filled, and the loop stops early once
            // nothing changes.
            for (int pass = 0; pass < 6; pass++)
            {
                int any = 0;
                void Near(int y)
                {
                    // The outer ring of cells is skipped so j±1 and j±n stay in range; border path
                    // cells keep their colour.
                    for (int x = 1; x < n - 1; x++)
                    {
                        int j = y * n + x;
                        if (!path[j]) continue;
                        int r = 0, g = 0, b = 0, count = 0;
                        void C(int i) { if (!path[i]) { r += bytes[4 * i]; g += bytes[4 * i + 1]; b += bytes[4 * i + 2]; count++; } }
                        C(j - 1); C(j + 1); C(j - n); C(j + n);
                        if (count != 0)
                        {
                            bytes[4 * j] = (byte)(r / count); bytes[4 * j + 1] = (byte)(g / count); bytes[4 * j + 2] = (byte)(b / count);
                            filled[j] = true;
                            any = 1;
                        }
                    }
                }
                System.Threading.Tasks.Parallel.For(1, n - 1, Near);
                if (any == 0) break;
                System.Threading.Tasks.Parallel.For(0, (n * n + 4095) / 4096, chunk =>
                {
                    for (int j = chunk * 4096; j < Math.Min(n * n, (chunk + 1) * 4096); j++)
                        if (filled[j]) { path[j] = false; filled[j] = false; }
                });
            }

            // Thicket and marsh colours overwrite the filled colours, apart from cells near
            // streams or on paths, which those methods skip.
            ThicketFloor(w, bytes);
            AutumnMarsh(w, bytes);

            // Rock cells and cells near streams are excluded from softening and are not used as
            // sources.
            var keep = new bool[n * n];
            for (int j = 0; j < n * n; j++)
                keep[j] = w.G[j] == Ground.Rock || w.StreamD[j] < 60;
            SoftEdges(bytes, 3, EdgeZone(w), keep, n);
            BoulderFeet(w, bytes);
            return bytes;
        }

        private static void OpenTone(byte[] px, int at, int x, int y)
        {
            // Three noise octaves at scales 30, 8 and 3.3 cells. l mixes the two coarser ones; fg
            // drives moss spots; a mix of fg and sg drives pale patches.
            float pg = Mathf.PerlinNoise(x / 30f + 113.1f, y / 30f + 71.7f);
            float sg = Mathf.PerlinNoise(x / 8f + 37.3f, y / 8f + 191.9f);
            float fg = Mathf.PerlinNoise(x / 3.3f + 5.1f, y / 3.3f + 61.3f);
            float l = pg * 0.55f + sg * 0.45f;
            var dark = new Vector3(88, 112, 62);
            var mid = new Vector3(72, 106, 56);
            var light = new Vector3(124, 126, 70);
            // The bounds are reversed, so the colour moves from dark to mid as l falls from 0.46
            // to 0.30. l = 0.38 gives a weight of 0.5, halfway.
            Vector3 a = Vector3.Lerp(dark, mid, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.46f, 0.30f, l)));
            a = Vector3.Lerp(a, light, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.56f, 0.72f, l)));
            var moss = new Vector3(60, 80, 46);
            a = Vector3.Lerp(a, moss, 0.7f * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.68f, 0.85f, fg)));
            var stoff = new Vector3(130, 124, 92);
            a = Vector3.Lerp(a, stoff, 0.6f * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.30f, 0.15f, fg * 0.6f + sg * 0.4f)));
            // A per-cell hash sets a brightness jitter of 0.94–1.06. Only RGB is written, so alpha
            // stays as set before.
            uint h = (uint)(x * 374761393 + y * 668265263);
            h = (h ^ (h >> 13)) * 1274126177u;
            float jitter = 0.94f + 0.12f * (h >> 24) / 255f;
            px[at] = (byte)Mathf.Clamp(a.x * jitter, 0, 255);
            px[at + 1] = (byte)Mathf.Clamp(a.y * jitter, 0, 255);
            px[at + 2] = (byte)Mathf.Clamp(a.z * jitter, 0, 255);
        }

        private static float[] EdgeZone(World w)
        {
            int n = w.Size;
            var mark = new float[n * n];
            // Marks non-rock cells, outside the outer ring, that border a different non-rock kind.
            // Rock borders therefore never start a soft edge.
            System.Threading.Tasks.Parallel.For(1, n - 1, y =>
            {
                for (int x = 1; x < n - 1; x++)
                {
                    var g = w.G[y * n + x];
                    if (g == Ground.Rock) continue;
                    bool MarkAt(int j) { return w.G[j] != g && w.G[j] != Ground.Rock; }
                    bool edge = MarkAt(y * n + x - 1) || MarkAt(y * n + x + 1) ||
                                MarkAt(y * n + x - n) || MarkAt(y * n + x + n);
                    if (edge) mark[y * n + x] = 1;
                }
            });
            // Two separable passes take the maximum of the mark times a linear falloff. The result
            // is the product of both falloffs: a cell 3 across and 4 down from a mark gets
            // (10/13)·(9/13) ≈ 0.53, or 0.75 after × 1.4.
            var tmp = new float[n * n];
            System.Threading.Tasks.Parallel.For(0, n, y =>
            {
                for (int x = 0; x < n; x++)
                {
                    float best = 0;
                    for (int ox = -EdgeReach; ox <= EdgeReach; ox++)
                    {
                        int xx = x + ox;
                        if (xx < 0 || xx >= n) continue;
                        float s = mark[y * n + xx] * (1 - Math.Abs(ox) / (EdgeReach + 1f));
                        if (s > best) best = s;
                    }
                    tmp[y * n + x] = best;
                }
            });
            var nz = new Noise(907);
            System.Threading.Tasks.Parallel.For(0, n, y =>
            {
                for (int x = 0; x < n; x++)
                {
                    float best = 0;
                    for (int oy = -EdgeReach; oy <= EdgeReach; oy++)
                    {
                        int yy = y + oy;
                        if (yy < 0 || yy >= n) continue;
                        float s = tmp[yy * n + x] * (1 - Math.Abs(oy) / (EdgeReach + 1f));
                        if (s > best) best = s;
                    }
                    int j = y * n + x;
                    // Noise sets bite between 0.5 and 1, so the blur strength varies along each
                    // border.
                    float bite = 0.5f + 0.5f * Mathf.Clamp01(nz.Fbm(x / 9f, y / 9f, 3) * 0.8f + 0.5f);
                    mark[j] = w.G[j] == Ground.Rock ? 0 : Mathf.Clamp01(best * 1.4f) * bite;
                }
            });
            return mark;
        }

        /// <summary>
        /// A masked, normalised blur. Values and a weight of 1 are summed only for cells not in
        /// keep, and each array is box-blurred twice with radius 7. sum / weight is then the
        /// average of nearby non-kept cells, and each cell moves toward it by its zone value.
        /// Example: value 200, average 100, zone 0.5 gives 150.
        /// </summary>
        private static void SoftEdges(byte[] bytes, int channels, float[] zone, bool[] keep, int n)
        {
            var sum = new float[channels][];
            var weight = new float[n * n];
            for (int c = 0; c < channels; c++) sum[c] = new float[n * n];
            for (int j = 0; j < n * n; j++)
            {
                if (keep[j]) continue;
                weight[j] = 1;
                for (int c = 0; c < channels; c++) sum[c][j] = bytes[4 * j + c];
            }
            // The weight array is blurred the same way as the channels, so the unnormalised edge
            // sums of BoxRows cancel in sum / weight.
            var all = new List<float[]>(sum) { weight };
            for (int pass = 0; pass < 2; pass++)
                foreach (var f in all) { BoxRows(f, n, 7); BoxColumns(f, n, 7); }
            System.Threading.Tasks.Parallel.For(0, n, y =>
            {
                for (int x = 0; x < n; x++)
                {
                    int j = y * n + x;
                    float z = zone[j];
                    // Cells with no non-kept cell in reach have about zero weight and are skipped,
                    // which avoids dividing by zero.
                    if (z <= 0 || keep[j] || weight[j] < 0.001f) continue;
                    for (int c = 0; c < channels; c++)
                    {
                        float mix = sum[c][j] / weight[j];
                        bytes[4 * j + c] = (byte)Mathf.Clamp(bytes[4 * j + c] + (mix - bytes[4 * j + c]) * z + 0.5f, 0, 255);
                    }
                }
            });
        }

        /// <summary>
        /// A sliding-window sum of width 2r+1 along each row, clipped at the ends rather than
        /// averaged. The row is first copied into a per-thread buffer because values is overwritten
        /// in place while the window still needs the original numbers.
        /// </summary>
        private static void BoxRows(float[] values, int n, int r)
        {
            System.Threading.Tasks.Parallel.For(0, n, () => new float[n], (y, state, row) =>
            {
                Array.Copy(values, y * n, row, 0, n);
                float total = 0;
                for (int k = -r; k <= r; k++)
                    if (k >= 0 && k < n) total += row[k];
                for (int x = 0; x < n; x++)
                {
                    values[y * n + x] = total;
                    int add = x + r + 1, drop = x - r;
                    if (add < n) total += row[add];
                    if (drop >= 0) total -= row[drop];
                }
                return row;
            }, row => { });
        }

        /// <summary>
        /// Works like BoxRows but down each column.
        /// </summary>
        private static void BoxColumns(float[] values, int n, int r)
        {
            System.Threading.Tasks.Parallel.For(0, n, () => new float[n], (x, state, col) =>
            {
                for (int y = 0; y < n; y++) col[y] = values[y * n + x];
                float total = 0;
                for (int k = -r; k <= r; k++)
                    if (k >= 0 && k < n) total += col[k];
                for (int y = 0; y < n; y++)
                {
                    values[y * n + x] = total;
                    int add = y + r + 1, drop = y - r;
                    if (add < n) total += col[add];
                    if (drop >= 0) total -= col[drop];
                }
                return col;
            }, col => { });
        }

        /// <summary>
        /// For Thicket cells away from streams (StreamD ≥ 50) and beyond half-width + 0.5 of a
        /// path, it picks a brown from two noises and averages it 50/50 with the current colour.
        /// The Color values are on a 0–255 scale, matching the bytes.
        /// </summary>
        private static void ThicketFloor(World w, byte[] bytes)
        {
            int n = w.Size;
            var nz = new Noise(4711);
            System.Threading.Tasks.Parallel.For(0, n, y =>
            {
                for (int x = 0; x < n; x++)
                {
                    int j = y * n + x;
                    if (w.G[j] != Ground.Thicket || w.StreamD[j] < 50) continue;
                    if (w.PathK[j] != 0 && w.PathD[j] / 20f < World.HalfWidth((PathKind)w.PathK[j]) + 0.5f) continue;
                    float big = nz.Fbm(x / 40f, y / 40f, 3) * 0.5f + 0.5f;
                    float eye = nz.Perlin(x / 6f + 30, y / 6f) * 0.5f + 0.5f;
                    var c = Color.Lerp(new Color(112, 78, 46), new Color(92, 60, 34), Mathf.Clamp01((big - 0.45f) * 3));
                    c = Color.Lerp(c, new Color(128, 98, 60), Mathf.Clamp01((eye - 0.62f) * 3));
                    for (int k = 0; k < 3; k++) bytes[4 * j + k] = (byte)Mathf.Clamp((bytes[4 * j + k] + c[k]) * 0.5f + 0.5f, 0, 255);
                }
            });
        }

        /// <summary>
        /// Marsh cells get the same brown base, which is then blended toward green by Tussock.
        /// Tussock 38 or less (0.15) stays brown, and 153 or more (0.6) becomes fully green. This
        /// overwrites the current colour rather than averaging. Example: Tussock 96 gives (0.376 -
        /// 0.15)/0.45 ≈ 0.5, which smoothsteps to 0.5.
        /// </summary>
        private static void AutumnMarsh(World w, byte[] bytes)
        {
            int n = w.Size;
            var nz = new Noise(4711);
            System.Threading.Tasks.Parallel.For(0, n, y =>
            {
                for (int x = 0; x < n; x++)
                {
                    int j = y * n + x;
                    if (w.G[j] != Ground.Marsh || w.StreamD[j] < 50) continue;
                    if (w.PathK[j] != 0 && w.PathD[j] / 20f < World.HalfWidth((PathKind)w.PathK[j]) + 0.5f) continue;
                    float big = nz.Fbm(x / 40f, y / 40f, 3) * 0.5f + 0.5f;
                    float eye = nz.Perlin(x / 6f + 30, y / 6f) * 0.5f + 0.5f;
                    var c = Color.Lerp(Color.Lerp(new Color(112, 78, 46), new Color(92, 60, 34), Mathf.Clamp01((big - 0.45f) * 3)),
                                       new Color(128, 98, 60), Mathf.Clamp01((eye - 0.62f) * 3));
                    var moss = new Color(106, 108, 72);
                    var dark = new Color(82, 88, 54);
                    float amount = w.Tussock[j] / 255f;
                    var grass = Color.Lerp(moss, dark, eye);
                    c = Color.Lerp(c, grass, Mathf.SmoothStep(0, 1, Mathf.Clamp01((amount - 0.15f) / 0.45f)));
                    bytes[4 * j] = (byte)Mathf.Clamp(c.r, 0, 255);
                    bytes[4 * j + 1] = (byte)Mathf.Clamp(c.g, 0, 255);
                    bytes[4 * j + 2] = (byte)Mathf.Clamp(c.b, 0, 255);
                }
            });
        }

        /// <summary>
        /// Runs serially, boulder by boulder, so overlapping rims blend in turn. Non-rock cells
        /// within r = Size × 0.75 + 1.2 are tinted dark green by up to 0.55. That reaches full
        /// strength 1 cell inside the rim and falls to 0 at the rim.
        /// </summary>
        private static void BoulderFeet(World w, byte[] bytes)
        {
            int n = w.Size;
            foreach (var s in w.Boulders)
            {
                float r = s.Size * 0.75f + 1.2f;
                for (int y = Math.Max(0, (int)(s.Y - r)); y <= Math.Min(n - 1, (int)(s.Y + r)); y++)
                for (int x = Math.Max(0, (int)(s.X - r)); x <= Math.Min(n - 1, (int)(s.X + r)); x++)
                {
                    int j = y * n + x;
                    if (w.G[j] == Ground.Rock) continue;
                    float dx = x + 0.5f - s.X, dy = y + 0.5f - s.Y;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float k = Mathf.Clamp01((r - d) / 1f) * 0.55f;
                    if (k <= 0) continue;
                    bytes[4 * j] = (byte)Mathf.Lerp(bytes[4 * j], 58, k);
                    bytes[4 * j + 1] = (byte)Mathf.Lerp(bytes[4 * j + 1], 74, k);
                    bytes[4 * j + 2] = (byte)Mathf.Lerp(bytes[4 * j + 2], 34, k);
                }
            }
        }

        #region Hjelpere

        /// <summary>
        /// A float RGB canvas of s×s pixels with a seeded random stream. Every drawing wraps
        /// coordinates modulo s, so tiles repeat without seams. Clouds sets pixels outright, Facets
        /// scales them, and the other tools blend, so Clouds must come first and later calls layer
        /// on top.
        /// </summary>
        private sealed class Tile
        {
            private readonly int s;
            private readonly float[] px;
            private readonly System.Random rnd;

            public Tile(int size, int seed)
            {
                s = size;
                rnd = new System.Random(seed);
                px = new float[s * s * 3];
            }

            /// <summary>
            /// Uniform in [a, b), so (int)R(4, 10) gives 4 to 9.
            /// </summary>
            public float R(float a, float b) { return a + (float)rnd.NextDouble() * (b - a); }
            public Vector2 P() { return new Vector2(R(0, s), R(0, s)); }

            private void Put(int x, int y, Color c, float k)
            {
                // The double modulo wraps negative coordinates too: x = -1 becomes s - 1.
                int i = 3 * (((y % s) + s) % s * s + ((x % s) + s) % s);
                px[i] += (c.r - px[i]) * k;
                px[i + 1] += (c.g - px[i + 1]) * k;
                px[i + 2] += (c.b - px[i + 2]) * k;
            }

            public void Clouds(Color mid, float amount, int cells)
            {
                // Value noise on a wrapped n×n grid with smoothstep weights. G wraps x0 + 1 = n
                // back to 0, so the pattern tiles.
                float Val(float[] grid, int n, float u, float v)
                {
                    float G(int x, int y) { return grid[(y % n) * n + (x % n)]; }
                    float fx = u * n, fy = v * n;
                    int x0 = (int)fx, y0 = (int)fy;
                    float tx = fx - x0, ty = fy - y0;
                    tx = tx * tx * (3 - 2 * tx);
                    ty = ty * ty * (3 - 2 * ty);
                    return Mathf.Lerp(Mathf.Lerp(G(x0, y0), G(x0 + 1, y0), tx), Mathf.Lerp(G(x0, y0 + 1), G(x0 + 1, y0 + 1), tx), ty);
                }
                var coarse = new float[cells * cells];
                for (int i = 0; i < coarse.Length; i++) coarse[i] = R(-1, 1);
                var fine = new float[(cells * 2) * (cells * 2)];
                for (int i = 0; i < fine.Length; i++) fine[i] = R(-1, 1);
                for (int y = 0; y < s; y++)
                    for (int x = 0; x < s; x++)
                    {
                        float u = (float)x / s, v = (float)y / s;
                        // A coarse grid and one twice as fine, mixed 0.65/0.35 and scaled by
                        // amount. With amount 0.16 each channel varies about ±0.16 around mid;
                        // blue varies 10% less.
                        float v0 = (Val(coarse, cells, u, v) * 0.65f + Val(fine, cells * 2, u, v) * 0.35f) * amount;
                        int i = 3 * (y * s + x);
                        px[i] = mid.r + v0; px[i + 1] = mid.g + v0; px[i + 2] = mid.b + v0 * 0.9f;
                    }
            }

            /// <summary>
            /// A wrapped Voronoi pattern. Each cell scales its pixels by its own weight, 1 ±
            /// spread. Pixels within 3 px of a cell border, measured as the second-nearest distance
            /// minus the nearest, are darkened by up to the edge fraction: margin 0 gives weight ×
            /// (1 - edge).
            /// </summary>
            public void Facets(int count, float spread, float edge, float flat = 1f)
            {
                var center = new Vector2[count];
                var weight = new float[count];
                for (int i = 0; i < count; i++)
                {
                    center[i] = P();
                    weight[i] = 1 + R(-spread, spread);
                }
                for (int y = 0; y < s; y++)
                    for (int x = 0; x < s; x++)
                    {
                        float best = float.MaxValue, second = float.MaxValue;
                        int at = 0;
                        for (int i = 0; i < count; i++)
                        {
                            float dx = Math.Abs(x + 0.5f - center[i].x);
                            float dy = Math.Abs(y + 0.5f - center[i].y);
                            if (dx > s / 2f) dx = s - dx;
                            if (dy > s / 2f) dy = s - dy;
                            dy *= flat;
                            float d = dx * dx + dy * dy;
                            if (d < best) { second = best; best = d; at = i; }
                            else if (d < second) second = d;
                        }
                        float margin = (float)Math.Sqrt(second) - (float)Math.Sqrt(best);
                        float v = weight[at] * (1 - edge * Mathf.Clamp(1 - margin / 3f, 0, 1));
                        int i3 = 3 * (y * s + x);
                        px[i3] *= v; px[i3 + 1] *= v; px[i3 + 2] *= v;
                    }
            }

            /// <summary>
            /// Stamps antialiased discs of radius width/2 at two samples per pixel of length. A
            /// pixel covered by several samples is blended once per sample, so the stroke ends up
            /// more opaque than opacity alone.
            /// </summary>
            public void Line(Vector2 a, Vector2 b, float width, Color col, float opacity)
            {
                float ax = a.x, ay = a.y, dx = b.x - a.x, dy = b.y - a.y;
                float cr = col.r, cg = col.g, cb = col.b;
                float len = (float)Math.Sqrt(dx * dx + dy * dy);
                float r = width / 2;
                int steps = Math.Max(1, (int)(len * 2));
                for (int i = 0; i <= steps; i++)
                {
                    float t = (float)i / steps;
                    float cx = ax + dx * t, cy = ay + dy * t;
                    int y0 = (int)Math.Floor(cy - r - 1), y1 = (int)(cy + r + 1);
                    int x0 = (int)Math.Floor(cx - r - 1), x1 = (int)(cx + r + 1);
                    for (int y = y0; y <= y1; y++)
                    {
                        float dyy = y + 0.5f - cy;
                        int n = ((y % s) + s) % s * s;
                        for (int x = x0; x <= x1; x++)
                        {
                            float dxx = x + 0.5f - cx;
                            float c = (r + 0.5f - (float)Math.Sqrt(dxx * dxx + dyy * dyy));
                            c = (c < 0 ? 0 : c > 1 ? 1 : c) * opacity;
                            if (c <= 0) continue;
                            int i2 = 3 * (n + ((x % s) + s) % s);
                            px[i2] += (cr - px[i2]) * c;
                            px[i2 + 1] += (cg - px[i2 + 1]) * c;
                            px[i2 + 2] += (cb - px[i2 + 2]) * c;
                        }
                    }
                }
            }

            /// <summary>
            /// Full strength inside two thirds of r, fading to 0 at r. With r = 3, distance 2.5
            /// gives half of opacity.
            /// </summary>
            public void Blob(Vector2 p, float r, Color col, float opacity)
            {
                for (int y = (int)Mathf.Floor(p.y - r - 1); y <= (int)(p.y + r + 1); y++)
                    for (int x = (int)Mathf.Floor(p.x - r - 1); x <= (int)(p.x + r + 1); x++)
                    {
                        float t = Draw.DistanceTo(new Vector2(x + 0.5f, y + 0.5f), p) / r;
                        float a = Mathf.Clamp((1 - t) * 3, 0, 1) * opacity;
                        if (a > 0) Put(x, y, col, a);
                    }
            }

            /// <summary>
            /// Converts 0–1 floats to rounded, clamped bytes, with alpha opaque.
            /// </summary>
            public byte[] Pixels()
            {
                var bytes = new byte[s * s * 4];
                for (int j = 0; j < s * s; j++)
                {
                    for (int c = 0; c < 3; c++)
                        bytes[4 * j + c] = (byte)Mathf.Clamp((int)(px[3 * j + c] * 255f + 0.5f), 0, 255);
                    bytes[4 * j + 3] = 255;
                }
                return bytes;
            }

        }
        #endregion
    }
}
