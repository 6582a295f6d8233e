/*
 * Paints antialiased strokes and ellipses into a float RGBA buffer, then rounds it to bytes for
 * the engine. Each touched pixel moves toward the paint colour by its coverage, while alpha only
 * rises to the highest coverage seen. An opaque canvas starts at alpha 1, wraps strokes sideways
 * and is marked repeating.
 */
using System;
using UnityEngine;

namespace GameOrient
{
  // Et lerret som tegnes med Line og Oval, og som pakkes til piksler for
  // motoren. Et opakt lerret starter med full alpha, og streker som går over
  // kanten sidelengs fortsetter på den andre siden.
  sealed class Canvas
  {
    readonly int w, h;
    readonly float[] px;       // r, g, b, alpha per piksel
    readonly System.Random rnd;
    readonly bool opaque;

    public Canvas(int w, int h, Color under, int seed, bool opaque = false)
    {
      this.w = w; this.h = h; this.opaque = opaque;
      rnd = new System.Random(seed);
      px = new float[w * h * 4];
      for (int i = 0; i < w * h; i++)
      { px[4 * i] = under.r; px[4 * i + 1] = under.g; px[4 * i + 2] = under.b; px[4 * i + 3] = opaque ? 1 : 0; }
    }

    public float R(float a, float b) => a + (float)rnd.NextDouble() * (b - a);

    // Et antialiasert linjestykke fra a til b.
    public void Line(Vector2 a, Vector2 b, float width, Color col, float opacity = 1f)
    {
      float ax = a.x, ay = a.y, dx = b.x - a.x, dy = b.y - a.y, rr = col.r, gg = col.g, bb = col.b;
      float len2 = dx * dx + dy * dy, len = (float)Math.Sqrt(len2), rad = width / 2f;
      // Two stamps per pixel of length, at least one: a 10-pixel line takes 20 steps, so 21
      // stamps.
      int steps = Math.Max(1, (int)(len * 2));
      // Coverage is kept per stroke, so overlapping stamps of one line blend only the rise above
      // earlier stamps.
      float[] cov = new float[w * h];                  // dekning fra denne streken per piksel
      for (int s = 0; s <= steps; s++)
      {
        float v = (float)s / steps, cx = ax + dx * v, cy = ay + dy * v;
        // Radius shrinks linearly to 65% at b: width 4 gives 2 at a and 1.3 at b.
        float r = rad * (1f - 0.35f * s / steps);        // streken smalner av mot b
        int y0 = Math.Max(0, (int)(cy - r - 1)), y1 = Math.Min(h - 1, (int)(cy + r + 1));
        int x0 = (int)(cx - r - 1), x1 = (int)(cx + r + 1);
        if (!opaque) { x0 = Math.Max(0, x0); x1 = Math.Min(w - 1, x1); }
        for (int y = y0; y <= y1; y++)
        {
          float yy = y + .5f - cy;
          for (int x = x0; x <= x1; x++)
          {
            float xx = x + .5f - cx, d = (float)Math.Sqrt(xx * xx + yy * yy);
            // Coverage is 1 within r - 0.5 of the centre and falls to 0 at r + 0.5.
            float t = r + .5f - d; t = t < 0 ? 0 : t > 1 ? 1 : t; t *= opacity;
            if (t <= 0) continue;
            // On an opaque canvas x wraps, so -1 becomes w - 1, while rows are clamped.
            int i = 4 * (y * w + (opaque ? (x % w + w) % w : x));
            if (t <= cov[i / 4]) continue;
            // k makes this stroke's total coverage equal t: with 0.5 already and t at 0.75, k is
            // 0.5.
            float k = (t - cov[i / 4]) / (1f - cov[i / 4]); cov[i / 4] = t;
            px[i] += (rr - px[i]) * k; px[i + 1] += (gg - px[i + 1]) * k; px[i + 2] += (bb - px[i + 2]) * k;
            if (t > px[i + 3]) px[i + 3] = t;
          }
        }
      }
    }

    public void Oval(Vector2 p, float rx, float ry, float angle, Color col, float opacity = 1f)
    {
      float md = Math.Max(rx, ry);
      float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
      for (int y = (int)(p.y - md - 1); y <= (int)(p.y + md + 1); y++)
        for (int x = (int)(p.x - md - 1); x <= (int)(p.x + md + 1); x++)
        {
          if (x < 0 || x >= w || y < 0 || y >= h) continue;   // utenfor lerretet
          float lx = x + .5f - p.x, ly = y + .5f - p.y;
          float u = (lx * cos + ly * sin) / rx, v = (-lx * sin + ly * cos) / ry;
          // Coverage comes from the rotated, normalised distance scaled by the smaller radius, and
          // ovals are clipped rather than wrapped.
          float t = Mathf.Clamp((1f - Mathf.Sqrt(u * u + v * v)) * Math.Min(rx, ry) + .5f, 0f, 1f) * opacity;
          if (t <= 0) continue;
          int i = 4 * (y * w + x);
          px[i] += (col.r - px[i]) * t; px[i + 1] += (col.g - px[i + 1]) * t; px[i + 2] += (col.b - px[i + 2]) * t;
          px[i + 3] = Math.Max(px[i + 3], t);
        }
    }

    public Texture2D ToTexture(string name) => ToPixels(name).ToTexture();

    public Pixels ToPixels(string name)
    {
      var bytes = new byte[px.Length];
      // Rounds to nearest and clamps, so values outside 0 to 1 become 0 or 255.
      for (int i = 0; i < px.Length; i++) bytes[i] = (byte)Mathf.Clamp((int)(px[i] * 255f + .5f), 0, 255);
      return new Pixels { Rgba = bytes, W = w, H = h, Colour = true, Repeat = opaque, Name = name };
    }
  }
}
