/*
 * Builds an arrow cursor at runtime and shows it only while Over() has been called since the last
 * Frame() and the system cursor is visible and unlocked. Frame() clears that flag on every call,
 * so a caller must call Over() each frame before Frame() to keep the arrow. The image is drawn
 * from polygons laid out in a 32-unit square, scaled to the UI size, supersampled 4x4 and cached
 * until the size changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GameOrient
{
    internal static class Pointer
    {
        private static readonly Color32 Black = new Color32(0, 0, 0, 255);
        private static readonly Color32 White = new Color32(255, 255, 255, 255);
        private static readonly Color32 Orange = new Color32(255, 112, 0, 255);
        /// <summary>
        /// Polygon vertices in 32-unit design space, with y growing downward; the tip sits at
        /// (1,1).
        /// </summary>
        private static readonly Vector2[] Arrow = { V(1, 1), V(1, 26), V(7, 20.5f), V(11, 29), V(14.6f, 27.4f), V(10.8f, 19), V(19, 19) };

        private sealed class Shape
        {
            public Vector2[] Pts;
            public Color32? Fill;
            public float Outline;
            /// <summary>
            /// A negative value turns the split off; otherwise points with x+y below it are painted
            /// white instead of Fill.
            /// </summary>
            public float Split = -1f;
        }

        private static bool over, shown;
        private static int shownSize;
        private static Texture2D picture;

        public static void Over()
        {
            over = true;
        }

        public static void Frame()
        {
            // Reading and then clearing the flag means the arrow lasts one frame per Over() call.
            var want = over && Cursor.visible && Cursor.lockState == CursorLockMode.None;
            over = false;
            // Scales with MapView.Ui, for example 1.5 gives 48 px, but never goes below 24 px.
            var size = Mathf.Max(24, Mathf.RoundToInt(32 * MapView.Ui));
            // The size only matters while the arrow is shown, so a size change with the arrow
            // hidden does nothing.
            if (want == shown && (!want || size == shownSize)) return;
            shown = want;
            // The hotspot keeps the arrow tip under the pointer; at 48 px it is 1.3/32*48, about
            // 1.95 px.
            if (want)
                Cursor.SetCursor(Picture(size), new Vector2(1.3f, 1.3f) / 32 * size, CursorMode.Auto);
            else
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }

        private static List<Shape> Look()
        {
            // Later shapes overwrite earlier ones in At, so the outline is drawn over the fill.
            return new List<Shape>
            {
                new Shape { Pts = Arrow, Fill = Orange, Split = 17 },
                new Shape { Pts = Arrow, Outline = 1.3f },
            };
        }

        private static Vector2 V(float x, float y)
        {
            return new Vector2(x, y);
        }

        private static bool Inside(Vector2[] p, Vector2 q)
        {
            var inside = false;
            for (var i = 0; i < p.Length; i++)
            {
                var j = (i + p.Length - 1) % p.Length;
                // Even-odd crossing test. Edges that do not straddle q.y fail the first condition,
                // which also stops horizontal edges from dividing by zero.
                if (p[i].y > q.y != p[j].y > q.y && q.x < (p[j].x - p[i].x) * (q.y - p[i].y) / (p[j].y - p[i].y) + p[i].x)
                    inside = !inside;
            }
            return inside;
        }

        private static float ToSegment(Vector2 q, Vector2 a, Vector2 b)
        {
            var d = b - a;
            // t is clamped so that points beyond either end measure to that endpoint.
            var t = Mathf.Clamp01(Vector2.Dot(q - a, d) / d.sqrMagnitude);
            return (q - (a + t * d)).magnitude;
        }

        private static float ToRing(Vector2[] p, Vector2 q)
        {
            var best = float.MaxValue;
            for (var i = 0; i < p.Length; i++)
                best = Mathf.Min(best, ToSegment(q, p[(i + p.Length - 1) % p.Length], p[i]));
            return best;
        }

        private static Color32? At(List<Shape> shapes, Vector2 q)
        {
            Color32? got = null;
            foreach (var shape in shapes)
            {
                if (shape.Outline > 0f)
                {
                    // Points within half the outline width on either side of an edge become black.
                    if (ToRing(shape.Pts, q) < shape.Outline / 2)
                        got = Black;
                    continue;
                }
                if (Inside(shape.Pts, q))
                    got = shape.Split >= 0 && q.x + q.y < shape.Split ? White : shape.Fill;
            }
            return got;
        }

        private static Texture2D Picture(int size)
        {
            if (picture != null && shownSize == size) return picture;
            // The old texture is destroyed before a new one is made.
            if (picture != null) Object.Destroy(picture);
            shownSize = size;
            var shapes = Look();
            var texture = picture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave,
            };
            var px = new Color32[size * size];
            // Converts pixels to design units, for example 32/48 is about 0.667 per pixel at 48
            // px.
            var step = 32f / size;
            for (var row = 0; row < size; row++)
                for (var col = 0; col < size; col++)
                {
                    // supersample so the edges aren't a staircase
                    int r = 0, g = 0, b = 0, n = 0;
                    for (var dy = 0; dy < 4; dy++)
                        for (var dx = 0; dx < 4; dx++)
                        {
                            var got = At(shapes, new Vector2((col + (dx + 0.5f) / 4) * step, (row + (dy + 0.5f) / 4) * step));
                            if (got == null) continue;
                            var c = got.Value;
                            r += c.r; g += c.g; b += c.b; n++;
                        }
                    // Unity stores row 0 at the bottom, so rows are flipped. Colour is averaged
                    // over the covered samples only, and alpha is the coverage; 8 of 16 samples
                    // gives 127.
                    px[(size - 1 - row) * size + col] = n == 0 ? (Color32)new Color(0, 0, 0, 0) : new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), (byte)(255 * n / 16));
                }
            texture.SetPixels32(px);
            texture.Apply();
            return texture;
        }
    }
}
