/*
 * Holds a photo map with a height per pixel and draws a software view of it from a drone camera.
 * DroneScene keeps the full-resolution colour and height grids and builds coarser levels by
 * halving in its constructor. It writes and reads the scene as a gzip-compressed binary file, and
 * samples colour and height with bilinear filtering, mirrored edges, slope shading and blending
 * between levels. DroneView uses those samples to find where a view ray meets the ground, to
 * average the ground height around a point, and to render an image by marching outward along each
 * column's direction. Render's columns run in parallel and only read the scene.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace GameOrient
{
    /// <summary>
    /// Fotokartet med høyder, bakt til ett nivå per halvering: nivå 0 har
    /// <c>Metres</c> per piksel, hvert neste nivå har dobbelt så store piksler.
    /// </summary>
    public sealed class DroneScene
    {
        /// <summary>
        /// Side length of the square grid in pixels; Rgb holds P*P*3 bytes and Height holds P*P
        /// values, row by row.
        /// </summary>
        public readonly int P;
        /// <summary>
        /// Size of one level-0 pixel in metres.
        /// </summary>
        public readonly float Metres;
        public readonly byte[] Rgb;
        public readonly float[] Height;

        /// <summary>
        /// Per-level side lengths and data; index 0 holds the arrays given to the constructor.
        /// </summary>
        private readonly int[] levelP;
        private readonly byte[][] levelRgb;
        private readonly float[][] levelHeight;

        /// <summary>
        /// Written first in the file; Read rejects any other value.
        /// </summary>
        private const int Version = 1;

        public DroneScene(int p, float metres, byte[] rgb, float[] height)
        {
            P = p;
            Metres = metres;
            Rgb = rgb;
            Height = height;

            // Adds one level for each side length of 32 or more while halving: p = 256 gives sides
            // 256, 128, 64, 32 and 16, which makes five levels.
            int n = 1;
            for (int size = p; size >= 32; size /= 2) n++;
            levelP = new int[n];
            levelRgb = new byte[n][];
            levelHeight = new float[n][];
            levelP[0] = p;
            levelRgb[0] = rgb;
            levelHeight[0] = height;

            for (int l = 1; l < n; l++)
            {
                // With an odd side, the last row and column are not read for the smaller level.
                int src = levelP[l - 1], size = src / 2;
                byte[] sr = levelRgb[l - 1];
                float[] sh = levelHeight[l - 1];
                var cr = new byte[size * size * 3];
                var ch = new float[size * size];
                Parallel.For(0, size, y =>
                {
                    for (int x = 0; x < size; x++)
                    {
                        // Indices of the 2x2 source block: a is its top-left corner, b is to the
                        // right of a, c is below a, and d is diagonal from a.
                        int a = 2 * y * src + 2 * x, b = a + 1, c = a + src, d = c + 1;
                        int o = y * size + x;
                        // Høyeste punkt, og fargen fra punktene som ligger nær det.
                        float m = Math.Max(Math.Max(sh[a], sh[b]), Math.Max(sh[c], sh[d]));
                        // Taking the highest point keeps ridges and tall objects at the coarse
                        // levels.
                        ch[o] = m;
                        int r = 0, g = 0, bl = 0, nn = 0;
                        foreach (int q in new[] { a, b, c, d })
                            if (sh[q] >= m - 3f) { r += sr[3 * q]; g += sr[3 * q + 1]; bl += sr[3 * q + 2]; nn++; }
                        cr[3 * o] = (byte)(r / nn);
                        cr[3 * o + 1] = (byte)(g / nn);
                        cr[3 * o + 2] = (byte)(bl / nn);
                    }
                });
                levelP[l] = size;
                levelRgb[l] = cr;
                levelHeight[l] = ch;
            }
        }

        /// <summary>
        /// Nivået der en piksel er omtrent <paramref name="metres"/> stor.
        /// </summary>
        public float LevelFor(float metres) =>
            Math.Clamp(MathF.Log(Math.Max(metres, Metres) / Metres) * 1.4426950f, 0f, levelP.Length - 1);

        // --- Baking -------------------------------------------------------------

        /// <summary>
        /// Høydene lagres som tideler av en meter over det laveste punktet.
        /// </summary>
        public void Write(string file)
        {
            float min = float.MaxValue;
            foreach (float v in Height) min = Math.Min(min, v);

            // The using declarations dispose the writer, gzip and file in reverse order, so the
            // compressed data is flushed before the file closes.
            using var stream = File.Create(file);
            using var gz = new GZipStream(stream, CompressionLevel.Fastest);
            using var bw = new BinaryWriter(gz);
            bw.Write(Version);
            bw.Write(P);
            bw.Write(Metres);
            bw.Write(min);
            bw.Write(Rgb);
            var bytes = new byte[Height.Length * 2];
            for (int i = 0; i < Height.Length; i++)
            {
                // Stores tenths of a metre above min, rounded and capped at 65535. With min 100, a
                // height of 123.46 becomes 235 and reads back as 123.5.
                int ticks = Math.Min(ushort.MaxValue, (int)((Height[i] - min) * 10 + 0.5f));
                // Low byte first.
                bytes[2 * i] = (byte)ticks;
                bytes[2 * i + 1] = (byte)(ticks >> 8);
            }
            bw.Write(bytes);
        }

        public static DroneScene Read(string file)
        {
            // A 1 MiB buffer in front of the file.
            using var fs = new BufferedStream(File.OpenRead(file), 1 << 20);
            using var gz = new GZipStream(fs, CompressionMode.Decompress);
            using var br = new BinaryReader(gz);
            if (br.ReadInt32() != Version) throw new InvalidDataException("annen versjon");
            int p = br.ReadInt32();
            float metres = br.ReadSingle();
            float min = br.ReadSingle();
            // Exactly throws if the file ends before p*p*3 colour bytes or p*p*2 height bytes.
            byte[] rgb = Exactly(br, p * p * 3);
            byte[] bytes = Exactly(br, p * p * 2);
            var height = new float[p * p];
            for (int i = 0; i < height.Length; i++)
                height[i] = min + (bytes[2 * i] | bytes[2 * i + 1] << 8) / 10f;
            // The level pyramid is not stored; it is rebuilt in the constructor.
            return new DroneScene(p, metres, rgb, height);
        }

        private static byte[] Exactly(BinaryReader br, int n)
        {
            // ReadBytes returns fewer bytes when the stream ends early, so the length is checked.
            byte[] b = br.ReadBytes(n);
            if (b.Length != n) throw new EndOfStreamException();
            return b;
        }

        // --- Henting -------------------------------------------------------------
        //
        // Utenfor kanten speiles kartet, så det fortsetter uten skjøt.
        private static int Cell(int i, int p)
        {
            // Mirrors with a period of 2p: for p = 4, index -1 maps to 0, index 4 to 3 and index 5
            // to 2.
            int m = ((i % (2 * p)) + 2 * p) % (2 * p);
            return m < p ? m : 2 * p - 1 - m;
        }

        public void Sample(float x, float y, out float r, out float g, out float b, out float h)
            => Sample(x, y, 0, out r, out g, out b, out h);

        /// <summary>
        /// Blander mellom to nabonivåer når <c>level</c> ikke er et heltall.
        /// </summary>
        public void Sample(float x, float y, float level, out float r, out float g, out float b, out float h)
        {
            // The whole part picks the level and the fraction picks the blend; 1.25 gives 75 % of
            // level 1 and 25 % of level 2.
            int l = (int)level;
            float f = level - l;
            SampleAt(l, x, y, out r, out g, out b, out h);
            // The blend is skipped for tiny fractions and at the coarsest level.
            if (f < 0.01f || l + 1 >= levelP.Length) return;
            SampleAt(l + 1, x, y, out float r2, out float g2, out float b2, out float h2);
            r += (r2 - r) * f; g += (g2 - g) * f; b += (b2 - b) * f; h += (h2 - h) * f;
        }

        private void SampleAt(int level, float x, float y, out float r, out float g, out float b, out float h)
        {
            int p = levelP[level];
            // Pixel size at this level: with Metres 0.5, level 2 pixels are 2 m.
            float ms = Metres * (1 << level);
            byte[] rgb = levelRgb[level];
            float[] height = levelHeight[level];

            // The -0.5 puts each sample at a pixel centre: x = 0.75 m with ms 0.5 gives gx = 1,
            // the centre of pixel 1.
            float gx = x / ms - .5f, gy = y / ms - .5f;
            int ix = (int)Math.Floor(gx), iy = (int)Math.Floor(gy);
            float fx = gx - ix, fy = gy - iy;
            // y0 and y1 are row offsets already multiplied by p.
            int x0 = Cell(ix, p), x1 = Cell(ix + 1, p), y0 = Cell(iy, p) * p, y1 = Cell(iy + 1, p) * p;
            // Bilinear weights that add up to 1.
            float a = (1 - fx) * (1 - fy), b2 = fx * (1 - fy), c = (1 - fx) * fy, d = fx * fy;
            int i00 = y0 + x0, i10 = y0 + x1, i01 = y1 + x0, i11 = y1 + x1;
            h = height[i00] * a + height[i10] * b2 + height[i01] * c + height[i11] * d;
            r = rgb[3 * i00] * a + rgb[3 * i10] * b2 + rgb[3 * i01] * c + rgb[3 * i11] * d;
            g = rgb[3 * i00 + 1] * a + rgb[3 * i10 + 1] * b2 + rgb[3 * i01 + 1] * c + rgb[3 * i11 + 1] * d;
            b = rgb[3 * i00 + 2] * a + rgb[3 * i10 + 2] * b2 + rgb[3 * i01 + 2] * c + rgb[3 * i11 + 2] * d;

            // Skyggelegging fra helningen i terrenget.
            float dRx = ((height[i10] - height[i00]) * (1 - fy) + (height[i11] - height[i01]) * fy) / ms;
            // Height change per metre along x and y, interpolated across the cell.
            float dRy = ((height[i01] - height[i00]) * (1 - fx) + (height[i11] - height[i10]) * fx) / ms;
            // Dot product of the unit surface normal (-dRx, -dRy, 1) with the light vector (-0.5,
            // 0.5, 0.71); flat ground gives 0.71.
            float lit = (-dRx * -0.5f - dRy * 0.5f + 0.71f) / MathF.Sqrt(dRx * dRx + dRy * dRy + 1f);
            // Flat ground gets a factor of 1. Other slopes brighten or darken the colour within
            // 0.4–1.3, so colours can exceed 255.
            float light = Math.Clamp(1f + 0.9f * (lit - 0.71f), 0.4f, 1.3f);
            r *= light; g *= light; b *= light;
        }

        /// <summary>Høyden på det fineste nivået.</summary>
        public float HeightAt(float x, float y)
        {
            Sample(x, y, out _, out _, out _, out float h);
            return h;
        }
    }

    /// <summary>
    /// Utsikten fra en drone over fotokartet, tegnet i software.
    /// </summary>
    public static class DroneView
    {
        /// <summary>
        /// Horizontal field of view in radians (about 75°); Render derives its focal length from
        /// it.
        /// </summary>
        public const float Fov = 1.308997f;

        /// <summary>Hvor langt strålene går.</summary>
        private const float Far = 7000f;
        /// <summary>Avstanden der disen blir merkbar.</summary>
        private const float Haze = 2600f;

        /// <summary>
        /// Sky colour at the horizon, also used as the haze colour.
        /// </summary>
        static readonly float[] SkyLow = { 206f, 214f, 220f };
        static readonly float[] SkyHigh = { 112f, 152f, 200f };

        public static (float x, float y) Over(float tx, float ty, float heading, float pitch, float altitude)
        {
            // pitch is the downward angle in radians. along is the horizontal distance to the
            // target: at 45°, it equals the altitude. Near zero pitch, it grows without bound.
            float along = altitude / MathF.Tan(pitch);
            return (tx - MathF.Cos(heading) * along, ty - MathF.Sin(heading) * along);
        }

        /// <summary>
        /// Punktet på bakken der blikket treffer, eller null.
        /// </summary>
        public static (float x, float y)? Hit(DroneScene s, float camX, float camY, float camZ,
            float heading, float pitch)
        {
            // Unit view direction; a positive pitch points downward.
            float dx = MathF.Cos(heading) * MathF.Cos(pitch), dy = MathF.Sin(heading) * MathF.Cos(pitch),
                        dz = -MathF.Sin(pitch);

            // Height of the ray above the ground at distance t along it.
            float Above(float t) => camZ + dz * t - s.HeightAt(camX + dx * t, camY + dy * t);
            // Steps out in 4 m increments; lo is the last distance known to be above the ground.
            float lo = 0, stepensize = 4, t = stepensize;
            while (t < Far)
            {
                if (Above(t) > 0) lo = t;
                else
                {
                    float hi = t;
                    // Six halvings narrow the 4 m bracket to 0.0625 m, and the midpoint is
                    // returned.
                    for (int i = 0; i < 6; i++)
                    {
                        float mid = (lo + hi) / 2;
                        if (Above(mid) > 0) lo = mid; else hi = mid;
                    }
                    float at = (lo + hi) / 2;
                    return (camX + dx * at, camY + dy * at);
                }
                t += stepensize;
            }
            // No ground within Far, for example when looking above the horizon.
            return null;
        }

        /// <summary>Snitthøyden under og rundt et punkt.</summary>
        public static float GroundBelow(DroneScene s, float x, float y)
        {
            float h = s.HeightAt(x, y);
            // Adds eight points on a 40 m circle at 45° steps, so nine heights are averaged.
            for (int i = 0; i < 8; i++)
                h += s.HeightAt(x + 40f * MathF.Cos(i * MathF.PI / 4), y + 40f * MathF.Sin(i * MathF.PI / 4));
            return h / 9;
        }

        // --- Tegning ------------------------------------------------------------

        /// <summary>
        /// Tegner utsikten kolonne for kolonne, med dis mot horisonten og himmel over.
        /// </summary>
        public static byte[] Render(DroneScene s, float camX, float camY, float camZ, float heading,
            float pitch, int w, int h)
        {
            // Focal length in pixels: w = 800 gives 400 / tan 37.5°, about 521.
            float f = w / 2f / MathF.Tan(Fov / 2);
            // Rows are counted downward from the top; a positive pitch moves the horizon up.
            float horizon = h / 2f - f * MathF.Tan(pitch);
            var px = new byte[w * h * 4];

            void Pixel(int x, int row, float r, float g, float b)
            {
                // Pixel stores row r at buffer row h-1-r, so the buffer runs bottom-up.
                int i = ((h - 1 - row) * w + x) * 4;
                // Capped at 255 because shading and accumulation can push values above it; alpha
                // is always opaque.
                px[i] = (byte)Math.Min(255f, r);
                px[i + 1] = (byte)Math.Min(255f, g);
                px[i + 2] = (byte)Math.Min(255f, b);
                px[i + 3] = 255;
            }

            // Each column writes only its own pixels, so the columns can run in parallel.
            Parallel.For(0, w, x =>
            {
                // Angle of this column from the centre; cosA turns distance along the ray into
                // depth along the view axis.
                float ang = MathF.Atan((x + .5f - w / 2f) / f);
                float dir = heading + ang;
                float cosA = MathF.Cos(ang), cr = MathF.Cos(dir), sr = MathF.Sin(dir);
                // Rows from top downward are already drawn; farther ground can only fill rows
                // above.
                int top = h;
                float ar = 0, ag = 0, ab = 0, acov = 0;
                float prevH = s.HeightAt(camX, camY);

                // Skrittene blir lengre med avstanden, og nivået grovere.
                for (float d = 2; d < Far && top > 0; d += .125f + d * .002f)
                {
                    // zLin is the ground size of one pixel across the ray. zErr is its length
                    // along the ray at a grazing view, which grows with d² and shrinks with the
                    // camera's height above the last sample.
                    float zLin = d / f, zErr = d * d * cosA / (f * Math.Max(1f, camZ - prevH));

                    // The level is chosen from a footprint between zLin and four times zLin.
                    float level = s.LevelFor(Math.Max(zLin, Math.Min(zErr, 4 * zLin)));
                    s.Sample(camX + cr * d, camY + sr * d, level, out float r0, out float g0, out float b0, out float alt);
                    prevH = alt;
                    // Screen row where this ground point appears.
                    float y = horizon + f * (camZ - alt) / (d * cosA);
                    // Hidden behind nearer ground that is already drawn.
                    if (y >= top) continue;

                    // Haze fraction: about 0.63 at 2600 m, nearing 1 far away.
                    float a = 1 - MathF.Exp(-d / Haze);
                    r0 += (SkyLow[0] - r0) * a;
                    g0 += (SkyLow[1] - g0) * a;
                    b0 += (SkyLow[2] - b0) * a;

                    // The point rises less than one row, so its colour is added to the partly
                    // covered row in proportion to the slice it covers.
                    if (y > top - 1)
                    {
                        // Bare en del av pikselen dekkes; fargen samles opp.
                        float slice = top - y - acov;
                        if (slice > 0)
                        {
                            ar += r0 * slice;
                            ag += g0 * slice;
                            ab += b0 * slice;
                            acov += slice;
                        }
                    }
                    else
                    {
                        // Finishes the partly covered row with the new colour filling what
                        // remains.
                        Pixel(x, top - 1, ar + r0 * (1 - acov), ag + g0 * (1 - acov), ab + b0 * (1 - acov));
                        int nr = Math.Max(0, (int)MathF.Ceiling(y));
                        for (int p = nr; p < top - 1; p++) Pixel(x, p, r0, g0, b0);
                        // back is the covered fraction of the row just above nr; accumulation
                        // restarts from it.
                        float back = nr - y;
                        // Stops once the ground reaches the top of the image.
                        if ((top = nr) == 0) break;
                        ar = r0 * back;
                        ag = g0 * back;
                        ab = b0 * back;
                        acov = back;
                    }
                }
                for (int q = top - 1; q >= 0; q--)
                {
                    // Himmel, lysest ved horisonten.
                    float v = Math.Clamp((horizon - q) / (h * .7f), 0f, 1f);
                    float r = SkyLow[0] + (SkyHigh[0] - SkyLow[0]) * v, g = SkyLow[1] + (SkyHigh[1] - SkyLow[1]) * v,
                                b = SkyLow[2] + (SkyHigh[2] - SkyLow[2]) * v;
                    // The partly covered row blends the collected ground colour with the sky.
                    if (q == top - 1) Pixel(x, q, ar + r * (1f - acov), ag + g * (1f - acov), ab + b * (1f - acov));
                    else Pixel(x, q, r, g, b);
                }
            });
            return px;
        }
    }
}
