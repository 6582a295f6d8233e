/*
 * Builds the distant mountain backdrop as textured vertical strips on circles around the middle of
 * the world. Prepare decodes the named pictures and then, on a worker task, turns each layer of
 * the chosen plan into premultiplied RGBA bytes: stitched pictures (Row or Ring) or noise ridges
 * (Hills). Add waits for that task and, through Put, uploads textures, makes one strip mesh and
 * material per layer, fills the global _Alps shader values and records a skyline in the static
 * built table. LowPeak, LowestStretch, SkylineFrom and SetTurn read that record, and Remove ends
 * it, so they only work between Add and Remove on the same parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace GameOrient
{
    /// <summary>
    ///     Bergene i horisonten: laget av fotografier, eller av støy der det ikke finnes noen.
    /// </summary>
    public static class Mountains
    {
        /// <summary>
        /// Pixel height of every picture layer: Scaled resamples each picture to this many rows,
        /// and Side and SideCut use 512 as a full-column cut to match it.
        /// </summary>
        private const int Rows = 512;
        /// <summary>
        /// Height that layer heights are scaled around in Put: bottom = Eye + (Bottom - Eye) *
        /// size. Example: Bottom 900 with size 0.91 gives 820 + 80 * 0.91 = 892.8. Strip and
        /// skyline heights are then stored relative to Eye.
        /// </summary>
        private const float Eye = 820f;
        private const float Size = 0.7f;
        /// <summary>
        /// Half-angle in radians that Row fills with repeated pictures when a layer is mirrored but
        /// not all round.
        /// </summary>
        private const float HalfArc = 1.92f;
        /// <summary>
        /// Fraction of the width that Row fades at each end when the layer is round; other layers
        /// fade over 0.2.
        /// </summary>
        private const float EndFade = 0.22f;
        private const int MaxMirrored = 4;

        /// <summary>
        ///     Lagene for hver bakgrunn: bilder, avstand, nedre og øvre kant, vinkel, speiling, blåtone og fot.
        /// </summary>
        private static readonly (string[] Pics, float Dist, float Bottom, float Top, float Turn,
            bool Mirror, float Blue, float Foot)[] DagsAlps =
        {
            (new[] { "verte", "wetterstein" },
                7000f, 900f, 3000f, -Mathf.PI / 4f, false, 0.22f, 0.3f),
            (new[] { "chamonix", "glacier" },
                12500f, 1500f, 4800f, -Mathf.PI / 4f, true, 0.36f, 0.3f),
            (new[] { "matterhorn" },
                15000f, 1066f, 9074f, 0f, false, 0.18f, 0.5f)
        };

        /// <summary>
        /// Plan for backdrop 2, with the same field layout as the table above; the mirrored second
        /// layer is stitched into a closed ring by Ring.
        /// </summary>
        private static readonly (string[] Pics, float Dist, float Bottom, float Top, float Turn,
            bool Mirror, float Blue, float Foot)[] MontBlanc =
        {
            (new[] { "verte", "drus" },
                7000f, 900f, 3000f, -Mathf.PI / 4f, false, 0.22f, 0.3f),
            (new[] { "montblanc", "aiguilles", "chamonix" },
                12500f, 1500f, 4800f, -Mathf.PI / 4f, true, 0.25f, 0.3f)
        };

        /// <summary>
        /// Plan for backdrop 3, the only backdrop that Sloped turns off, so its pictures are
        /// blended with soft straight seams in Blend instead of ragged cuts.
        /// </summary>
        private static readonly (string[] Pics, float Dist, float Bottom, float Top, float Turn,
            bool Mirror, float Blue, float Foot)[] Innsbruck =
        {
            (new[] { "nordkette_vest", "seegrube", "nordkette_ost" },
                7000f, 900f, 3000f, -Mathf.PI / 4f, true, 0.22f, 0.3f),
            (new[] { "munde", "tauern" },
                12500f, 1500f, 4800f, -Mathf.PI / 4f, true, 0.25f, 0.3f)
        };

        // Dolomittene.
        private static readonly (string[] Pics, float Dist, float Bottom, float Top, float Turn,
            bool Mirror, float Blue, float Foot)[] Dolomites =
        {
            (new[] { "sella", "langkofel" },
                7000f, 900f, 3000f, -Mathf.PI / 4f, true, 0.22f, 0.3f),
            (new[] { "tindene", "langkofel" },
                12500f, 1500f, 3600f, -Mathf.PI / 4f, true, 0.36f, 0.3f)
        };

        /// <summary>
        /// Names of first pictures whose Row result keeps hard ends: the end fade is skipped only
        /// when the layer is not round.
        /// </summary>
        private static readonly HashSet<string> OwnSides = new HashSet<string> { "matterhorn_alone" };

        // Blåfjella: ingen bilder, ryggene lages av støy.
        private const int HillsRows = 256;
        /// <summary>
        /// Column count of a noise layer before it is capped by the largest texture size the device
        /// allows.
        /// </summary>
        private const int HillsWidth = 8192;
        /// <summary>
        /// Base seed for the noise; layer i uses HillsSeed + 1000 * i, so each ridge differs.
        /// </summary>
        private const int HillsSeed = 2026;
        /// <summary>
        /// Backdrop 5 has empty picture lists, so Prepare needs no picture folder and every layer
        /// goes to Hills. Distances rise from front to back, and Blue rises with them.
        /// </summary>
        private static readonly (string[] Pics, float Dist, float Bottom, float Top, float Turn,
            bool Mirror, float Blue, float Foot)[] BlueHills =
        {
            (new string[0], 2500f, 810f, 926f, -Mathf.PI / 4f, true, 0.3f, 0.12f),
            (new string[0], 4500f, 810f, 1077f, -Mathf.PI / 4f, true, 0.48f, 0.18f),
            (new string[0], 7500f, 810f, 1359f, -Mathf.PI / 4f, true, 0.64f, 0.26f),
            (new string[0], 12000f, 810f, 1861f, -Mathf.PI / 4f, true, 0.78f, 0.35f)
        };

        /// <summary>
        /// Record of what Put made for one parent, kept so SetTurn can rebuild meshes and the
        /// skyline queries can run later.
        /// </summary>
        private sealed class Built
        {
            /// <summary>
            /// Each mesh filter with the unrotated arguments Strip was called with, so SetTurn can
            /// rebuild the mesh at any new angle.
            /// </summary>
            public readonly List<(MeshFilter Filter, float Half, float R, float Center, float Span, float Low, float High)>
                Strips = new List<(MeshFilter, float, float, float, float, float, float)>();

            /// <summary>
            /// For each of SkyBins directions, the greatest elevation angle (atan2 of height over
            /// radius) over all layers; -1 marks a direction with no mountain.
            /// </summary>
            public readonly float[] Skyline;
            /// <summary>
            /// Per layer: the circle radius R (Put stores R here, not the plan distance) and the
            /// top height above Eye in each bin, -1 where empty.
            /// </summary>
            public readonly List<(float Dist, float[] Height)> Heights =
                new List<(float, float[])>();
            /// <summary>
            /// Angle last passed to SetTurn; SkylineFrom subtracts it to look up unrotated bins.
            /// </summary>
            public float Turn;
            /// <summary>
            /// Unrotated _AlpsA vectors; SetTurn adds the turn to copies of these, so turns never
            /// add up.
            /// </summary>
            public Vector4[] A;

            public Built()
            {
                Skyline = new float[SkyBins];
            }
        }

        /// <summary>
        /// One record per parent transform; Remove deletes the entry.
        /// </summary>
        private static readonly Dictionary<Transform, Built> built = new Dictionary<Transform, Built>();

        /// <summary>
        /// 720 bins, so each skyline bin covers half a degree of the full circle.
        /// </summary>
        private const int SkyBins = 720;

        /// <summary>
        /// Fraction of each picture's width laid over the next picture.
        /// </summary>
        private static float OverlapOf(int backdrop) => 0.3f;

        /// <summary>
        /// Factor for layer heights around Eye: 3.0 for backdrop 5, 0.91 for backdrops below 2,
        /// otherwise 1.05.
        /// </summary>
        private static float SizeOf(int backdrop)
        {
            if (backdrop == 5) return 3.0f;
            return backdrop < 2 ? 0.91f : 1.05f;
        }

        private static bool AllRound(int backdrop) => true;
        /// <summary>
        /// Chooses ragged side cuts (true) or straight soft seams (false) where pictures overlap.
        /// </summary>
        private static bool Sloped(int backdrop) => backdrop != 3;

        private static (string[] Pics, float Dist, float Bottom, float Top, float Turn,
            bool Mirror, float Blue, float Foot)[] PlanOf(int backdrop)
        {
            // Backdrops 0, 1 and any number not listed all fall to the default plan.
            switch (backdrop)
            {
                case 5: return BlueHills;
                case 4: return Dolomites;
                case 3: return Innsbruck;
                case 2: return MontBlanc;
                default: return DagsAlps;
            }
        }

        /// <summary>
        /// Makes one noise layer as bytes: a ridge height per column from summed looping noise, a
        /// jagged top edge, an inner band, then shaded colour per pixel. Row 0 is the foot. turn is
        /// the circumference, across the world width of a column, up the world height of a pixel
        /// row.
        /// </summary>
        private static (byte[] Pixels, int Width) Hills(int layer, int width, float R, float tall)
        {
            int high = HillsRows;
            int seed = HillsSeed + 1000 * layer;
            float turn = 2f * Mathf.PI * R;
            float across = turn / width;
            float up = tall / high;

            // Each octave pairs a period in world units with an amplitude; the finest octave is
            // weaker on the far layers (index 2 and up).
            float[] ridge = new float[width];
            var spec = new[]
            {
                (period: 9000f, amp: 0.38f),
                (period: 4000f, amp: 0.45f),
                (period: 1500f, amp: 0.26f),
                (period: 600f, amp: 0.13f),
                (period: 220f, amp: layer < 2 ? 0.06f : 0.03f)
            };
            for (int x = 0; x < width; x++)
            {
                float u = (float)x / width;
                float s = 0f;
                for (int o = 0; o < spec.Length; o++)
                {
                    // Whole number of noise cycles around the circle, at least 3, so the ridge
                    // meets itself where the texture wraps. Example: circumference 62832 and
                    // period 9000 give 7 cycles.
                    int n = Math.Max(3, Mathf.RoundToInt(turn / spec[o].period));
                    s += spec[o].amp * Loop(u * n, n, seed + 31 * o);
                }
                // Front layers (0 and 1) never drop below 30% of the texture height; all layers
                // stop at 98% so the top row stays empty.
                float h = Mathf.Clamp(0.5f + 0.62f * s, layer < 2 ? 0.3f : 0.05f, 0.98f);
                ridge[x] = h * high;
            }

            // Roughness of the ridge edge in pixels, worth 4 world units but held between 0.6 and
            // 5 pixels, so near and far layers look alike.
            float root = Mathf.Clamp(4f / up, 0.6f, 5f);
            float[] top = new float[width];
            for (int x = 0; x < width; x++)
                top[x] = ridge[x] - root * (0.5f + 0.5f * Hash(x * 7 + seed))
                    * (0.6f + 0.4f * Loop(x / 3f, Math.Max(3, width / 3), seed + 5));

            // inner is a lower line at about 62% to 87% of the ridge; pixels under it get a slow
            // tone shift, and the 3 rows just under it an extra highlight.
            float[] inner = new float[width];
            float[] tone = new float[width];
            int nw = Math.Max(3, Mathf.RoundToInt(turn / 1300f));
            int nt = Math.Max(3, Mathf.RoundToInt(turn / 350f));
            int nc = Math.Max(3, Mathf.RoundToInt(turn / 5000f));
            for (int x = 0; x < width; x++)
            {
                float u = (float)x / width;
                inner[x] = ridge[x] * (0.62f + 0.2f * Loop(u * nw, nw, seed + 77)
                    + 0.05f * Loop(u * nt, nt, seed + 78));
                tone[x] = 0.12f * Loop(u * nc, nc, seed + 79);
            }

            // Number of grain cells around the circle, one for about every 7 world units.
            int gx = Math.Max(3, Mathf.RoundToInt(turn / 7f));
            var bytes = new byte[width * high * 4];
            // Each iteration writes only its own column, so the columns can run in parallel
            // without locks.
            Parallel.For(0, width, x =>
            {
                // Compares the ridge 24 columns behind and ahead, wrapping at the ends, to shade
                // slopes by which way they rise; the result is held to -1..1.
                int b = (x + width - 24) % width, f = (x + 24) % width;
                float ascent = Mathf.Clamp((ridge[b] - ridge[f]) / 48f * up / across * 3f, -1f, 1f);
                float s = (float)(x * gx) / width;
                for (int y = 0; y < high; y++)
                {
                    // Partial cover for the top pixel smooths the ridge edge; pixels above it stay
                    // zero, which is fully transparent.
                    float cover = Mathf.Clamp01(top[x] - y + 0.5f);
                    if (cover <= 0f) continue;

                    // facing is 0 at the ridge and grows downward, so slope shading is strongest
                    // near the top and fades toward the foot.
                    float facing = Mathf.Clamp01((top[x] - y) / Math.Max(8f, top[x] * 0.6f));
                    float nap = 1f + 0.18f * ascent * (1f - facing);

                    float grain = 0.84f + 0.28f * (0.5f + 0.5f * Grain2(s, y * up / 7f, gx, seed));

                    // The top 4 rows of each column are brightened.
                    float peak = y > top[x] - 4f ? 1.12f : 1f;

                    float light = y < inner[x]
                        ? 1f + tone[x] + (y > inner[x] - 3f ? 0.1f : 0f)
                        : 1f;

                    float shade = grain * nap * peak * light;

                    // Blue mixing is 0.22 at the foot and falls to 0 at half the column height.
                    float blue = 0.22f * Mathf.Clamp01(1f - y / Math.Max(1f, top[x] * 0.5f));
                    float rr = Mathf.Lerp(36f * shade, 120f, blue);
                    float gg = Mathf.Lerp(56f * shade, 140f, blue);
                    float bb = Mathf.Lerp(44f * shade, 160f, blue);

                    // Colour is multiplied by cover and alpha equals cover, so the bytes are
                    // premultiplied, like the picture layers.
                    int slot = 4 * (y * width + x);
                    bytes[slot] = (byte)Mathf.Clamp(rr * cover, 0f, 255f);
                    bytes[slot + 1] = (byte)Mathf.Clamp(gg * cover, 0f, 255f);
                    bytes[slot + 2] = (byte)Mathf.Clamp(bb * cover, 0f, 255f);
                    bytes[slot + 3] = (byte)(cover * 255f + 0.5f);
                }
            });
            return (bytes, width);
        }

        /// <summary>
        /// Two-dimensional value noise in -1..1 with smooth steps; only u wraps, with period n, so
        /// it tiles around the circle but not upward.
        /// </summary>
        private static float Grain2(float u, float v, int n, int seed)
        {
            int u0 = Mathf.FloorToInt(u), v0 = Mathf.FloorToInt(v);
            float fu = u - u0, fv = v - v0;
            fu = fu * fu * (3f - 2f * fu);
            fv = fv * fv * (3f - 2f * fv);
            int i0 = ((u0 % n) + n) % n, i1 = (i0 + 1) % n;
            float a = Hash(i0 * 92821 + v0 * 68917 + seed);
            float b = Hash(i1 * 92821 + v0 * 68917 + seed);
            float c = Hash(i0 * 92821 + (v0 + 1) * 68917 + seed);
            float d = Hash(i1 * 92821 + (v0 + 1) * 68917 + seed);
            return (a * (1f - fu) + b * fu) * (1f - fv) + (c * (1f - fu) + d * fu) * fv;
        }

        // Eit tal til kvart av n steg rundt, jamnt, så første og siste steg møter same tall.
        private static float Loop(float u, int n, int seed)
        {
            int i0 = Mathf.FloorToInt(u);
            float f = u - i0;
            f = f * f * (3f - 2f * f);
            // Cell indices wrap modulo n and stay positive for negative input, so u and u + n give
            // the same value. Example: n = 7 and u = 6.5 blend cells 6 and 0 equally.
            int a = ((i0 % n) + n) % n, b = (a + 1) % n;
            return Hash(a * 7919 + seed) * (1f - f) + Hash(b * 7919 + seed) * f;
        }

        /// <summary>
        /// Decodes pictures before starting the task because Texture2D is made and destroyed here,
        /// then does all resampling and stitching in Task.Run. Returns null, not a task, when
        /// pictures are needed and no folder is found; Add treats null as nothing to build.
        /// </summary>
        public static Task<(byte[] Pixels, int Width)[]> Prepare(float worldSize, int backdrop)
        {
            var Plan = PlanOf(backdrop);
            // A plan whose layers all have empty picture lists needs no folder.
            bool allHills = Array.TrueForAll(Plan, p => p.Pics.Length == 0);
            string folder = allHills ? null : Folder();
            if (folder == null && !allHills)
            {
                Debug.LogWarning("GameOrient: fant ikke Horisont-mappa med bildene av Alpene.");
                return null;
            }

            var photos = new Dictionary<string, (Color32[] Pixels, int Width, int High)>();
            foreach (var p in Plan)
                foreach (var pic in p.Pics)
                {
                    // A picture named in more than one layer is decoded only once.
                    if (photos.ContainsKey(pic)) continue;
                    // LoadImage replaces the 2×2 size with the picture's own size; only the pixel
                    // array, width and height are kept.
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    t.LoadImage(File.ReadAllBytes(Path.Combine(folder, pic + ".png")));
                    photos[pic] = (t.GetPixels32(), t.width, t.height);
                    UnityEngine.Object.Destroy(t);
                }

            float half = worldSize / 2f;
            float overlap = OverlapOf(backdrop);
            float size = SizeOf(backdrop);
            bool all = AllRound(backdrop);
            bool sloped = Sloped(backdrop);
            // Widest texture allowed: the device limit, but never above 16384 columns.
            int widest = Math.Min(16384, SystemInfo.maxTextureSize);
            return Task.Run(() =>
            {
                var done = new (byte[] Pixels, int Width)[Plan.Length];
                for (int i = 0; i < Plan.Length; i++)
                {
                    var p = Plan[i];
                    // World height of one texture row. Example: Top 3000, Bottom 900, size 0.91
                    // give 2100 * 0.91 / 512 ≈ 3.73.
                    float skala = (p.Top - p.Bottom) * size / (float)Rows;
                    float R = half + p.Dist;
                    if (p.Pics.Length == 0)
                    {
                        done[i] = Hills(i, Math.Min(widest, HillsWidth), R,
                            (p.Top - p.Bottom) * size);
                        continue;
                    }
                    // A ring gets as many columns as keep pixels about square all the way round,
                    // 2πR / skala, capped at the widest texture; other layers get 0, which makes
                    // Row lay each picture once.
                    int want = p.Mirror && all ? Math.Min(widest, (int)(2f * Mathf.PI * R / skala)) : 0;
                    done[i] = p.Mirror && all
                        ? Ring(photos, p.Pics, want, overlap, sloped)
                        : Row(photos, p.Pics, p.Mirror ? (int)(2f * HalfArc * R / skala) : 0,
                            p.Mirror, overlap, sloped);
                }
                return done;
            });
        }

        /// <summary>
        /// Builds the scene objects from Prepare's task. Any failure, including one thrown from the
        /// task itself, is logged, the half-built objects are removed and _AlpsCount is set to 0 so
        /// no stale layers are drawn; null is returned then.
        /// </summary>
        public static Transform Add(Task<(byte[] Pixels, int Width)[]> making, Shader shader,
            float worldSize, int backdrop)
        {
            if (making == null) return null;

            var parent = new GameObject("Alpene").transform;
            try
            {
                return Put(parent, making, shader, worldSize, backdrop);
            }
            catch (Exception e)
            {
                Debug.LogError("GameOrient: fjellene i horisonten ble ikke laget: " + e);
                Remove(parent);
                Shader.SetGlobalFloat("_AlpsCount", 0f);
                return null;
            }
        }

        /// <summary>
        /// Blocks on the task, then for each layer makes a texture, material, strip mesh and
        /// skyline entry, and last publishes up to four layers to global shader values.
        /// </summary>
        private static Transform Put(Transform parent, Task<(byte[] Pixels, int Width)[]> making,
            Shader shader, float worldSize, int backdrop)
        {
            var Plan = PlanOf(backdrop);
            var done = making.Result;
            float half = worldSize / 2f;
            float size = SizeOf(backdrop);
            bool round = AllRound(backdrop);

            var layers = new List<(float Dist, Texture2D Tex, Vector4 A, Vector4 B)>();
            var data = new Built();
            for (int k = 0; k < SkyBins; k++) data.Skyline[k] = -1f;
            for (int i = 0; i < Plan.Length; i++)
            {
                var plan = Plan[i];
                float bottom = Eye + (plan.Bottom - Eye) * size;
                float top = Eye + (plan.Top - Eye) * size;
                var (px, width) = done[i];
                // Texture height follows from the byte count: 512 rows for picture layers,
                // HillsRows for noise layers.
                int high = px.Length / (4 * width);
                float skala = (top - bottom) / high;
                float R = half + plan.Dist;
                // Half-angle the strip covers: a full circle (π) for round mirrored layers, else
                // the picture's world width over the circle. Example: width 2000, skala 6, R 20000
                // give 12000 / 40000 = 0.3 radians.
                float half2 = round && plan.Mirror ? Mathf.PI : width * skala / (2f * R);

                var tex = new Texture2D(width, high, TextureFormat.RGBA32, true, true)
                {
                    name = plan.Pics.Length == 0 ? "Blåner " + i : "Alper " + string.Join("+", plan.Pics),
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear,
                    anisoLevel = 4
                };
                tex.SetPixelData(px, 0);
                // Builds mipmaps and drops the CPU copy, so the texture can no longer be read from
                // script.
                tex.Apply(true, true);

                var mat = new Material(shader) { name = tex.name };
                mat.SetTexture("_MainTex", tex);
                mat.SetFloat("_Blue", plan.Blue);
                mat.SetFloat("_Foot", plan.Foot);
                // Nearer layers get a higher queue and so draw after farther ones. Example: Dist
                // 7000 gives 2900 + 65 = 2965; Dist 15000 gives 2925.
                mat.renderQueue = 2900 + (int)(20000f - plan.Dist) / 200;
                var go = new GameObject(tex.name);
                go.transform.SetParent(parent, false);
                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = Strip(half, R, plan.Turn, half2, bottom - Eye, top - Eye);
                // Keeps the unrotated strip arguments; SetTurn rebuilds from these.
                data.Strips.Add((mf, half, R, plan.Turn, half2, bottom - Eye, top - Eye));
                var own = new float[SkyBins];
                for (int k = 0; k < SkyBins; k++) own[k] = -1f;
                // Adds this layer to the shared skyline and to its own height bins.
                AddSkyline(data.Skyline, own, px, width, high, R, plan.Turn, half2, bottom - Eye, top - Eye);
                data.Heights.Add((R, own));
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = mat;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;

                layers.Add((plan.Dist, tex, new Vector4(R, plan.Turn, half2, plan.Blue),
                    new Vector4(bottom - Eye, top - Eye, plan.Foot, 0f)));
            }

            // Farthest layer first, so slot 0 of the shader arrays is the farthest; only the first
            // four after sorting fit the fixed arrays.
            layers.Sort((x, y) => y.Dist.CompareTo(x.Dist));
            var A = new Vector4[4];
            var B = new Vector4[4];
            for (int i = 0; i < Math.Min(4, layers.Count); i++)
            {
                Shader.SetGlobalTexture("_Alps" + i, layers[i].Tex);
                A[i] = layers[i].A;
                B[i] = layers[i].B;
            }
            Shader.SetGlobalVectorArray("_AlpsA", A);
            Shader.SetGlobalVectorArray("_AlpsB", B);
            Shader.SetGlobalFloat("_AlpsCount", Math.Min(4, layers.Count));
            // Half the world size, the x and z of the circle centre used by Strip.
            Shader.SetGlobalFloat("_AlpsMiddle", half);

            // Unrotated copies for SetTurn.
            data.A = A;
            built[parent] = data;
            return parent;
        }

        /// <summary>
        /// For each column, finds the highest pixel at least half opaque, turns its row into a
        /// height above Eye and its column into an angle along the strip, and raises that bin in
        /// both arrays. Example: high 512, found row 255, low 80, top 2000 give h = 80 + 256 / 512
        /// * 1920 = 1040.
        /// </summary>
        private static void AddSkyline(float[] sky, float[] heights, byte[] px, int width, int high,
            float R, float center, float span, float low, float top)
        {
            for (int x = 0; x < width; x++)
            {
                int y = high - 1;
                while (y >= 0 && px[4 * (y * width + x) + 3] < 128) y--;
                if (y < 0) continue;
                float h = low + (y + 1f) / high * (top - low);
                float ang = Mathf.Atan2(h, R);
                float g = center - span + 2f * span * (x + 0.5f) / width;
                // The second wrap turns negative angles into bins 0..719.
                int k = (int)Mathf.Floor(g / (2f * Mathf.PI) * SkyBins) % SkyBins;
                k = ((k % SkyBins) + SkyBins) % SkyBins;
                if (ang > sky[k]) sky[k] = ang;
                if (h > heights[k]) heights[k] = h;
            }
        }

        /// <summary>
        /// Finds the direction of the lowest valley in the skyline and returns its angle in
        /// radians, or null when nothing is built or the skyline is empty.
        /// </summary>
        public static float? LowPeak(Transform parent)
        {
            if (parent == null || !built.TryGetValue(parent, out var data)) return null;
            float[] skyline = data.Skyline;

            var smooth = new float[SkyBins];
            float peak = 0f;
            for (int k = 0; k < SkyBins; k++)
            {
                float a = 0f;
                // Averages 5 bins (2.5 degrees), counting empty bins as 0.
                for (int d = -2; d <= 2; d++) a += Math.Max(0f, skyline[(k + d + SkyBins) % SkyBins]);
                smooth[k] = a / 5f;
                peak = Math.Max(peak, smooth[k]);
            }
            if (peak <= 0f) return null;

            int best = -1;
            for (int k = 0; k < SkyBins; k++)
            {
                // Bins below a third of the tallest smoothed value are ignored, so open gaps do
                // not count as valleys.
                if (smooth[k] < peak / 3f) continue;
                // Only a strictly lower bin can replace the current best, so among equal valleys
                // the first one wins.
                if (best >= 0 && smooth[k] >= smooth[best]) continue;
                bool valley = true;
                // A valley must be no lower than its 8 neighbours on each side (4 degrees).
                for (int d = -8; d <= 8 && valley; d++)
                {
                    int b = (k + d + SkyBins) % SkyBins;
                    if (d != 0 && smooth[b] > smooth[k]) valley = false;
                }
                if (valley) best = k;
            }
            if (best < 0) return null;
            return (best + 0.5f) / SkyBins * 2f * Mathf.PI;
        }

        /// <summary>
        /// half is a half-width in radians; returns the angle whose view of that width has the
        /// lowest tallest peak, or null when nothing is built. Example: half = 0.5 gives around =
        /// ceil(0.5 / 2π * 720) = 58 bins each way.
        /// </summary>
        public static float? LowestStretch(Transform parent, float half)
        {
            if (parent == null || !built.TryGetValue(parent, out var data)) return null;
            float[] sky = data.Skyline;

            int around = Math.Max(1, Mathf.CeilToInt(half / (2f * Mathf.PI) * SkyBins));
            var wide = new float[SkyBins];
            float lowest = float.MaxValue;
            for (int k = 0; k < SkyBins; k++)
            {
                float m = 0f;
                for (int d = -around; d <= around; d++)
                    m = Math.Max(m, sky[(k + d + SkyBins) % SkyBins]);
                wide[k] = m;
                lowest = Math.Min(lowest, m);
            }
            if (lowest == float.MaxValue) return null;

            int best = -1;
            for (int k = 0; k < SkyBins; k++)
            {
                // Bins within a quarter degree of the lowest are all taken as equal.
                if (wide[k] > lowest + 0.25f * Mathf.Deg2Rad) continue;
                // Among those, the one nearest angle 0, measured either way round the circle,
                // wins.
                int distance = Math.Min(k, SkyBins - k);
                if (best < 0 || distance < Math.Min(best, SkyBins - best)) best = k;
            }
            return (best + 0.5f) / SkyBins * 2f * Mathf.PI;
        }

        /// <summary>
        /// Casts 9 rays spread over angle ± half from eye, meets each layer's circle (centred on
        /// eye's origin), and returns the greatest elevation angle of mountain tops hit, or null
        /// when nothing is hit.
        /// </summary>
        public static float? SkylineFrom(Transform parent, Vector2 eye, float angle, float half)
        {
            if (parent == null || !built.TryGetValue(parent, out var data)) return null;

            float best = float.NegativeInfinity;
            const int looks = 9;
            for (int j = 0; j < looks; j++)
            {
                float d = angle - half + 2f * half * j / (looks - 1);
                // The y part is negated to match the negated z that Strip gives the mesh.
                var dir = new Vector2(Mathf.Cos(d), -Mathf.Sin(d));
                foreach (var o in data.Heights)
                {
                    float near = Vector2.Dot(eye, dir);
                    // From solving |eye + dir * t| = R for t; a negative value means the ray
                    // misses the circle.
                    float span = near * near - eye.sqrMagnitude + o.Dist * o.Dist;
                    if (span < 0f) continue;
                    // Larger root: the hit ahead of the eye.
                    float along = -near + Mathf.Sqrt(span);
                    if (along <= 1f) continue;

                    var hit = eye + dir * along;
                    // Subtracting Turn maps the hit back to the unrotated bins that Put stored.
                    int k = (int)Mathf.Floor((Mathf.Atan2(-hit.y, hit.x) - data.Turn)
                        / (2f * Mathf.PI) * SkyBins) % SkyBins;
                    k = ((k % SkyBins) + SkyBins) % SkyBins;
                    if (o.Height[k] < 0f) continue;

                    // Heights are relative to Eye, so the angle is as seen from Eye height.
                    best = Math.Max(best, Mathf.Atan2(o.Height[k], along));
                }
            }
            if (float.IsNegativeInfinity(best)) return null;
            return best;
        }

        /// <summary>
        /// turn is an absolute angle in radians, not a step; changes under 0.0001 are ignored.
        /// </summary>
        public static void SetTurn(Transform parent, float turn)
        {
            if (parent == null || !built.TryGetValue(parent, out var data)) return;
            if (Mathf.Abs(data.Turn - turn) < 0.0001f) return;
            data.Turn = turn;

            foreach (var s in data.Strips)
            {
                var mf = s.Filter;
                var mesh = mf.sharedMesh;
                // Rebuilds each strip from its stored centre plus turn, then destroys the old
                // mesh.
                mf.sharedMesh = Strip(s.Half, s.R, s.Center + turn, s.Span, s.Low, s.High);
                UnityEngine.Object.Destroy(mesh);
            }
            var A = new Vector4[data.A.Length];
            for (int i = 0; i < A.Length; i++)
            {
                A[i] = data.A[i];
                A[i].y += turn;
            }
            // Only the centre angle (y) of each layer vector changes.
            Shader.SetGlobalVectorArray("_AlpsA", A);
        }

        /// <summary>
        /// Also cleans up parents that never got a built record, as in Add's failure path. Textures
        /// are found through each material's _MainTex.
        /// </summary>
        public static void Remove(Transform parent)
        {
            if (parent == null) return;
            built.Remove(parent);
            foreach (var renderer in parent.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer.sharedMaterial != null)
                {
                    UnityEngine.Object.Destroy(renderer.sharedMaterial.GetTexture("_MainTex"));
                    UnityEngine.Object.Destroy(renderer.sharedMaterial);
                }
                var mf = renderer.GetComponent<MeshFilter>();
                if (mf != null) UnityEngine.Object.Destroy(mf.sharedMesh);
            }
            UnityEngine.Object.Destroy(parent.gameObject);
        }

        /// <summary>
        /// Tries StreamingAssets/Horisont, then a Horisont folder two levels above the data path;
        /// the folder counts only if it holds verte.png.
        /// </summary>
        private static string Folder()
        {
            foreach (var p in new[]
            {
                Path.Combine(Application.streamingAssetsPath, "Horisont"),
                Path.Combine(Application.dataPath, "..", "..", "Horisont")
            })
                if (File.Exists(Path.Combine(p, "verte.png"))) return Path.GetFullPath(p);
            return null;
        }

        /// <summary>
        /// Builds a vertical band of HillsRows quads along the arc from center - span to center +
        /// span at radius R around (half, half), from height low to high, with z negated. u runs
        /// 0..1 along the arc and v is 0 at the bottom and 1 at the top.
        /// </summary>
        private static Mesh Strip(float half, float R, float center, float span, float low, float high)
        {
            var verts = new Vector3[2 * (HillsRows + 1)];
            var uvs = new Vector2[verts.Length];
            var tris = new int[6 * HillsRows];

            for (int i = 0; i <= HillsRows; i++)
            {
                float u = (float)i / HillsRows;
                float a = center - span + 2f * span * u;
                float x = half + R * Mathf.Cos(a), z = half + R * Mathf.Sin(a);
                verts[2 * i] = new Vector3(x, low, -z);
                verts[2 * i + 1] = new Vector3(x, high, -z);
                uvs[2 * i] = new Vector2(u, 0);
                uvs[2 * i + 1] = new Vector2(u, 1);
                if (i < HillsRows)
                {
                    int b = 2 * i;
                    tris[6 * i] = b;
                    tris[6 * i + 1] = tris[6 * i + 3] = b + 1;
                    tris[6 * i + 2] = tris[6 * i + 5] = b + 2;
                    tris[6 * i + 4] = b + 3;
                }
            }

            var mesh = new Mesh { name = "Alper" };
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Lays resampled pictures left to right and composites them over each other, fades both
        /// ends, and flips to bottom-first bytes. Picture rows here count down from the top.
        /// </summary>
        private static (byte[] Pixels, int Width) Row(
            Dictionary<string, (Color32[] Pixels, int Width, int High)> photos,
            string[] pics, int want, bool round, float overlap, bool sloped)
        {
            var parts = new List<(float[] Pixels, int Width)>();
            foreach (var pic in pics) parts.Add(Scaled(photos[pic]));

            var picked = new List<(float[] Pixels, int Width, bool Mirror)>();
            int width = 0;
            // Repeats pictures until width reaches want and each one is used once; every second
            // pass through the list is mirrored.
            for (int i = 0; width < want || i < parts.Count; i++)
            {
                var (px, w) = parts[i % parts.Count];
                picked.Add((px, w, i / parts.Count % 2 == 1));
                width += (int)(w * (1f - overlap));
            }
            // Adds the overlapping tail of the last picture. Example: widths 1000 and 800 give 700
            // + 560 + 240 = 1500.
            width += (int)(picked[picked.Count - 1].Width * overlap);

            float[] row = new float[width * Rows * 4];
            int at = 0, soft = 0;
            for (int i = 0; i < picked.Count; i++)
            {
                var (a, w, mirror) = picked[i];
                // Left soft zone is the overlap with the previous picture; the first picture has
                // none.
                int softLeft = overlap > 0.1f ? soft : 0;
                int part = i;
                // Only sloped rows soften the right side, and never on the last picture.
                int softRight = sloped && i < picked.Count - 1 ? w - (int)(w * (1f - overlap)) : 0;

                var (left, right) = Extent(a, w, mirror);

                Parallel.For(0, Rows, y =>
                {
                    for (int x = 0; x < w && at + x < width; x++)
                    {
                        int src = 4 * (y * w + (mirror ? w - 1 - x : x));
                        int dst = 4 * (y * width + at + x);
                        float keep = 1f;
                        if (sloped)
                        {
                            // Rows above the cut line are dropped, with a 2-row soft edge, so a
                            // ragged slope shows the earlier picture above.
                            float low = SideCut(x, left, right, softLeft, softRight, part * 7919);
                            keep = Mathf.Clamp01((y - low) / 2f + 0.5f);
                        }
                        else if (x < softLeft)
                        {
                            keep = (float)x / softLeft;
                            keep = keep * keep * (3f - 2f * keep);
                        }
                        // Premultiplied over: the new picture covers what is below in proportion
                        // to its alpha.
                        float va = 1f - a[src + 3] * keep;
                        for (int j = 0; j < 4; j++)
                            row[dst + j] = a[src + j] * keep + row[dst + j] * va;
                    }
                });
                at += (int)(w * (1f - overlap));
                soft = w - (int)(w * (1f - overlap));
            }

            var px2 = new byte[width * Rows * 4];
            Parallel.For(0, width, x =>
            {
                // Example: width 1500, not round, gives a fade over 300 columns at each end.
                float fade = !round && OwnSides.Contains(pics[0])
                    ? 1f : Mathf.Clamp01(Math.Min(x, width - 1 - x) / (width * (round ? EndFade : 0.2f)));
                fade = fade * fade * (3f - 2f * fade);
                for (int y = 0; y < Rows; y++)
                {
                    // Row y from the top goes to row Rows - 1 - y, so the bytes start at the foot,
                    // as the texture expects.
                    int s = 4 * (y * width + x), d = 4 * ((Rows - 1 - y) * width + x);
                    for (int j = 0; j < 4; j++)
                        px2[d + j] = (byte)Mathf.Clamp(row[s + j] * fade * 255f + 0.5f, 0f, 255f);
                }
            });
            return (px2, width);
        }

        /// <summary>
        /// Stitches repeated pictures into a closed ring exactly width columns round, wrapping the
        /// last seam back onto picture 0.
        /// </summary>
        private static (byte[] Pixels, int Width) Ring(
            Dictionary<string, (Color32[] Pixels, int Width, int High)> photos,
            string[] pics, int width, float overlap, bool sloped)
        {
            var parts = new List<(float[] Pixels, int Width)>();
            foreach (var pic in pics) parts.Add(Scaled(photos[pic]));

            var chain = new List<(float[] Pixels, int Width, bool Mirror)>();
            var cuts = new List<float> { 0f };
            // Keeps at least 3 pictures and enough to pass twice the ring width; cuts[i] is where
            // picture i starts.
            for (int i = 0; cuts[cuts.Count - 1] < 2 * width || i < 3; i++)
            {
                var (px, w) = parts[i % parts.Count];
                chain.Add((px, w, i / parts.Count % 2 == 1));
                cuts.Add(cuts[cuts.Count - 1] + w * (1f - overlap));
            }

            List<(float[] Pixels, int Width, bool Mirror)> parts2 = null;
            float best = 0f;
            for (int i = 2; i <= chain.Count; i++)
            {
                List<(float[] Pixels, int Width, bool Mirror)> found;
                float f;
                // Here the list would end on a first picture, the same picture as chain[0] that
                // meets it across the wrap, so chain[i] takes its place. With two pictures that
                // substitute would repeat its neighbour, so the case is skipped.
                if (parts.Count > 1 && (i - 1) % parts.Count == 0)
                {
                    if (i >= chain.Count || parts.Count == 2) continue;
                    found = chain.GetRange(0, i - 1);
                    found.Add(chain[i]);
                    f = cuts[i - 1] + chain[i].Width * (1f - overlap);
                }
                else
                {
                    found = chain.GetRange(0, i);
                    f = cuts[i];
                }
                // Keeps the list whose total advance is closest to the ring width.
                if (parts2 == null || Math.Abs(f - width) < Math.Abs(best - width))
                {
                    parts2 = found;
                    best = f;
                }
            }

            int count = parts2.Count;
            int[] at = new int[count + 1];
            // Start positions are stretched so the advances add to exactly width; the pictures
            // themselves keep their size.
            float scale = width / best;
            float cursor = 0f;
            for (int i = 0; i < count; i++)
            {
                at[i] = (int)Math.Round(cursor);
                cursor += parts2[i].Width * (1f - overlap) * scale;
            }
            at[count] = width;

            var row = new float[width * Rows * 4];
            // Pictures 1 onward first, each softened on the left by its overlap with the previous
            // one.
            for (int i = 1; i < count; i++)
                Blend(row, at, parts2, i, Right(parts2, at, i - 1),
                    sloped ? Right(parts2, at, i) : 0, sloped);
            // Picture 0 goes last, softened against the final picture across the wrap and against
            // picture 1.
            Blend(row, at, parts2, 0, Right(parts2, at, count - 1), Right(parts2, at, 0), sloped);

            var result = new byte[width * Rows * 4];
            Parallel.For(0, width, x =>
            {
                for (int y = 0; y < Rows; y++)
                {
                    int s = 4 * (y * width + x), d = 4 * ((Rows - 1 - y) * width + x);
                    for (int j = 0; j < 4; j++)
                        result[d + j] = (byte)Mathf.Clamp(row[s + j] * 255f + 0.5f, 0f, 255f);
                }
            });
            return (result, width);
        }

        /// <summary>
        /// Returns the row, 0 to 512 from the top, above which a column is cut, with t = 0 at the
        /// picture edge and 1 at the end of the soft zone. Example: t = 0.5 gives s ≈ 0.67, so
        /// about 169 rows cut before the bumps.
        /// </summary>
        private static float Side(float t, int at)
        {
            float s = 1f - Mathf.Pow(1f - t, 1.6f);
            float bump = 0.05f * Bumps(at / 40f) + 0.025f * Bumps(at / 12f);
            // sin(πt) makes the bumps vanish at both ends, so t = 0 cuts the whole column and t =
            // 1 cuts nothing.
            return 512f * Mathf.Clamp01(1f - s + bump * Mathf.Sin(Mathf.PI * t));
        }

        /// <summary>
        /// First and last columns holding any pixel over half opaque, given in output order; an
        /// empty picture counts as its full width.
        /// </summary>
        private static (int Left, int Right) Extent(float[] a, int w, bool mirror)
        {
            int left = w, right = -1;
            for (int x = 0; x < w; x++)
                for (int y = 0; y < Rows; y++)
                    if (a[4 * (y * w + x) + 3] > 0.5f)
                    {
                        if (x < left) left = x;
                        right = x;
                        break;
                    }
            if (right < 0) return (0, w - 1);
            return mirror ? (w - 1 - right, w - 1 - left) : (left, right);
        }

        /// <summary>
        /// Outside the picture's extent the whole column is cut; within a soft zone Side sets the
        /// cut, and where both zones meet the deeper cut wins.
        /// </summary>
        private static float SideCut(int x, int left, int right,
            int softLeft, int softRight, int seed)
        {
            float low = 0f;
            if (x < left || x > right) return 512f;
            if (x - left < softLeft) low = Side((float)(x - left) / softLeft, seed + x);
            if (right - x < softRight)
                low = Math.Max(low, Side((float)(right - x) / softRight, seed + 100000 - x));
            return low;
        }

        /// <summary>
        /// One-dimensional value noise in -1..1, smooth-stepped between the hashes of the two
        /// nearest integers.
        /// </summary>
        private static float Bumps(float x)
        {
            int a = Mathf.FloorToInt(x);
            float f = x - a;
            f = f * f * (3f - 2f * f);
            return Hash(a) * (1f - f) + Hash(a + 1) * f;
        }

        /// <summary>
        /// Mixes an integer with multiplies and shifts and maps the low 24 bits to -1..1; the same
        /// input always gives the same value.
        /// </summary>
        private static float Hash(int i)
        {
            int h = (i * unchecked((int)0x9E3779B1) ^ (int)((uint)(i * unchecked((int)0x9E3779B1)) >> 15)) * unchecked((int)0x85EBCA77);
            return ((h ^ (int)((uint)h >> 13)) & 0xFFFFFF) / 16777215f * 2f - 1f;
        }

        /// <summary>
        /// Box-filters a picture to Rows high, keeping its aspect: 2048×1024 becomes 1024×512. Each
        /// output pixel weighs source pixels by overlapping area, and colour by alpha too, so the
        /// result is premultiplied. Rows are read flipped, so output row 0 is the picture's top.
        /// </summary>
        private static (float[] Pixels, int Width) Scaled((Color32[] Pixels, int Width, int High) photo)
        {
            var (raw, sw, sh) = photo;

            int w = Mathf.RoundToInt(sw * (float)Rows / sh);
            var px = new float[w * Rows * 4];
            float scaleY = (float)sh / Rows, scaleX = (float)sw / w;

            Parallel.For(0, Rows, y =>
            {
                float y0 = y * scaleY, y1 = y0 + scaleY;
                for (int x = 0; x < w; x++)
                {
                    float x0 = x * scaleX, x1 = x0 + scaleX;
                    float r = 0f, g = 0f, b = 0f, a = 0f, weight = 0f;

                    for (int py = (int)y0; py < Mathf.Min(sh, Mathf.CeilToInt(y1)); py++)
                    {
                        float wy = Mathf.Min(y1, py + 1) - Mathf.Max(y0, py);
                        for (int px2 = (int)x0; px2 < Mathf.Min(sw, Mathf.CeilToInt(x1)); px2++)
                        {
                            float wx = Mathf.Min(x1, px2 + 1) - Mathf.Max(x0, px2);
                            float wall = wy * wx;
                            var col = raw[(sh - 1 - py) * sw + px2];
                            float al = col.a / 255f * wall;
                            r += col.r / 255f * al;
                            g += col.g / 255f * al;
                            b += col.b / 255f * al;
                            a += al;
                            weight += wall;
                        }
                    }

                    int at = 4 * (y * w + x);
                    px[at] = r / weight;
                    px[at + 1] = g / weight;
                    px[at + 2] = b / weight;
                    px[at + 3] = a / weight;
                }
            });
            return (px, w);
        }

        /// <summary>
        /// Pixels picture k reaches past the start of picture k + 1, never below 0.
        /// </summary>
        private static int Right(List<(float[] Pixels, int Width, bool Mirror)> parts, int[] at, int k)
            => Math.Max(0, at[k] + parts[k].Width - at[k + 1]);

        /// <summary>
        /// Composites picture k into the ring at at[k], wrapping past the end. Sloped pictures are
        /// cut with SideCut as in Row; otherwise soft zones blend the two pictures' colours and
        /// move the ridge line gradually from the old one to the new one.
        /// </summary>
        private static void Blend(float[] row, int[] at,
            List<(float[] Pixels, int Width, bool Mirror)> parts, int k, int softLeft, int softRight,
            bool sloped)
        {
            var (a, w, mirror) = parts[k];
            int x0 = at[k];

            if (!sloped)
            {
                Parallel.For(0, w, x =>
                {
                    float keep = 1f;
                    // A soft width of 0 leaves keep at 1, as no x passes the test.
                    if (x < softLeft) keep = (float)x / softLeft;
                    if (w - 1 - x < softRight) keep = Math.Min(keep, (float)(w - 1 - x) / softRight);
                    keep = keep * keep * (3f - 2f * keep);
                    int col = mirror ? w - 1 - x : x;
                    // at[at.Length - 1] is the ring width, so columns past the end wrap to the
                    // start.
                    int d = (x0 + x) % at[at.Length - 1];

                    if (keep >= 1f)
                    {
                        for (int y = 0; y < Rows; y++)
                        {
                            int src = 4 * (y * w + col);
                            int dst = 4 * (y * at[at.Length - 1] + d);
                            float va = 1f - a[src + 3];
                            for (int j = 0; j < 4; j++) row[dst + j] = a[src + j] + row[dst + j] * va;
                        }
                        return;
                    }

                    // First row from the top that is at least half opaque, in what is already
                    // drawn (found) and in the new picture (seam); if one is empty the other's is
                    // used.
                    int found = Rows, seam = Rows;
                    for (int y = 0; y < Rows; y++)
                        if (row[4 * (y * at[at.Length - 1] + d) + 3] > 0.5f) { found = y; break; }
                    for (int y = 0; y < Rows; y++)
                        if (a[4 * (y * w + col) + 3] > 0.5f) { seam = y; break; }
                    if (found == Rows) found = seam;
                    if (seam == Rows) seam = found;
                    // The ridge line moves from the existing one to the new one as keep rises
                    // across the overlap.
                    float meet = found + (seam - found) * keep;

                    for (int y = 0; y < Rows; y++)
                    {
                        int src = 4 * (y * w + col);
                        int dst = 4 * (y * at[at.Length - 1] + d);
                        float ia = a[src + 3], ib = row[dst + 3];
                        float wa = ia > 0.01f ? keep : 0f;
                        float wb = ib > 0.01f ? 1f - keep : 0f;
                        // Neither picture has cover here, so the pixel becomes transparent.
                        if (wa + wb <= 0f)
                        {
                            for (int j = 0; j < 4; j++) row[dst + j] = 0f;
                            continue;
                        }
                        // Rows below the meeting line are fully opaque, with a one-row soft edge.
                        float above = Mathf.Clamp01(y - meet + 0.5f);
                        for (int j = 0; j < 3; j++)
                        {
                            // Colours are unpremultiplied before mixing and premultiplied again by
                            // the new alpha.
                            float ca = ia > 0.01f ? a[src + j] / ia : 0f;
                            float cb = ib > 0.01f ? row[dst + j] / ib : 0f;
                            row[dst + j] = (ca * wa + cb * wb) / (wa + wb) * above;
                        }
                        row[dst + 3] = above;
                    }
                });
                return;
            }

            var (left, right) = Extent(a, w, mirror);

            Parallel.For(0, Rows, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    float low = SideCut(x, left, right, softLeft, softRight, k * 7919);
                    float keep = Mathf.Clamp01((y - low) / 2f + 0.5f);
                    int src = 4 * (y * w + (mirror ? w - 1 - x : x));
                    int dst = 4 * (y * at[at.Length - 1] + (x0 + x) % at[at.Length - 1]);
                    float va = 1f - a[src + 3] * keep;
                    for (int j = 0; j < 4; j++)
                        row[dst + j] = a[src + j] * keep + row[dst + j] * va;
                }
            });
        }
    }
}
