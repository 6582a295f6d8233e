using System;
using System.Linq;
namespace GameOrient
{
    /// <summary>Seeded gradient (Perlin) noise with smooth interpolation + fractal octaves + ridged noise.</summary>
    public sealed class Noise
    {
        /// <summary>
        /// Holds 512 entries so the nested lookups below reach at most 255 + 255 + 1 = 511 without
        /// wrapping.
        /// </summary>
        private readonly int[] p = new int[512];
        public Noise(int seed)       // same seed → identical noise
        {
            var r = new System.Random(seed);     // deterministic per seed
            var perm = Enumerable.Range(0, 256).ToArray();
            // A Fisher–Yates shuffle, which gives every permutation of 0..255 with equal chance.
            for (int i = 255; i > 0; i--) { int j = r.Next(i + 1); (perm[i], perm[j]) = (perm[j], perm[i]); }
            // The second half repeats the first.
            for (int i = 0; i < 512; i++) p[i] = perm[i & 255];
        }
        /// <summary>
        /// 6t⁵ − 15t⁴ + 10t³ has zero first and second derivatives at 0 and 1, so cell edges leave
        /// no visible creases.
        /// </summary>
        private static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
        private static float Lerp(float a, float b, float t) => a + (b - a) * t;
        private static float Grad(int h, float x, float y)
        {
            // The low three bits pick one of eight gradient directions.
            switch (h & 7)
            {
                case 0: return x + y;  case 1: return -x + y;  case 2: return x - y;  case 3: return -x - y;
                case 4: return x;      case 5: return -x;      case 6: return y;      default: return -y;
            }
        }
        public float Perlin(float x, float y)
        {
            // Floor rather than a cast, so negatives fall to the lower cell: x = −0.3 gives xi =
            // −1, xf = 0.7.
            int xi = (int)MathF.Floor(x), yi = (int)MathF.Floor(y);
            float xf = x - xi, yf = y - yi;
            // The mask comes after the fraction is taken, so the pattern repeats every 256 units.
            // A value of −1 wraps to 255.
            xi &= 255; yi &= 255;
            float u = Fade(xf), v = Fade(yf);
            int a = p[p[xi] + yi], b = p[p[xi] + yi + 1], c = p[p[xi + 1] + yi], d = p[p[xi + 1] + yi + 1];
            float x1 = Lerp(Grad(a, xf, yf), Grad(c, xf - 1, yf), u);
            float x2 = Lerp(Grad(b, xf, yf - 1), Grad(d, xf - 1, yf - 1), u);
            return Lerp(x1, x2, v);          // roughly −1..1
        }
        /// <summary>Fractal Brownian motion: several octaves of Perlin, normalized by the total amplitude to roughly −1..1.</summary>
        public float Fbm(float x, float y, int octaves)
        {
            float sum = 0, amp = 1, freq = 1, total = 0;
            for (int o = 0; o < octaves; o++)
            {
                sum += amp * Perlin(x * freq + o * 19.1f, y * freq - o * 7.3f);   // per-octave offset kills axis alignment
                total += amp; amp *= 0.5f; freq *= 2f;
            }
            // Octaves must be at least 1, because 0 gives 0 / 0 = NaN. Three octaves divide by 1 +
            // 0.5 + 0.25 = 1.75.
            return sum / total;              // ≈−1..1 (centered near 0)
        }
        /// <summary>Ridged multifractal: folds the noise so each octave peaks at its zero-crossing, giving sharp crease lines.
        /// Accumulates (1 − |Perlin|) squared; the square sharpens the ridges and flattens the troughs between them. Normalized to roughly 0..1.</summary>
        public float Ridged(float x, float y, int octaves)
        {
            float sum = 0, amp = 1, freq = 1, total = 0;
            for (int o = 0; o < octaves; o++)
            {
                // The value is near 1 where Perlin crosses zero, which is where the ridges form.
                float ridge = 1f - MathF.Abs(Perlin(x * freq + o * 11.7f, y * freq + o * 3.1f)); // per-octave offset kills axis alignment
                sum += amp * ridge * ridge;
                total += amp; amp *= 0.5f; freq *= 2f;
            }
            return sum / total;              // ≈0..1
        }
    }
}
