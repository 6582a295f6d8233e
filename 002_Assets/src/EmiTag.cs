using UnityEngine;

namespace GameOrient
{
    // The marking of a control found: a ring swelling from the middle of the map, then flashing out
    // over the screen, with an optional label over it.
    internal static class EmiTag
    {
        private const float Grow = 2f, Flash = 0.4f;
        private static float at = -100;
        private static Kind kind;
        private static string label;   // '+2' / '-5' / ... shown with the ring
        public enum Kind { Right, Wrong, Finish, Found = Right }

        public static void Show(Kind k, string text = null) { kind = k; at = Time.unscaledTime; label = text; }

        public static void Reset() { at = -100f; }

        // draw while animating
        public static void Draw(Material shapes)
        {
            float age = Time.unscaledTime - at;
            if (age < 0 || age > 2.4f) return;

            float w = MapView.Width, h = 1080;
            var p = new Vector2(w / 2, h / 2);      // the find point
            bool wrong = kind == Kind.Wrong;
            var red = wrong ? new Color(0.92f, 0.10f, 0.08f) : new Color(1, 0.84f, 0.10f);   // ring edge
            var redFill = wrong ? new Color(0.90f, 0.10f, 0.08f) : new Color(1, 0.86f, 0.15f);   // the tint inside the ring
            var fill = wrong ? new Color(0.95f, 0.15f, 0.10f) : new Color(1, 0.90f, 0.30f);  // flash
            var bright = wrong ? new Color(1, 0.60f, 0.55f) : new Color(1, 0.95f, 0.60f);  // inner edge
            float big = kind == Kind.Finish ? 0.42f * h : 0.30f * h;
            float t = Ease(Mathf.Clamp01(age / Grow));
            float r = big * t * (1 + 0.04f * Mathf.Sin(age * 9f) * (1 - t));
            float fade = 1;
            if (age > Grow)
            {
                float u = (age - Grow) / Flash;     // flash
                r = big + Ease(u) * (w - big);
                fade = 1 - u;
            }
            Gfx.Begin(shapes);
            if (age > Grow) Gfx.Fill(new Rect(0, 0, w, h), Alpha(fill, 0.35f * fade * fade));
            Gfx.Disc(p, r, Alpha(redFill, 0.16f * fade));
            Gfx.Ring(p, r, age > Grow ? 16 : 8, Alpha(red, 0.95f * fade));
            Gfx.Ring(p, r * 0.92f, 3f, Alpha(bright, 0.6f * fade));
            Gfx.End();
            if (label != null)
            {
                // fading in quickly and out with the flash, growing with the ring; long labels smaller
                float til = Mathf.Clamp01(age / 0.2f) * fade;
                float th = (30f + 30f * t) * (label.Length > 12 ? 0.6f : 1f);
                var frame = new Rect(p.x - w / 2, p.y - th, w, th * 2);
                Gfx.Label(new Rect(frame.x + 3, frame.y + 3, frame.width, frame.height), label, th, new Color(0, 0, 0, 0.55f * til), true, TextAnchor.MiddleCenter, false, false, false);
                Gfx.Label(frame, label, th, Alpha(wrong ? new Color(1, 0.35f, 0.3f) : fill, til), true, TextAnchor.MiddleCenter, false, false, false);
            }
        }

        private static Color Alpha(Color c, float a) { c.a = a; return c; }

        private static float Ease(float x) => 1 - (1 - x) * (1 - x) * (1 - x);
    }
}
